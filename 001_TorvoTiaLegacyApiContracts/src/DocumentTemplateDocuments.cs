/*
 * Immutable records that pair Word template tags with value keys, field types and empty-value
 * policies, and that group published records and repeated detail rows, optionally nested one level
 * under a parent dataset.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record WordTextBinding(string Tag, string ValueKey, LegacyFieldType Type, bool Required, WordTextEmptyPolicy EmptyPolicy = WordTextEmptyPolicy.Clear, string? FallbackText = null)
{
    /// <summary>
    /// Not a positional parameter, so it keeps its type's default unless an object initializer sets
    /// it.
    /// </summary>
    public WordTextTarget Target { get; init; }
}
public sealed record WordPublishedAttributeBinding(WordTextBinding Binding, PublishedAttributeId Attribute);
public sealed record WordPublishedRecord(DocumentTemplateSource Source, int ClassId, LegacyRecord Record);
public sealed record WordPublishedDetailRepeat(FormBindingSlot Binding, string PrototypeTag, ImmutableArray<WordPublishedAttributeBinding> Mappings, WordTableRowEmptyPolicy EmptyPolicy)
{
    public WordPublishedNestedDetailRepeat? Detail { get; init; }
}
public sealed record WordPublishedNestedDetailRepeat(DocumentTemplatePreparedDetailDataset ParentDataset, string PrototypeTag, ImmutableArray<WordTextBinding> Bindings, ImmutableArray<WordPublishedDetailGroup> Groups, WordTableRowEmptyPolicy EmptyPolicy);
/// <summary>
/// Items are keyed by string and linked to a parent through its record id.
/// </summary>
public sealed record WordPublishedDetailGroup(int ParentRecordId, ImmutableArray<IReadOnlyDictionary<string, LegacyValue>> Items);
