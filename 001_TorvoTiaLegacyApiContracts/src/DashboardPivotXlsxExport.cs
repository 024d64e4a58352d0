/*
 * Turns a dashboard pivot read into a one-sheet XLSX workbook through XlsxExport.WriteBoundGrid,
 * or returns a diagnostic instead. Write passes on any diagnostic already in the read, then checks
 * the sheet's width and height before streaming rows. ReadRows yields one header row per column
 * slot, then a header row of measure names, then one row per data row. Row-key values fill the
 * leftmost columns, and each column key gets a block of adjacent columns, one per measure.
 */
namespace TorvoTia.LegacyApi.Contracts;

internal static class DashboardPivotXlsxExport
{
    private const string SheetName = "Pivot";
    private const int MaxFixedDecimalScale = 30;
    private const long MaxBodyCells = 16384L;
    private const long MaxRows = 1048576L;

    internal static DashboardPivotXlsxResult Write(
        DashboardPivotRead read)
    {
        var diagnostic = read.Diagnostic;
        if (diagnostic is not null)
        {
            return new DashboardPivotXlsxResult(null, diagnostic, null);
        }
        var table = read.Table;
        // This sum is the sheet width in columns, not a cell count. For example, 2 row slots plus
        // 4 column keys × 3 measures gives 2 + 12 = 14 columns.
        var bodyCellCount =
            (long)table.RowSlots.Length +
            ((long)table.Columns.Length * table.MeasureSlots.Length);
        // 16384 is the XLSX column limit. The diagnostic reports one past the limit, not the
        // actual width.
        if (bodyCellCount > MaxBodyCells)
        {
            return new DashboardPivotXlsxResult(
                null,
                null,
                new XlsxExportDiagnostic(
                    XlsxExportIssue.TooManyCellsPerSheet,
                    null,
                    (int)(MaxBodyCells + 1),
                    null) { SheetName = SheetName });
        }
        // The height is one header row per column slot, plus one measure header row, plus the data
        // rows. It must fit the 1048576-row sheet limit.
        if (table.ColumnSlots.Length + 1L + table.Rows.Length >
            MaxRows)
        {
            return new DashboardPivotXlsxResult(
                null,
                null,
                new XlsxExportDiagnostic(
                    XlsxExportIssue.TooManyCellsPerSheet,
                    (int)(MaxRows + 1),
                    null,
                    null) { SheetName = SheetName });
        }
        var raw = XlsxExport.WriteBoundGrid(
            SheetName,
            (int)bodyCellCount,
            ReadRows(table));
        return new DashboardPivotXlsxResult(
            raw.Xlsx,
            PivotDiagnostic: null,
            raw.Diagnostic);
    }

    private static IEnumerable<IEnumerable<XlsxExport.BoundGridCell>> ReadRows(
        DashboardPivotTable table)
    {
        for (var slotIndex = 0; slotIndex < table.ColumnSlots.Length; slotIndex++)
        {
            yield return ReadColumnHeader(table, slotIndex);
        }
        yield return ReadMeasureHeader(table);
        // Formats are built once per measure. Scale 2 gives "0.00" and scale 0 gives "0". Any
        // other precision, including a scale above 30, gives no format.
        var formats = table.MeasureSlots.Select(measure => measure.Precision is { Scale: > 0 and var scale }
            ? scale <= MaxFixedDecimalScale
                ? "0." + new string('0', measure.Precision.Scale)
                : null
            : measure.Precision is { Scale: 0 }
                ? "0"
                : null).ToArray();
        foreach (var row in table.Rows)
        {
            yield return ReadDataRow(table, row, formats);
        }
    }

    private static IEnumerable<XlsxExport.BoundGridCell> ReadDataRow(
        DashboardPivotTable table,
        DashboardPivotRow row,
        string?[] formats)
    {
        for (var slotIndex = 0; slotIndex < table.RowSlots.Length; slotIndex++)
        {
            var slot = table.RowSlots[slotIndex];
            yield return new XlsxExport.BoundGridCell(
                slotIndex + 1,
                slot.Type,
                row.Key.Values[slotIndex],
                slot.Attribute.AttributeId);
        }
        foreach (var (columnIndex, cell) in row.Cells)
        {
            // Columns are 1-based. With 2 row slots and 3 measures, column key 1 starts at 2 + 1×3
            // + 1 = 6, so its measures land in columns 6 to 8.
            var bodyColumn = table.RowSlots.Length +
                (columnIndex * table.MeasureSlots.Length) + 1;
            for (var measureIndex = 0; measureIndex < cell.Measures.Length; measureIndex++)
            {
                var value = cell.Measures[measureIndex].Value.Value;
                // Null values become the literal text NULL rather than an empty cell.
                if (value.IsNull)
                {
                    yield return Text(bodyColumn + measureIndex, "NULL");
                    continue;
                }
                // Scales above 30 have no fixed format, so the value is written with the Text type
                // instead of the measure's own type.
                if (table.MeasureSlots[measureIndex].Precision is { Scale: > MaxFixedDecimalScale })
                {
                    yield return new XlsxExport.BoundGridCell(
                        bodyColumn + measureIndex,
                        LegacyFieldType.Text,
                        value);
                    continue;
                }
                yield return new XlsxExport.BoundGridCell(
                    bodyColumn + measureIndex,
                    table.MeasureSlots[measureIndex].Type,
                    value,
                    NumberFormat: formats[measureIndex]);
            }
        }
    }

    private static XlsxExport.BoundGridCell Text(int column, string value) =>
        new(column, LegacyFieldType.Text, LegacyValue.FromText(value));

    private static IEnumerable<XlsxExport.BoundGridCell> ReadColumnHeader(
        DashboardPivotTable table,
        int slotIndex)
    {
        var slot = table.ColumnSlots[slotIndex];
        // The slot label sits in the last row-key column, just left of the first body column.
        yield return Text(table.RowSlots.Length, slot.Slot);
        var header = table.RowSlots.Length + 1;
        // Each key value repeats once per measure, so every column in its block carries the key.
        // With 3 measures, the first key fills columns n+1 to n+3.
        foreach (var key in table.Columns)
        {
            for (var measureIndex = 0; measureIndex < table.MeasureSlots.Length; measureIndex++)
            {
                yield return new XlsxExport.BoundGridCell(
                    header++,
                    slot.Type,
                    key.Values[slotIndex],
                    slot.Attribute.AttributeId);
            }
        }
    }

    private static IEnumerable<XlsxExport.BoundGridCell> ReadMeasureHeader(
        DashboardPivotTable table)
    {
        // Row-slot names head the key columns. Measure names then repeat for each column key, in
        // the same order ReadDataRow places the values.
        var column = 1;
        foreach (var slot in table.RowSlots)
        {
            yield return Text(column++, slot.Slot);
        }
        for (var columnIndex = 0; columnIndex < table.Columns.Length; columnIndex++)
        {
            foreach (var measure in table.MeasureSlots)
            {
                yield return Text(column++, measure.Slot);
            }
        }
    }
}
