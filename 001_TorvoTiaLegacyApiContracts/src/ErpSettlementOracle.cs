namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Returns the borrowed settlement result delivered after its callback completes.
/// </summary>
/// <param name="Result">The borrowed settlement outcome.</param>
public readonly record struct StagedErpSettlementResult(
    BorrowedErpSettlementResult<ErpSettlementResult> Result);

/// <summary>
/// Computes exact settlement only through the borrowed callback.
/// </summary>
public interface IErpSettlementOracle
{
    /// <summary>
    /// Computes settlement for a benefit-date scope and delivers its result to the callback.
    /// </summary>
    /// <typeparam name="TState">The caller-owned callback state type.</typeparam>
    /// <param name="cut">The benefit-date scope to compute.</param>
    /// <param name="state">The caller-owned state passed through unchanged.</param>
    /// <param name="callback">The borrowed callback that consumes the settlement result.</param>
    /// <param name="cancellationToken">A token checked before dispatch, after replay and read-only execution.</param>
    /// <returns>A cancelable task that exits after the callback completes.</returns>
    Task ComputeAsync<TState>(
        ErpSettlementCut cut,
        TState state,
        Action<TState, BorrowedErpSettlementResult<ErpSettlementResult>> callback,
        CancellationToken cancellationToken = default);
}
