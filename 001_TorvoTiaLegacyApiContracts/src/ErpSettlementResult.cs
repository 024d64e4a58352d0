namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Reports either an exact statement or the closed reason none was produced.
/// </summary>
/// <param name="Statement">The exact statement, when one was produced.</param>
/// <param name="Diagnostic">The closed statement or refusal reason.</param>
public sealed record ErpSettlementResult(
    ErpSettlementStatement? Statement,
    ErpSettlementDiagnostic? Diagnostic);
