/*
 * Holds the private data shapes and helpers that WordTextSubstitution uses while editing a Word
 * package in a zip archive. It has records for simple and complex merge-field edits, a tracker for
 * one complex field during parsing, picture replacement, and per-row binding state. PictureEdits
 * shares the relationships tree, content-types tree, entry map and output collections with its
 * caller. Replace changes those XML trees in place and records which documents changed and which
 * media parts to add. RowBindings gathers the found flags, text edits and merge-field edits for
 * one set of bindings, and maps diagnostics back to a binding's key.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    private sealed partial record SimpleMergeFieldEdit : MergeFieldEdit
    {
        /// <summary>
        /// Copy constructor used by `with` expressions; it copies the Field and Runs references, so
        /// a copy shares the same Runs array.
        /// </summary>
        private SimpleMergeFieldEdit(SimpleMergeFieldEdit original)
            : base(original)
        {
            Field = original.Field;
            Runs = original.Runs;
        }

        /// <summary>
        /// Lets callers pattern-match an edit as (Field, Runs, Value), with Value taken from the
        /// base record.
        /// </summary>
        public void Deconstruct(out XElement Field, out XElement[] Runs, out string Value)
        {
            Field = this.Field;
            Runs = this.Runs;
            Value = this.Value;
        }
    }

    private sealed record ComplexMergeFieldEdit(XElement Separator, List<XElement> Result, string Value)
        : MergeFieldEdit(Value);

    /// <summary>
    /// Parsing state for one complex field: Instruction gathers the instruction text, and
    /// InstructionLengthAtSeparator records how much of it had been gathered when Separator was
    /// seen.
    /// </summary>
    private sealed class ComplexMergeField(XElement begin, bool nested)
    {
        public XElement Begin { get; } = begin;

        public bool Nested { get; } = nested;

        public StringBuilder Instruction { get; } = new StringBuilder();

        public XElement? Separator { get; set; }

        public int InstructionLengthAtSeparator { get; set; }
    }

    private sealed class PictureEdits(
        string directory,
        string relsName,
        XElement rels,
        Dictionary<string, XElement> byId,
        Dictionary<string, ZipArchiveEntry> entries,
        XElement types,
        HashSet<string> overrides,
        Dictionary<string, XDocument> changedParts,
        List<PicturePart> addedParts)
    {
        private static readonly string ImageRelationType = OfficeRelationships.NamespaceName + "/image";
        /// <summary>
        /// Fields re-declared from the primary constructor parameters so the methods can use and
        /// mutate the shared objects.
        /// </summary>
        private string directory = directory;
        private string relsName = relsName;
        private XElement rels = rels;
        private Dictionary<string, XElement> byId = byId;
        private Dictionary<string, ZipArchiveEntry> entries = entries;
        private XElement types = types;
        private HashSet<string> overrides = overrides;
        private Dictionary<string, XDocument> changedParts = changedParts;
        private List<PicturePart> addedParts = addedParts;

        /// <summary>
        /// Returns true only when the embed id maps to an image relationship with internal or
        /// absent TargetMode, whose target resolves to an entry in the archive with an image/
        /// content type; any failed check gives false.
        /// </summary>
        public bool IsInternalImage(XAttribute embed)
        {
            if (byId.TryGetValue(embed.Value, out var relationship)
                && (string?)relationship.Attribute("Type") == ImageRelationType
                && (string?)relationship.Attribute("TargetMode") is null or "Internal"
                && (string?)relationship.Attribute("Target") is { } target
                && ResolvePartTarget(directory, target) is { } partName
                && entries.ContainsKey(partName)
                && FindContentType(types, partName, out _) is { } contentType)
            {
                return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public void Replace(XElement control, XAttribute embed, PictureImage image)
        {
            string id;
            string fileName;
            string partName;
            // Draws a fresh GUID suffix until the id, the part name and the override path are all
            // unused. With directory "word/" and extension "png", partName becomes
            // "word/media/legacy-api-picture-<hex>.png". The override path is only reserved
            // through overrides.Add after the first two checks pass.
            do
            {
                var suffix = Guid.NewGuid().ToString("N");
                id = "rIdLegacyApiPicture" + suffix;
                fileName = "media/legacy-api-picture-" + suffix + "." + image.Format.Extension;
                partName = directory + fileName;
            }
            while (byId.ContainsKey(id) || entries.ContainsKey(partName) || !overrides.Add("/" + partName));

            var relationship = new XElement(
                PackageRelationships + "Relationship",
                new XAttribute("Id", id),
                new XAttribute("Type", ImageRelationType),
                new XAttribute("Target", fileName));
            // Registering the id in byId makes later Replace and IsInternalImage calls see it.
            byId.Add(id, relationship);
            rels.Add(relationship);

            types.Add(new XElement(
                PackageTypes + "Override",
                new XAttribute("PartName", "/" + partName),
                new XAttribute("ContentType", image.Format.ContentType)));

            // Points the picture at the new relationship and removes the placeholder flag, so the
            // control no longer shows as placeholder content.
            embed.Value = id;
            control.Element(W + "sdtPr")!.Elements(W + "showingPlcHdr").Remove();

            // TryAdd keeps the first entry, so repeated replacements register each shared document
            // once; the caller writes the new image bytes from addedParts.
            changedParts.TryAdd(relsName, rels.Document!);
            changedParts.TryAdd(entries["[Content_Types].xml"].FullName, types.Document!);
            addedParts.Add(new PicturePart(partName, image.Bytes));
        }
    }

    private sealed record PictureFormat(string Extension, string ContentType);

    private sealed record PictureImage(byte[] Bytes, PictureFormat Format);

    private sealed record PictureRequest(string Tag, PictureImage Image);

    private sealed record PicturePart(string Name, byte[] Bytes);

    private sealed partial record RowBindings
    {
        public RowBindings(
            ImmutableArray<WordTextBinding> Definitions,
            Dictionary<string, int> ByTag,
            Dictionary<string, int> ByMergeField,
            string[] Replacements,
            WordOptionalBlock? OptionalBlock,
            TextWarnings Warnings)
        {
            this.Definitions = Definitions;
            this.ByTag = ByTag;
            this.ByMergeField = ByMergeField;
            this.Replacements = Replacements;
            this.OptionalBlock = OptionalBlock;
            this.Warnings = Warnings;
            // One found flag per definition, indexed like Definitions.
            Found = new bool[Definitions.Length];
            Edits = [];
            MergeFieldEdits = [];
        }

        public ImmutableArray<WordTextBinding> Definitions { get; init; }

        public Dictionary<string, int> ByTag { get; init; }

        public Dictionary<string, int> ByMergeField { get; init; }

        public string[] Replacements { get; init; }

        public WordOptionalBlock? OptionalBlock { get; init; }

        public TextWarnings Warnings { get; init; }

        public bool[] Found { get; }

        public List<TextEdit> Edits { get; }

        public List<MergeFieldEdit> MergeFieldEdits { get; }

        /// <summary>
        /// Diagnostics without a binding index pass through unchanged; the others are copied with
        /// Field set to that binding's ValueKey.
        /// </summary>
        public WordTextDiagnostic WithField(WordTextDiagnostic diagnostic)
            => diagnostic.BindingIndex is not { } index
                ? diagnostic
                : diagnostic with { Field = Definitions[index].ValueKey };
    }
}
