using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Snapshot evidence: document scope, line class and query snapshot revision.</summary>
public sealed record ErpFulfilmentSnapshotEvidence(
    ErpDocumentScope Scope,
    int LineClassId,
    string QuerySnapshotRevision);

/// <summary>Pairs a LegacyFieldType with a row value.</summary>
public sealed record ErpFulfilmentUnit(
    LegacyFieldType Type,
    LegacyValue Value,
    int? ReferenceClassId);

/// <summary>One line in the contribution list.</summary>
public sealed record ErpFulfilmentContribution(
    ErpFulfilmentDocumentId Document,
    int LineId,
    LegacyValue Quantity);

/// <summary>Report line with ordered, fulfilled, remaining and excess amounts.</summary>
public sealed record ErpFulfilmentLine(
    int OriginalLineId,
    ErpFulfilmentUnit Unit,
    LegacyValue Ordered,
    LegacyValue Fulfilled,
    LegacyValue Remaining,
    LegacyValue Excess,
    ImmutableArray<ErpFulfilmentContribution> Contributions);

/// <summary>Report data; outer order and documents stay separate.</summary>
public sealed record ErpFulfilmentReportData(
    ErpFulfilmentCoverage Coverage,
    ErpFulfilmentSnapshotEvidence Order,
    ImmutableArray<ErpFulfilmentSnapshotEvidence> Documents,
    ImmutableArray<ErpFulfilmentLine> Lines);

/// <summary>Diagnostic carried apart from the report data.</summary>
public sealed record ErpFulfilmentDiagnostic(
    ErpFulfilmentIssue Issue,
    string Pointer);

/// <summary>Result holding the report and the diagnostic in separate members.</summary>
public sealed record ErpFulfilmentResult(
    ErpFulfilmentReportData Report,
    ErpFulfilmentDiagnostic Diagnostic);
