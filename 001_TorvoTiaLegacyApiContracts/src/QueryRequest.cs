using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Bounded, structured query over a legacy display field or class count.
/// A concrete snapshot reuses its exact secure identifier; the first request
/// leaves it blank and receives the server-resolved identifier in the page.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryRequest(int PageSize = 100, string? Cursor = null, string? SnapshotRevision = null)
{
    /// <summary>Optional secure caller-supplied model informational revision to check.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModelRevision { get; init; }

    /// <summary>
    /// Ordered display fields to project. Null keeps legacy subobject
    /// flattening; an explicit list flattens only the requested subobjects
    /// and improves page throughput and fan-out cost.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Fields { get; init; }
    /// <summary>Ordered and directional tiebreakers across ordered structures.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<QueryOrder>? OrderBy { get; init; }
    /// <summary>Conjunctive allow-listed leaf predicates after the hard class filter.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QueryCondition? Where { get; init; }
    /// <summary>Filter the starting class first, then include rows linked to the match.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QueryReverseLink? ReverseLink { get; init; }
    /// <summary>Whether to include the per-class 32-bit record identifier.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IncludeRecordIds { get; init; }
    /// <summary>
    /// Deduplicate complete projected rows. It cannot be combined with record
    /// identifiers or with ordering on fields outside the projection.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Distinct { get; init; }
    /// <summary>Adds a bounded complete matched-row count to the first page only.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IncludeTotalCount { get; init; }
    /// <summary>
    /// Groups complete matched rows by these ordered scalar projected values and
    /// returns counts instead of object rows. The list is also the ordering prefix.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? GroupCountBy { get; init; }
    /// <summary>
    /// Ordered allow-listed numeric aggregates per group.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<QueryAggregate>? GroupAggregates { get; init; }

    /// <summary>True when OrderBy uses group keys or aggregate outputs.</summary>
    [JsonIgnore]
    public bool UsesGroupOrdering => GroupCountBy is not null && OrderBy is not null;

    /// <summary>True when every requested ordering term has a valid shape.</summary>
    public bool HasValidOrdering()
    {
        // When grouping, every ordering field must be one of the group keys, matched ordinally.
        // Grouping without OrderBy, or OrderBy without grouping, skips this check.
        return QueryOrdering.IsValid(OrderBy) &&
            (GroupCountBy is null || OrderBy is null ||
             OrderBy.All(term => GroupCountBy.Contains(term.Field, StringComparer.Ordinal)));
    }

    /// <summary>True when the ordering capability for this request's path is available.</summary>
    public bool HasOrderingCapability(LegacyCapabilityStatus? recordOrdering, LegacyCapabilityStatus? groupOrdering)
    {
        // A null capability status counts as unavailable. Requests without OrderBy never need
        // either capability, and the group capability is consulted only when grouping and ordering
        // are both present.
        return OrderBy is null || (UsesGroupOrdering ? groupOrdering : recordOrdering) is
            LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly;
    }

    /// <summary>True only when grouped-count aggregate choices are unambiguous.</summary>
    public bool HasValidGroupCountOptions()
    {
        // Aggregates require GroupCountBy. An empty list is rejected rather than treated as none,
        // and record equality rejects repeats, so two ("sum", "Qty") terms fail.
        if (GroupAggregates is not null &&
            (GroupCountBy is null || GroupAggregates.Count is < 1 or > QueryAggregate.MaxTerms ||
             !GroupAggregates.All(term => term is not null && term.IsValid()) ||
             GroupAggregates.Distinct().Count() != GroupAggregates.Count))
        {
            return false;
        }

        // Grouped counts return bucket rows, so they exclude explicit Fields, Distinct, record
        // identifiers, totals and reverse links. Keys are limited to one through eight.
        return GroupCountBy is null || (GroupCountBy.Count is >= 1 and <= 8 &&
                                        QueryProjection.IsValid(GroupCountBy) &&
                                        Fields is null && !Distinct && !IncludeRecordIds && !IncludeTotalCount &&
                                        ReverseLink is null);
    }

    /// <summary>True when Distinct is not paired with invisible row identifiers or unprojected ordering.</summary>
    public bool HasValidDistinctOptions()
    {
        // A null OrderBy makes the lifted All result null, which passes the != false test. Null
        // Fields lets any ordering through.
        return !Distinct || (!IncludeRecordIds && (Fields is null || OrderBy?.All(term =>
            term is not null && Fields.Contains(term.Field, StringComparer.Ordinal)) != false));
    }

    /// <summary>True when the optional reverse link envelope and its starting predicate are valid.</summary>
    public bool HasValidReverseLink()
    {
        if (ReverseLink is not { } link)
        {
            return true;
        }

        // Only zero identifiers are rejected here. Where is checked with the reverse-link
        // arguments to IsValid, not the parameterless check.
        if (link.TargetClassId == 0 || link.TargetRecordId == 0 || link.LinkAttributeId == 0 ||
            Where is not null && !Where.IsValid(2, 2, null))
        {
            return false;
        }

        return true;
    }

    /// <summary>True when the filter, and the reverse link when present, are valid.</summary>
    public bool HasValidFilter()
    {
        // With a reverse link, Where is checked only through HasValidReverseLink, never by the
        // parameterless IsValid below.
        if (ReverseLink is not null)
        {
            return HasValidReverseLink();
        }

        return Where is null || Where.IsValid();
    }
}
