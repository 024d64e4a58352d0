/*
 * Immutable record bundling a model context and revision with its element palette, measure
 * definitions and panel revisions.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardCatalogSnapshot(
    string ModelContext,
    string ModelRevision,
    ImmutableArray<DashboardElementSchema> Palette,
    ImmutableArray<DashboardMeasureDefinition> Measures,
    ImmutableArray<DashboardPanelRevision> Panels);
