/*
 * Two enums list the result states and output formats of a local conversion.
 */
namespace TorvoTia.LegacyApi.ReportWorkbook;

internal enum LocalCalcOutcome
{
    Completed,
    Unavailable,
    Failed,
    TimedOut,
    Cancelled,
    OutputLimit,
    CleanupFailed,
}

internal enum LocalCalcFormat
{
    Xlsx,
    Pdf,
}
