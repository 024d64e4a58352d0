/*
 * Twelve alphabetically ordered members numbered by position, DatasetMismatch being 0 and the
 * default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ReportDatasetXlsxIssue
{
    DatasetMismatch,
    DuplicateDataset,
    EmptyProjection,
    MissingDatasets,
    MissingRows,
    MissingSnapshot,
    OutputFormatMismatch,
    ScopeMismatch,
    SnapshotTimeMismatch,
    UnexpectedDataset,
    UnknownDataset,
    WorkbookRejected
}
