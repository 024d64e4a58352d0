/*
 * Expands a Word table row prototype into one row per repeat item, and can expand a nested detail
 * table inside each row, filling text controls, merge fields, an optional block and a picture for
 * every item. ExpandPrototype copies the prototype and prepares bindings once with
 * PrepareRowBindings, which also does a dry collection to prove every bound tag or field exists.
 * It then checks picture relationships and, for each item, clones the prepared copy, fills it with
 * FillRow and FillRowPicture, and expands its details with ExpandDetail. One RowBindings instance
 * is reused across all items; CollectRowTextEdits resets its Found, Edits and MergeFieldEdits
 * before each pass, so rows are filled strictly one after another. The public Substitute overloads
 * copy the template bytes and forward to SubstituteCore.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Returns true when the control is itself a native repeating section, sits inside any
    /// repeating control, or contains a repeating descendant other than the allowed detail. For
    /// example, with detailTag "lines", a row-level descendant tagged "lines" is tolerated, but a
    /// native repeating section tagged "lines" still makes this a nested repeat.
    /// </summary>
    static bool IsNestedRepeat(XElement control, string? detailTag)
    {
        if (!IsNativeRepeatingControl(control) &&
            !control.Ancestors(W + "sdt").Any(IsRepeatingControl) &&
            !control.Descendants(W + "sdt").Any(descendant =>
                IsRepeatingControl(descendant) &&
                (detailTag is null ||
                    IsNativeRepeatingControl(descendant) ||
                    !ControlTags(descendant).Contains(detailTag,
                        StringComparer.Ordinal))))
            return false;

        return true;
    }

    /// <summary>
    /// A control counts as repeating when it carries the w15 repeating markers, is a direct child
    /// of a table (a row-level control), or its content directly holds table rows.
    /// </summary>
    static bool IsRepeatingControl(XElement control)
    {
        if (IsNativeRepeatingControl(control) ||
            control.Parent?.Name == W + "tbl" ||
            control.Elements(W + "sdtContent").Elements(W + "tr").Any())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only direct children of sdtPr are inspected, so markers deeper in the properties are not
    /// seen.
    /// </summary>
    static bool IsNativeRepeatingControl(XElement control) =>
        control.Elements(W + "sdtPr").Elements().Any(element =>
            element.Name == W15 + "repeatingSection" ||
            element.Name == W15 + "repeatingSectionItem");

    /// <summary>
    /// Returns null when the row can serve as a prototype, otherwise the first problem found; the
    /// picture control is checked before the general element scan.
    /// </summary>
    static WordTextDiagnostic? ValidatePrototypeRow(
        XElement row,
        XElement? detailTable,
        ImmutableArray<WordTextBinding> bindings,
        WordOptionalBlock? optionalBlock,
        WordPictureBinding? picture)
    {
        XElement? pictureControl = null;
        if (picture is not null)
        {
            // Take(2) is enough to tell none, exactly one and more than one apart without scanning
            // every control.
            var matches = RowControls(row, detailTable)
                .Where(control => ControlTags(control).Contains(picture.Tag,
                    StringComparer.Ordinal))
                .Take(2)
                .ToArray();
            if (matches.Length == 0)
                return new(WordTextIssue.PictureControlNotFound) { Field = picture.Tag };
            if (matches is not [var control])
                return new(WordTextIssue.AmbiguousPictureControl) { Field = picture.Tag };
            var direct = control.Parent;
            // A picture control may be run-level inside a paragraph, so the paragraph is skipped
            // to reach the cell; either way the cell must belong directly to this row.
            var parent = direct?.Name == W + "p" ? direct.Parent : direct;
            if (parent?.Name != W + "tc" || parent.Parent != row ||
                FindPictureEmbed(control, row) is null)
            {
                return new(WordTextIssue.UnsupportedPictureControl)
                    { Field = picture.Tag };
            }
            pictureControl = control;
        }

        // Merge-field elements are accepted in the row only when at least one binding targets a
        // merge field; null entries in the bindings are tolerated by the null-conditional access.
        var allowMergeFields = bindings.Any(binding =>
            binding?.Target == WordTextTarget.MergeField);
        // Elements of the detail table, and the table itself, are excluded here so the detail
        // content does not make the outer prototype fail.
        var unsupported = row.Descendants().Any(element =>
            IsUnsupportedRowElement(
                element,
                optionalBlock is not null,
                pictureControl,
                allowMergeFields) &&
            (detailTable is null || (element != detailTable &&
                !element.Ancestors().Contains(detailTable))));
        return unsupported ? new(WordTextIssue.UnsupportedPrototype) : null;
    }

    /// <summary>
    /// The order of checks matters: tracked changes, vertical merges, section properties and any
    /// property-change revision are rejected even inside the picture control, and only after that
    /// is the picture control's subtree allowed wholesale.
    /// </summary>
    static bool IsUnsupportedRowElement(
        XElement element,
        bool allowRichText,
        XElement? pictureControl = null,
        bool allowMergeFields = false)
    {
        var name = element.Name;
        if (name.Namespace == W &&
            (name.LocalName is "vMerge" or "sectPr" or "moveTo" or "cellMerge" or
                "ins" or "del" or "moveFrom" ||
            name.LocalName.EndsWith("PrChange", StringComparison.Ordinal)))
        {
            return true;
        }
        if (pictureControl is not null && element.Ancestors().Contains(pictureControl))
            return false;
        // Children of control properties are restricted to text-control settings, plus richText
        // when an optional block is in use.
        if (element.Parent?.Name == W + "sdtPr")
        {
            return !IsTextControlProperty(name) &&
                (!allowRichText || name != W + "richText");
        }

        // Anything else must be a listed structural element, a merge-field element when allowed, a
        // property container, or something nested inside a property container.
        return !IsRowProperties(name) &&
            !(name.Namespace == W && name.LocalName is "tc" or "br" or "cr" or
                "tab" or "sdt" or "sdtContent" or "p" or "r" or "t") &&
            !(allowMergeFields && name.Namespace == W &&
                name.LocalName is "fldSimple" or "fldChar" or "instrText") &&
            !element.Ancestors().Any(ancestor => IsRowProperties(ancestor.Name));
    }

    /// <summary>
    /// Property containers whose entire subtrees are accepted by IsUnsupportedRowElement.
    /// </summary>
    static bool IsRowProperties(XName name) =>
        name.Namespace == W && name.LocalName is
            "tblPrEx" or "trPr" or "tcPr" or "pPr" or "rPr" or "sdtPr";

    /// <summary>
    /// changed is false on every error return and when the prototype is preserved, and true only
    /// after the document tree was actually modified.
    /// </summary>
    static WordTextDiagnostic? ExpandPrototype(
        XElement marker,
        XElement? detailMarker,
        WordTableRowRepeat repeat,
        PictureEdits pictureEdits,
        IEnumerable<XElement> stories,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings,
        out bool changed)
    {
        changed = false;
        // Working on a copy leaves the marker in the document untouched until the final
        // ReplaceWith, so an error part-way leaves the template row as it was.
        var prototype = new XElement(ReadPrototypeRow(marker));
        var detail = repeat.Detail;
        XElement? detailPrototype = null, detailSource = null;
        RowBindings? detailBindings = null;
        if (detail is not null)
        {
            // Single throws unless exactly one control carries the detail tag; its parent is
            // treated as the detail table that the outer row's lookups skip.
            detailSource = TaggedControls(prototype, detail.PrototypeTag)
                .Single().Parent!;
            detailPrototype = new XElement(ReadPrototypeRow(detailMarker!));
        }
        // The outer row is prepared with the detail table excluded, while the detail prototype is
        // prepared on its own with no exclusion.
        if (PrepareRowBindings(
            prototype, detailSource, repeat.Bindings, repeat.OptionalBlock,
            warnings, out var bindings) is { } prepareError)
        {
            return prepareError;
        }
        if (detail is not null &&
            PrepareRowBindings(
                detailPrototype!, null, detail.Bindings, detail.OptionalBlock,
                warnings, out detailBindings) is { } detailError)
        {
            return detailError;
        }
        if (ValidateRowPictureRelationship(
            prototype, detailSource, repeat.Picture, pictureEdits) is { } pictureError)
        {
            return pictureError;
        }
        if (detail is not null &&
            ValidateRowPictureRelationship(
                detailPrototype!, null, detail.Picture, pictureEdits) is
                { } detailPictureError)
        {
            return detailPictureError;
        }

        List<XElement> rows;
        // Empty lists are handled only after all preparation, so a broken template still reports
        // its error even when there are no items.
        if (repeat.Items.IsEmpty)
        {
            if (repeat.EmptyPolicy == WordTableRowEmptyPolicy.PreservePrototype)
                return null;
            var removeError = RemoveEmptyPrototype(marker);
            changed = removeError is null;
            return removeError;
        }
        rows = new List<XElement>(repeat.Items.Length);
        for (var index = 0; index < repeat.Items.Length; index++)
        {
            var row = new XElement(prototype);
            // The detail control is looked up again in each clone, since the prototype's own
            // control cannot be edited on behalf of the copy.
            var rowDetailControl = detail is null
                ? null
                : TaggedControls(row, detail.PrototypeTag).Single();
            var rowDetailTable = rowDetailControl?.Parent;
            // The picture is filled only when the text fill succeeded, because the null-coalescing
            // operator stops at the first diagnostic.
            var diagnostic = FillRow(
                row,
                rowDetailTable,
                bindings,
                repeat.Items[index], index) ??
                FillRowPicture(row, rowDetailTable,
                    repeat.Picture,
                    repeat.Picture is null
                        ? null : repeat.ItemImages[index],
                    pictureEdits, warnings, index);
            // The item's position is stamped onto whatever diagnostic came back.
            if (diagnostic is { } fillError)
                return fillError with { ItemIndex = index };

            // Detail expansion runs on this row's clone before the identifier stripping below, so
            // detail rows inserted into it are stripped as well.
            if (detail is not null &&
                ExpandDetail(
                    rowDetailControl!, detailPrototype!, detailBindings!,
                    detail, index, pictureEdits, warnings
                ) is { } detailExpandError)
            {
                return detailExpandError;
            }

            // Control ids and paragraph ids are removed so the cloned rows do not all carry the
            // same identifiers copied from the prototype.
            row.Descendants(W + "sdtPr").Elements(W + "id").Remove();
            row.Descendants(W + "p").Attributes(W14 + "paraId").Remove();
            row.Descendants(W + "p").Attributes(W14 + "textId").Remove();
            rows.Add(row);
        }

        // Drawing ids are reassigned across all new rows whenever an outer or detail picture is
        // bound, because every clone starts with the prototype's drawing ids.
        if (repeat.Picture is not null || detail?.Picture is not null)
            AssignRowDrawingIds(rows, stories);
        marker.ReplaceWith(rows);
        changed = true;
        return null;
    }

    /// <summary>
    /// Expands the detail rows for one parent item; marker here is the detail control inside that
    /// parent's cloned row, and template is the prepared detail prototype.
    /// </summary>
    static WordTextDiagnostic? ExpandDetail(
        XElement marker,
        XElement template,
        RowBindings bindings,
        WordTableRowDetailRepeat detail,
        int parentIndex,
        PictureEdits pictureEdits,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings)
    {
        var items = detail.ItemsByParent[parentIndex];
        // A default array, unlike an empty one, means the profile has no entry for this parent and
        // is reported as an invalid profile.
        if (items.IsDefault)
        {
            return new(WordTextIssue.InvalidRepeatProfile) { ItemIndex = parentIndex };
        }
        var images = detail.Picture is null
            ? default : detail.ImagesByParent[parentIndex];
        // Images must line up one-to-one with items; for example, three detail items with two
        // images fail with InvalidPictureBinding.
        if (detail.Picture is { } pictureBinding &&
            (images.IsDefault || images.Length != items.Length))
        {
            return new(WordTextIssue.InvalidPictureBinding)
                { ItemIndex = parentIndex, Field = pictureBinding.Tag };
        }
        if (items.IsEmpty)
        {
            if (detail.EmptyPolicy == WordTableRowEmptyPolicy.PreservePrototype)
                return null;
            var error = RemoveEmptyPrototype(marker);
            return error is null ? null : error with { ItemIndex = parentIndex };
        }

        var rows = new List<XElement>(items.Length);
        for (var itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            var row = new XElement(template);
            // The parent index is passed as the item index and the detail position as the child
            // index, so warnings and errors name both levels.
            var error =
                FillRow(row, null, bindings, items[itemIndex], parentIndex, itemIndex) ??
                FillRowPicture(row, null, detail.Picture,
                    detail.Picture is null
                        ? null : images[itemIndex],
                    pictureEdits, warnings, parentIndex, itemIndex);
            if (error is not null)
            {
                return error
                    with { ItemIndex = parentIndex, ChildItemIndex = itemIndex };
            }
            rows.Add(row);
        }
        // Identifiers and drawing ids are not handled here; the outer loop in ExpandPrototype does
        // both after this returns.
        marker.ReplaceWith(rows);
        return null;
    }

    /// <summary>
    /// Fails when a picture is bound but the control's embedded image is not one that the picture
    /// edits treat as internal, or when there are no edits at all.
    /// </summary>
    static WordTextDiagnostic? ValidateRowPictureRelationship(
        XElement row,
        XElement? detailTable,
        WordPictureBinding? picture,
        PictureEdits? edits)
    {
        if (picture is null)
            return null;
        var control = RowPictureControl(row, detailTable, picture);
        if (edits is null || !edits.IsInternalImage(FindPictureEmbed(control, row)))
            return new(WordTextIssue.InvalidPictureRelationship) { Field = picture.Tag };
        return null;
    }

    /// <summary>
    /// ReadPictureImage may yield no image without an error; the existing picture is then kept and
    /// recorded as a warning instead of being replaced.
    /// </summary>
    static WordTextDiagnostic? FillRowPicture(
        XElement row,
        XElement? detailTable,
        WordPictureBinding? picture,
        ReadOnlyMemory<byte>? bytes,
        PictureEdits? edits,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings,
        int itemIndex,
        int? childItemIndex = null)
    {
        if (picture is null)
            return null;
        if (ReadPictureImage(picture, bytes, out var image) is { } error)
            return new(error) { Field = picture.Tag };
        if (image is not null)
        {
            var control = RowPictureControl(row, detailTable, picture);
            // edits cannot be null at this point in ExpandPrototype, because
            // ValidateRowPictureRelationship already failed on null edits for the same binding.
            edits!.Replace(control, FindPictureEmbed(control, row), image);
        }
        else
        {
            RecordPreservedPicture(
                warnings, picture.Tag, itemIndex, childItemIndex);
        }
        return null;
    }

    /// <summary>
    /// Single throws unless exactly one control outside the detail table carries the picture tag.
    /// </summary>
    static XElement RowPictureControl(
        XElement row,
        XElement? detailTable,
        WordPictureBinding picture) =>
        RowControls(row, detailTable).Single(control =>
            ControlTags(control).Contains(picture.Tag, StringComparer.Ordinal));

    /// <summary>
    /// The marker must be a direct child of the table, since its parent is taken as the table.
    /// </summary>
    static WordTextDiagnostic? RemoveEmptyPrototype(XElement marker)
    {
        var table = marker.Parent!;
        var prototype = ReadPrototypeRow(marker);
        // Rows count as other rows only when their nearest enclosing table is this table, so rows
        // of nested tables are ignored.
        var hasOtherRows = table.Descendants(W + "tr").Any(row =>
            row != prototype && row.Ancestors(W + "tbl").FirstOrDefault() == table);
        if (hasOtherRows)
        {
            marker.Remove();
            return null;
        }

        // With no other rows, the table may only hold its properties and grid besides the marker;
        // anything else blocks removing the table.
        if (table.Elements().Any(element =>
            element != marker && element.Name != W + "tblPr" &&
                element.Name != W + "tblGrid"))
        {
            return new(WordTextIssue.UnsupportedPrototype);
        }

        var cell = table.Parent!;
        table.Remove();
        // A table cell must end with a paragraph, so a cell left holding only its properties gets
        // an empty one.
        if (cell.Name == W + "tc" && cell.Elements().All(element =>
            element.Name == W + "tcPr"))
        {
            cell.Add(new XElement(W + "p"));
        }
        return null;
    }

    /// <summary>
    /// bindings is assigned even when preparation fails, so WithField can attach the failing field
    /// to the diagnostic.
    /// </summary>
    static WordTextDiagnostic? PrepareRowBindings(
        XElement row,
        XElement? detailTable,
        ImmutableArray<WordTextBinding> definitions,
        WordOptionalBlock? optionalBlock,
        ImmutableArray<WordSubstitutionWarning>.Builder? warnings,
        out RowBindings bindings)
    {
        var byMergeField = new Dictionary<string, int>(StringComparer.Ordinal);
        // Definitions are prepared without values; the replacements array is filled per item later
        // by FillRow.
        var definitionError = PrepareBindings(
            definitions, values: null, out var byTag, out var replacements, null,
            byMergeField, null);
        bindings = new(
            definitions, byTag, byMergeField, replacements, optionalBlock,
            warnings is not null && !definitions.IsDefaultOrEmpty
                ? new TextWarnings(definitions, warnings) : null);
        if (definitionError is not null)
            return bindings.WithField(definitionError);

        XElement? optionalRuntimeBlock = null;
        if (optionalBlock is not null)
        {
            if (FindRowOptionalBlock(
                row, detailTable, optionalBlock, byTag, out optionalRuntimeBlock)
                is { } optionalError)
            {
                return optionalError;
            }
        }

        // This dry collection against the prototype proves every binding is found before any item
        // is filled.
        if (CollectRowTextEdits(
            row, detailTable, bindings, optionalRuntimeBlock) is { } collectionError)
        {
            return bindings.WithField(collectionError);
        }
        return null;
    }

    static WordTextDiagnostic? FillRow(
        XElement row,
        XElement? detailTable,
        RowBindings bindings,
        IReadOnlyDictionary<string, LegacyValue> item,
        int itemIndex,
        int? childItemIndex = null)
    {
        // Item keys are copied into an ordinal dictionary, so lookups are case-sensitive whatever
        // comparer the caller's dictionary uses.
        if (item is null)
            return new(WordTextIssue.InvalidRepeatProfile);
        var itemValues = new Dictionary<string, LegacyValue>(
            item, StringComparer.Ordinal);
        XElement? blockControl = null;
        var visible = false;
        var optionalBlock = bindings.OptionalBlock;
        if (optionalBlock is not null)
        {
            // A missing visibility key leaves value at its default, and
            // ResolveOptionalBlockVisibility decides what that means.
            itemValues.TryGetValue(optionalBlock.ValueKey, out var value);
            if (ResolveOptionalBlockVisibility(optionalBlock, value, out visible)
                is { } optionalError)
            {
                return optionalError;
            }
            blockControl = RowControls(row, detailTable).Single(control =>
                ControlTags(control).Contains(optionalBlock.Tag, StringComparer.Ordinal));
        }

        for (var index = 0; index < bindings.Definitions.Length; index++)
        {
            var definition = bindings.Definitions[index];
            // Every definition's key must be present in the item; extra keys are ignored.
            if (!itemValues.TryGetValue(definition.ValueKey, out var value))
            {
                return new(WordTextIssue.MissingItemKey, index)
                    { Field = definition.ValueKey };
            }
            // The resolved value overwrites this definition's slot in the shared replacements
            // array, replacing the previous item's value.
            if (ResolveReplacement(
                definition, value, out bindings.Replacements[index], out var action)
                is { } error)
            {
                return new(error, index) { Field = definition.ValueKey };
            }
            bindings.Warnings?.SetAction(index, action);
        }
        var textWarnings = bindings.Warnings;
        // The warnings are told which block will be hidden, or none when the block stays visible.
        if (textWarnings is not null)
            textWarnings.HiddenBlock = visible ? null : blockControl;

        // Edits are collected again against this row's clone, since the edits gathered during
        // preparation pointed at the prototype.
        if (CollectRowTextEdits(
            row, detailTable, bindings, blockControl) is { } collectionError)
        {
            return bindings.WithField(collectionError);
        }
        ApplyTextEdits(bindings.Edits);
        ApplyMergeFieldEdits(bindings.MergeFieldEdits);
        bindings.Warnings?.Append(itemIndex, childItemIndex);
        // The hidden block is removed only after the edits are applied, and an emptied cell gets a
        // paragraph back.
        if (blockControl is not null && !visible)
        {
            var cell = blockControl.Parent!;
            blockControl.Remove();
            if (cell.Elements().All(element => element.Name == W + "tcPr"))
                cell.Add(new XElement(W + "p"));
        }
        return null;
    }

    static WordTextDiagnostic? FindRowOptionalBlock(
        XElement row,
        XElement? detailTable,
        WordOptionalBlock profile,
        Dictionary<string, int> textTags,
        out XElement block)
    {
        block = null!;
        // The block's tag may not also be a text binding tag, since the same control cannot be
        // both filled and toggled.
        if (!HasValidOptionalBlockKeys(profile) ||
            textTags.ContainsKey(profile.Tag))
        {
            return new(WordTextIssue.InvalidOptionalBlockProfile);
        }
        var matches = RowControls(row, detailTable)
            .Where(control => ControlTags(control).Contains(profile.Tag,
                StringComparer.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length == 0)
            return new(WordTextIssue.OptionalBlockNotFound);
        if (matches is not [var control])
            return new(WordTextIssue.AmbiguousOptionalBlock);
        if (control.Ancestors(W + "sdt").Any())
            return new(WordTextIssue.UnsupportedNestedOptionalBlock);
        var cell = control.Parent;
        // The block must sit directly in a cell of this row, and its content may hold only
        // paragraphs with no unsupported elements.
        if (cell?.Name != W + "tc" || cell.Parent != row ||
            ReadOptionalBlockContent(control) is not { } content ||
            content.Elements().Any(element => element.Name != W + "p") ||
            content.Descendants().Any(IsUnsupportedBlockElement))
        {
            return new(WordTextIssue.UnsupportedOptionalBlock);
        }
        block = control;
        return null;
    }

    /// <summary>
    /// Controls inside the detail table are left out, so outer bindings never reach into detail
    /// rows.
    /// </summary>
    static IEnumerable<XElement> RowControls(XElement row, XElement? detailTable)
    {
        var controls = row.Descendants(W + "sdt");
        return detailTable is null
            ? controls
            : controls.Where(control => !control.Ancestors().Contains(detailTable));
    }

    static WordTextDiagnostic? CollectRowTextEdits(
        XElement row,
        XElement? detailTable,
        RowBindings bindings,
        XElement? optionalBlock)
    {
        // Shared state from the previous row or from preparation is cleared before collecting.
        Array.Clear(bindings.Found);
        bindings.Edits.Clear();
        bindings.MergeFieldEdits.Clear();
        var diagnostic = CollectTextEdits(
            RowControls(row, detailTable), row, bindings.ByTag,
            bindings.Replacements, bindings.Found, bindings.Edits,
            optionalBlock, bindings.Warnings);
        // Merge fields are collected only when the text pass succeeded and some binding targets a
        // merge field; the optional block's content is passed so its fields can be handled with
        // the block.
        if (diagnostic is null && bindings.ByMergeField.Count > 0)
        {
            diagnostic = CollectMergeFieldEdits(
                row, bindings.ByMergeField, bindings.Replacements,
                bindings.Found, bindings.MergeFieldEdits,
                optionalBlock?.Element(W + "sdtContent"), bindings.Warnings,
                detailTable, true);
        }
        if (diagnostic is not null)
            return diagnostic;
        // The first definition not found is reported; for example, Found of [true, false, true]
        // reports index 1, as a missing merge field or a missing tag depending on its target.
        var missing = Array.IndexOf(bindings.Found, false);
        return missing < 0 ? null
            : new(bindings.Definitions[missing].Target == WordTextTarget.MergeField
                ? WordTextIssue.MissingMergeField
                : WordTextIssue.MissingTextTag, missing);
    }

    public static WordTextSubstitutionResult Substitute(
        ReadOnlyMemory<byte> template,
        ImmutableArray<WordTextBinding> bindings,
        IReadOnlyDictionary<string, LegacyValue> values) =>
        SubstituteCore(
            template.ToArray(), bindings, values, repeat: null, optionalBlock: null,
            warnings: null);

    public static WordTextSubstitutionResult Substitute(
        ReadOnlyMemory<byte> template,
        ImmutableArray<WordTextBinding> bindings,
        IReadOnlyDictionary<string, LegacyValue> values,
        WordTableRowRepeat repeat)
    {
        // A null repeat profile fails at once, without reading the template.
        return repeat is null
            ? Fail(WordTextIssue.InvalidRepeatProfile)
            : SubstituteCore(
            template.ToArray(), bindings, values, repeat, optionalBlock: null,
            warnings: null);
    }

    public static WordTextSubstitutionResult Substitute(
        ReadOnlyMemory<byte> template,
        ImmutableArray<WordTextBinding> bindings,
        IReadOnlyDictionary<string, LegacyValue> values,
        WordTableRowRepeat repeat,
        WordOptionalBlock optionalBlock)
    {
        // A null optional block fails at once, before the repeat profile or the template is used.
        return optionalBlock is null
            ? Fail(WordTextIssue.InvalidOptionalBlockProfile)
            : SubstituteCore(
            template.ToArray(), bindings, values, repeat, optionalBlock,
            warnings: null);
    }

    /// <summary>
    /// Forwards to the fuller Run overload, passing null as its final argument.
    /// </summary>
    public static WordTemplateRunResult Run(
        DocumentTemplateRunPlan plan, ReadOnlyMemory<byte> template,
        ImmutableArray<WordTextBinding> bindings,
        IReadOnlyDictionary<string, LegacyValue> values,
        WordTableRowRepeat? repeat = null,
        WordOptionalBlock? optionalBlock = null) =>
        Run(plan, template, bindings, values, repeat, optionalBlock, null);
}
