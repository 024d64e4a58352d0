/*
 * Checks per-element observations against a resolved dashboard revision and, if every check
 * passes, returns them as a result in the panel's element order. Assemble walks the observations,
 * ValidateSeries each observation's series, ValidatePoints each series' points, ValidatePoint each
 * point's bindings, and ValidateBinding one binding against its measure or field. Each level stops
 * at the first problem and returns one diagnostic. That diagnostic's pointer is built with Item
 * and locates the fault, such as /observations/2/series/0/points/5/bindings/1/slot.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorvoTia.LegacyApi.Contracts;

internal static partial class DashboardResultAssembler
{
    /// <summary>
    /// Returns either a result or a diagnostic, never both: the first argument of
    /// DashboardResultAssembly holds the result and the second holds the diagnostic.
    /// </summary>
    internal static DashboardResultAssembly Assemble(ResolvedDashboardRevision panel, DashboardResultScope scope, ImmutableArray<DashboardElementObservation> observations)
    {
        if (!OpaqueQueryToken.IsValid(scope.DataSnapshotRevision))
            return new(null, new(DashboardResultIssue.InvalidSnapshotRevision, "/dataSnapshotRevision"));
        if (observations.IsDefault)
            return new(null, new(DashboardResultIssue.InvalidObservations, "/observations"));

        // ToDictionary throws if the panel holds two elements with the same Id, so unique element
        // ids are a precondition of this method.
        var elements = panel.Elements.ToDictionary(element => element.Id, StringComparer.Ordinal);
        var observed = new Dictionary<string, DashboardElementObservation>(StringComparer.Ordinal);
        for (var index = 0; index < observations.Length; index++)
        {
            var observation = observations[index];
            var observationPath = Item("/observations", index);
            if (observation is null)
                return new(null, new(DashboardResultIssue.InvalidObservations, observationPath));
            // Every observation must carry the scope being assembled, as judged by the scope
            // type's != operator.
            if (observation.Scope != scope)
                return new(null, new(DashboardResultIssue.IncompatibleElementScope, observationPath + "/scope", observation.ElementId));
            if (!OpaqueQueryToken.IsValid(observation.ElementId) || !elements.TryGetValue(observation.ElementId, out var element))
                return new(null, new(DashboardResultIssue.UnknownElement, observationPath + "/elementId", observation.ElementId));
            // Keys on element id, so a second observation for the same element is rejected even
            // when the first one was valid.
            if (!observed.TryAdd(observation.ElementId, observation))
                return new(null, new(DashboardResultIssue.DuplicateElement, observationPath + "/elementId", observation.ElementId));
            var seriesDiagnostic = ValidateSeries(element, observation.Series, scope, observationPath + "/series");
            if (seriesDiagnostic is not null) return new(null, seriesDiagnostic);
        }

        // The capacity equals the element count, and the loop adds one observation per element,
        // which MoveToImmutable requires. Each observation is already known and unique, so this
        // loop only has to find gaps.
        var ordered = ImmutableArray.CreateBuilder<DashboardElementObservation>(panel.Elements.Length);
        foreach (var element in panel.Elements)
            if (!observed.TryGetValue(element.Id, out var observation))
                return new(null, new(DashboardResultIssue.MissingElement, "/observations", element.Id));
            else ordered.Add(observation);
        return new(new(scope, ordered.MoveToImmutable()), null);
    }

    private static DashboardResultDiagnostic? ValidateSeries(ResolvedDashboardElement element, ImmutableArray<DashboardSeriesObservation> series, DashboardResultScope scope, string path)
    {
        if (series.IsDefault) return new(DashboardResultIssue.InvalidSeries, path, element.Id);
        // An empty series list passes, so an element may report no data.
        if (series.IsEmpty) return null;

        var seriesIds = new HashSet<string>(StringComparer.Ordinal);
        // Built once per element and shared by all of its points. Duplicate slots among the
        // element's bindings would throw here.
        var bindings = element.Bindings.ToDictionary(binding => binding.Slot, StringComparer.Ordinal);
        // Null means the element allows no drill-down, so each series must then have a null
        // DrillDownLevelId. Otherwise the level must be one of the element's, and a null level
        // fails because Contains returns false.
        var drillDownLevels = element.DrillDownLevels.IsEmpty ? null : element.DrillDownLevels.Select(level => level.Id).ToHashSet(StringComparer.Ordinal);
        for (var seriesIndex = 0; seriesIndex < series.Length; seriesIndex++)
        {
            var observedSeries = series[seriesIndex];
            var seriesPath = Item(path, seriesIndex);
            if (observedSeries is null || !OpaqueQueryToken.IsValid(observedSeries.Id) || observedSeries.Points.IsDefault)
                return new(DashboardResultIssue.InvalidSeries, seriesPath, observedSeries?.Id);
            if (!seriesIds.Add(observedSeries.Id))
                return new(DashboardResultIssue.DuplicateSeries, seriesPath + "/id", observedSeries.Id);
            if (drillDownLevels is null ? observedSeries.DrillDownLevelId is not null : drillDownLevels.Contains(observedSeries.DrillDownLevelId) != true)
                return new(DashboardResultIssue.InvalidDrillDownLevel, seriesPath + "/drillDownLevelId", observedSeries.DrillDownLevelId);
            var pointDiagnostic = ValidatePoints(observedSeries.Points, bindings, scope, seriesPath + "/points");
            if (pointDiagnostic is not null) return pointDiagnostic;
        }
        return null;
    }

    private static DashboardResultDiagnostic? ValidatePoints(ImmutableArray<DashboardPointObservation> points, Dictionary<string, ResolvedDashboardBinding> bindings, DashboardResultScope scope, string path)
    {
        // One scratch set is reused for every point. ValidatePoint clears it first, so slots never
        // carry over from one point to the next.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // Allocated only once a point has an Id. Points without an Id skip the uniqueness check,
        // which applies within one series.
        HashSet<string>? pointIds = null;
        for (var pointIndex = 0; pointIndex < points.Length; pointIndex++)
        {
            var point = points[pointIndex];
            var pointPath = Item(path, pointIndex);
            var diagnostic = ValidatePoint(point, bindings, scope, pointPath, identities);
            if (diagnostic is not null) return diagnostic;
            if (point?.Id is { } pointId)
            {
                pointIds ??= new(StringComparer.Ordinal);
                if (!pointIds.Add(pointId))
                    return new(DashboardResultIssue.DuplicatePointId, pointPath + "/id", pointId);
            }
        }
        return null;
    }

    internal static DashboardResultDiagnostic? ValidatePoint(DashboardPointObservation point, Dictionary<string, ResolvedDashboardBinding> bindings, DashboardResultScope scope, string path, HashSet<string> seen)
    {
        if (point is null || point.Bindings.IsDefault) return new(DashboardResultIssue.InvalidPoint, path);
        if (point.Id is { } id && !OpaqueQueryToken.IsValid(id))
            return new(DashboardResultIssue.InvalidPointId, path + "/id", id);
        seen.Clear();
        var bindingsPath = path + "/bindings";
        for (var bindingIndex = 0; bindingIndex < point.Bindings.Length; bindingIndex++)
        {
            var observed = point.Bindings[bindingIndex];
            var bindingPath = Item(bindingsPath, bindingIndex);
            if (observed is null || !OpaqueQueryToken.IsValid(observed.Slot) || !bindings.TryGetValue(observed.Slot, out var binding))
                return new(DashboardResultIssue.InvalidBinding, bindingPath + "/slot", observed?.Slot);
            if (!seen.Add(observed.Slot)) return new(DashboardResultIssue.DuplicateBinding, bindingPath + "/slot", observed.Slot);
            var bindingDiagnostic = ValidateBinding(binding, observed, scope, bindingPath);
            if (bindingDiagnostic is not null) return bindingDiagnostic;
        }
        // Each slot counted is known and distinct, so equal counts mean every binding slot
        // appeared exactly once. Otherwise the diagnostic names the first unseen slot in the
        // dictionary's enumeration.
        if (seen.Count != bindings.Count)
            return new(DashboardResultIssue.MissingBinding, bindingsPath, bindings.Keys.First(slot => !seen.Contains(slot)));
        return null;
    }

    private static DashboardResultDiagnostic? ValidateBinding(ResolvedDashboardBinding binding, DashboardBindingObservation observation, DashboardResultScope scope, string path)
    {
        if (binding.Measure is { } measure)
        {
            // A measure binding may carry only an aggregate; an attribute or a field value makes
            // it invalid.
            if (observation.Attribute is not null || observation.FieldValue is not null)
                return new(DashboardResultIssue.InvalidBinding, path, binding.Slot);
            var definition = measure.Definition;
            // Model context and model and selection revisions come from the scope's selection,
            // measure and selection ids from the definition, and the snapshot revision from the
            // scope.
            var measureScope = new DashboardMeasureScope(scope.Selection.ModelContext, scope.Selection.ModelRevision, definition.Id, definition.Revision, definition.Selection.Id, scope.Selection.SelectionRevision, scope.DataSnapshotRevision);
            var diagnostic = measure.ValidateResult(measureScope, observation.Aggregate);
            // The nested pointer is appended after /aggregate so it locates the fault inside the
            // aggregate, and the nested diagnostic is kept.
            return diagnostic is null ? null : new(DashboardResultIssue.InvalidMeasureResult, path + "/aggregate" + diagnostic.Pointer, binding.Slot, diagnostic);
        }
        // A field binding must repeat its binding's attribute and must carry no aggregate.
        if (observation.Attribute != binding.Attribute || observation.Aggregate is not null)
            return new(DashboardResultIssue.FieldBindingMismatch, path, binding.Slot);
        if (observation.FieldValue is not { } value || !ExchangeFieldProjection.MatchesField(binding.Field, value))
            return new(DashboardResultIssue.InvalidFieldValue, path + "/fieldValue", binding.Slot);
        return null;
    }

    /// <summary>
    /// Invariant culture keeps indexes as plain digits, so Item("/observations", 3) gives
    /// /observations/3.
    /// </summary>
    private static string Item(string path, int index) => path + "/" + index.ToString(CultureInfo.InvariantCulture);
}
