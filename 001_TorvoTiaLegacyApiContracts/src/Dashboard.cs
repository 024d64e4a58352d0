/*
 * Checks a request for one chart point's tooltip against the planner's resolved panel and the
 * displayed result, and builds the tooltip only when every check passes. Read checks, in order,
 * the scope, the point address, the element, the series, the drill-down level, the point and then
 * the layout. It returns the first failure as a diagnostic with a pointer path. The local Resolve
 * function matches label slots and then measure slots to the element's bindings, filling a
 * used-slot set that is also passed to the assembler's point validation.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Validated tooltip content for one selected chart point.
/// </summary>
public sealed record DashboardPointTooltip(
    DashboardResultScope Scope,
    string ElementId,
    string SeriesId,
    int PointIndex,
    string? PointId,
    string? DrillDownLevelId,
    ImmutableArray<DashboardTooltipLabel> Labels,
    ImmutableArray<DashboardTooltipMeasure> Measures);

/// <summary>
/// Pointer is a path such as "/point/seriesId" or "/result/elements/2/scope", Subject holds the
/// offending id or slot, and only Invalid sets ResultDiagnostic.
/// </summary>
public sealed record DashboardTooltipDiagnostic(
    DashboardTooltipIssue Issue, string Pointer, string? Subject = null,
    DashboardResultDiagnostic? ResultDiagnostic = null);

/// <summary>
/// Every value Read returns has exactly one of Tooltip and Diagnostic set.
/// </summary>
public sealed record DashboardTooltipRead(DashboardPointTooltip? Tooltip,
    DashboardTooltipDiagnostic? Diagnostic);

internal static class DashboardTooltipReader
{
    internal static DashboardTooltipRead Read(DashboardInteractionPlanner planner,
        DashboardResultScope expected, DashboardResult displayed,
        DashboardTooltipPoint? address, DashboardTooltipLayout layout)
    {
        // A null result makes the null-conditional yield null, and null != false is true, so a
        // missing result is rejected just like a default Elements array.
        if (displayed?.Elements.IsDefault != false) return Reject(DashboardTooltipIssue.MissingResult, "/result");
        // The expected scope must match the planner's selection, be the scope the result was
        // displayed with, and carry a valid snapshot revision.
        if (expected == null || expected.Selection != planner.Scope ||
            expected != displayed.Scope ||
            !OpaqueQueryToken.IsValid(expected.DataSnapshotRevision)) return Reject(
                DashboardTooltipIssue.ScopeMismatch, "/result/scope");
        // A point is addressed either by a non-negative index with no id or by a valid id with no
        // index, so index 3 together with id "p1" is rejected.
        if (address == null || !OpaqueQueryToken.IsValid(address.ElementId) ||
            !OpaqueQueryToken.IsValid(address.SeriesId) ||
            address.PointIndex is { } pointIndex &&
            (pointIndex < 0 || address.PointId != null) ||
            address.PointIndex is null && !OpaqueQueryToken.IsValid(address.PointId))
            return Reject(DashboardTooltipIssue.InvalidPointAddress, "/point");

        ResolvedDashboardElement? element = planner.Panel.Elements.FirstOrDefault(candidate =>
            candidate.Id == address.ElementId);
        if (element == null)  return Reject(DashboardTooltipIssue.UnknownElement,
            "/point/elementId", address.ElementId);
        // Take(2) is enough to tell none, exactly one and duplicates apart without reading the
        // whole list.
        DashboardElementObservation?[] exactElements = displayed.Elements.Where(candidate =>
            candidate?.ElementId == address.ElementId).Take(2).ToArray();
        if (exactElements.Length != 1) return Reject(exactElements.Length == 0
            ? DashboardTooltipIssue.UnknownElement : DashboardTooltipIssue.AmbiguousElement,
            "/point/elementId", address.ElementId);
        DashboardElementObservation? observedElement = exactElements[0];
        string elementBase = $"/result/elements/{displayed.Elements.IndexOf(observedElement)}";
        if (observedElement.Scope != expected) return Reject(
            DashboardTooltipIssue.ScopeMismatch, $"{elementBase}/scope", address.ElementId);
        if (observedElement.Series.IsDefault) return Reject(
            DashboardTooltipIssue.UnknownSeries, "/point/seriesId", address.SeriesId);
        DashboardSeriesObservation?[] exactSeries = observedElement.Series.Where(candidate =>
            candidate?.Id == address.SeriesId).Take(2).ToArray();
        if (exactSeries.Length != 1) return Reject(exactSeries.Length == 0
            ? DashboardTooltipIssue.UnknownSeries : DashboardTooltipIssue.AmbiguousSeries,
            "/point/seriesId", address.SeriesId);
        DashboardSeriesObservation observedSeries = exactSeries[0];
        // An empty series is rejected, and so is an index past the end, such as 5 in a five-point
        // series, before any element access below.
        if (observedSeries.Points.IsDefaultOrEmpty || address.PointIndex is { } sourceIndex &&
            sourceIndex >= observedSeries.Points.Length) return Reject(
                DashboardTooltipIssue.UnknownPoint, "/point");
        string seriesBase = $"{elementBase}/series/{observedElement.Series.IndexOf(observedSeries)}";
        string? levelId = observedSeries.DrillDownLevelId;
        // A series level must name one of the element's levels, and a series with no level is
        // allowed only when the element defines none; a failure here is reported as an invalid
        // result.
        if (levelId != null && !element.DrillDownLevels.Any(level => level.Id == levelId)
            || levelId is null && !element.DrillDownLevels.IsEmpty) return Invalid(new(
                DashboardResultIssue.InvalidDrillDownLevel, $"{seriesBase}/drillDownLevelId",
                observedSeries.DrillDownLevelId));
        int index = address.PointIndex ?? -1;
        // When only an index is given, that point's own id is read so the lookup below can still
        // find another point sharing it: with points[2] and points[4] both "a", index 2 yields
        // AmbiguousPoint.
        string? pointId = address.PointId ?? (index < 0 ? null :
            observedSeries.Points[index]?.Id);
        if (pointId != null)
        {
            // The index is recomputed from the id: the first match is kept and a second match
            // rejects the request.
            index = -1;
            for (int i = 0; i < observedSeries.Points.Length; i++)
                if (observedSeries.Points[i]?.Id == pointId)
                    if (index >= 0) return Reject(DashboardTooltipIssue.AmbiguousPoint,
                        "/point", pointId);
                    else index = i;
        }
        // Index -1 means the id matched no point; a null entry at a valid index is also unknown.
        if (index < 0 || observedSeries.Points[index] is not { } point) return Reject(
            DashboardTooltipIssue.UnknownPoint, "/point", pointId);
        // Label slots may be empty, but at least one measure slot is required.
        if (layout == null || layout.LabelSlots.IsDefault || layout.MeasureSlots.IsDefaultOrEmpty)
            return Reject(DashboardTooltipIssue.InvalidLayout, "/layout");

        var bindings = element.Bindings.ToDictionary(binding => binding.Slot, StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Labels are resolved before measures, so a slot listed in both is reported as a duplicate
        // under the measure path.
        DashboardTooltipDiagnostic? rejected = Resolve(layout.LabelSlots,
            "/layout/labelSlots", false, out var labelBindings);
        if (rejected != null) return new(null, rejected);
        rejected = Resolve(layout.MeasureSlots, "/layout/measureSlots", true, out var measureBindings);
        if (rejected != null) return new(null, rejected);

        // Validate the complete selected row before returning any partial tooltip content.
        string pointBase = $"{seriesBase}/points/{index}";
        // A failure from the assembler's point check is wrapped by Invalid and keeps its own
        // pointer under this point's path.
        if (DashboardResultAssembler.ValidatePoint(point, bindings, expected, pointBase, used) is { } diagnostic)
            return Invalid(diagnostic);
        // Label values and measure aggregates below are looked up in this map by slot name.
        var cells = point.Bindings.ToDictionary(cell => cell.Slot, StringComparer.Ordinal);
        var tooltip = new DashboardPointTooltip(expected, element.Id, observedSeries.Id, index,
            point.Id, observedSeries.DrillDownLevelId,
            [.. labelBindings.Select(binding =>
            {
                var field = binding.Field!;
                // The label text falls back to the field name when the field has no localized
                // label.
                return new DashboardTooltipLabel(binding.Slot, binding.Attribute!.Value,
                    field.LocalizedLabel ?? field.Name, binding.Type, cells[binding.Slot].FieldValue.Value);
            })], [.. measureBindings.Select(binding =>
            {
                var measure = binding.Measure!.Definition;
                return new DashboardTooltipMeasure(binding.Slot, measure.Id, measure.Revision,
                    measure.ResultType, measure.Precision, cells[binding.Slot].Aggregate);
            })]);
        return new(tooltip, null);

        // Each slot must be a valid token bound in the element, to a measure when measure is true
        // or to a field otherwise; on failure resolved stays default.
        DashboardTooltipDiagnostic? Resolve(ImmutableArray<string> slots, string path,
            bool measure, out ImmutableArray<ResolvedDashboardBinding> resolved)
        {
            resolved = default;
            // The builder's capacity is set to the slot count, so MoveToImmutable below succeeds
            // only after every slot has been added.
            var result = ImmutableArray.CreateBuilder<ResolvedDashboardBinding>(slots.Length);
            for (int i = 0; i < slots.Length; i++)
            {
                string slot = slots[i], slotPath = $"{path}/{i}";
                if (!OpaqueQueryToken.IsValid(slot) || !bindings.TryGetValue(slot, out var binding) ||
                    (measure ? binding.Measure == null : binding.Field == null))
                    return new(DashboardTooltipIssue.UnsupportedSlot, slotPath, slot);
                // The used set is shared by both calls, so a slot can appear only once across
                // labels and measures together.
                if (!used.Add(slot)) return new(DashboardTooltipIssue.DuplicateSlot, slotPath, slot);
                result.Add(binding);
            }
            resolved = result.MoveToImmutable();
            return null;
        }
    }

    private static DashboardTooltipRead Reject(DashboardTooltipIssue issue,
        string pointer, string? subject = null)
    {
        return new(null, new(issue, pointer, subject));
    }
    /// <summary>
    /// Result-level failures all point at "/result", and the detailed location is carried in the
    /// nested diagnostic.
    /// </summary>
    private static DashboardTooltipRead Invalid(DashboardResultDiagnostic diagnostic)
    {
        return new(null, new(DashboardTooltipIssue.InvalidResult, "/result",
            ResultDiagnostic: diagnostic));
    }
}
