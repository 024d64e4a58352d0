/*
 * Exports one dashboard element's data as a workbook. It first checks that the result exists, that
 * its scope matches the planner's, and that the element id is known. It then lets the planner
 * reassemble the result before building columns: Series, Point, one column per element binding,
 * and an extra "(selected rows)" count after each measure binding. The columnBySlot map is shared
 * by BindChart and ReadRows, so a slot resolves to the same column index in the header, the chart
 * and every row. Any failure returns a null workbook with a diagnostic that carries a path such as
 * "/chart/valueSlots/1".
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Typed workbook export for a data-bearing result element.</summary>
internal static class DashboardElementXlsxExport
{
  internal static DashboardElementXlsxResult Write(
    DashboardInteractionPlanner planner,
    DashboardResultScope expected,
    DashboardResult result,
    string elementId,
    DashboardElementXlsxChart? chart,
    int? maxDataRowsPerSheet)
  {
    if (result is null)
    {
      return new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.MissingResult,
          "/result",
          null,
          null));
    }

    // The expected scope must carry the planner's own selection scope, and the result's scope must
    // compare equal to it with the type's != operator; otherwise the result belongs to a different
    // selection.
    if (expected is null
      || expected.Selection != planner.Scope
      || result.Scope != expected)
    {
      return new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.ScopeMismatch,
          "/result/scope",
          null,
          null));
    }

    var element = planner.Panel.Elements.FirstOrDefault(item => item.Id == elementId);

    if (element is null)
    {
      return new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.UnknownElement,
          "/elementId",
          null,
          null));
    }

    // The rows are taken from the reassembled result under the expected data snapshot revision,
    // not from result.Elements as received.
    var assembled = planner.AssembleResult(expected.DataSnapshotRevision, result.Elements);

    if (assembled.Diagnostic is { } resultDiagnostic)
    {
      return new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.InvalidResult,
          "/result",
          resultDiagnostic,
          null));
    }

    // First throws if the assembled result has no entry for this element id.
    var observed = assembled.Result.Elements.First(item =>
      item.ElementId == element.Id);
    var columns = new List<XlsxExport.BoundSheetColumn>(2)
    {
      new(
        "Series",
        LegacyFieldType.Text,
        false,
        null),
      new(
        "Point",
        LegacyFieldType.Integer,
        true,
        null)
    };
    var columnBySlot = new Dictionary<string, int>(
      element.Bindings.Length,
      StringComparer.Ordinal);

    foreach (var binding in element.Bindings)
    {
      // The slot maps to its value column, recorded before the column is added. Dictionary.Add
      // throws on a repeated slot name. For bindings "a" (measure) and "b", "a" maps to 2, its
      // count column sits at 3, and "b" maps to 4.
      columnBySlot.Add(binding.Slot, columns.Count);
      columns.Add(new XlsxExport.BoundSheetColumn(
        binding.Slot,
        binding.Type,
        true,
        binding.Attribute?.AttributeId));

      if (binding.Measure is not null)
      {
        columns.Add(new XlsxExport.BoundSheetColumn(
          binding.Slot + " (selected rows)",
          LegacyFieldType.Integer,
          true,
          null));
      }
    }

    XlsxExport.BoundChart? workbookChart = null;

    // A row limit per sheet without a chart is reported as an invalid chart binding.
    if (chart is null && maxDataRowsPerSheet is not null)
    {
      return new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.InvalidChartBinding,
          "/chart",
          null,
          null));
    }

    if (chart is not null)
    {
      var diagnostic = BindChart(chart, columnBySlot, columns, out workbookChart);

      if (diagnostic is not null)
      {
        return new DashboardElementXlsxResult(null, diagnostic);
      }
    }

    // Series with no points produce a row only when no chart is requested.
    var rows = ReadRows(observed.Series, columnBySlot, columns.Count, chart == null);
    var workbook = XlsxExport.WriteBoundSheet(
      "Data",
      columns,
      rows,
      workbookChart,
      maxDataRowsPerSheet,
      false);

    return workbook.Diagnostic is null
      ? new DashboardElementXlsxResult(
        workbook.Xlsx,
        null)
      : new DashboardElementXlsxResult(
        null,
        new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.WorkbookRejected,
          "/result",
          null,
          workbook.Diagnostic));
  }

  private static DashboardElementXlsxDiagnostic? BindChart(
    DashboardElementXlsxChart chart,
    Dictionary<string, int> columnBySlot,
    List<XlsxExport.BoundSheetColumn> columns,
    out XlsxExport.BoundChart? bound)
  {
    bound = null;

    // Only binding slots are in the map, so the Series and Point columns can never be chosen as
    // the category.
    if (chart.CategorySlot is null
      || !columnBySlot.TryGetValue(chart.CategorySlot, out var category))
    {
      return new DashboardElementXlsxDiagnostic(
        DashboardElementXlsxIssue.InvalidChartBinding,
        "/chart/categorySlot",
        null,
        null);
    }

    if (chart.ValueSlots.IsDefaultOrEmpty)
    {
      return new DashboardElementXlsxDiagnostic(
        DashboardElementXlsxIssue.InvalidChartBinding,
        "/chart/valueSlots",
        null,
        null);
    }

    var seenValues = new HashSet<int>();
    var values = ImmutableArray.CreateBuilder<int>(chart.ValueSlots.Length);

    for (var index = 0; index < chart.ValueSlots.Length; index++)
    {
      var slot = chart.ValueSlots[index];

      // Each value slot must name a known binding, have a type that XlsxExport.IsChartValueType
      // accepts, and not repeat an earlier slot's column. The failing index goes into the
      // diagnostic path.
      if (slot is null
        || !columnBySlot.TryGetValue(slot, out var column)
        || !XlsxExport.IsChartValueType(columns[column].Type)
        || !seenValues.Add(column))
      {
        return new DashboardElementXlsxDiagnostic(
          DashboardElementXlsxIssue.InvalidChartBinding,
          $"/chart/valueSlots/{index.ToString(
            System.Globalization.CultureInfo.InvariantCulture)}",
          null,
          null);
      }

      values.Add(column);
    }

    bound = new XlsxExport.BoundChart(category, values.MoveToImmutable());

    return null;
  }

  private static IEnumerable<LegacyValue?[]> ReadRows(
    ImmutableArray<DashboardSeriesObservation> series,
    Dictionary<string, int> columnBySlot,
    int columnCount,
    bool includeEmptySeries)
  {
    // One array is reused and yielded again for every row, so a consumer must finish with each row
    // before asking for the next.
    var values = new LegacyValue?[columnCount];

    foreach (var item in series)
    {
      values[0] = LegacyValue.FromText(item.Id);

      if (item.Points.IsEmpty)
      {
        if (!includeEmptySeries)
        {
          continue;
        }

        // An empty series yields its id with every other column, Point included, set to default.
        Array.Fill<LegacyValue?>(values, default(LegacyValue), 1, values.Length - 1);
        yield return values;

        continue;
      }

      for (var row = 0; row < item.Points.Length; row++)
      {
        // Point numbers are 1-based in point order.
        values[1] = LegacyValue.FromInteger(row + 1);
        var point = item.Points[row];

        foreach (var binding in point.Bindings)
        {
          var index = columnBySlot[binding.Slot];

          if (binding.Aggregate is { } aggregate)
          {
            values[index] = aggregate.Value;
            // The selected-row count goes to index + 1, which is the count column added after each
            // measure binding.
            values[index + 1] = LegacyValue.FromInteger(
              aggregate.SelectedRowCount.Value);
          }
          else
          {
            values[index] = binding.FieldValue;
          }
        }

        yield return values;
      }
    }
  }
}
