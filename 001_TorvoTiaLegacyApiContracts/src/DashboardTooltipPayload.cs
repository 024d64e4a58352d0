/*
 * Records for tooltip data: a point located by element and series id, optionally by index or point
 * id; the label and measure slots a tooltip shows; and the label and measure values that fill
 * those slots.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardTooltipPoint(string ElementId, string SeriesId, int? PointIndex = null, string? PointId = null);
public sealed record DashboardTooltipLayout(ImmutableArray<string> LabelSlots, ImmutableArray<string> MeasureSlots);
public sealed record DashboardTooltipLabel(string Slot, PublishedAttributeId Attribute, string Label, LegacyFieldType Type, LegacyValue Value);
public sealed record DashboardTooltipMeasure(string Slot, string MeasureId, string MeasureRevision, LegacyFieldType Type, DashboardDecimalPrecision Precision, DashboardAggregateResult Result);
