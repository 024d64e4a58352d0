/*
 * Builds the layout tree of a report by following the nested-report references in its band
 * elements, one reference at a time. Resolve starts at depth zero. ResolveNode walks the bands and
 * hands each reference to ResolvePlacement, which validates it, looks it up through the findReport
 * callback and recurses. Layouts are cached per report id and revision in a map that lasts as long
 * as the resolver, so later Resolve calls reuse them. A separate set of reports still being walked
 * is used to detect cycles.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

internal sealed class ReportLayoutResolver
{
    /// <summary>
    /// A reference is refused when the current depth has reached this value, or when a cached
    /// child's height would take the chain past it.
    /// </summary>
    internal const int MaximumDepth = 16;
    private readonly string modelContext;
    private readonly string modelRevision;
    private readonly Func<string, string, (ResolvedReportRevision Report, string Path)?> findReport;
    /// <summary>
    /// Cache of finished layouts. Only successful resolutions are added, so a report that failed is
    /// walked again the next time it is met.
    /// </summary>
    private readonly Dictionary<(string Id, string Revision), Node> resolved = [];
    /// <summary>
    /// Holds the reports on the current recursion path. A reference to any of them is reported as a
    /// cycle.
    /// </summary>
    private readonly HashSet<(string Id, string Revision)> active = [];

    public ReportLayoutResolver(string modelContext, string modelRevision, Func<string, string, (ResolvedReportRevision Report, string Path)?> findReport)
    {
        this.modelContext = modelContext;
        this.modelRevision = modelRevision;
        this.findReport = findReport;
    }

    internal ReportDefinitionDiagnostic? Resolve(ResolvedReportRevision report, string path, out ResolvedReportLayout? layout)
    {
        var diagnostic = ResolveNode(report, path, 0, out var node);
        // The node is set whenever no diagnostic was returned, either from the cache or freshly
        // built.
        layout = diagnostic is null ? node!.Layout : null;
        return diagnostic;
    }

    private ReportDefinitionDiagnostic? ResolveNode(ResolvedReportRevision report, string path, int depth, out Node? node)
    {
        var definition = report.Definition;
        var key = (definition.Id, definition.Revision);
        if (resolved.TryGetValue(key, out var existing))
        {
            node = existing;
            return null;
        }

        node = null;
        // The key is added before the children are visited, so a child that points back here is
        // caught as a cycle. The finally block removes it even after an early return.
        active.Add(key);
        try
        {
            var placements = ImmutableArray.CreateBuilder<ResolvedReportPlacement>();
            var height = 0;
            for (var bandIndex = 0; bandIndex < definition.Bands.Length; bandIndex++)
            {
                var band = definition.Bands[bandIndex];
                for (var elementIndex = 0; elementIndex < band.Elements.Length; elementIndex++)
                {
                    var element = band.Elements[elementIndex];
                    var target = element.NestedReport;
                    if (target is null)
                        continue;
                    var placementPath = ReportDefinitionCatalog.ItemPath(ReportDefinitionCatalog.ItemPath(path + "/bands", bandIndex) + "/elements", elementIndex) + "/nestedReport";
                    var diagnostic = ResolvePlacement(target, placementPath, depth, out var childNode);
                    // The first failing placement aborts the whole report, and nothing is cached
                    // for it.
                    if (diagnostic is not null)
                        return diagnostic;

                    placements.Add(new ResolvedReportPlacement(band.Id, element.Id, childNode!.Layout));
                    // Height counts the longest nested chain below this report. A report with no
                    // nested elements has height 0, and one whose deepest child has height 2 gets
                    // height 3.
                    height = Math.Max(height, 1 + childNode.Height);
                }
            }

            var runRevision = new ReportRunRevision(modelContext, modelRevision, definition.Id, definition.Revision);
            node = new Node(new ResolvedReportLayout(runRevision, report, placements.ToImmutable()), height);
            resolved.Add(key, node);
            return null;
        }
        finally { active.Remove(key); }
    }

    private ReportDefinitionDiagnostic? ResolvePlacement(ReportRunRevision target, string path, int depth, out Node? child)
    {
        child = null;
        if (target.ModelContext != modelContext)
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportModelContextMismatch, path + "/modelContext", target.ReportId);
        if (target.ModelRevision != modelRevision)
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportModelRevisionMismatch, path + "/modelRevision", target.ReportId);
        if (string.IsNullOrWhiteSpace(target.ReportId))
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidNestedReportReference, path + "/reportId");
        if (string.IsNullOrWhiteSpace(target.ReportRevision))
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidNestedReportReference, path + "/reportRevision", target.ReportId);
        var key = (target.ReportId, target.ReportRevision);
        // The cycle check runs before the lookup, so a cyclic reference never reaches findReport.
        if (active.Contains(key))
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportCycle, path, target.ReportId);
        var found = findReport(key.ReportId, key.ReportRevision);
        if (found is not { } resolvedTarget)
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportRevisionNotPublished, path + "/reportRevision", target.ReportId);
        // With a cached child of height 6 at depth 10, 10 + 1 + 6 = 17 exceeds 16 and is rejected.
        // An uncached child is instead checked as the recursion descends.
        if (depth == MaximumDepth || (resolved.TryGetValue(key, out var existing) && depth + 1 + existing.Height > MaximumDepth))
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportDepthExceeded, path, target.ReportId);
        return ResolveNode(resolvedTarget.Report, resolvedTarget.Path, depth + 1, out child);
    }

    private sealed record Node(ResolvedReportLayout Layout, int Height);
}
