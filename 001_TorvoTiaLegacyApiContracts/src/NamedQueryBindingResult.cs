/*
 * Tracks one named query from binding through paging: a binding holds either the bound query or a
 * diagnostic, and a bound one plans its first page under a fresh scope. Each page plan checks the
 * next page's scope, snapshot revision and cursor before planning the page after it. Results are
 * immutable: appending a page goes through the shared result state and yields a new result with
 * the rows added, or a diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class NamedQueryBinding
{
    /// <summary>
    /// Set only by the first constructor; null marks a failed binding, whose reason is in
    /// Diagnostic.
    /// </summary>
    private readonly (QueryRequest Query, NamedQueryDefinition Definition, string ModelContext)? bound;

    internal NamedQueryBinding(
        QueryRequest query,
        NamedQueryDefinition definition,
        string modelContext)
    {
        bound = (query, definition, modelContext);
    }

    internal NamedQueryBinding(
        NamedQueryIssue issue,
        string? subject = null,
        SavedFilterValidation? filter = null)
    {
        Diagnostic = new(issue, subject, filter);
    }

    public NamedQueryDiagnostic Diagnostic { get; }

    public QueryRequest GetQuery() => bound?.Query ?? throw new InvalidOperationException(
        "The named query could not be bound.");

    /// <summary>
    /// Each call plans a new first page, so each result gets its own execution id.
    /// </summary>
    public NamedQueryResult StartResult() => new(PlanFirstPage());

    public NamedQueryPagePlan PlanFirstPage()
    {
        // A failed binding throws the same error as GetQuery.
        if (bound is not var (query, definition, modelContext))
        {
            throw new InvalidOperationException("The named query could not be bound.");
        }

        return new(
            new(
                ExecutionId: Guid.NewGuid(),
                ModelContext: modelContext,
                ModelRevision: definition.ModelRevision,
                QueryId: definition.Id,
                QueryVersion: definition.Version,
                ClassId: definition.ClassId),
            query,
            definition.ResultColumns);
    }
}

public sealed record NamedQueryPageScope(
    Guid ExecutionId,
    string ModelContext,
    string ModelRevision,
    string QueryId,
    int QueryVersion,
    int ClassId);

public sealed record NamedQueryPagePlanning(
    NamedQueryPagePlan? Plan,
    NamedQueryPageIssue? Issue)
{
    /// <summary>
    /// Both null means the last page had no next cursor, so paging ended normally; a non-null Issue
    /// means failure.
    /// </summary>
    public bool IsComplete => Plan is null && Issue is null;
}

public sealed class NamedQueryPagePlan
{
    internal NamedQueryPagePlan(
        NamedQueryPageScope scope,
        QueryRequest request,
        IReadOnlyList<NamedQueryResultColumn> resultColumns)
    {
        Scope = scope;
        Request = request;
        ResultColumns = resultColumns;
    }

    public NamedQueryPageScope Scope { get; }
    public QueryRequest Request { get; }
    internal IReadOnlyList<NamedQueryResultColumn> ResultColumns { get; }

    public NamedQueryPagePlanning PlanNextPage(
        NamedQueryPageScope suppliedScope,
        QueryPage page)
    {
        // Record equality compares all six scope members, including the execution id.
        if (suppliedScope != Scope)
        {
            return new(Plan: null, Issue: NamedQueryPageIssue.ScopeMismatch);
        }

        if (page is null)
        {
            return new(Plan: null, Issue: NamedQueryPageIssue.InvalidPage);
        }

        if (!OpaqueQueryToken.IsValid(page.SnapshotRevision))
        {
            return new(
                Plan: null,
                Issue: NamedQueryPageIssue.InvalidSnapshotRevision);
        }

        // Null only while no revision is pinned; every plan built below pins the page's revision,
        // so each later page must report that same snapshot.
        var requestedSnapshotRevision = Request.SnapshotRevision;
        if (requestedSnapshotRevision is not null
            && page.SnapshotRevision != requestedSnapshotRevision)
        {
            return new(Plan: null, Issue: NamedQueryPageIssue.SnapshotRevisionMismatch);
        }

        var cursor = page.NextCursor;
        if (cursor is null)
        {
            return new(Plan: null, Issue: null);
        }

        // A cursor equal to the current one would fetch the same page again without end.
        if (!OpaqueQueryToken.IsValid(cursor) || cursor == Request.Cursor)
        {
            return new(Plan: null, Issue: NamedQueryPageIssue.InvalidCursor);
        }

        // Example: a request with no cursor or revision and a page with revision R and cursor C
        // give a plan with Cursor C and SnapshotRevision R.
        var plan = new NamedQueryPagePlan(
            Scope,
            Request with { Cursor = cursor, SnapshotRevision = page.SnapshotRevision },
            ResultColumns);
        return new(plan, Issue: null);
    }
}

public sealed record NamedQueryResultDiagnostic(
    NamedQueryPageIssue Issue,
    string? Member = null,
    int? RowIndex = null,
    string? Field = null);

public sealed record NamedQueryResultAppend(
    NamedQueryResult? Result,
    NamedQueryResultDiagnostic? Diagnostic);

public sealed class NamedQueryResult
{
    private readonly NamedQueryResultState state;
    private readonly ImmutableList<QueryRow> rows;

    /// <summary>
    /// A new result starts with no rows; rows arrive only through AppendPage.
    /// </summary>
    internal NamedQueryResult(NamedQueryPagePlan firstPage)
    {
        state = new(firstPage);
        rows = [];
    }

    private NamedQueryResult(
        NamedQueryResultState state,
        ImmutableList<QueryRow> rows)
    {
        this.state = state;
        this.rows = rows;
    }

    public NamedQueryPageScope Scope => state.Scope;
    public IReadOnlyList<NamedQueryResultColumn> Columns => state.Columns;
    public IReadOnlyList<QueryRow> Rows => rows;
    public NamedQueryPagePlan? NextPage => state.NextPage;
    public string? SnapshotRevision => state.SnapshotRevision;
    public long? TotalCount => state.TotalCount;
    /// <summary>
    /// Complete once the state has no next page to plan.
    /// </summary>
    public bool IsComplete => NextPage is null;

    public NamedQueryResultAppend AppendPage(
        NamedQueryPagePlan suppliedPlan,
        QueryPage page)
    {
        // A failed append leaves this result as it was; AddRange builds a new list, so earlier
        // results keep their own rows.
        var append = state.AppendPage(suppliedPlan, page);
        return append.NextState is { } nextState
            ? new(new(nextState, rows.AddRange(append.Rows)), Diagnostic: null)
            : new(Result: null, append.Diagnostic);
    }
}
