/*
 * Defines immutable records that pair an array of area sets with one diagnostic describing an
 * issue.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// RecordId and Relationship default to null when the caller omits them.
/// </summary>
public sealed record AreaSetDiagnostic(
    AreaSetIssue Issue,
    int? RecordId = null,
    MasterDetailDiagnostic? Relationship = null);

public sealed record AreaSetEdit(
    ImmutableArray<AreaSet> Sets,
    AreaSetDiagnostic Diagnostic);
