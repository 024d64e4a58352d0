using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Exact immutable pins that scope the caller's first-save duplicate proof.</summary>
public sealed record CrmDuplicateScope(ExchangePublicationPin Publication, int ClassId, string RulesRevision, string SnapshotRevision);
