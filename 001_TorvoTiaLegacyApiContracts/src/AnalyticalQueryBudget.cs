/*
 * Caps an analytical query's condition depth, scanned rows, output rows and run time.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record AnalyticalQueryBudget(
    int MaxDepth,
    int MaxScannedRows,
    int MaxOutputRows,
    TimeSpan MaxElapsed)
{
    /// <summary>
    /// Each limit must be positive; a MaxElapsed of exactly 30 seconds still passes.
    /// </summary>
    internal bool IsValid() =>
        MaxDepth is >= 1 and <= QueryCondition.MaxDepth &&
        MaxScannedRows is >= 1 and <= 100_000 &&
        MaxOutputRows is >= 1 and <= 5_000 &&
        MaxElapsed > TimeSpan.Zero &&
        MaxElapsed <= TimeSpan.FromSeconds(30);
}
