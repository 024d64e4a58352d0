/*
 * Declares eight issue kinds; with no explicit values, members number 0 to 7 by position.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum XlsxTemplateIssue
{
    InvalidRequest,
    InvalidTemplate,
    InvalidPublication,
    InvalidValue,
    RowCountMismatch,
    RegionOverflow,
    CellFormatMismatch,
    RecalculationRequired
}
