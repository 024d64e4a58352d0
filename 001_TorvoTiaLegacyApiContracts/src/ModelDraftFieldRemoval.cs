/*
 * Holds the outcome of checking whether one field version can be removed from a model draft: the
 * resolved attribute, the draft revision, an optional issue, usage evidence and model
 * dependencies. CanRemoveFromDraft turns them into a single yes or no.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Resolves the exact field version and proves that no published artifact
/// depends on it. Deletion remains deliberately outside this type.
/// </summary>
public sealed class ModelDraftFieldRemovalPreflight
{
    /// <summary>
    /// A default dependency array becomes Empty so that CanRemoveFromDraft can call IsEmpty, which
    /// throws on a default array.
    /// </summary>
    internal ModelDraftFieldRemovalPreflight(
        PublishedAttributeId attribute,
        string? draftRevision,
        ModelDraftIssue? issue,
        PublishedAttributeUsage? usage = null,
        ImmutableArray<ModelDraftFieldRemovalDependency> modelDependencies = default)
    {
        Attribute = attribute;
        DraftRevision = draftRevision;
        Issue = issue;
        Usage = usage;
        ModelDependencies = modelDependencies.IsDefault
            ? ImmutableArray<ModelDraftFieldRemovalDependency>.Empty
            : modelDependencies;
    }

    public PublishedAttributeId Attribute { get; }

    public string? DraftRevision { get; }

    public ModelDraftIssue? Issue { get; }

    public PublishedAttributeUsage? Usage { get; }

    public ImmutableArray<ModelDraftFieldRemovalDependency> ModelDependencies {
        get;
    }

    /// <summary>
    /// True only with no issue, usage evidence that exists, is complete and has zero matches, and
    /// no model dependencies. A null or incomplete usage scan yields false.
    /// </summary>
    public bool CanRemoveFromDraft =>
        Issue is null && Usage is { IsComplete: true, Matches.Count: 0 }
        && ModelDependencies.IsEmpty;
}

public sealed record ModelDraftFieldRemovalDependency(
    ModelDraftFieldRemovalDependencyKind Kind,
    int ClassId,
    string? Name = null);
