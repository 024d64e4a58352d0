/*
 * Finds bookmarks and MERGEFIELD fields in a WordprocessingML story, checks that each named target
 * has a shape the code can rewrite, and replaces its text. It also decides from a boolean value
 * whether an optional block is shown. The Collect methods only read the XML. They take a
 * name-to-index map plus replacements and found arrays shared with the caller, mark each index
 * they match, add edits to a list, and stop at the first unsupported or ambiguous target with a
 * diagnostic. The Apply methods then change the tree from those lists, moving and removing the
 * elements the collectors compared by reference, so collection comes first.
 */
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Text;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Content types of a package relationships part and of the main document part of a Word
    /// document.
    /// </summary>
    private const string RelationshipContentType = "application/vnd.openxmlformats-package.relationships+xml";
    private const string DocxMainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";

    /// <summary>
    /// Matches bookmark starts by w:name against byName. lastEnd holds the highest end position of
    /// any bookmark already passed, named or not, so a target starting before it overlaps another
    /// bookmark and is refused. A name matched twice gives AmbiguousBookmark; any other bad shape
    /// gives UnsupportedBookmarkRange; null means every start was accepted or skipped.
    /// </summary>
    private static WordTextDiagnostic? CollectBookmarkEdits(
        XElement story,
        Dictionary<string, int> byName,
        string?[] replacements,
        bool[] found,
        List<BookmarkEdit> edits,
        XElement? optionalContent,
        TextWarnings? warnings)
    {
        // Read once into an array because the markers are filtered twice and positions are
        // compared across both lists.
        var markers = ReadBookmarkMarkers(story).ToArray();
        var starts = markers.Where(marker => marker.Element.Name == W + "bookmarkStart").ToArray();
        // Groups the starts by id so that duplicate start ids can be counted.
        var startsById = starts.ToLookup(marker => marker.Id);
        // A lookup returns an empty group for an id with no end, so the count checks below also
        // catch missing ends.
        var ends = markers.Where(marker => marker.Element.Name == W + "bookmarkEnd").ToLookup(marker => marker.Id);
        var lastEnd = -1;
        foreach (var start in starts)
        {
            var rangeEnds = ends[start.Id];
            // A start with no name, or a name not in byName, is not a target, but its end still
            // raises lastEnd so a later target inside it is caught.
            if (start.Element.Attribute(W + "name") is not { } name ||
                !byName.TryGetValue(name.Value, out var index))
            {
                if (start.Id is not null)
                {
                    var selectedEnd = rangeEnds.LastOrDefault();
                    if (selectedEnd is not null)
                    {
                        lastEnd = Math.Max(lastEnd, selectedEnd.Position);
                    }
                }

                continue;
            }

            // found is shared with the caller, so a name already matched in this story or in an
            // earlier call given the same array is ambiguous.
            if (found[index])
            {
                return new WordTextDiagnostic(WordTextIssue.AmbiguousBookmark, index);
            }

            found[index] = true;
            // A target needs exactly one start and one end with its id, must not lie inside a
            // field, and must not start before an earlier bookmark ends. Example: an unrelated
            // bookmark at positions 0 and 3 sets lastEnd to 3, so a target starting at 1 is
            // refused.
            if (start.Id is null ||
                startsById[start.Id].Count() != 1 ||
                rangeEnds.Count() != 1 ||
                start.InsideField ||
                lastEnd > start.Position)
            {
                return new WordTextDiagnostic(WordTextIssue.UnsupportedBookmarkRange, index);
            }

            var end = rangeEnds.Single();
            // The end must be the very next marker after the start, so no other bookmark marker
            // lies inside the range.
            if (end.Position != start.Position + 1 ||
                !TryGetBookmarkRuns(start.Element, end.Element, story, optionalContent, out var runs))
            {
                return new WordTextDiagnostic(WordTextIssue.UnsupportedBookmarkRange, index);
            }

            var replacement = replacements[index];
            // An empty replacement over a range with no runs changes nothing, so it is neither
            // reported nor edited; a null replacement is reported as matched but gets no edit.
            if (replacement is null || runs.Count > 0 || replacement.Length > 0)
            {
                warnings?.Match(index, start.Element);
                if (replacement is not null)
                {
                    edits.Add(new BookmarkEdit(start.Element, runs, replacement));
                }
            }

            var selected = rangeEnds.LastOrDefault();
            if (selected is not null)
            {
                lastEnd = Math.Max(lastEnd, selected.Position);
            }
        }

        return null;
    }

    /// <summary>
    /// Collects the runs between a bookmark's start and end. Both markers must sit directly in
    /// paragraphs sharing one parent, column bookmarks are refused, and between the paragraph and
    /// the story only the optional content, its parent and table cells, rows and tables may appear.
    /// A range over several paragraphs needs them directly in the story, the optional content or a
    /// table cell.
    /// </summary>
    private static bool TryGetBookmarkRuns(
        XElement start,
        XElement end,
        XElement story,
        XElement? optionalContent,
        out List<XElement> runs)
    {
        runs = [];
        var startParagraph = start.Parent;
        if (startParagraph is null || startParagraph.Name != W + "p")
        {
            return false;
        }

        var endParagraph = end.Parent;
        if (endParagraph is null ||
            endParagraph.Name != W + "p" ||
            startParagraph.Parent != endParagraph.Parent ||
            start.Attribute(W + "colFirst") is not null ||
            start.Attribute(W + "colLast") is not null ||
            startParagraph.Ancestors().TakeWhile(ancestor => ancestor != story)
                .Any(ancestor => ancestor != optionalContent &&
                    ancestor != optionalContent?.Parent &&
                    ancestor.Name != W + "tc" &&
                    ancestor.Name != W + "tr" &&
                    ancestor.Name != W + "tbl"))
        {
            return false;
        }

        if (!ReferenceEquals(startParagraph, endParagraph) &&
            !ReferenceEquals(startParagraph.Parent, story) &&
            !ReferenceEquals(startParagraph.Parent, optionalContent) &&
            startParagraph.Parent?.Name != W + "tc")
        {
            return false;
        }

        // When the end lies in a later paragraph, TakeWhile never meets it and every sibling after
        // the start is taken.
        if (!TryCollectBookmarkRuns(start.ElementsAfterSelf().TakeWhile(element => element != end), runs))
        {
            return false;
        }

        // Walks sibling paragraphs up to the end paragraph; for a one-paragraph range the loop
        // does not run. A paragraph holding a section break, or a next sibling that is not a
        // paragraph, fails the range.
        for (var paragraph = startParagraph; !ReferenceEquals(paragraph, endParagraph); paragraph = paragraph.ElementsAfterSelf().FirstOrDefault())
        {
            if (paragraph.Elements(W + "pPr").Elements(W + "sectPr").Any() ||
                paragraph.ElementsAfterSelf().FirstOrDefault() is not { } nextParagraph ||
                nextParagraph.Name != W + "p")
            {
                return false;
            }

            // Paragraph properties are skipped so only the content is checked, up to the end
            // marker if it is in this paragraph.
            var content = nextParagraph.Elements();
            if (content.FirstOrDefault()?.Name == W + "pPr")
            {
                content = content.Skip(1);
            }

            if (!TryCollectBookmarkRuns(content.TakeWhile(element => element != end), runs))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every element must be a text run per IsTextRun whose breaks and tabs have no children;
    /// anything else, such as another marker, rejects the whole range.
    /// </summary>
    private static bool TryCollectBookmarkRuns(IEnumerable<XElement> range, List<XElement> runs)
    {
        foreach (var element in range)
        {
            if (element.Name != W + "r" ||
                !IsTextRun(element) ||
                element.Elements().Any(child =>
                    (child.Name == W + "br" || child.Name == W + "tab") && child.HasElements))
            {
                return false;
            }

            runs.Add(element);
        }

        return true;
    }

    /// <summary>
    /// Each run in the range keeps only its w:rPr, so formatting survives while content is cleared,
    /// and the value goes into the first run. With no runs, or a first run in a later paragraph
    /// than the start marker, a new run is placed right after the marker. Spanned paragraphs
    /// remain, emptied.
    /// </summary>
    private static void ApplyBookmarkEdits(List<BookmarkEdit> edits)
    {
        foreach (var edit in edits)
        {
            foreach (var run in edit.Runs)
            {
                run.Elements().Where(element => element.Name != W + "rPr").Remove();
            }

            var destination = edit.Runs.FirstOrDefault();
            if (destination is null || destination.Parent != edit.Start.Parent)
            {
                destination = new XElement(W + "r");
                edit.Start.AddAfterSelf(destination);
            }

            WriteText(destination, edit.Value);
        }
    }

    /// <summary>
    /// Walks the story's descendants in document order, handling w:fldSimple and complex fields
    /// built from w:fldChar begin, separate and end around w:instrText. pending stacks open complex
    /// fields; instrText outside any field gathers in instruction, with bindingField as its latest
    /// fragment. A field naming a byName entry that cannot be rewritten gives
    /// UnsupportedMergeField; unknown names are ignored. excludedSubtree drops an element and its
    /// descendants from the walk.
    /// </summary>
    private static WordTextDiagnostic? CollectMergeFieldEdits(
        XElement story,
        Dictionary<string, int> byName,
        string?[] replacements,
        bool[] found,
        List<MergeFieldEdit> edits,
        XElement? optionalContent,
        TextWarnings? warnings,
        XElement? excludedSubtree = null,
        bool requireUnique = false)
    {
        var pending = new Stack<ComplexMergeField>();
        var instruction = new StringBuilder();
        XElement? bindingField = null;
        var elements = story.Descendants();
        if (excludedSubtree is not null)
        {
            elements = elements.Where(element => !element.AncestorsAndSelf().Contains(excludedSubtree));
        }

        foreach (var element in elements)
        {
            // An orphan instruction ends at a field character, a simple field, or instrText that
            // does not continue it; if it names a known field, that field has no field characters
            // around it and cannot be rewritten.
            if (bindingField is not null && (
                element.Name == W + "fldChar" ||
                element.Name == W + "fldSimple" ||
                (element.Name == W + "instrText" && !FollowsInstructionFragment(bindingField, element))))
            {
                if (TryGetMergeFieldBinding(instruction.ToString(), byName, out var unsupportedIndex, out _))
                {
                    return new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, unsupportedIndex);
                }

                bindingField = null;
                instruction.Clear();
            }

            if (element.Name == W + "instrText")
            {
                // Inside a complex field, instruction text goes to the innermost open field,
                // including text after its separator.
                if (pending.TryPeek(out var field))
                {
                    field.Instruction.Append(element.Value);
                }
                else
                {
                    instruction.Append(element.Value);
                    bindingField = element;
                }

                continue;
            }

            if (element.Name == W + "fldChar")
            {
                switch ((string?)element.Attribute(W + "fldCharType"))
                {
                    case "begin":
                        // A begin seen while another field is open marks the new field as nested,
                        // which is refused later if it binds.
                        pending.Push(new ComplexMergeField(element, pending.Count != 0));
                        break;
                    // Only the first separate of the innermost field counts; the instruction
                    // length there lets the binding check split text before and after the
                    // separator.
                    case "separate" when pending.TryPeek(out var complex) && complex.Separator is null:
                        complex.Separator = element;
                        complex.InstructionLengthAtSeparator = complex.Instruction.Length;
                        break;
                    // An end with no open field is ignored; otherwise the innermost field is
                    // closed and judged, and any diagnostic stops the walk.
                    case "end" when pending.TryPop(out var complex):
                        if (CollectComplexMergeFieldEdit(
                            complex,
                            element,
                            story,
                            optionalContent,
                            byName,
                            replacements,
                            found,
                            edits,
                            warnings,
                            requireUnique) is { } diagnostic)
                        {
                            return diagnostic;
                        }

                        break;
                }

                continue;
            }

            // A simple field is judged only if its instr attribute names a known field; it is
            // refused inside an open complex field, with an unsupported suffix, or outside an
            // allowed paragraph.
            if (element.Name == W + "fldSimple" &&
                (string?)element.Attribute(W + "instr") is string fieldInstruction &&
                TryGetMergeFieldBinding(fieldInstruction, byName, out var index, out var supported))
            {
                if (pending.Count != 0 || !supported || !IsMergeFieldParagraph(element.Parent, story, optionalContent))
                {
                    return new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, index);
                }

                // The runs later replace the field element itself, so each must be a text run
                // whose breaks and tabs have no children.
                var runs = element.Elements().ToArray();
                if (runs.Any(run => run.Name != W + "r" ||
                    !IsTextRun(run) ||
                    run.Elements().Any(child => (child.Name == W + "br" || child.Name == W + "tab") &&
                        child.HasElements)))
                {
                    return new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, index);
                }

                if (MatchMergeField(element, index, found, warnings, requireUnique) is { } duplicateDiagnostic)
                {
                    return duplicateDiagnostic;
                }

                var replacement = replacements[index];
                if (replacement is not null)
                {
                    edits.Add(new SimpleMergeFieldEdit(element, runs, replacement));
                }
            }
        }

        // Fields still open at the end of the story never closed, so a known binding among them is
        // unsupported.
        foreach (var field in pending)
        {
            if (TryGetComplexMergeFieldBinding(field, byName, out var unsupportedIndex, out _))
            {
                return new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, unsupportedIndex);
            }
        }

        return bindingField is not null &&
               TryGetMergeFieldBinding(instruction.ToString(), byName, out var unclosedIndex, out _)
            ? new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, unclosedIndex)
            : null;
    }

    /// <summary>
    /// True when current continues previous: it is the next sibling in the same parent, or previous
    /// is the last child of its run, the runs are adjacent, and current is the next run's first
    /// child after leading w:rPr.
    /// </summary>
    private static bool FollowsInstructionFragment(XElement previous, XElement current)
    {
        if (previous.Parent is not { } previousParent || current.Parent is not { } currentParent)
        {
            return false;
        }

        if (ReferenceEquals(currentParent, previousParent))
        {
            return previous.ElementsAfterSelf().FirstOrDefault() == current;
        }

        return previousParent.Name == W + "r" &&
               currentParent.Name == W + "r" &&
               previous.ElementsAfterSelf().FirstOrDefault() is null &&
               previousParent.ElementsAfterSelf().FirstOrDefault() == currentParent &&
               currentParent.Elements().SkipWhile(element => element.Name == W + "rPr").FirstOrDefault() == current;
    }

    /// <summary>
    /// Returns null for fields not naming a known entry, so other field types pass untouched. A
    /// known field must be unnested, carry a supported suffix, and have a separator followed by a
    /// readable cached result.
    /// </summary>
    private static WordTextDiagnostic? CollectComplexMergeFieldEdit(
        ComplexMergeField field,
        XElement end,
        XElement story,
        XElement? optionalContent,
        Dictionary<string, int> byName,
        string?[] replacements,
        bool[] found,
        List<MergeFieldEdit> edits,
        TextWarnings? warnings,
        bool requireUnique)
    {
        if (!TryGetComplexMergeFieldBinding(field, byName, out var index, out var supported))
        {
            return null;
        }

        // field.Begin.Parent?.Parent is the paragraph holding the begin character's run; the end
        // must be in that same paragraph.
        if (field.Nested ||
            !supported ||
            !IsMergeFieldParagraph(field.Begin.Parent?.Parent, story, optionalContent) ||
            end.Parent?.Parent != field.Begin.Parent?.Parent ||
            field.Separator is null ||
            !TryReadComplexMergeResult(field.Begin, field.Separator, end, out var result))
        {
            return new WordTextDiagnostic(WordTextIssue.UnsupportedMergeField, index);
        }

        if (MatchMergeField(field.Begin, index, found, warnings, requireUnique) is { } duplicateDiagnostic)
        {
            return duplicateDiagnostic;
        }

        var replacement = replacements[index];
        if (replacement is not null)
        {
            edits.Add(new ComplexMergeFieldEdit(field.Separator, result, replacement));
        }

        return null;
    }

    /// <summary>
    /// Unlike bookmarks, a merge field name may match many times unless requireUnique is set.
    /// </summary>
    private static WordTextDiagnostic? MatchMergeField(
        XElement target,
        int index,
        bool[] found,
        TextWarnings? warnings,
        bool requireUnique)
    {
        if (requireUnique && found[index])
        {
            return new WordTextDiagnostic(WordTextIssue.AmbiguousMergeField, index);
        }

        found[index] = true;
        warnings?.Match(index, target);
        return null;
    }

    private static bool IsMergeFieldParagraph(XElement? paragraph, XElement story, XElement? optionalContent) =>
        paragraph?.Name == W + "p" &&
        !paragraph.Ancestors().TakeWhile(ancestor => ancestor != story)
            .Any(ancestor => ancestor != optionalContent &&
                ancestor != optionalContent?.Parent &&
                ancestor.Name != W + "tc" &&
                ancestor.Name != W + "tr" &&
                ancestor.Name != W + "tbl");

    /// <summary>
    /// Walks from begin's run through following sibling runs until end. In the first run only
    /// elements after begin are read; later runs skip leading w:rPr. Before the separator only
    /// childless instrText is allowed; after it, text or empty attribute-free breaks and tabs,
    /// gathered as the cached result. A non-run sibling, any element with children, or running out
    /// of siblings fails; reaching end succeeds only if the separator came first.
    /// </summary>
    private static bool TryReadComplexMergeResult(
        XElement begin,
        XElement separator,
        XElement end,
        out List<XElement> result)
    {
        result = [];
        var collecting = false;
        for (XElement? run = begin.Parent; run is not null; run = run.ElementsAfterSelf().FirstOrDefault())
        {
            if (run.Name != W + "r")
            {
                return false;
            }

            var elements = ReferenceEquals(run, begin.Parent)
                ? begin.ElementsAfterSelf()
                : run.Elements().SkipWhile(element => element.Name == W + "rPr");
            foreach (var element in elements)
            {
                if (ReferenceEquals(element, end))
                {
                    return collecting;
                }

                if (ReferenceEquals(element, separator))
                {
                    collecting = true;
                    continue;
                }

                if (element.HasElements || (collecting
                    ? !IsCachedMergeResultElement(element)
                    : element.Name != W + "instrText"))
                {
                    return false;
                }

                if (collecting)
                {
                    result.Add(element);
                }
            }
        }

        return false;
    }

    private static bool IsCachedMergeResultElement(XElement element) =>
        element.Name == W + "t" ||
        ((element.Name == W + "br" || element.Name == W + "tab") &&
         !element.HasAttributes &&
         element.Value.Length == 0);

    /// <summary>
    /// MERGEFIELD in any case after optional leading whitespace, then a quoted name with no quote
    /// or backslash inside, or a bare token ending at whitespace, a quote or a backslash.
    /// </summary>
    [GeneratedRegex("""
                    \A\s*MERGEFIELD\s+(?:"(?<name>[^"\\]+)"|(?<name>[^\s"\\]+))
                    """,
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MergeFieldName();

    /// <summary>
    /// With no separator, or no instruction after it, the whole text is bound and its suffix
    /// checked. If instruction text follows the separator the field is never supported, but is
    /// still bound when the part before, the whole, or the part after names a known field, so it is
    /// reported instead of skipped.
    /// </summary>
    private static bool TryGetComplexMergeFieldBinding(
        ComplexMergeField field,
        Dictionary<string, int> byName,
        out int index,
        out bool supportedInstruction)
    {
        var instruction = field.Instruction.ToString();
        var separatorStart = field.InstructionLengthAtSeparator;
        if (field.Separator is null || separatorStart == instruction.Length)
        {
            return TryGetMergeFieldBinding(instruction, byName, out index, out supportedInstruction);
        }

        supportedInstruction = false;
        return TryGetMergeFieldBinding(instruction[..separatorStart], byName, out index, out _) ||
               TryGetMergeFieldBinding(instruction, byName, out index, out _) ||
               TryGetMergeFieldBinding(instruction[separatorStart..], byName, out index, out _);
    }

    /// <summary>
    /// Because the pattern is anchored at \A, match.Length covers leading whitespace too, so the
    /// suffix is exactly what follows the name.
    /// </summary>
    private static bool TryGetMergeFieldBinding(
        string instruction,
        Dictionary<string, int> byName,
        out int index,
        out bool supportedSuffix)
    {
        index = -1;
        supportedSuffix = false;
        var match = MergeFieldName().Match(instruction);
        if (!match.Success || !byName.TryGetValue(match.Groups["name"].Value, out index))
        {
            return false;
        }

        supportedSuffix = IsMergeFieldSuffix(instruction.AsSpan(match.Length));
        return true;
    }

    /// <summary>
    /// Accepts an empty suffix, or one starting with whitespace that is blank or holds \* then
    /// MERGEFORMAT in any case. Example: for MERGEFIELD Name\* MERGEFORMAT the bare name stops at
    /// the backslash and the suffix fails; ' \*mergeformat' passes; ' \* Upper' fails.
    /// </summary>
    private static bool IsMergeFieldSuffix(ReadOnlySpan<char> suffix)
    {
        if (suffix.IsEmpty)
        {
            return true;
        }

        if (!char.IsWhiteSpace(suffix[0]))
        {
            return false;
        }

        suffix = suffix.Trim();
        return suffix.IsEmpty ||
               (suffix.StartsWith("\\*", StringComparison.Ordinal) &&
                suffix[2..].TrimStart().Equals("MERGEFORMAT".AsSpan(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A complex field keeps its field characters: the value is written into a scratch run whose
    /// children replace the cached result, or follow the separator when it was empty. A simple
    /// field is unwrapped: its runs keep only w:rPr, the value goes into the first (a new run if
    /// none) and the runs take the field's place.
    /// </summary>
    private static void ApplyMergeFieldEdits(List<MergeFieldEdit> edits)
    {
        foreach (var edit in edits)
        {
            if (edit is ComplexMergeFieldEdit complex)
            {
                var destination = new XElement(W + "r");
                WriteText(destination, complex.Value);
                if (complex.Result.Count == 0)
                {
                    complex.Separator.AddAfterSelf(destination.Elements());
                    continue;
                }

                complex.Result[0].ReplaceWith(destination.Elements());
                for (var i = 1; i < complex.Result.Count; i++)
                {
                    complex.Result[i].Remove();
                }

                continue;
            }

            var simple = (SimpleMergeFieldEdit)edit;
            var runs = simple.Runs;
            if (runs.Length == 0)
            {
                runs = [new XElement(W + "r")];
            }

            foreach (var run in runs)
            {
                run.Elements().Where(element => element.Name != W + "rPr").Remove();
            }

            WriteText(runs[0], simple.Value);
            simple.Field.ReplaceWith(runs.Cast<object>().ToArray());
        }
    }

    /// <summary>
    /// A profile is invalid when its tag or value key is blank, or its tag is also a text tag or
    /// the repeat prototype tag.
    /// </summary>
    private static WordTextDiagnostic? PrepareOptionalBlock(
        WordOptionalBlock block,
        IReadOnlyDictionary<string, LegacyValue>? values,
        Dictionary<string, int> textTags,
        WordTableRowRepeat? repeat,
        out bool visible)
    {
        if (!HasValidOptionalBlockKeys(block) ||
            textTags.ContainsKey(block.Tag) ||
            block.Tag == repeat?.PrototypeTag)
        {
            visible = false;
            return new WordTextDiagnostic(WordTextIssue.InvalidOptionalBlockProfile);
        }

        // Keys are compared with ordinal string equality over the pairs, not the dictionary's
        // comparer; a null map or missing key gives the default LegacyValue.
        var value = values?.FirstOrDefault(pair => pair.Key == block.ValueKey).Value ?? default;
        return ResolveOptionalBlockVisibility(block, value, out visible);
    }

    private static bool HasValidOptionalBlockKeys(WordOptionalBlock block) =>
        !string.IsNullOrWhiteSpace(block.Tag) && !string.IsNullOrWhiteSpace(block.ValueKey);

    /// <summary>
    /// A null value hides the block and is an error only for a required block; a value GetBoolean
    /// cannot read is InvalidValue. Both errors name the value key, and visible stays false on
    /// them.
    /// </summary>
    private static WordTextDiagnostic? ResolveOptionalBlockVisibility(
        WordOptionalBlock block,
        LegacyValue value,
        out bool visible)
    {
        visible = false;
        if (value.IsNull)
        {
            if (!block.Required)
            {
                return null;
            }

            return new WordTextDiagnostic(WordTextIssue.RequiredValueMissing) { Field = block.ValueKey };
        }

        if (value.GetBoolean() is not { } booleanValue)
        {
            return new WordTextDiagnostic(WordTextIssue.InvalidValue) { Field = block.ValueKey };
        }

        visible = booleanValue;
        return null;
    }
}
