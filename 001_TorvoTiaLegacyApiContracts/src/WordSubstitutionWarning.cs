/*
 * Describes one substitution warning by action, target and tag; its three optional position
 * indexes stay null unless set at initialization.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>绑定失败时保留的结构化警告，不写入任何生产文本。</summary>
public sealed record WordSubstitutionWarning(WordSubstitutionAction Action, WordTextTarget Target, string Tag)
{
    public int? BindingIndex { get; init; }

    public int? ItemIndex { get; init; }

    public int? ChildItemIndex { get; init; }
}
