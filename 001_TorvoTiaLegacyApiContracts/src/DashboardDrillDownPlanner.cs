/*
 * Checks a drill-down request on a dashboard chart point against the resolved panel definition and
 * the current result. On success it returns a plan for the next drill-down level. Plan runs its
 * checks in a fixed order and stops at the first failure, so each call returns one diagnostic at
 * most. A diagnostic holds an issue, a JSON-pointer-style path into the request and an optional
 * subject id. A successful plan holds the current scope, the requested point, the definition of
 * the next level and the key values for every level up to the point's own level.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardDrillDownDiagnostic(
    DashboardDrillDownIssue Issue,
    string Pointer,
    string? Subject = null);

public sealed record DashboardDrillDownPlanning(
    DashboardDrillDownPlan? Plan,
    DashboardDrillDownDiagnostic? Diagnostic);

internal static class DashboardDrillDownPlanner
{
    internal static DashboardDrillDownPlanning Plan(
        ResolvedDashboardRevision panel,
        DashboardInteractionScope? activeSelection,
        DashboardResultScope? current,
        DashboardDrillDownSelection? selection)
    {
        // This rejects a null selection, a null result and a result whose Elements array is
        // default (uninitialized). The pattern also binds result for the later checks.
        if (selection?.Result is not { Elements.IsDefault: false } result)
        {
            return Reject(DashboardDrillDownIssue.MissingResult, "/result");
        }

        // The result counts as current only if its scope equals the current scope, that scope
        // belongs to the active interaction selection, and its snapshot revision is a valid token.
        // Records compare by value, so equal but distinct instances pass.
        if (current is null
            || current.Selection != activeSelection
            || current != result.Scope
            || !OpaqueQueryToken.IsValid(current.DataSnapshotRevision))
        {
            return Reject(
                DashboardDrillDownIssue.StaleResult,
                "/result/scope");
        }

        DashboardDrillDownPoint? point = selection.Point;
        if (point is null)
        {
            return Reject(DashboardDrillDownIssue.MissingPoint, "/point");
        }

        ResolvedDashboardElement? element = panel.Elements
            .FirstOrDefault(candidate => candidate.Id == point.ElementId);
        if (element is null)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownElement,
                "/point/elementId",
                point.ElementId);
        }

        DashboardElementObservation? observedElement = null;
        // Null entries are skipped. A second observation with the same element id is rejected
        // rather than silently choosing one.
        foreach (DashboardElementObservation? observation in result.Elements)
        {
            if (observation is not null
                && observation.ElementId == point.ElementId)
            {
                if (observedElement is not null)
                {
                    return Reject(
                        DashboardDrillDownIssue.DuplicateElement,
                        "/point/elementId",
                        point.ElementId);
                }

                observedElement = observation;
            }
        }
        if (observedElement is null)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownElement,
                "/point/elementId",
                point.ElementId);
        }
        // The element's own scope must also match current, which catches element data left over
        // from an earlier query under an otherwise current result.
        if (observedElement.Scope != current)
        {
            return Reject(
                DashboardDrillDownIssue.StaleResult,
                "/result/elements",
                point.ElementId);
        }
        if (element.DrillDownLevels.IsEmpty)
        {
            return Reject(
                DashboardDrillDownIssue.HierarchyNotPublished,
                "/point/elementId",
                point.ElementId);
        }
        // A default ImmutableArray throws when enumerated, so this is checked before the loop.
        if (observedElement.Series.IsDefault)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownSeries,
                "/point/seriesId",
                point.SeriesId);
        }

        DashboardSeriesObservation? observedSeries = null;
        foreach (DashboardSeriesObservation? observation
            in observedElement.Series)
        {
            if (observation is not null
                && observation.Id == point.SeriesId)
            {
                if (observedSeries is not null)
                {
                    return Reject(
                        DashboardDrillDownIssue.DuplicateSeries,
                        "/point/seriesId",
                        point.SeriesId);
                }

                observedSeries = observation;
            }
        }
        if (observedSeries is null)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownSeries,
                "/point/seriesId",
                point.SeriesId);
        }
        // For example, with 3 points only indexes 0 to 2 pass, and -1 or 3 is rejected.
        if (observedSeries.Points.IsDefault
            || point.PointIndex < 0
            || point.PointIndex >= observedSeries.Points.Length)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownPoint,
                "/point/pointIndex");
        }

        DashboardPointObservation? observedPoint =
            observedSeries.Points[point.PointIndex];
        // The `!= false` form rejects both a null point (the comparison yields null) and default
        // Bindings (true).
        if (observedPoint?.Bindings.IsDefault != false)
        {
            return Reject(
                DashboardDrillDownIssue.UnknownPoint,
                "/point/pointIndex");
        }

        // This is a linear search; levelIndex ends equal to Length when no level has the requested
        // id.
        int levelIndex = 0;
        while (levelIndex < element.DrillDownLevels.Length
            && element.DrillDownLevels[levelIndex].Id != point.LevelId)
        {
            levelIndex++;
        }
        // The series must also have been computed at the requested level; otherwise the point
        // belongs to a different level of the hierarchy.
        if (levelIndex == element.DrillDownLevels.Length
            || observedSeries.DrillDownLevelId != point.LevelId)
        {
            return Reject(
                DashboardDrillDownIssue.StaleLevel,
                "/point/levelId",
                point.LevelId);
        }
        // The deepest level has nothing below it. With 3 levels, levelIndex 2 is rejected and
        // levelIndex 1 plans level 2.
        if (levelIndex == element.DrillDownLevels.Length - 1)
        {
            return Reject(
                DashboardDrillDownIssue.NoNextLevel,
                "/point/levelId",
                point.LevelId);
        }

        // This is an ordinal map from slot to observed binding. TryAdd fails on a repeated slot,
        // so duplicates are rejected with that slot as the subject.
        Dictionary<string, DashboardBindingObservation> pointBindings =
            new(StringComparer.Ordinal);
        foreach (DashboardBindingObservation? binding in observedPoint.Bindings)
        {
            if (binding is null
                || !OpaqueQueryToken.IsValid(binding.Slot)
                || !pointBindings.TryAdd(binding.Slot, binding))
            {
                return Reject(
                    DashboardDrillDownIssue.InvalidPointKey,
                    "/point",
                    binding?.Slot);
            }
        }

        ImmutableArray<DashboardDrillDownKey>.Builder keys =
            ImmutableArray.CreateBuilder<DashboardDrillDownKey>();
        // Keys collect from level 0 through the current level, so the plan fixes the point along
        // the whole path of ancestor levels. For example, at levelIndex 1 with one key binding per
        // level, it yields two keys in level order.
        for (int level = 0; level <= levelIndex; level++)
        {
            ResolvedDashboardDrillDownLevel levelDefinition =
                element.DrillDownLevels[level];
            foreach (ResolvedDashboardBinding binding
                in levelDefinition.KeyBindings)
            {
                // Each key binding needs an observed value under the same slot with the same
                // attribute and no aggregate. The field value must be non-null and must match the
                // binding's field.
                if (!pointBindings.TryGetValue(
                        binding.Slot,
                        out DashboardBindingObservation? observed)
                    || observed.Attribute != binding.Attribute
                    || observed.Aggregate is not null
                    || observed.FieldValue is not { } value
                    || !ExchangeFieldProjection.MatchesField(
                        binding.Field,
                        value))
                {
                    return Reject(
                        DashboardDrillDownIssue.InvalidPointKey,
                        "/point",
                        binding.Slot);
                }

                keys.Add(new DashboardDrillDownKey(
                    levelDefinition.Id,
                    binding,
                    value));
            }
        }

        // levelIndex + 1 is in range because the last-level case was rejected above.
        return new DashboardDrillDownPlanning(
            new DashboardDrillDownPlan(
                current,
                point,
                element.DrillDownLevels[levelIndex + 1],
                keys.ToImmutable()),
            null);
    }

    /// <summary>
    /// Every failure path returns through here with a null Plan and a populated diagnostic.
    /// </summary>
    private static DashboardDrillDownPlanning Reject(
        DashboardDrillDownIssue issue,
        string pointer,
        string? subject = null) =>
        new(null, new DashboardDrillDownDiagnostic(issue, pointer, subject));
}
