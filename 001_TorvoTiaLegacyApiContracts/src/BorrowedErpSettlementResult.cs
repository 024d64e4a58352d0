namespace TorvoTia.LegacyApi.Contracts;

/// <summary>A settlement result lent to an IErpSettlementOracle callback for the callback's duration.</summary>
public readonly record struct BorrowedErpSettlementResult<T>(T Value);
