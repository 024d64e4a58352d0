namespace TorvoTia.LegacyApi.Contracts.Catalog;

/// <summary>Read from a manifest by name (JsonStringEnumConverter without a naming policy).</summary>
public enum ConnectorKind
{
    Inbound,
    Outbound,
    Bidirectional
}

public enum ConnectorOrigin
{
    BuiltIn,
    Vendor,
    Custom
}

public enum ConnectorSettingType
{
    String,
    Integer,
    Boolean,
    Secret
}
