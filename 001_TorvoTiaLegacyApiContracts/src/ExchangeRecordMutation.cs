namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Outcome of reviewing a record mutation: the input plan and its diagnostic.</summary>
public sealed record RecordMutationReviewResult(
    RecordMutationInputPlan Plan,
    RecordMutationDiagnostic Diagnostic);
