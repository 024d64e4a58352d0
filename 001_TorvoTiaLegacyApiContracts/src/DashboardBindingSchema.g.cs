using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardBindingSchema(string Slot, ImmutableArray<DashboardBindingSource> Sources, ImmutableArray<LegacyFieldType> Types, bool Required = false)
{
    internal const string DateRangeInteraction = "dateRange";

    public ImmutableArray<string> Interactions { get; init; } = ImmutableArray<string>.Empty;
}
