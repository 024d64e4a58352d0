namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Immutable outcome of exchange reconciliation.</summary>
public sealed record ExchangeReconciliationResult(
    ExchangeReconciliationReport Report,
    ExchangeReconciliationDiagnostic Diagnostic);
