/*
 * Immutable records that describe a repeated Word table row, an optional nested detail row
 * repeated per parent item, optional blocks, picture bindings, and text diagnostics located by
 * binding, item, child item and field.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record WordTableRowRepeat(
    string PrototypeTag,
    ImmutableArray<WordTextBinding> Bindings,
    ImmutableArray<IReadOnlyDictionary<string, LegacyValue>> Items,
    WordTableRowEmptyPolicy EmptyPolicy)
{
    public WordTableRowDetailRepeat? Detail { get; init; }

    public WordOptionalBlock? OptionalBlock { get; init; }

    public WordPictureBinding? Picture { get; init; }

    /// <summary>
    /// If not set in an initializer, this stays a default ImmutableArray whose IsDefault is true,
    /// and reading Length or enumerating it throws.
    /// </summary>
    public ImmutableArray<ReadOnlyMemory<byte>?> ItemImages { get; init; }
}

/// <summary>
/// ItemsByParent nests one array of field dictionaries inside each outer entry.
/// </summary>
public sealed record WordTableRowDetailRepeat(
    string PrototypeTag,
    ImmutableArray<WordTextBinding> Bindings,
    ImmutableArray<ImmutableArray<IReadOnlyDictionary<string, LegacyValue>>> ItemsByParent,
    WordTableRowEmptyPolicy EmptyPolicy)
{
    public WordOptionalBlock? OptionalBlock { get; init; }

    public WordPictureBinding? Picture { get; init; }

    public ImmutableArray<ImmutableArray<ReadOnlyMemory<byte>?>> ImagesByParent { get; init; }
}

/// <summary>
/// Required is true unless the constructor gets false.
/// </summary>
public sealed record WordOptionalBlock(
    string Tag,
    string ValueKey,
    bool Required = true);

public sealed record WordPictureBinding(
    string Tag,
    bool Required = true);

public sealed record WordTextDiagnostic(
    WordTextIssue Issue,
    int? BindingIndex = null)
{
    /// <summary>
    /// Optional locations are init-only, so they are set through an object initializer after the
    /// constructor.
    /// </summary>
    public int? ItemIndex { get; init; }

    public int? ChildItemIndex { get; init; }

    public string? Field { get; init; }
}
