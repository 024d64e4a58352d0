using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardElementBinding(string Slot, int? ClassId = null, int? AttributeId = null, string? MeasureId = null, string? MeasureRevision = null);
