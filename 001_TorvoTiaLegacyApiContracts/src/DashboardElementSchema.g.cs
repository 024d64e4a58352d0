using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardElementSchema(string Kind, ImmutableArray<DashboardSettingSchema> Properties, ImmutableArray<DashboardSettingSchema> Formatting, ImmutableArray<DashboardBindingSchema> Bindings, ImmutableArray<string> Interactions)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SupportsPivot { get; init; }
}
