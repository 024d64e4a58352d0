/*
 * Validates and locates content controls in WordprocessingML stories, and prepares picture
 * substitutions. FindOptionalBlock accepts exactly one tagged, top-level block whose content is
 * plain paragraphs and tables with self-contained bookmarks, and returns its sdtContent. Picture
 * requests go from SubstitutePicture or RunPicture through PreparePictureRequest and
 * ReadPictureImage into SubstituteCore. PreparePictureEdit then finds the single matching control,
 * takes its blip embed from FindPictureEmbed and opens the story's relationships through
 * ReadPictureRelationships. The caller's changedParts and addedParts collections gather edited XML
 * and new parts across these calls. AssignRowDrawingIds gives drawings in rows docPr ids not
 * already used in the stories.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Returns null on success, with blockContent set to the block's sdtContent and storyIndex set
    /// to the story's position in stories; otherwise returns a diagnostic and leaves them null and
    /// -1.
    /// </summary>
    private static WordTextDiagnostic? FindOptionalBlock(
        IEnumerable<XElement> stories,
        WordOptionalBlock profile,
        WordTableRowRepeat? repeat,
        out XElement? blockContent,
        out int storyIndex)
    {
        blockContent = null;
        storyIndex = -1;
        // Collects every matching control across all stories, so duplicates in different stories
        // are still seen; index is the story's position in the sequence.
        var candidates = stories
            .SelectMany((story, index) => story
                .Descendants(W + "sdt")
                .Where(control => ControlTags(control).Contains(profile.Tag, StringComparer.Ordinal))
                .Select(control => (control, story, index)))
            .ToArray();
        // The nesting check runs before the count checks, so a candidate inside another control or
        // AlternateContent reports UnsupportedNestedOptionalBlock even when several candidates
        // exist.
        if (candidates.Any(candidate => candidate.control.Ancestors()
            .Any(ancestor => ancestor.Name == W + "sdt" || ancestor.Name == AlternateContent)))
        {
            return new WordTextDiagnostic(WordTextIssue.UnsupportedNestedOptionalBlock);
        }
        if (candidates.Length == 0)
        {
            return new WordTextDiagnostic(WordTextIssue.OptionalBlockNotFound);
        }
        // Anything other than exactly one candidate is reported as ambiguous.
        if (candidates is not [var candidate])
        {
            return new WordTextDiagnostic(WordTextIssue.AmbiguousOptionalBlock);
        }
        var (target, parent, index) = candidate;
        // Repeating controls, and controls tagged with the repeat prototype, may not sit inside
        // the optional block.
        var scopedRepeats = target.Descendants(W + "sdt")
            .Where(control => IsRepeatingControl(control)
                || (repeat is not null && ControlTags(control).Contains(
                    repeat.PrototypeTag,
                    StringComparer.Ordinal)));
        if (IsNativeRepeatingControl(target)
            || target.Descendants(AlternateContent).Any()
            || scopedRepeats.Any())
        {
            return new WordTextDiagnostic(WordTextIssue.UnsupportedNestedOptionalBlock);
        }
        var content = ReadOptionalBlockContent(target);
        // The block's parent must be the story root itself, so blocks inside table cells or
        // paragraphs are rejected; content children may only be w:p or w:tbl.
        if (!ReferenceEquals(target.Parent, parent)
            || content is null
            || content.Elements().Any(element => element.Name != W + "p" && element.Name != W + "tbl")
            || content.Descendants().Any(IsUnsupportedBlockElement)
            || !HasOnlyLocalBlockBookmarks(content, parent))
        {
            return new WordTextDiagnostic(WordTextIssue.UnsupportedOptionalBlock);
        }
        (blockContent, storyIndex) = (content, index);
        return null;
    }

    /// <summary>
    /// Returns the sdtContent only for a strictly shaped control: children limited to sdtPr,
    /// sdtEndPr and sdtContent, at most one sdtEndPr, and exactly one sdtPr holding exactly one tag
    /// and only alias, id, tag, lock, rPr or richText properties. There must also be exactly one
    /// sdtContent with at least one child element. Any other shape yields null.
    /// </summary>
    private static XElement? ReadOptionalBlockContent(XElement block)
    {
        if (!block.Elements().All(element => element.Name == W + "sdtPr"
                || element.Name == W + "sdtEndPr"
                || element.Name == W + "sdtContent")
            || block.Elements(W + "sdtEndPr").Count() > 1 ||
            block.Elements(W + "sdtPr").ToArray() is not [var properties]
            || properties.Elements(W + "tag").Count() != 1
            || !properties.Elements().All(property => property.Name.Namespace == W
                && property.Name.LocalName is "alias" or "id" or "tag" or "lock" or "rPr" or "richText")
            || block.Elements(W + "sdtContent").ToArray() is not [var content]
            || !content.HasElements)
        {
            return null;
        }
        return content;
    }

    /// <summary>
    /// The RangeStart and RangeEnd suffix checks apply in any namespace, because &amp;&amp; binds
    /// tighter than ||; for example w:commentRangeStart and a moveFromRangeEnd are both rejected.
    /// </summary>
    private static bool IsUnsupportedBlockElement(XElement element) =>
        element.Name.Namespace == W && element.Name.LocalName is "sectPr" or "altChunk" or "proofErr" or "fldChar"
            or "permEnd" or "permStart" or "commentReference"
            || element.Name.LocalName.EndsWith("RangeStart", StringComparison.Ordinal)
            || element.Name.LocalName.EndsWith("RangeEnd", StringComparison.Ordinal);

    /// <summary>
    /// Requires every bookmark that touches the block to be wholly inside it. Each id group from
    /// the whole story with at least one marker in content must have a non-null id, exactly two
    /// markers in the story, and both inside content. They must be a start followed by an end, in
    /// the order ReadBookmarkMarkers yields. Example: a start inside the block whose end lies after
    /// it gives a group count of 2 but only 1 local marker, so false.
    /// </summary>
    private static bool HasOnlyLocalBlockBookmarks(XElement content, XElement story)
    {
        if (!content.Descendants().Any(element =>
                element.Name == W + "bookmarkStart" || element.Name == W + "bookmarkEnd"))
        {
            // Skips the story-wide scan when the block holds no bookmark markers at all.
            return true;
        }
        foreach (var group in ReadBookmarkMarkers(story).ToLookup(marker => marker.Id))
        {
            var markers = group.Where(marker => marker.Element.Ancestors().Contains(content)).ToArray();
            if (markers.Length == 0)
            {
                continue;
            }
            if (group.Key is null
                || group.Count() != 2
                || markers is not [var start, var end]
                || start.Element.Name != W + "bookmarkStart"
                || end.Element.Name != W + "bookmarkEnd")
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Replaces one picture-mapped content control in a Word package.</summary>
    /// <param name="template">The template package bytes.</param>
    /// <param name="binding">The picture binding selected from the application profile.</param>
    /// <param name="image">The full replacement picture bytes, or null to preserve the original.</param>
    /// <returns>The substituted package and explicit warning.</returns>
    public static WordTextSubstitutionResult SubstitutePicture(
        ReadOnlyMemory<byte> template,
        WordPictureBinding binding,
        ReadOnlyMemory<byte>? image) =>
        SubstitutePictureCore(template.ToArray(), binding, image);

    /// <summary>Runs a non-conditional picture-only publication plan against one package.</summary>
    /// <param name="plan">The plan.</param>
    /// <param name="template">The candidate template bytes.</param>
    /// <param name="binding">The picture binding selected from the application profile.</param>
    /// <param name="image">The full replacement picture bytes, or null to preserve the original.</param>
    /// <returns>A direct package result that the caller must still revision-check.</returns>
    public static WordTemplateRunResult RunPicture(
        DocumentTemplateRunPlan plan,
        ReadOnlyMemory<byte> template,
        WordPictureBinding binding,
        ReadOnlyMemory<byte>? image) =>
        RunVerified(
            plan,
            template,
            (bytes, warnings) => SubstitutePictureCore(bytes, binding, image, warnings));

    /// <summary>
    /// Runs the shared substitution with no text bindings and only the picture request; preparation
    /// failures are turned into a failed result through Fail before the package is touched.
    /// </summary>
    private static WordTextSubstitutionResult SubstitutePictureCore(
        byte[] template,
        WordPictureBinding binding,
        ReadOnlyMemory<byte>? image,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings = null) =>
        PreparePictureRequest(binding, image, out var request) is { } failure
            ? Fail(failure)
            : SubstituteCore(
                template,
                ImmutableArray<WordTextBinding>.Empty,
                null,
                null,
                null,
                request,
                warnings);

    /// <summary>
    /// Returns null with no picture when no image is given and neither the plan's template nor the
    /// prepared selection has a picture binding. Otherwise the prepared selection must match the
    /// plan: source, template and context compared with !=, and details by reference. The picture
    /// binding is then taken from the selection's template.
    /// </summary>
    private static WordTextIssue? PreparePublishedPicture(
        DocumentTemplateRunPlan plan,
        ReadOnlyMemory<byte>? image,
        out PictureRequest? picture)
    {
        picture = null;
        var selected = plan.PreparedSelection;
        // An image supplied without any binding does not return here; it reaches
        // PreparePictureRequest and fails there as InvalidPictureBinding.
        if (!image.HasValue && plan.Template.Picture is null && selected?.Template.Picture is null)
        {
            return null;
        }
        if (selected is null || selected.Source != plan.Source || selected.Template != plan.Template
            || selected.Context != plan.Context || !ReferenceEquals(selected.Details, plan.Details))
        {
            return WordTextIssue.PreparedSelectionMismatch;
        }
        return PreparePictureRequest(selected.Template.Picture, image, out picture);
    }

    /// <summary>
    /// A request is still built when ReadPictureImage leaves replacement null (optional binding, no
    /// image), which later means the original picture is preserved.
    /// </summary>
    private static WordTextIssue? PreparePictureRequest(
        WordPictureBinding? binding,
        ReadOnlyMemory<byte>? image,
        out PictureRequest? picture)
    {
        picture = null;
        // A missing binding or a blank tag cannot identify a control, so both fail before the
        // image is read.
        if (binding is null || string.IsNullOrWhiteSpace(binding.Tag))
        {
            return WordTextIssue.InvalidPictureBinding;
        }
        if (ReadPictureImage(binding, image, out var replacement) is { } imageFailure)
        {
            return imageFailure;
        }
        picture = new PictureRequest(binding.Tag, replacement);
        return null;
    }

    /// <summary>
    /// A null or empty image counts as absent: required bindings fail with RequiredValueMissing,
    /// optional ones succeed with a null replacement. Supplied bytes are copied to an array and
    /// must be recognized by DetectPictureFormat.
    /// </summary>
    private static WordTextIssue? ReadPictureImage(
        WordPictureBinding binding,
        ReadOnlyMemory<byte>? image,
        out PictureImage? replacement)
    {
        replacement = null;
        if (image is not { IsEmpty: false } supplied)
        {
            return binding.Required ? WordTextIssue.RequiredValueMissing : null;
        }
        var bytes = supplied.ToArray();
        if (DetectPictureFormat(bytes) is not { } format)
        {
            return WordTextIssue.UnsupportedPictureFormat;
        }
        replacement = new PictureImage(bytes, format);
        return null;
    }

    private static WordTextDiagnostic? PreparePictureEdit(
        PictureRequest request,
        (ZipArchiveEntry Entry, XDocument Xml, XElement Root)[] stories,
        Dictionary<string, ZipArchiveEntry> entries,
        XElement types,
        Dictionary<string, XDocument> changedParts,
        List<PicturePart> addedParts,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings)
    {
        // Take(2) is enough to tell none, one and more than one matching control apart without
        // scanning the rest of the stories.
        var matches = stories.SelectMany(story => story.Root.Descendants(W + "sdt")
                .Where(control => ControlTags(control).Contains(request.Tag, StringComparer.Ordinal))
                .Select(control => (story.Entry, story.Xml, story.Root, control)))
            .Take(2)
            .ToArray();
        if (matches.Length == 0)
        {
            return new WordTextDiagnostic(WordTextIssue.PictureControlNotFound);
        }
        if (matches is not [var match])
        {
            return new WordTextDiagnostic(WordTextIssue.AmbiguousPictureControl);
        }
        // Validation order matters: the control's shape is checked before its relationships part
        // is read, and nothing is edited until both pass.
        if (FindPictureEmbed(match.control, match.Root) is not { } embed)
        {
            return new WordTextDiagnostic(WordTextIssue.UnsupportedPictureControl);
        }
        if (ReadPictureRelationships(match.Entry.FullName, entries, types, changedParts, addedParts) is not { } edits
            || !edits.IsInternalImage(embed))
        {
            return new WordTextDiagnostic(WordTextIssue.InvalidPictureRelationship);
        }
        // With a replacement, the story's XML is registered as changed; TryAdd leaves an earlier
        // registration of the same part in place. Without one, only a Preserved warning is
        // recorded.
        if (request.Image is { } replacement)
        {
            edits.Replace(match.control, embed, replacement);
            changedParts.TryAdd(match.Entry.FullName, match.Xml);
        }
        else
        {
            RecordPreservedPicture(warnings, request.Tag);
        }
        return null;
    }

    /// <summary>
    /// Does nothing when warnings is null, as on the SubstitutePicture path; itemIndex and
    /// childItemIndex locate the picture inside repeated items.
    /// </summary>
    private static void RecordPreservedPicture(
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings,
        string tag,
        int? itemIndex = null,
        int? childItemIndex = null) =>
        warnings?.Add(new WordSubstitutionWarning(WordSubstitutionAction.Preserved, WordTextTarget.ContentControl, tag)
        {
            ItemIndex = itemIndex,
            ChildItemIndex = childItemIndex
        });

    /// <summary>
    /// Returns null unless the source part name resolves to itself and its relationships part both
    /// exists and carries the relationship content type. The part must also have a Relationships
    /// root in the package namespace and only Relationship children with unique, non-empty Ids.
    /// </summary>
    private static PictureEdits? ReadPictureRelationships(
        string sourcePart,
        Dictionary<string, ZipArchiveEntry> entries,
        XElement types,
        Dictionary<string, XDocument> changedParts,
        List<PicturePart> addedParts)
    {
        // With no slash, index is -1 and the folder is empty; for word/document.xml the folder is
        // word/.
        var index = sourcePart.LastIndexOf('/');
        var sourceFolder = sourcePart[..(index + 1)];
        var partName = RelationshipPartName(sourcePart);
        if (ResolvePartTarget(string.Empty, sourcePart) != sourcePart ||
            !entries.TryGetValue(partName, out var entry)
            || FindContentType(types, partName, out _) != RelationshipContentType)
        {
            return null;
        }
        // Uses an already edited copy of the relationships part when one exists, so earlier edits
        // in the same run are built on, not lost.
        var xml = changedParts.TryGetValue(entry.FullName, out var changedXml) ? changedXml : ReadXml(entry);
        var root = xml.Root;
        if (root is not { Name.LocalName: "Relationships" } ||
            root.Name.NamespaceName != PackageRelationships.NamespaceName)
        {
            return null;
        }
        var items = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var item in root.Elements())
        {
            if (item.Name != PackageRelationships + "Relationship"
                || (string?)item.Attribute("Id") is not { Length: > 0 } identifier
                || !items.TryAdd(identifier, item))
            {
                return null;
            }
        }
        // Override part names are collected case-insensitively for lookups made through
        // PictureEdits.
        var overrides = types.Elements(PackageTypes + "Override")
            .Select(item => (string?)item.Attribute("PartName"))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new PictureEdits(sourceFolder, entry.FullName, root, items, entries, types,
            overrides, changedParts, addedParts);
    }

    /// <summary>
    /// Gives each wp:docPr under rows the lowest id that no story uses and no earlier row drawing
    /// has taken. Ids that do not parse as unsigned integers are ignored when collecting. Example:
    /// story ids 1, 2 and 4 give three row drawings the ids 3, 5 and 6.
    /// </summary>
    private static void AssignRowDrawingIds(
        IEnumerable<XElement> rows,
        IEnumerable<XElement> stories)
    {
        var properties = WordDrawing + "docPr";

        HashSet<uint> assigned = new();
        foreach (var story in stories)
        {
            foreach (var item in story.Descendants(properties))
            {
                if (uint.TryParse((string?)item.Attribute("id"), NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var id)) assigned.Add(id);
            }
        }

        // The set's Add fails for a used id, which moves next past it; after assignment next++
        // keeps the id just given from being offered again.
        uint next = 1;
        foreach (var item in rows.SelectMany(row => row.Descendants(properties)))
        {
            while (!assigned.Add(next)) next++;
            item.SetAttributeValue("id", next++);
        }
    }

    /// <summary>
    /// Returns the blip's r:embed attribute only for a plain picture control; any other shape
    /// yields null. Between the control and scope there may be no sdt, txbxContent, del, moveFrom
    /// or AlternateContent ancestor, and the control may hold no nested sdt or AlternateContent.
    /// Properties are limited to the listed names, with exactly one tag and one picture. A lock
    /// value, when present, must be unlocked or sdtLocked.
    /// </summary>
    private static XAttribute? FindPictureEmbed(XElement control, XElement scope)
    {
        var ancestors = control.Ancestors().TakeWhile(ancestor => !ReferenceEquals(ancestor, scope));
        if (ancestors.Any(ancestor => ancestor.Name == W + "sdt" || ancestor.Name == W + "txbxContent"
                || ancestor.Name == W + "del" || ancestor.Name == W + "moveFrom" || ancestor.Name == AlternateContent)
            || control.Descendants().Any(element => element.Name == W + "sdt" || element.Name == AlternateContent)
            || control.Elements(W + "sdtPr").ToArray() is not [var properties]
            || control.Elements().Any(element => element.Name != W + "sdtPr"
                && element.Name != W + "sdtContent" && element.Name != W + "sdtEndPr")
            || properties.Elements(W + "tag").Count() != 1
            || properties.Elements(W + "picture").Count() != 1
            || properties.Elements().Any(property => property.Name.Namespace != W
                || property.Name.LocalName is not ("alias" or "id" or "tag" or "rPr" or "lock"
                    or "placeholder" or "showingPlcHdr" or "picture"))
            || properties.Element(W + "lock")?.Attribute(W + "val")?.Value is not null
                and not ("unlocked" or "sdtLocked")
            || control.Elements(W + "sdtContent").ToArray() is not [var content])
        {
            return null;
        }
        var runs = content.Elements();
        // A control placed directly in the story or in a table cell is block-level and must wrap
        // exactly one paragraph, whose children after pPr are treated as its runs; otherwise the
        // control must sit inside a paragraph.
        if (ReferenceEquals(control.Parent, scope) || control.Parent?.Name == W + "tc")
        {
            if (runs.ToArray() is not [var paragraph] || paragraph.Name != W + "p")
            {
                return null;
            }
            runs = paragraph.Elements().SkipWhile(element => element.Name == W + "pPr");
        }
        else if (control.Parent?.Name != W + "p")
        {
            return null;
        }
        // Walks a single chain: one run, with rPr skipped, holding one drawing, one inline or
        // anchor, one graphic and graphicData for the picture namespace, then one pic, blipFill
        // and blip. The drawing may contain only that blip, which needs a non-empty embed, no
        // link, and no relationship attributes on its descendants.
        if (runs.ToArray() is not [var run]
            || run.Name != W + "r"
            || run.Elements().SkipWhile(element => element.Name == W + "rPr").ToArray()
                is not [var drawing]
            || drawing.Name != W + "drawing"
            || drawing.Elements().ToArray() is not [var picture]
            || (picture.Name != WordDrawing + "inline" && picture.Name != WordDrawing + "anchor")
            || picture.Elements(Drawing + "graphic").ToArray() is not [var graphic]
            || graphic.Elements().ToArray() is not [var data]
            || data.Name != Drawing + "graphicData"
            || (string?)data.Attribute("uri") != Picture.NamespaceName
            || data.Elements().ToArray() is not [var pic]
            || pic.Name != Picture + "pic"
            || pic.Elements(Picture + "blipFill").ToArray() is not [var fill]
            || fill.Elements(Drawing + "blip").ToArray() is not [var blip]
            || drawing.Descendants(Drawing + "blip").Take(2).Count() != 1
            || blip.Attribute(OfficeRelationships + "embed") is not { Value.Length: > 0 } embed
            || blip.Attribute(OfficeRelationships + "link") is not null
            || blip.Descendants().Attributes().Any(attribute => attribute.Name.Namespace == OfficeRelationships))
        {
            return null;
        }
        return embed;
    }
}
