/*
 * Helpers that substitute text into a Word Open XML package read from a zip archive. Part entries
 * are parsed as XML without DTD processing. Relationship targets are resolved to package-relative
 * part names, and content types are looked up through Override and Default entries. Content
 * controls pass a strict shape check before their runs are accepted. Accepted edits then clear the
 * control's runs and write the new value into the first one, turning tabs and newlines into tab
 * and break elements. Typed legacy values are converted to invariant strings before writing, and
 * failures become a result that carries a diagnostic.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Element and attribute names are matched by namespace plus local name, so these URIs must
    /// match the package exactly; a prefix alone never decides a match.
    /// </summary>
    private static readonly XNamespace Drawing =
        "http://schemas.openxmlformats.org/drawingml/2006/main";

    private static readonly XNamespace WordDrawing =
        "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    private static readonly XNamespace Picture =
        "http://schemas.openxmlformats.org/drawingml/2006/picture";

    private static readonly XNamespace W14 =
        "http://schemas.microsoft.com/office/word/2010/wordml";

    private static readonly XNamespace W15 =
        "http://schemas.microsoft.com/office/word/2012/wordml";

    private static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private static readonly XNamespace OfficeRelationships =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private static readonly XNamespace PackageRelationships =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    private static readonly XNamespace PackageTypes =
        "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>
    /// Markup-compatibility wrapper, kept as a full name because only this one element from that
    /// namespace is needed; a control beneath it is rejected during validation.
    /// </summary>
    private static readonly XName AlternateContent =
        XName.Get("AlternateContent", "http://schemas.openxmlformats.org/markup-compatibility/2006");

    private sealed record BookmarkMarker(
        XElement Element,
        int Position,
        System.Numerics.BigInteger? Id,
        bool InsideField);

    private sealed record BookmarkEdit(XElement Start, List<XElement> Runs, string Value);

    /// <summary>
    /// Each edit needs runs that have already been validated. Every run keeps only its run
    /// properties, and the whole value goes into the first run. With two runs, the first gets the
    /// text and the second is left holding just its rPr rather than being removed.
    /// </summary>
    private static void ApplyTextEdits(List<TextEdit> edits)
    {
        foreach (var edit in edits)
        {
            // Remove the showingPlcHdr marker; the written value is an
            // ordinary result.
            edit.Properties.Elements(W + "showingPlcHdr").Remove();

            // Keeping rPr preserves the control's formatting, which validation required to be
            // identical across its runs.
            foreach (var run in edit.Runs)
                run.Elements()
                    .Where(element => element.Name != W + "rPr")
                    .Remove();

            var destination = edit.Runs.FirstOrDefault();

            // Word may legitimately collapse an empty editable control to just
            // the content container. One canonical run is sufficient destination.
            if (destination is null)
            {
                // The new run has no run properties, so the text takes the formatting inherited
                // from its surroundings.
                destination = new XElement(W + "r");
                edit.Container.Add(destination);
            }

            WriteText(destination, edit.Value);
        }
    }

    /// <summary>
    /// Common base for merge-field edits, carrying only the value to write.
    /// </summary>
    private abstract record MergeFieldEdit(string Value);

    private sealed partial record SimpleMergeFieldEdit(
        XElement Field,
        XElement[] Runs,
        string Value) : MergeFieldEdit(Value);

    #region Path navigation

    /// <summary>
    /// Inserts "_rels/" after the last slash. For example, "word/document.xml" becomes
    /// "word/_rels/document.xml.rels". With no slash, LastIndexOf gives -1, the split point is 0,
    /// and "a.xml" becomes "_rels/a.xml.rels".
    /// </summary>
    private static string RelationshipPartName(string sourcePart) =>
        sourcePart[..(sourcePart.LastIndexOf('/') + 1)]
        + "_rels/"
        + sourcePart[(sourcePart.LastIndexOf('/') + 1)..]
        + ".rels";

    /// <summary>
    /// Returns a slash-separated part name with no leading slash, or null when the target cannot
    /// name a part inside the package. For example, source "word" and target
    /// "../customXml/item1.xml" give "customXml/item1.xml".
    /// </summary>
    private static string? ResolvePartTarget(string sourceDirectory, string target)
    {
        // A leading "/" makes the target relative to the package root.
        if (target.StartsWith('/'))
        {
            sourceDirectory = string.Empty;
            target = target[1..];
        }

        // Backslashes, colons, queries and fragments are refused outright, which also excludes
        // absolute URIs such as ones with a scheme.
        if (target.IndexOfAny(['\\', ':', '?', '#']) >= 0
            || !Uri.IsWellFormedUriString(target, UriKind.Relative))
            return null;

        var targetParts = target.Split('/');

        // Empty segments (consecutive "/") and a final "." or ".." segment
        // do not name a part.
        if (targetParts.Contains(string.Empty)
            || targetParts[^1] is "." or "..")
            return null;

        // Empty entries are dropped, so "" (the root) becomes an empty list and a trailing slash
        // does no harm.
        var parts = sourceDirectory.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries).ToList();

        foreach (var segment in targetParts)
            switch (segment)
            {
                case ".":
                    break;

                case "..":
                    // A ".." that would climb above the package root fails the whole resolution
                    // rather than being clamped at the root.
                    if (parts.Count == 0) return null;

                    parts.RemoveAt(parts.Count - 1);
                    break;

                default:
                    parts.Add(segment);
                    break;
            }

        return string.Join('/', parts);
    }

    #endregion

    // Override entries are authoritative. A Default may only apply to an
    // otherwise uncovered part, and an unmatchable entry is not an error.
    #region Content-type matching

    private static string? FindContentType(
        XElement types,
        string part,
        out bool duplicateOverrides)
    {
        // Matching is case-insensitive on the leading-slash form of the part name, and Take(2) is
        // enough to tell one match from several.
        var overrides = types.Elements(PackageTypes + "Override")
                             .Where(item => string.Equals(
                                 (string?)item.Attribute("PartName"),
                                 "/" + part,
                                 StringComparison.OrdinalIgnoreCase))
                             .Take(2).ToArray();

        // A duplicate is reported to the caller. The two overrides still fill matches, so the
        // lookup below yields null.
        duplicateOverrides = overrides.Length > 1;

        // Defaults are consulted only when no override names the part, matched by extension
        // without its dot. For example, "word/document.xml" matches Extension "xml".
        var matches = overrides.Length > 0
                            ? overrides
                            : types.Elements(PackageTypes + "Default")
                                   .Where(item => string.Equals(
                                       (string?)item.Attribute("Extension"),
                                       Path.GetExtension(part).TrimStart('.'),
                                       StringComparison.OrdinalIgnoreCase))
                                   .Take(2).ToArray();

        // Only a single match is used; two overrides, or two Defaults for one extension, leave the
        // content type null.
        var match = matches is [var value] ? value : null;

        return (string?)match?.Attribute("ContentType");
    }

    #endregion

    // A content control must exactly wrap one supported text representation.
    // It may not sit inside another content control (other than the optional
    // block) or an alternate content wrapper, and its content may hold only
    // plain text runs with identical run properties.
    #region Control validation

    private static bool TryGetRuns(
        XElement control,
        XElement properties,
        XElement storyRoot,
        XElement? optionalBlock,
        out XElement container,
        out XElement[] runs)
    {
        container = control;
        runs = [];

        // Exactly one w:text and one w:tag must be present, and every property must be on the
        // allow-list.
        if (properties.Elements(W + "text").Take(2).Count() != 1
            || properties.Elements(W + "tag").Take(2).Count() != 1
            || properties.Elements().Any(element => !IsTextControlProperty(element.Name)))
            return false;

        var locking = (string?)properties.Element(W + "lock")?.Attribute(W + "val");

        // A missing lock is accepted. Only "unlocked" and "sdtLocked" pass; any other value, such
        // as one that locks the contents, rejects the control.
        if (locking is not null
            and not ("unlocked" or "sdtLocked"))
            return false;

        if (control.Ancestors().Any(parent =>
                (parent.Name == W + "sdt" && parent != optionalBlock)
                || parent.Name == AlternateContent))
            return false;

        // Exactly one sdtContent must exist. From here on, container points at it, which matters
        // when the content turns out to be empty.
        if (control.Elements(W + "sdtContent").ToArray() is not [var content])
            return false;

        container = content;
        var contents = content.Elements().ToArray();

        // A block-level control, one directly under the story root, the body or a table cell, must
        // hold exactly one paragraph. Its runs are the children after any leading pPr, and the
        // paragraph becomes the container.
        if (control.Parent == storyRoot
            || control.Parent?.Name == W + "body"
            || control.Parent?.Name == W + "tc")
        {
            if (contents is not [var paragraph] || paragraph.Name != W + "p")
                return false;

            container = paragraph;
            contents = paragraph.Elements()
                                .SkipWhile(element => element.Name == W + "pPr")
                                .ToArray();
        }
        else if (control.Parent?.Name != W + "p")
            return false;

        // Any non-run child, such as a bookmark or proofing mark, or any run with other content,
        // rejects the whole control.
        if (contents.Any(run => run.Name != W + "r" || !IsTextRun(run)))
            return false;

        // Empty contents pass with a null reference rPr and no runs. ApplyTextEdits then adds a
        // fresh run to the container.
        var runProperties = contents.FirstOrDefault()?.Element(W + "rPr");
        if (contents.Any(run => !XNode.DeepEquals(runProperties, run.Element(W + "rPr"))))
            return false;

        runs = contents;
        return true;
    }

    #endregion

    // Only these content-control properties are accepted. Anything else
    // rejects the control.
    #region Supported property allow-list

    private static bool IsTextControlProperty(XName name) =>
        name.Namespace == W
        && name.LocalName is "alias"
                          or "id"
                          or "tag"
                          or "rPr"
                          or "lock"
                          or "text"
                          or "placeholder"
                          or "showingPlcHdr";

    #endregion

    // After at most one run properties element, only plain text, empty break
    // and empty tab elements are accepted.
    #region Simple run recognition

    private static bool IsTextRun(XElement run) =>
        run.Elements(W + "rPr").Count() <= 1
        && run.Elements().SkipWhile(element => element.Name == W + "rPr").All(element =>
            element.Name == W + "t" && !element.HasElements
            || (element.Name is { } textName
                && (textName == W + "br" || textName == W + "tab")
                && !element.HasAttributes
                && element.Value.Length == 0));

    #endregion

    // Tabs and newlines become tab and break elements; the remaining text is
    // written with preserved spacing.
    #region Run text writing

    private static void WriteText(XElement run, string value)
    {
        // Text segments are cut between tab and newline characters. For example, "a\tb\n" becomes
        // t("a"), tab, t("b"), br, with no trailing t because nothing follows the newline.
        var start = 0;

        void AddText(string text) => run.Add(
            new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));

        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] is not ('\t' or '\n')) continue;

            if (index > start) AddText(value[start..index]);

            run.Add(new XElement(W + (value[index] == '\n' ? "br" : "tab")));
            start = index + 1;
        }

        // An empty value still gets one empty t element, so the run is never left without text.
        if (start < value.Length || value.Length == 0) AddText(value[start..]);
    }

    #endregion

    // Parse an XML part without DTD processing or external resolution and
    // preserve whitespace so the literal surrounding whitespace remains unchanged.
    #region XML entry reading

    private static XDocument ReadXml(ZipArchiveEntry entry)
    {
        // Both the entry stream and the reader are disposed when loading finishes, so the returned
        // document does not depend on the open stream.
        using var source = entry.Open();
        using var reader = XmlReader.Create(
            source,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }

    #endregion

    // Type validation and literal string conversion.
    #region Invariant value formatting

    private static string? FormatValue(LegacyFieldType type, LegacyValue value) => type switch
    {
        LegacyFieldType.Text => value.GetString(),

        LegacyFieldType.Decimal
            when value.GetString() is { } text
                 && NativeReadPayload.IsInvariantDecimal(text.AsSpan()) => text,

        LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime
            when value.GetString() is { } text
                 && NativeReadPayload.IsInvariantTemporal(type, text) => text,

        LegacyFieldType.Integer => value.GetInteger() is { } integer
            ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null,

        // Reference identifiers must fit an int and may not be zero.
        LegacyFieldType.Reference
            when value.GetInteger() is >= int.MinValue and <= int.MaxValue and not 0
            => value.GetInteger()!.Value.ToString(
                   System.Globalization.CultureInfo.InvariantCulture),

        LegacyFieldType.Boolean when value.GetBoolean() is { } flag
            => flag ? "true" : "false",

        _ => null
    };

    #endregion

    /// <summary>
    /// Produces a result with no output in its first position and a diagnostic that carries the
    /// issue and, when given, an index.
    /// </summary>
    private static WordTextSubstitutionResult Fail(
        WordTextIssue issue,
        int? index = null) => new(
            null,
            new WordTextDiagnostic(issue, index));

}
