/*
 * Carries the result of checking a saved filter against a published model. It holds per-expression
 * results that compare the original and current field, an optional blocking issue and model
 * compatibility issues. The reusable condition stays private: CanReuse reports whether one exists,
 * and GetReusableCondition returns it or throws.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record SavedFilterPublication(string ModelContext, PublishedModelRevision Model)
{
    /// <summary>
    /// Database is not a positional parameter, so it is set only through an initializer and is left
    /// out of Deconstruct. Record equality still compares it.
    /// </summary>
    public string Database { get; init; }
}

public sealed record SavedFilterField(
    PublishedAttributeId Attribute,
    string Name,
    string LocalizedLabel,
    LegacyFieldType Type,
    bool Nullable,
    int? ReferenceTargetClassId);

public sealed record SavedFilterExpressionResult(
    string Path,
    string Operator,
    PublishedAttributeId Attribute,
    SavedFilterField OriginalField,
    SavedFilterField CurrentField,
    SavedFilterIssue? Issue);

public sealed class SavedFilterValidation
{
    private readonly QueryCondition? reusableCondition;

    internal SavedFilterValidation(
        string modelRevision,
        QueryCondition? reusableCondition,
        SavedFilterIssue? blockingIssue,
        IReadOnlyList<SavedFilterExpressionResult> expressions,
        IReadOnlyList<PublishedModelCompatibilityIssue> modelIssues)
    {
        ModelRevision = modelRevision;
        this.reusableCondition = reusableCondition;
        BlockingIssue = blockingIssue;
        Expressions = expressions;
        ModelIssues = modelIssues;
    }

    public string ModelRevision { get; }

    /// <summary>
    /// True only when a non-null condition was passed in, whatever BlockingIssue holds.
    /// </summary>
    public bool CanReuse => reusableCondition is not null;

    public SavedFilterIssue? BlockingIssue { get; }

    public IReadOnlyList<SavedFilterExpressionResult> Expressions { get; }

    public IReadOnlyList<PublishedModelCompatibilityIssue> ModelIssues { get; }

    public QueryCondition GetReusableCondition()
        => reusableCondition
            ?? throw new InvalidOperationException("Review the saved filter validation before reuse.");
}
