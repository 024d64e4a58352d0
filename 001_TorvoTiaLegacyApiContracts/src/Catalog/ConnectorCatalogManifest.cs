/*
 * Holds the data shapes used by the connector catalog: one parsed manifest with its declared
 * commands, events, addresses and settings, the diagnostics that loading reports, and the load
 * result. The result carries either a catalog or the diagnostics, never both.
 */
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts.Catalog;

public sealed record ConnectorExternalAddress(string Id, string Address);
public sealed record ConnectorSettingDefinition(string Id, ConnectorSettingType Type, bool Required);

public sealed record ConnectorManifest(
    int SchemaVersion, string Id, string ReleaseVersion,
    ConnectorKind Kind, ConnectorOrigin Origin,
    IReadOnlyList<LegacyDatabaseVersion> SupportedDatabaseVersions,
    IReadOnlyList<string> BusinessCommands,
    IReadOnlyList<string> Events,
    IReadOnlyList<ConnectorExternalAddress> ExternalAddresses,
    IReadOnlyList<ConnectorSettingDefinition> Settings);

public sealed record ConnectorManifestDiagnostic(int ManifestIndex, string Code, string Field,
    string Message);

public sealed class ConnectorCatalogLoadResult
{
    /// <summary>
    /// Internal, so results come only from ConnectorCatalog.Load within this assembly.
    /// </summary>
    internal ConnectorCatalogLoadResult(ConnectorCatalog catalog, IReadOnlyList<ConnectorManifestDiagnostic> diagnostics)
    {
        Catalog = catalog;
        Diagnostics = diagnostics;
    }
    public ConnectorCatalog Catalog { get; }
    public IReadOnlyList<ConnectorManifestDiagnostic> Diagnostics { get; }
    /// <summary>
    /// True exactly when Load found no diagnostics. A failed load has a null catalog.
    /// </summary>
    public bool IsValid => Catalog is not null;
}
