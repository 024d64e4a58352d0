/*
 * Describes one page of query results and checks it against the request that produced it. Each
 * check reports whether the total count, the per-row group counts and aggregates, and the record
 * ids appear exactly when the request asked for them, with plausible values. A failed check
 * returns false and does not throw.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record QueryPage(
    string SnapshotRevision,
    string? NextCursor,
    IReadOnlyList<QueryRow> Rows)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? TotalCount { get; init; }

    public bool HasExpectedTotalCount(QueryRequest request)
    {
        if (!request.IncludeTotalCount)
        {
            return TotalCount is null;
        }
        if (TotalCount is not { } count || count < Rows.Count)
        {
            return false;
        }
        // A page reached by cursor, or one followed by more pages, must hold rows and a total
        // strictly above its row count. For example, 10 rows with a total of 10 fail here.
        if (request.Cursor is not null)
        {
            return Rows.Count > 0 && count > Rows.Count;
        }
        if (NextCursor is not null)
        {
            return Rows.Count > 0 && count > Rows.Count;
        }
        // A single complete page must report exactly its own row count.
        return count == Rows.Count;
    }

    public bool HasExpectedGroupCounts(QueryRequest request)
    {
        return Rows.All(row =>
        {
            if (request.GroupCountBy is not null)
            {
                // A null row also fails here, because its missing count is not above zero.
                if (row?.GroupCount is not > 0)
                    return false;
            }
            else if (row is null || row.GroupCount is not null)
            {
                return false;
            }
            if (request.GroupAggregates is not null)
            {
                // Each aggregate must be null or invariant decimal text, and there must be one per
                // requested aggregate.
                return row.Aggregates is { } aggregates
                    && aggregates.Count == request.GroupAggregates.Count
                    && aggregates.All(value => value is null || NativeReadPayload.IsInvariantDecimal(value.AsSpan()));
            }
            return row.Aggregates is null;
        });
    }

    public bool HasExpectedRecordIds(bool requested)
    {
        if (!requested)
        {
            return Rows.All(row => row is not null && row.Id is null);
        }

        // Requested ids must be present, nonzero and unique within the page. An empty page passes.
        var seen = new HashSet<int>();
        return Rows.All(row => row?.Id is { } id && id != 0 && seen.Add(id));
    }
}
