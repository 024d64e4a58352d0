using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Presence diagnostic attached to a decoded pivot table. Consumers should use the typed issue
/// and pointer for programmatic decisions.
/// </summary>
/// <param name="Issue">Machine-readable presence issue.</param>
/// <param name="Pointer">Path identifying the site the diagnostic refers to.</param>
/// <param name="Subject">Optional element, field, or value identifier.</param>
/// <param name="ResultDiagnostic">Underlying <see cref="DashboardResult"/> diagnostic when present.</param>
public sealed record DashboardPivotDiagnostic(
    DashboardPivotIssue Issue,
    string Pointer,
    string? Subject = null,
    DashboardResultDiagnostic? ResultDiagnostic = null);

/// <summary>Result of reading and decoding a pivot table from a <see cref="DashboardResult"/>.</summary>
/// <param name="Table">Decoded pivot table, or null when the table could not be read.</param>
/// <param name="Diagnostic">Diagnostic explaining presence or partial state.</param>
public sealed record DashboardPivotRead(
    DashboardPivotTable? Table,
    DashboardPivotDiagnostic? Diagnostic);
