/*
 * Twenty-six alphabetically ordered members numbered by position, AmbiguousNamedRange being 0 and
 * the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum XlsxImportIssue
{
    AmbiguousNamedRange,
    AmbiguousTable,
    ClassNotPublished,
    DateFormatRequired,
    DateOutOfRange,
    DuplicateColumnMapping,
    ExternalPart,
    FormulaNotSupported,
    IncompatibleValue,
    InvalidCell,
    InvalidColumnMapping,
    InvalidPublication,
    InvalidRequest,
    InvalidTable,
    InvalidWorkbook,
    InvalidWorksheet,
    MissingMapping,
    ModelScopeMismatch,
    NamedRangeNotFound,
    NullNotAllowed,
    /// <summary>
    /// XlsxTemplateFill.Fill reports this when a mapped attribute id is missing from the bound
    /// published fields.
    /// </summary>
    PublishedFieldNotFound,
    SheetScopedNamedRangeUnsupported,
    TableNotFound,
    TextTooLong,
    UnsupportedNamedRange,
    WorkbookLimitExceeded
}
