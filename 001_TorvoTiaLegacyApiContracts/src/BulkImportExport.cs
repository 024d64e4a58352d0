/*
 * File formats and status values for bulk import and export; Csv is 0 for import but 1 for export,
 * so the two format enums can't be cast to each other.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public enum BulkImportFormat { Csv, Jsonl, Xlsx }
public enum BulkImportStatus { InProgress, Ready, Partial, NoValidRows, Empty, InvalidCheckpoint, InvalidBatchSize }
public enum BulkExportFormat { Jsonl, Csv, Xlsx, }
