/*
 * Turns a dashboard result into a pivot table for one panel element, or returns a diagnostic
 * naming the first problem found and a path to it. Read checks the result, scope, layout and
 * element, then BindSlots resolves the row, column and measure slots against the element's
 * bindings. One used-slot set is shared across all three calls, so a slot may appear on only one
 * axis. Each point of the element's series is then keyed by its row and column values.
 * AxisKeyComparer orders those keys by field type, and CanonicalDecimal makes equal decimals share
 * one key.
 */
namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;
using System.Collections;

internal static class DashboardPivotReader
{
  internal static DashboardPivotRead Read(DashboardInteractionPlanner planner, DashboardResultScope expected,
                                          DashboardResult result, DashboardPivotLayout layout)
  {
    if (result is null)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.MissingResult, "/result", null));
    }

    // The scope must be present, must select the planner's own scope and must equal the scope the
    // result reports.
    if (expected is null || expected.Selection != planner.Scope || expected != result.Scope)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.ScopeMismatch,
                                                                      "/result/scope", null));
    }

    if (layout is null)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.InvalidLayout, "/layout", null));
    }

    var element = planner.Panel.Elements.FirstOrDefault(item => item.Id == layout.ElementId);
    if (element is null)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.UnknownElement,
                                                                      "/layout/elementId", layout.ElementId));
    }

    if (!element.Schema.SupportsPivot)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.PivotNotPublished,
                                                                      "/layout/elementId", layout.ElementId));
    }

    // ToDictionary throws if two bindings share a slot name under ordinal comparison.
    var bindings = element.Bindings.ToDictionary(binding => binding.Slot, StringComparer.Ordinal);
    var usedSlots = new HashSet<string>(StringComparer.Ordinal);

    // Rows bind first, then columns, then measures, so a repeated slot is reported at its later
    // position.
    var rowDiagnostic = BindSlots(layout.RowSlots, "/layout/rowSlots", false, bindings, usedSlots, out var rowSlots);
    if (rowDiagnostic is not null)
    {
      return new DashboardPivotRead(null, rowDiagnostic);
    }

    var columnDiagnostic = BindSlots(layout.ColumnSlots, "/layout/columnSlots", false, bindings, usedSlots, out var columnSlots);
    if (columnDiagnostic is not null)
    {
      return new DashboardPivotRead(null, columnDiagnostic);
    }

    var measureDiagnostic = BindSlots(layout.MeasureSlots, "/layout/measureSlots", true, bindings, usedSlots, out var measureSlots);
    if (measureDiagnostic is not null)
    {
      return new DashboardPivotRead(null, measureDiagnostic);
    }

    // The result is reassembled against the expected snapshot revision, and any diagnostic from
    // that step is wrapped as InvalidResult.
    var assembly = planner.AssembleResult(expected.DataSnapshotRevision, result.Elements);
    var holesDiagnostic = assembly.Diagnostic;
    if (holesDiagnostic is not null)
    {
      return new DashboardPivotRead(null, new DashboardPivotDiagnostic(DashboardPivotIssue.InvalidResult, "/result",
                                                                      null, holesDiagnostic));
    }

    // First throws if the assembled result lacks this element.
    var observedElement = assembly.Result.Elements.First(item => item.ElementId == element.Id);
    var columnKeys = new SortedDictionary<DashboardPivotKey, int>(new AxisKeyComparer(columnSlots));
    var cellsByRow = new SortedDictionary<DashboardPivotKey, Dictionary<int, DashboardPivotCell>>(new AxisKeyComparer(rowSlots));
    var observed = new Dictionary<string, DashboardBindingObservation>(bindings.Count, StringComparer.Ordinal);
    for (var serieIndex = 0; serieIndex < observedElement.Series.Length; serieIndex++)
    {
      var serie = observedElement.Series[serieIndex];
      for (var pointIndex = 0; pointIndex < serie.Points.Length; pointIndex++)
      {
        // The map is cleared and refilled for each point, and Add throws if one point lists the
        // same slot twice.
        observed.Clear();
        foreach (var observation in serie.Points[pointIndex].Bindings)
        {
          observed.Add(observation.Slot, observation);
        }

        // Indexing observed throws if a point lacks any bound row or column slot.
        var rowKey = ReadKey(rowSlots, observed);
        var columnKey = ReadKey(columnSlots, observed);
        if (!cellsByRow.TryGetValue(rowKey, out var row))
        {
          cellsByRow.Add(rowKey, row = []);
        }

        // A new column takes the next index in arrival order, so keys seen as B then A get 0 and
        // 1.
        if (!columnKeys.TryGetValue(columnKey, out var columnIndex))
        {
          columnIndex = columnKeys.Count;
          columnKeys.Add(columnKey, columnIndex);
        }

        var values = measureSlots.Select(slot => observed[slot.Slot].Aggregate).ToImmutableArray();
        // Two points with the same row and column keys collide here and stop the read with
        // DuplicateIntersection.
        if (!row.TryAdd(columnIndex, new DashboardPivotCell(values)))
        {
          var path = FormattableString.Invariant($"/result/elements/{result.Elements.IndexOf(observedElement)}/series/{serieIndex}/points/{pointIndex}");
          return new DashboardPivotRead(
            null,
            new DashboardPivotDiagnostic(DashboardPivotIssue.DuplicateIntersection, path, element.Id)
          );
        }
      }
    }

    // This maps arrival index to sorted position: with arrivals B=0 and A=1, the sorted walk gives
    // columns[1]=0 and columns[0]=1.
    var columns = new int[columnKeys.Count];
    var columnBuilder = ImmutableArray.CreateBuilder<DashboardPivotKey>(columnKeys.Count);
    foreach (var (key, index) in columnKeys)
    {
      columns[index] = columnBuilder.Count;
      columnBuilder.Add(key);
    }

    // Rows come out in sorted key order and each cell is rekeyed to its sorted column position;
    // intersections with no point have no cell.
    var pivotRows = cellsByRow.Select(row => new DashboardPivotRow(row.Key, row.Value.ToImmutableSortedDictionary(cell => columns[cell.Key], cell => cell.Value))).ToImmutableArray();

    var rowAxisSlots = rowSlots.Select(DescribeAxisSlot).ToImmutableArray();
    var columnAxisSlots = columnSlots.Select(DescribeAxisSlot).ToImmutableArray();
    var measures = measureSlots.Select(DescribeMeasureSlot).ToImmutableArray();
    var table = new DashboardPivotTable(expected, element.Id, rowAxisSlots, columnAxisSlots,
                                       measures, columnBuilder.MoveToImmutable(), pivotRows);
    return new DashboardPivotRead(table, null);
  }

  private static DashboardPivotDiagnostic? BindSlots(ImmutableArray<string> slots, string path, bool measure,
                                                     Dictionary<string, ResolvedDashboardBinding> bindings, HashSet<string> used,
                                                     out ImmutableArray<ResolvedDashboardBinding> resolved)
  {
    resolved = default;
    // A default or empty slot list is rejected for every axis, so each axis needs at least one
    // slot.
    if (slots.IsDefaultOrEmpty)
    {
      return new DashboardPivotDiagnostic(DashboardPivotIssue.InvalidLayout, path, null);
    }

    var builder = ImmutableArray.CreateBuilder<ResolvedDashboardBinding>(slots.Length);
    for (var index = 0; index < slots.Length; index++)
    {
      var slot = slots[index];
      var slotPath = FormattableString.Invariant($"{path}/{index}");
      // A slot must be a valid token bound on this element, and must carry a Measure when it is a
      // measure slot or a Field when it is an axis slot.
      if (!OpaqueQueryToken.IsValid(slot) || !bindings.TryGetValue(slot, out var binding) ||
          (measure ? binding.Measure is null : binding.Field is null))
      {
        return new DashboardPivotDiagnostic(DashboardPivotIssue.IncompatibleSlot, slotPath, slot);
      }

      // Compatibility is checked first, so a repeated slot that is also incompatible is reported
      // as IncompatibleSlot.
      if (!used.Add(slot))
      {
        return new DashboardPivotDiagnostic(DashboardPivotIssue.DuplicateSlot, slotPath, slot);
      }

      builder.Add(binding);
    }

    resolved = builder.MoveToImmutable();
    return null;
  }

  /// <summary>
  /// Only axis bindings reach here, and BindSlots has already required a non-null Field for them.
  /// </summary>
  private static DashboardPivotAxisSlot DescribeAxisSlot(ResolvedDashboardBinding binding) =>
      new(binding.Slot, binding.Attribute.Value, binding.Type, binding.Field.Nullable);

  /// <summary>
  /// Only measure bindings reach here, and BindSlots has already required a non-null Measure for
  /// them.
  /// </summary>
  private static DashboardPivotMeasureSlot DescribeMeasureSlot(ResolvedDashboardBinding binding)
  {
    var measure = binding.Measure.Definition;
    return new DashboardPivotMeasureSlot(binding.Slot, measure.Id, measure.Revision, measure.ResultType, measure.Precision);
  }

  /// <summary>
  /// Key values follow slot order; non-null decimals are canonicalised so that "1.50" and "1.5"
  /// give equal keys.
  /// </summary>
  private static DashboardPivotKey ReadKey(ImmutableArray<ResolvedDashboardBinding> slots, Dictionary<string, DashboardBindingObservation> observed)
  {
    var values = ImmutableArray.CreateBuilder<LegacyValue>(slots.Length);
    foreach (var slot in slots)
    {
      var value = observed[slot.Slot].FieldValue.Value;
      values.Add(slot.Type == LegacyFieldType.Decimal && !value.IsNull
                     ? LegacyValue.FromText(CanonicalDecimal(value.GetString()))
                     : value);
    }

    return new DashboardPivotKey(values.MoveToImmutable());
  }

  /// <summary>
  /// Strips the sign, leading integer zeros and trailing fraction zeros: "-007.500" becomes "-7.5"
  /// and ".25" becomes "0.25". A zero value returns "0" without its sign, so "-0.0" also gives "0".
  /// The input must be non-empty, because the first character is read.
  /// </summary>
  private static string CanonicalDecimal(string value)
  {
    var negative = value[0] == '-';
    var unsigned = value.AsSpan(negative ? 1 : 0);
    var dot = unsigned.IndexOf('.');
    var integerPart = (dot < 0 ? unsigned : unsigned[..dot]).TrimStart('0');
    var fraction = dot < 0 ? default : unsigned[(dot + 1)..].TrimEnd('0');
    if (integerPart.IsEmpty && fraction.IsEmpty)
    {
      return "0";
    }

    if (integerPart.IsEmpty)
    {
      integerPart = "0".AsSpan();
    }

    var sign = negative ? "-" : string.Empty;
    return fraction.IsEmpty
               ? string.Concat(sign, integerPart)
               : string.Concat(sign, integerPart, ".".AsSpan(), fraction);
  }

  /// <summary>
  /// Keys are compared slot by slot, and the first slot that differs decides the order.
  /// </summary>
  private sealed class AxisKeyComparer(ImmutableArray<ResolvedDashboardBinding> slots) : IComparer<DashboardPivotKey>
  {
    public int Compare(DashboardPivotKey left, DashboardPivotKey right)
    {
      for (var index = 0; index < slots.Length; index++)
      {
        var comparison = CompareValue(left.Values[index], right.Values[index], slots[index].Type);
        if (comparison != 0)
        {
          return comparison;
        }
      }

      return 0;
    }

    private static int CompareValue(LegacyValue left, LegacyValue right, LegacyFieldType type)
    {
      // Nulls sort first: a null left against a non-null right gives false.CompareTo(true) = -1,
      // and two nulls compare equal.
      if (left.IsNull || right.IsNull)
      {
        return right.IsNull.CompareTo(left.IsNull);
      }

      // Integers and references compare numerically, and booleans put false before true. Decimals
      // use the canonical text, and any other type compares by ordinal text.
      return type switch
      {
        LegacyFieldType.Integer or LegacyFieldType.Reference =>
            left.GetInteger()!.Value.CompareTo(right.GetInteger()!.Value),
        LegacyFieldType.Boolean => left.GetBoolean()!.Value.CompareTo(right.GetBoolean()!.Value),
        LegacyFieldType.Decimal => CompareDecimal(left.GetString(), right.GetString()),
        _ => string.CompareOrdinal(left.GetString(), right.GetString())
      };
    }

    /// <summary>
    /// Relies on the canonical form from CanonicalDecimal, with no leading or trailing zeros and no
    /// "-0". The sign decides first, then the count of integer characters, and equal counts fall
    /// back to ordinal text.
    /// </summary>
    private static int CompareDecimal(string left, string right)
    {
      var leftNegative = left[0] == '-';
      if (leftNegative != (right[0] == '-'))
      {
        return leftNegative ? -1 : 1;
      }

      var leftDot = left.IndexOf('.');
      var rightDot = right.IndexOf('.');
      // "12" and "12.5" tie here at two integer characters, and ordinal order then puts the
      // shorter "12" first. For "-3" against "-12", the lengths 2 and 3 give -1, which the flip
      // below turns into 1.
      var comparison = (leftDot < 0 ? left.Length : leftDot).CompareTo(rightDot < 0 ? right.Length : rightDot);
      if (comparison == 0)
      {
        comparison = string.CompareOrdinal(left, right);
      }

      return leftNegative ? -Math.Sign(comparison) : comparison;
    }
  }
}
