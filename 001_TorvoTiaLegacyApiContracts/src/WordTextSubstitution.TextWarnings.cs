/*
 * Supports Word text substitution with three helpers: a per-binding warning tracker, a bookmark
 * marker reader, and a header/footer part resolver. TextWarnings keeps an optional action and a
 * matched flag for each binding, and Append turns matched bindings into warnings and then resets
 * the flags, so Match calls made between two Append calls belong to one item. ReadBookmarkMarkers
 * walks a story in document order and notes whether each bookmark marker sits inside a field.
 * ReadSectionParts checks each header or footer reference in the body's section properties against
 * relationships and content types, then yields every distinct part once.
 */
namespace TorvoTia.LegacyApi.Contracts;

using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static partial class WordTextSubstitution
{
    sealed partial record RowBindings;

    sealed record TextEdit(XElement Properties, XElement Container, XElement[] Runs, string Value);

    /// <summary>
    /// Both arrays are sized to bindings.Length and indexed in parallel with bindings, so every
    /// index passed in must be in that range.
    /// </summary>
    sealed class TextWarnings(ImmutableArray<WordTextBinding> bindings, ImmutableArray<WordSubstitutionWarning>.Builder output)
    {
        readonly ImmutableArray<WordTextBinding> bindings = bindings;
        readonly ImmutableArray<WordSubstitutionWarning>.Builder output = output;
        /// <summary>
        /// A null action means the binding never produces a warning, even when its target is
        /// matched.
        /// </summary>
        readonly WordSubstitutionAction?[] actions = new WordSubstitutionAction?[bindings.Length];
        readonly bool[] matched = new bool[bindings.Length];

        /// <summary>
        /// While set, targets nested inside this element are ignored by Match.
        /// </summary>
        public XElement? HiddenBlock { get; set; }

        public void SetAction(int index, WordSubstitutionAction? action) => actions[index] = action;
        public void Match(int index, XElement target)
        {
            // A binding is marked only if it has an action. Ancestors() excludes the target
            // itself, so the hidden block element as a target still counts.
            if (actions[index] is not null && !matched[index] && (HiddenBlock is null || !target.Ancestors().Contains(HiddenBlock)))
                matched[index] = true;
        }

        /// <summary>
        /// Every warning from this call carries the same item indexes, and warnings are added in
        /// binding order.
        /// </summary>
        public void Append(int? itemIndex = null, int? childItemIndex = null)
        {
            for (int index = 0; index < bindings.Length; index++)
            {
                if (!matched[index] || actions[index] is not WordSubstitutionAction action)
                    continue;
                output.Add(new(action, bindings[index].Target, bindings[index].Tag)
                {
                    BindingIndex = index,
                    ItemIndex = itemIndex,
                    ChildItemIndex = childItemIndex
                });
            }
            // Only the matched flags are reset; actions persist across items.
            Array.Clear(matched);
        }
    }

    /// <summary>
    /// Each yielded marker carries a running order, its id, and whether it lies inside a field. Ids
    /// that are missing or not integers become null; BigInteger keeps very large ids from
    /// overflowing. For example, fldChar begin, bookmarkStart, fldChar end yields one marker with
    /// order 0 that is inside a field.
    /// </summary>
    static IEnumerable<BookmarkMarker> ReadBookmarkMarkers(XElement story)
    {
        int order = 0;
        int fieldDepth = 0;
        foreach (XElement marker in story.Descendants())
        {
            switch (marker.Name)
            {
                case var element when element == W + "fldChar":
                    switch ((string?)marker.Attribute(W + "fldCharType"))
                    {
                        case "begin":
                            fieldDepth++;
                            break;
                        case "end":
                            // An unmatched end is ignored so depth never goes negative.
                            if (fieldDepth > 0)
                                fieldDepth--;
                            break;
                    }
                    continue;
                // Markers other than fldChar and the two bookmark kinds are skipped, and fldChar
                // itself is never yielded.
                case var element when element != W + "bookmarkStart" && element != W + "bookmarkEnd":
                    continue;
            }

            // Order counts only yielded markers, not every descendant.
            yield return new(marker, order++,
                BigInteger.TryParse((string?)marker.Attribute(W + "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out BigInteger identifier) ? identifier : null,
                fieldDepth > 0);
        }
    }

    /// <summary>
    /// This is an iterator, so validation exceptions surface during enumeration rather than when
    /// the method is called. Only body-level or paragraph-level section properties count; ones
    /// inside alternate content, table cells, text boxes, deletions or move sources are excluded.
    /// Duplicate (type, id) pairs are dropped.
    /// </summary>
    static IEnumerable<(ZipArchiveEntry Part, XDocument Document, XElement Root)> ReadSectionParts(
        ZipArchiveEntry mainEntry,
        XElement body,
        Dictionary<string, ZipArchiveEntry> entries,
        XElement types)
    {
        (string ReferenceType, string? Identifier)[] references = [.. body.Descendants(W + "sectPr")
            .Where(section => section.Parent == body ||
                section.Parent?.Name == W + "pPr" &&
                section.Parent.Parent?.Name == W + "p" &&
                !section.Ancestors().Any(ancestor =>
                    ancestor.Name == AlternateContent ||
                    ancestor.Name == W + "tc" ||
                    ancestor.Name == W + "txbxContent" ||
                    ancestor.Name == W + "del" ||
                    ancestor.Name == W + "moveFrom"))
            .SelectMany(section => section.Elements())
            .Where(reference => reference.Name == W + "headerReference" || reference.Name == W + "footerReference")
            .Select(reference => (ReferenceType: reference.Name == W + "headerReference" ? "header" : "footer",
                Identifier: (string?)reference.Attribute(OfficeRelationships + "id")))
            .Distinct()];
        // With no references, the relationships part is never read or required.
        if (references.Length == 0)
            yield break;
        // The slice in the loop strips the file name to get the folder: "word/document.xml" gives
        // "word/".
        string mainFolder = mainEntry.FullName, mainName = mainFolder[(mainFolder.LastIndexOf('/') + 1)..];
        string relationshipPart = RelationshipPartName(mainFolder);
        if (!entries.TryGetValue(relationshipPart, out ZipArchiveEntry? relationshipEntry) ||
            ReadXml(relationshipEntry).Root is not { } relationships || relationships.Name != PackageRelationships + "Relationships")
            throw new InvalidDataException("Section relationships are missing or invalid.");

        ILookup<string, XElement> relations = relationships.Elements(PackageRelationships + "Relationship")
            .ToLookup(relation => (string?)relation.Attribute("Id")!);
        HashSet<ZipArchiveEntry> seen = [];
        foreach ((string referenceType, string? identifier) in references)
        {
            // Take(2) detects duplicate Ids cheaply. An empty id, an ambiguous or wrongly typed
            // relationship, an external target, a missing part or a mismatched content type all
            // throw.
            if (string.IsNullOrEmpty(identifier) ||
                relations[identifier].Take(2).ToArray() is not [XElement relation] ||
                (string?)relation.Attribute("Type") != OfficeRelationships.NamespaceName + "/" + referenceType ||
                ((string?)relation.Attribute("TargetMode")) is not null and not "Internal" ||
                (string?)relation.Attribute("Target") is not { } target ||
                ResolvePartTarget(mainFolder[..^mainName.Length], target) is not { } targetName ||
                !entries.TryGetValue(targetName, out ZipArchiveEntry? part) ||
                FindContentType(types, targetName, out _) != "application/vnd.openxmlformats-officedocument.wordprocessingml." + referenceType + "+xml")
                throw new InvalidDataException("A section reference does not resolve to the expected internal part.");

            // Different references that resolve to one part yield it only once.
            if (!seen.Add(part))
                continue;
            XDocument document = ReadXml(part);
            XElement? root = document.Root;
            if (root is null || root.Name != W + (referenceType == "header" ? "hdr" : "ftr"))
                throw new InvalidDataException("A section part has an unexpected document root.");
            yield return (part, document, root);
        }
    }
}
