namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Identifies the projection revision exposed by a published operation. Contract version alone
/// is not sufficient because a compatible contract can expose divergent wire transformations.
/// </summary>
public sealed record PublishedModelContractRevision(
    string ContractVersion,
    string ModelRevision);
