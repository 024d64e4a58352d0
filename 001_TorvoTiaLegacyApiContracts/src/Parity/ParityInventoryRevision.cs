namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>Identity of one parity registry as reviewed: its declared revision and pins, and the SHA-256 of its exact bytes.</summary>
public sealed record ParityInventoryRevision(
    string Revision,
    string SpecificationSha256,
    string InventoryBaseCommit,
    string RegistrySha256,
    IReadOnlyList<LegacyDatabaseVersion> TargetVersions);
