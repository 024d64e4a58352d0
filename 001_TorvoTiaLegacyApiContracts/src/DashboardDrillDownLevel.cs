/*
 * Record pairing a drill-down level id with an array of key slots.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardDrillDownLevel(
    string Id,
    ImmutableArray<string> KeySlots);
