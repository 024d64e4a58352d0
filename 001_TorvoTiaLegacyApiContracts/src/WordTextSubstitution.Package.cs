/*
 * Fills a DOCX template in memory after checking its SHA-256 against the run plan. Run hands the
 * verified bytes to SubstituteCore, which checks the bindings and resolves each replacement
 * string. SubstitutePackage then checks the zip package structure, finds the main document and its
 * section parts, and collects edits for content controls, bookmarks and merge fields across every
 * story. No text edit is applied until every binding has been matched and every check has passed;
 * then the changed parts are rewritten into a copy of the package and any new picture parts are
 * added. Failures come back as a diagnostic with no DOCX rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Verifies the template digest and runs the WORD substitution to produce a DOCX output.
    /// </summary>
    public static WordTemplateRunResult Run(
        DocumentTemplateRunPlan plan,
        ReadOnlyMemory<byte> template,
        ImmutableArray<WordTextBinding> bindings,
        IReadOnlyDictionary<string, LegacyValue>? values,
        WordTableRowRepeat? repeat,
        WordOptionalBlock? optionalBlock,
        ReadOnlyMemory<byte>? pictureImage)
    {
        // The picture is checked inside the callback, so a digest mismatch is reported before any
        // picture problem, and picture checks run only against a verified template.
        return RunVerified(plan, template, (bytes, warnings) =>
        {
            PictureRequest? picture;
            if (PreparePublishedPicture(plan, pictureImage, out picture) is { } invalid)
            {
                return Fail(invalid);
            }

            return SubstituteCore(bytes, bindings, values, repeat, optionalBlock, picture, warnings);
        });
    }

    /// <summary>
    /// Hashes the exact bytes supplied and compares them with the plan's digest ignoring hex case,
    /// calling render only on a match; the reported digest is always the computed one, even when it
    /// differs from the plan.
    /// </summary>
    private static WordTemplateRunResult RunVerified(DocumentTemplateRunPlan plan, ReadOnlyMemory<byte> template, Func<byte[], ImmutableArray<WordSubstitutionWarning>.Builder, WordTextSubstitutionResult> render)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var bytes = template.ToArray();
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var warnings = ImmutableArray.CreateBuilder<WordSubstitutionWarning>();
        var substituted = string.Equals(sha256, plan.Template.Sha256, StringComparison.OrdinalIgnoreCase)
            ? render(bytes, warnings)
            : Fail(WordTextIssue.TemplateDigestMismatch);

        // Warnings gathered during a render that produced no DOCX are dropped, so a result without
        // a DOCX always carries an empty warning list.
        return new WordTemplateRunResult(plan.Source, plan.Template, sha256, substituted.Docx, substituted.Diagnostic)
        {
            Warnings = substituted.Docx == null ? ImmutableArray<WordSubstitutionWarning>.Empty : warnings.ToImmutable(),
        };
    }

    /// <summary>
    /// Runs every check that needs no package access first (binding shape, value resolution,
    /// picture tag clash, optional block settings), so a bad request fails without opening the zip.
    /// TextWarnings is created only when the caller collects warnings and there is at least one
    /// binding.
    /// </summary>
    private static WordTextSubstitutionResult SubstituteCore(byte[] template, ImmutableArray<WordTextBinding> bindings, IReadOnlyDictionary<string, LegacyValue>? values, WordTableRowRepeat? repeat, WordOptionalBlock? optionalBlock = null, PictureRequest? picture = null, ImmutableArray<WordSubstitutionWarning>.Builder? warnings = null)
    {
        var byBookmark = new Dictionary<string, int>(StringComparer.Ordinal);
        var byMergeField = new Dictionary<string, int>(StringComparer.Ordinal);
        var textWarnings = warnings != null && !bindings.IsDefaultOrEmpty ? new TextWarnings(bindings, warnings) : null;
        var prepared = PrepareBindings(bindings, values, out var byTag, out var replacements, byBookmark, byMergeField, textWarnings);
        if (prepared != null)
        {
            return new WordTextSubstitutionResult(null, prepared);
        }

        // The picture tag must not equal any content-control binding tag; the diagnostic points at
        // the binding that uses it.
        if (picture != null && byTag.TryGetValue(picture.Tag, out var clashingIndex))
        {
            return new WordTextSubstitutionResult(null, new WordTextDiagnostic(WordTextIssue.InvalidPictureBinding, clashingIndex) { Field = picture.Tag });
        }

        var showBlock = false;
        if (optionalBlock != null)
        {
            prepared = PrepareOptionalBlock(optionalBlock, values, byTag, repeat, out showBlock);
            if (prepared != null)
            {
                return new WordTextSubstitutionResult(null, prepared);
            }
        }

        // Corrupt zip data or malformed XML anywhere in the package raises these exceptions, which
        // are turned into InvalidPackage instead of escaping.
        try
        {
            return SubstitutePackage(template, byTag, byBookmark, byMergeField, replacements, repeat, optionalBlock, showBlock, picture, warnings, textWarnings);
        }
        catch (InvalidDataException)
        {
            return Fail(WordTextIssue.InvalidPackage);
        }
        catch (XmlException)
        {
            return Fail(WordTextIssue.InvalidPackage);
        }
    }

    /// <summary>
    /// Checks the package, walks each story collecting edits, then applies them; every failure
    /// return comes before the collected edits are applied.
    /// </summary>
    private static WordTextSubstitutionResult SubstitutePackage(byte[] template, Dictionary<string, int> byTag, Dictionary<string, int> byBookmark, Dictionary<string, int> byMergeField, string?[] replacements, WordTableRowRepeat? repeat, WordOptionalBlock? optionalBlock, bool showBlock, PictureRequest? picture, ImmutableArray<WordSubstitutionWarning>.Builder? warnings, TextWarnings? textWarnings)
    {
        using var input = new MemoryStream(template, false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            if (!entries.TryAdd(entry.FullName, entry))
            {
                return Fail(WordTextIssue.InvalidPackage);
            }
        }

        if (!entries.TryGetValue("[Content_Types].xml", out var typesEntry) || !entries.TryGetValue("_rels/.rels", out var packageRelationsEntry))
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        var types = ReadXml(typesEntry).Root;
        var packageRelations = ReadXml(packageRelationsEntry).Root;
        if (types == null || types.Name != PackageTypes + "Types" || packageRelations == null || packageRelations.Name != PackageRelationships + "Relationships")
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        // A content type that mentions macros or VBA data, in any case, makes the package
        // unsupported rather than invalid.
        if (types.Elements().Any(type =>
        {
            var value = (string?)type.Attribute("ContentType");
            return value != null && (value.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) || value.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) || value.Contains("vbaData", StringComparison.OrdinalIgnoreCase));
        }))
        {
            return Fail(WordTextIssue.UnsupportedPackage);
        }

        var documentRelations = packageRelations.Elements(PackageRelationships + "Relationship").Where(relation => (string?)relation.Attribute("Type") == OfficeRelationships.NamespaceName + "/officeDocument").ToArray();
        // Exactly one officeDocument relationship must exist; zero or several, an external target
        // mode, or a missing Target all reject the package.
        if (documentRelations is not [{ } documentRelation] || (string?)documentRelation.Attribute("TargetMode") is not (null or "Internal") || (string?)documentRelation.Attribute("Target") is not { } documentTarget)
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        // The target is taken from the package root, so /word/document.xml becomes
        // word/document.xml; backslashes, colons, query or fragment marks, and empty, '.' or '..'
        // segments are refused before the name is looked up.
        var partName = documentTarget.StartsWith('/') ? documentTarget[1..] : documentTarget;
        if (partName.IndexOfAny(['\\', ':', '?', '#']) >= 0 || partName.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        if (!entries.TryGetValue(partName, out var partEntry))
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        // An ambiguous content type is a broken package, while a clear but different type is only
        // unsupported.
        var contentType = FindContentType(types, partName, out var ambiguousContentType);
        if (ambiguousContentType)
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        if (contentType != DocxMainContentType)
        {
            return Fail(WordTextIssue.UnsupportedPackage);
        }

        var document = ReadXml(partEntry);
        if (document.Root is not { Name: var documentName } || documentName != W + "document" || document.Root.Elements(W + "body").ToArray() is not [{ } body])
        {
            return Fail(WordTextIssue.InvalidPackage);
        }

        // The main body is always story 0, followed by the parts ReadSectionParts returns; the
        // sequence is materialized only when a later step indexes stories by position, otherwise
        // it is enumerated once in the loop below.
        var stories = ReadSectionParts(partEntry, body, entries, types).Prepend((Part: partEntry, Document: document, Root: body));
        var storyArray = repeat != null || optionalBlock != null || picture != null ? stories.ToArray() : null;
        if (storyArray != null)
        {
            stories = storyArray;
        }

        var cutBlock = (XElement?)null;
        var cutBlockIndex = -1;
        // cutBlockIndex and prototypeStoryIndex stay -1 when their feature is unused, so no story
        // index ever matches them.
        if (optionalBlock != null && FindOptionalBlock(storyArray!.Select(story => story.Root), optionalBlock, repeat, out cutBlock, out cutBlockIndex) is { } blockRangeDiagnostic)
        {
            return new WordTextSubstitutionResult(null, blockRangeDiagnostic);
        }

        var prototype = (XElement?)null;
        var detailMarker = (XElement?)null;
        var prototypeStoryIndex = -1;
        if (repeat != null && FindPrototype(storyArray!.Select(story => story.Root), repeat, out prototype, out prototypeStoryIndex, out detailMarker) is { } prototypeDiagnostic)
        {
            return new WordTextSubstitutionResult(null, prototypeDiagnostic);
        }

        var found = new bool[replacements.Length];
        var textEdits = new List<TextEdit>();
        var bookmarkEdits = new List<BookmarkEdit>();
        var mergeEdits = new List<MergeFieldEdit>();
        var changed = new Dictionary<string, XDocument>(StringComparer.Ordinal);
        var picturePlan = new List<PicturePart>();
        // The picture is prepared against all stories before any text edit is collected; a
        // diagnostic stops the run.
        if (picture != null && PreparePictureEdit(picture, storyArray!, entries, types, changed, picturePlan, warnings) is { } pictureDiagnostic)
        {
            return new WordTextSubstitutionResult(null, pictureDiagnostic);
        }

        var storyIndex = 0;

        foreach (var story in stories)
        {
            var storyBlock = storyIndex == cutBlockIndex ? cutBlock : null;
            if (textWarnings != null)
            {
                // When the optional block will be removed, its parent is marked hidden for
                // warnings; when it is shown, nothing is hidden.
                textWarnings.HiddenBlock = showBlock ? null : storyBlock?.Parent;
            }

            var controls = story.Root.Descendants(W + "sdt");
            // storyIndex is compared before it increments, so it equals the index used for
            // storyBlock above; controls inside the repeat prototype are left out because
            // ExpandPrototype handles the prototype later.
            var skippedPrototype = storyIndex++ == prototypeStoryIndex ? prototype : null;
            if (skippedPrototype != null)
            {
                controls = controls.Where(control => !control.AncestorsAndSelf().Contains(skippedPrototype));
            }

            // Edit counts are recorded before collecting, so the story's document is marked
            // changed only if this story itself added an edit.
            var textCheckpoint = textEdits.Count;
            var bookmarkCheckpoint = bookmarkEdits.Count;
            var mergeCheckpoint = mergeEdits.Count;
            if (CollectTextEdits(controls, story.Root, byTag, replacements, found, textEdits, storyBlock?.Parent, textWarnings) is { } failure)
            {
                return new WordTextSubstitutionResult(null, failure);
            }
            // Bookmark and merge-field scans are skipped entirely when no binding targets them.
            if (byBookmark.Count != 0 && CollectBookmarkEdits(story.Root, byBookmark, replacements, found, bookmarkEdits, storyBlock, textWarnings) is { } bookmarkFailure)
            {
                return new WordTextSubstitutionResult(null, bookmarkFailure);
            }
            if (byMergeField.Count != 0 && CollectMergeFieldEdits(story.Root, byMergeField, replacements, found, mergeEdits, storyBlock, textWarnings, skippedPrototype) is { } mergeFailure)
            {
                return new WordTextSubstitutionResult(null, mergeFailure);
            }

            if (textEdits.Count != textCheckpoint || bookmarkEdits.Count != bookmarkCheckpoint || mergeEdits.Count != mergeCheckpoint)
            {
                changed.TryAdd(story.Part.FullName, story.Document);
            }
        }

        // Every binding must match at least once in some story, and the first unmatched index
        // decides the issue by target. With a content control at index 0 and a bookmark at index 1
        // that no story holds, found is [true, false], unused is 1, and byBookmark holds 1, so
        // MissingBookmark is reported.
        var unused = Array.IndexOf(found, false);
        if (unused >= 0)
        {
            return Fail(byMergeField.ContainsValue(unused) ? WordTextIssue.MissingMergeField : byBookmark.ContainsValue(unused) ? WordTextIssue.MissingBookmark : WordTextIssue.MissingControl, unused);
        }

        // Warnings are appended only after every binding has matched.
        textWarnings?.Append();

        if (repeat != null)
        {
            var (storyPart, storyDocument, storyRoot) = storyArray![prototypeStoryIndex];
            // Picture relationships of the prototype's story are read only when the repeat or its
            // detail carries a picture.
            var storyPicture = repeat.Picture != null || repeat.Detail?.Picture != null ? ReadPictureRelationships(storyPart.FullName, entries, types, changed, picturePlan) : null;
            if (ExpandPrototype(prototype!, detailMarker!, repeat, storyPicture, storyArray.Select(story => story.Root), warnings, out var changedStory) is { } rowDiagnostic)
            {
                return new WordTextSubstitutionResult(null, rowDiagnostic);
            }
            if (changedStory)
            {
                changed.TryAdd(storyPart.FullName, storyDocument);
            }
        }

        // Hiding removes the block's parent element, and the story that held it is marked changed.
        if (cutBlock != null && !showBlock)
        {
            cutBlock.Parent!.Remove();
            var (storyPart, storyDocument, _) = storyArray![cutBlockIndex];
            changed.TryAdd(storyPart.FullName, storyDocument);
        }

        // With no changed part, the original template array is returned as is, without re-zipping.
        if (changed.Count == 0)
        {
            return new WordTextSubstitutionResult(template, null);
        }

        // No failure return follows this point, so the collected edits reach the in-memory
        // documents only once the run is known to succeed.
        ApplyTextEdits(textEdits);
        ApplyBookmarkEdits(bookmarkEdits);
        ApplyMergeFieldEdits(mergeEdits);
        using var output = new MemoryStream();
        // The update archive works on a copy of the template bytes and is opened with leaveOpen,
        // so output can still be read after the archive is disposed and has written its directory.
        output.Write(template);
        using (var updated = new ZipArchive(output, ZipArchiveMode.Update, true))
        {
            foreach (var (name, changedDocument) in changed)
            {
                // Names in changed come from entries of the template, so GetEntry finds them; each
                // part is truncated before it is rewritten. Entitize writes newline characters as
                // character references so they survive a normalizing reader.
                using var stream = updated.GetEntry(name)!.Open();
                stream.SetLength(0);
                stream.Position = 0;
                using var writer = XmlWriter.Create(stream, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize });
                changedDocument.Save(writer);
            }

            foreach (var part in picturePlan)
            {
                // Picture parts are added as new, uncompressed entries.
                using var stream = updated.CreateEntry(part.Name, CompressionLevel.NoCompression).Open();
                stream.Write(part.Bytes);
            }
        }

        return new WordTextSubstitutionResult(output.ToArray(), null);
    }

    /// <summary>
    /// Maps each binding to its index in one of three lookups and, when values are given, stores a
    /// resolved replacement at the same index. The out parameters are assigned first, so they are
    /// set even when a diagnostic is returned.
    /// </summary>
    private static WordTextDiagnostic? PrepareBindings(ImmutableArray<WordTextBinding> bindings, IReadOnlyDictionary<string, LegacyValue>? values, out Dictionary<string, int> byTag, out string?[] replacements, Dictionary<string, int>? byBookmark = null, Dictionary<string, int>? byMergeField = null, TextWarnings? warnings = null)
    {
        byTag = new Dictionary<string, int>(StringComparer.Ordinal);
        replacements = [];
        if (bindings.IsDefault)
        {
            return new WordTextDiagnostic(WordTextIssue.InvalidBinding);
        }

        // Values are copied under an ordinal comparer, so key lookup is case-sensitive whatever
        // comparer the caller's dictionary uses.
        var valueLookup = values == null ? null : new Dictionary<string, LegacyValue>(values, StringComparer.Ordinal);
        replacements = new string?[bindings.Length];
        for (var index = 0; index < bindings.Length; index++)
        {
            var binding = bindings[index];
            // Fallback text must be present exactly when the policy is UseFallback: UseFallback
            // with null text gives true == true, and PreserveTemplate with text "n/a" gives false
            // == false, and both are rejected.
            if (binding == null || string.IsNullOrWhiteSpace(binding.Tag) || string.IsNullOrWhiteSpace(binding.ValueKey) || !Enum.IsDefined(binding.Type) || !Enum.IsDefined(binding.EmptyPolicy) || (binding.EmptyPolicy == WordTextEmptyPolicy.UseFallback) == (binding.FallbackText == null))
            {
                return new WordTextDiagnostic(WordTextIssue.InvalidBinding, index);
            }

            // Bookmark and merge-field lookups are null when the caller omits them, so those
            // targets are then invalid; an unknown target is invalid too.
            var indices = binding.Target switch
            {
                WordTextTarget.ContentControl => byTag,
                WordTextTarget.Bookmark => byBookmark,
                WordTextTarget.MergeField => byMergeField,
                _ => null
            };
            if (indices == null)
            {
                return new WordTextDiagnostic(WordTextIssue.InvalidBinding, index);
            }

            // A name may repeat across different targets but not within one.
            if (!indices.TryAdd(binding.Tag, index))
            {
                return new WordTextDiagnostic(WordTextIssue.DuplicateBinding, index);
            }

            // Without values, replacements stay all null, so matched elements are found but left
            // as in the template.
            if (valueLookup != null)
            {
                // A missing key leaves value at its default, which is passed on unchanged.
                valueLookup.TryGetValue(binding.ValueKey, out var value);
                if (ResolveReplacement(binding, value, out replacements[index], out var emptyAction) is { } replacementIssue)
                {
                    return new WordTextDiagnostic(replacementIssue, index);
                }
                warnings?.SetAction(index, emptyAction);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a null replacement to keep the template text, or a string to write; only the
    /// returned issue signals failure.
    /// </summary>
    private static WordTextIssue? ResolveReplacement(WordTextBinding binding, LegacyValue value, out string? replacement, out WordSubstitutionAction? emptyAction)
    {
        replacement = null;
        emptyAction = null;
        // An empty string counts as empty only for Text fields. For other types it goes to
        // formatting.
        if (value.IsNull || (binding.Type == LegacyFieldType.Text && value.GetString() == string.Empty))
        {
            // Required bindings fail on an empty value before the empty policy is consulted.
            if (binding.Required)
            {
                return WordTextIssue.RequiredValueMissing;
            }

            (replacement, emptyAction) = binding.EmptyPolicy switch
            {
                WordTextEmptyPolicy.PreserveTemplate => (null, WordSubstitutionAction.Preserved),
                WordTextEmptyPolicy.UseFallback => (binding.FallbackText, WordSubstitutionAction.FallbackApplied),
                _ => (string.Empty, WordSubstitutionAction.Cleared)
            };
        }
        else
        {
            // A null from FormatValue means the value cannot be formatted for this field type.
            replacement = FormatValue(binding.Type, value);
            if (replacement == null)
            {
                return WordTextIssue.InvalidValue;
            }
        }

        if (replacement == null)
        {
            return null;
        }

        // Fallback text is checked as well, since every non-null replacement reaches this point;
        // characters not allowed in XML make the value invalid.
        try
        {
            XmlConvert.VerifyXmlChars(replacement);
        }
        catch (XmlException)
        {
            return WordTextIssue.InvalidValue;
        }

        // Every line break becomes \n, so "a\r\nb\rc" turns into "a\nb\nc"; the multiline check in
        // CollectTextEdits looks only for \n.
        replacement = replacement.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

        return null;
    }

    /// <summary>
    /// Yields the w:val of every w:tag under each w:sdtPr, skipping tags that have no value.
    /// </summary>
    private static IEnumerable<string> ControlTags(XElement control)
    {
        return control.Elements(W + "sdtPr").Elements(W + "tag").Select(element => (string?)element.Attribute(W + "val")).OfType<string>();
    }

    /// <summary>
    /// Each control with a bound tag is matched, so one binding can fill several controls in any
    /// story; when a control carries several bound tags, the first one wins.
    /// </summary>
    private static WordTextDiagnostic? CollectTextEdits(IEnumerable<XElement> controls, XElement root, Dictionary<string, int> byTag, string?[] replacements, bool[] found, List<TextEdit> edits, XElement? optionalBlock = null, TextWarnings? warnings = null)
    {
        foreach (var control in controls)
        {
            var tag = ControlTags(control).FirstOrDefault(byTag.ContainsKey);
            if (tag == null)
            {
                continue;
            }

            var index = byTag[tag];
            // The binding counts as found even if the control then proves unsupported, but that
            // case returns a diagnostic at once.
            found[index] = true;
            // A control needs exactly one w:sdtPr and runs that TryGetRuns accepts.
            if (control.Elements(W + "sdtPr").ToArray() is not [{ } properties] || !TryGetRuns(control, properties, root, optionalBlock, out var container, out var runs))
            {
                return new WordTextDiagnostic(WordTextIssue.UnsupportedControl, index);
            }
            warnings?.Match(index, control);

            var replacement = replacements[index];
            // A null replacement adds no edit and leaves the control as it is.
            if (replacement != null)
            {
                // Text with a line break is allowed only when w:text has w:multiLine set to "1",
                // "true" or "on"; a missing w:text element or a value of "0" gives
                // MultilineNotAllowed.
                var multiline = replacement.Contains('\n');
                if (multiline)
                {
                    var property = (string?)properties.Element(W + "text")?.Attribute(W + "multiLine");
                    multiline = property is not ("1" or "true" or "on");
                }

                if (multiline)
                {
                    return new WordTextDiagnostic(WordTextIssue.MultilineNotAllowed, index);
                }

                edits.Add(new TextEdit(properties, container, runs, replacement));
            }
        }

        return null;
    }
}
