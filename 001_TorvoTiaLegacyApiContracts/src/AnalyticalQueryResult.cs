/*
 * Carries an analytical query's output (its scope, scanned-row count, columns and rows), which an
 * evaluation pairs with exactly one diagnostic.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record AnalyticalQueryDiagnostic(
    AnalyticalQueryIssue Issue,
    string? Subject = null);

public sealed record AnalyticalQueryResult(
    AnalyticalQueryScope Scope,
    int ScannedRows,
    IReadOnlyList<NamedQueryResultColumn> Columns,
    IReadOnlyList<QueryRow> Rows);

public sealed record AnalyticalQueryEvaluation(
    AnalyticalQueryResult Result,
    AnalyticalQueryDiagnostic Diagnostic);
