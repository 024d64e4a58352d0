using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A request to export stored objects of a single class to a workbook worksheet.
/// <paramref name="ModelContext"/> and <paramref name="ModelRevision"/> pin the model
/// whose attribute definitions build the requested columns; <paramref name="ClassId"/>
/// names the class whose objects become the rows.
/// </summary>
public sealed record XlsxExportRequest(
    string ModelContext,
    string ModelRevision,
    int ClassId,
    string SheetName,
    ImmutableArray<XlsxExportColumn> Columns)
{
    /// <summary>
    /// The optional name of the worksheet's table range.
    /// </summary>
    public string? TableName { get; init; }

    /// <summary>
    /// An optional totals row, keyed by attribute id.
    /// Null or empty means no totals row.
    /// </summary>
    public ImmutableDictionary<int, LegacyValue>? Totals { get; init; }

    /// <summary>
    /// An optional column chart over the table's data rows.
    /// Null carries no chart.
    /// </summary>
    public XlsxColumnChart? Chart { get; init; }
}

/// <summary>
/// A column-chart spec: the attribute supplying the categories
/// (<paramref name="CategoryAttributeId"/>) and the attribute supplying the values
/// (<paramref name="ValueAttributeId"/>).
/// </summary>
public sealed record XlsxColumnChart(
    int CategoryAttributeId,
    int ValueAttributeId)
{
    /// <summary>
    /// Further value attributes charted as additional series.
    /// Empty emits a single-series chart.
    /// </summary>
    public ImmutableArray<int> AdditionalValueAttributeIds { get; init; } = ImmutableArray<int>.Empty;
}

/// <summary>
/// One worksheet column: each attribute gets a column under its <c>Heading</c> — null
/// means the attribute's own definition name.
/// </summary>
public sealed record XlsxExportColumn(int AttributeId, string? Heading = null)
{
    /// <summary>
    /// The cell number format stamped on this column's body cells, e.g.
    /// <c>"yyyy-mm-dd"</c> or <c>"0.00"</c>. Null leaves the default format.
    /// </summary>
    public string? NumberFormat { get; init; }
}

/// <summary>
/// An export request together with its decoded rows, held as a snapshot list.
/// </summary>
public sealed record XlsxExportSelection(
    XlsxExportRequest Request,
    IReadOnlyList<LegacyRecord> Rows);

/// <summary>
/// The streaming selection: the decoded rows are a pass-through enumerable rather
/// than a snapshot list.
/// </summary>
public sealed record XlsxStreamingExportSelection(
    XlsxExportRequest Request,
    IEnumerable<LegacyRecord> Rows);

/// <summary>
/// A defined name (named range) the exported workbook carries: a name bound to a
/// rectangular cell range on one sheet.
/// </summary>
public sealed record XlsxNamedRange(
    string Name,
    string SheetName,
    int FirstRow,
    int FirstColumn,
    int LastRow,
    int LastColumn);
