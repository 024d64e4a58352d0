using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardElementFilter(int ClassId, QueryCondition BaseFilter, ImmutableArray<QueryCondition> LocalExclusions);
