namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>Complete versioned legacy parity inventory. The pinned base below is the independently frozen external specification.</summary>
public sealed record ParityRegistry(
    int SchemaVersion,
    string Revision,
    string SpecificationSha256,
    string InventoryBaseCommit,
    LegacyDatabaseVersion[] TargetVersions,
    ParityFunction[] Functions,
    ParityProfile[] Profiles)
{
    /// <summary>
    /// ParityStageReadiness compares registries against this exact string with ordinal equality, so
    /// case and whitespace must match.
    /// </summary>
    public const string ApprovedSpecificationSha256 = "752292cba607e17c451e0bc221b86e0dde70a3c20b95108240d146fbb045780e";
}
