/*
 * Checks each page returned by a paged named query against the plan this state expects next, and
 * builds an immutable successor state for each page it accepts. The scope and columns come from
 * the first page plan, and each successor carries them forward along with the non-aggregate column
 * lookup, the cursors already seen and the running count of accepted rows. Callers must pass the
 * plan from NextPage to AppendPage. A rejected page returns only a diagnostic, so the caller keeps
 * the old state and can retry from it. Accepted rows are rebuilt with new read-only collections
 * before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

internal sealed partial class NamedQueryResultState
{
    /// <summary>
    /// Holds only the non-aggregate columns, keyed by field name with ordinal comparison, and each
    /// row's Values must match this set exactly. ToDictionary throws if two such columns share a
    /// field name.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NamedQueryResultColumn> fields;
    /// <summary>
    /// Holds cursors from earlier accepted pages. A page whose next cursor is already in this set
    /// is rejected as InvalidCursor, which stops paging from looping back.
    /// </summary>
    private readonly ImmutableHashSet<string> cursors;
    private readonly long rowCount;

    internal NamedQueryResultState(NamedQueryPagePlan firstPage)
    {
        Scope = firstPage.Scope;
        Columns = firstPage.ResultColumns;
        fields = Columns.Where(column => column.Aggregate is null)
            .ToDictionary(column => column.Field, StringComparer.Ordinal);
        cursors = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
        NextPage = firstPage;
    }

    private NamedQueryResultState(
        NamedQueryResultState previous,
        NamedQueryPagePlan nextPage,
        QueryPage page,
        long rowCount)
    {
        Scope = previous.Scope;
        Columns = previous.Columns;
        fields = previous.fields;
        // Only a page that has a next cursor grows the set. The immutable Add returns a new set,
        // so the predecessor state is left unchanged.
        cursors = page.NextCursor is { } cursor
            ? previous.cursors.Add(cursor)
            : previous.cursors;
        this.rowCount = rowCount;
        NextPage = nextPage;
        SnapshotRevision = page.SnapshotRevision;
        TotalCount = page.TotalCount;
    }

    public NamedQueryPageScope Scope { get; }

    public IReadOnlyList<NamedQueryResultColumn> Columns { get; }

    // A non-null value is the only request that may extend this result instance.
    public NamedQueryPagePlan? NextPage { get; }

    public string? SnapshotRevision { get; }

    public long? TotalCount { get; }

    // Returns both the successor state and the accepted value rows. A bad page
    // publishes no successor state.
    internal (NamedQueryResultState? NextState, QueryRow[]? Rows, NamedQueryResultDiagnostic? Diagnostic)
        AppendPage(NamedQueryPagePlan? suppliedPlan, QueryPage page)
    {
        var expected = NextPage;
        if (expected is null)
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.ExecutionComplete));
        }

        // A null plan and a plan for another scope both report ScopeMismatch.
        if (suppliedPlan is null || suppliedPlan.Scope != Scope)
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.ScopeMismatch));
        }

        // Request equality ties the supplied plan to the exact continuation this state issued, so
        // a plan from an older page fails here.
        if (suppliedPlan.Request != expected.Request)
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.ContinuationMismatch));
        }

        // The transition supplies both the successor's NextPage and IsComplete, which the
        // total-count check below relies on.
        var transition = expected.PlanNextPage(suppliedPlan.Scope, page);
        if (transition.Issue is { } issue)
        {
            return (null, null, new NamedQueryResultDiagnostic(issue));
        }

        var rows = page?.Rows;
        // A null page leaves rows null and is rejected here, so page is non-null past this point.
        if (rows is null || rows.Count > expected.Request.PageSize)
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.IncompatibleResult, Member: "Rows"));
        }

        if (page!.NextCursor is { } nextCursor && cursors.Contains(nextCursor))
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.InvalidCursor));
        }

        // The checked context makes an overflowing running count throw instead of wrapping.
        var accepted = checked(rowCount + rows.Count);
        // A total comes exactly when it was requested. Once a total is reported it must not
        // change. On the final page it must equal the accepted rows, and before that it must be at
        // least that many. For example, 40 earlier rows plus 10 new rows give 50, so a final page
        // must report exactly 50.
        if (!page.HasExpectedTotalCount(expected.Request)
            || expected.Request.IncludeTotalCount
            && (page.TotalCount is not { } reportedTotal
                || (TotalCount is { } previousTotal && previousTotal != reportedTotal)
                || (transition.IsComplete ? reportedTotal != accepted : reportedTotal < accepted)))
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.IncompatibleResult, Member: "TotalCount"));
        }

        if (!page.HasExpectedRecordIds(expected.Request.IncludeRecordIds))
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.IncompatibleResult, Member: "Id"));
        }

        if (!page.HasExpectedGroupCounts(expected.Request))
        {
            return (null, null, new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.IncompatibleResult, Member: "GroupCount/Aggregates"));
        }

        var acceptedRows = new QueryRow[rows.Count];
        for (var index = 0; index < acceptedRows.Length; index++)
        {
            var row = rows[index];
            var values = row?.Values;
            // The count check and the lookup below together require exactly the non-aggregate
            // fields. With 3 fields, a row with 2 values fails here, while a row with 3 values
            // where one name is unknown fails at the lookup.
            if (values is null || values.Count != fields.Count)
            {
                return (null, null, new NamedQueryResultDiagnostic(
                    NamedQueryPageIssue.IncompatibleResult,
                    Member: "Values",
                    RowIndex: index));
            }

            var points = new Dictionary<string, LegacyValue>(fields.Count, StringComparer.Ordinal);
            foreach (var (field, point) in values)
            {
                if (!fields.TryGetValue(field, out var column)
                    || !MatchesColumn(column, point))
                {
                    return (null, null, new NamedQueryResultDiagnostic(
                        NamedQueryPageIssue.IncompatibleResult,
                        Member: "Values",
                        RowIndex: index,
                        Field: field));
                }

                points.Add(field, point);
            }

            // New dictionaries and a copied aggregate array keep later changes to the page's own
            // collections out of the accepted rows.
            acceptedRows[index] = row! with
            {
                Values = new ReadOnlyDictionary<string, LegacyValue>(points),
                Aggregates = row!.Aggregates is { } aggregates
                    ? Array.AsReadOnly(aggregates.ToArray()) : null,
            };
        }

        // The accepted total becomes the successor's row count, so the next page's total check
        // counts every row accepted so far.
        return (
            new NamedQueryResultState(
                this, transition.Plan, page, accepted),
            acceptedRows,
            null);
    }
}
