/*
 * Immutable records that pair a preview request with its routing decisions per case, and a result
 * that bundles that report with one code-and-pointer diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmQueuePreviewReport(
    CrmQueuePreviewRequest Request,
    ImmutableArray<CrmCaseRoutingDecision> Decisions);

public sealed record CrmQueuePreviewDiagnostic(string Code, string Pointer);

public sealed record CrmQueuePreviewResult(CrmQueuePreviewReport Report, CrmQueuePreviewDiagnostic Diagnostic);
