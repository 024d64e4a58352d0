using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Positional record, so equality compares both the draft and its diagnostic. A successful edit
/// carries the draft alone.
/// </summary>
public sealed record ReportDraftEditResult(
    ReportDefinitionDraft? Draft,
    ReportDefinitionDiagnostic? Diagnostic = null
);
