/*
 * Exercises the Word template pipeline end to end: text, table-row and picture substitution over a
 * package from BuildDocx, and the template catalog that loads a snapshot against a saved filter
 * publication and an adapter descriptor, then prepares a plan that Run executes. Each test builds
 * a fresh package, so no test depends on another's output. The shared source, publication and
 * selector line up with the first descriptor in the snapshot, so only the value a test changes
 * decides the outcome.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using TorvoTia.LegacyApi.Contracts;
using static PackageParts;
using static WordTemplate;

namespace TorvoTia.LegacyApi.Tests;

public sealed class WordTests
{
    /// <summary>
    /// Ten bytes that the picture test expects to be accepted; their count is what it checks
    /// against the stored media entry.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7, 7];

    /// <summary>
    /// One binding per text target kind, so a single substitution touches a bookmark, a content
    /// control and a merge field at once.
    /// </summary>
    private static readonly ImmutableArray<WordTextBinding> TextBindings =
    [
        new("CustomerName", "name", LegacyFieldType.Text, true) { Target = WordTextTarget.Bookmark },
        new("OrderNo", "number", LegacyFieldType.Integer, true) { Target = WordTextTarget.ContentControl },
        new("Total", "total", LegacyFieldType.Decimal, true) { Target = WordTextTarget.MergeField }
    ];

    /// <summary>
    /// Keys match each binding's second argument, not its site name; the decimal 99.5m is expected
    /// to appear as 99.5 in the output.
    /// </summary>
    private static readonly Dictionary<string, LegacyValue> Values = new()
    {
        ["name"] = LegacyValue.FromText("Acme Ltd"),
        ["number"] = LegacyValue.FromInteger(1042),
        ["total"] = LegacyValue.FromDecimal(99.5m)
    };

    [Fact]
    public void SubstituteFillsTextTargetsAndRepeatsRows()
    {
        // The prototype row named LineRow is copied once per item, so two items yield a Bolt row
        // and a Nut row, and the marker name must be gone afterwards.
        var repeat = new WordTableRowRepeat("LineRow",
            [new("Product", "product", LegacyFieldType.Text, true) { Target = WordTextTarget.ContentControl }],
            [Item("Bolt"), Item("Nut")],
            WordTableRowEmptyPolicy.PreservePrototype);

        var result = WordTextSubstitution.Substitute(BuildDocx(), TextBindings, Values, repeat);

        Assert.Null(result.Diagnostic);
        var document = ReadPart(result.Docx, "word/document.xml");
        Assert.Contains(">Acme Ltd<", document);
        Assert.Contains(">1042<", document);
        Assert.Contains(">99.5<", document);
        Assert.Contains(">Bolt<", document);
        Assert.Contains(">Nut<", document);
        Assert.DoesNotContain("LineRow", document);
    }

    [Fact]
    public void SubstituteReportsBindingWithoutSiteAndAppliesEmptyPolicy()
    {
        // The appended binding lands at index 3 after the three shared ones, and that index is
        // what the diagnostic reports; a failed substitution returns no package.
        ImmutableArray<WordTextBinding> missing = [.. TextBindings, new WordTextBinding("Nowhere", "name", LegacyFieldType.Text, true) { Target = WordTextTarget.Bookmark }];
        var failed = WordTextSubstitution.Substitute(BuildDocx(), missing, Values);
        Assert.Null(failed.Docx);
        Assert.Equal(new WordTextDiagnostic(WordTextIssue.MissingBookmark, 3), failed.Diagnostic);

        // An empty text value on a non-required binding with the fallback policy is filled with
        // FallbackText instead of failing.
        ImmutableArray<WordTextBinding> fallback =
            [TextBindings[0] with { Required = false, EmptyPolicy = WordTextEmptyPolicy.UseFallback, FallbackText = "(no name)" }];
        var filled = WordTextSubstitution.Substitute(BuildDocx(), fallback,
            new Dictionary<string, LegacyValue> { ["name"] = LegacyValue.FromText("") });
        Assert.Contains(">(no name)<", ReadPart(filled.Docx, "word/document.xml"));
    }

    [Fact]
    public void SubstitutePictureReplacesImageAndRefusesOtherBytes()
    {
        var binding = new WordPictureBinding("Logo");

        var replaced = WordTextSubstitution.SubstitutePicture(BuildDocx(), binding, new ReadOnlyMemory<byte>(Png));
        // GIF header bytes must be refused rather than stored.
        var refused = WordTextSubstitution.SubstitutePicture(BuildDocx(), binding, new ReadOnlyMemory<byte>("GIF89a"u8.ToArray()));

        Assert.Null(replaced.Diagnostic);
        // Exactly one media entry with the expected prefix and the same length shows the picture
        // was stored once and unaltered in size.
        using (var archive = new ZipArchive(new MemoryStream(replaced.Docx)))
            Assert.Single(archive.Entries, entry => entry.FullName.StartsWith("word/media/legacy-api-picture-") && entry.Length == Png.Length);
        Assert.Equal(WordTextIssue.UnsupportedPictureFormat, refused.Diagnostic.Issue);
    }

    [Fact]
    public void CatalogPreparesPlanThatRunsTheTemplate()
    {
        var template = BuildDocx();
        var load = DocumentTemplateCatalog.Load(Snapshot(template), Publication, Adapter);
        Assert.Null(load.Diagnostic);

        // A context of 5 with the one-element selection [5] is the accepted shape; the rejection
        // test shows that [5, 5] is refused.
        var preparation = load.Catalog.Prepare(Source, Selector(), new DocumentTemplateRunContext(5, [5]));
        Assert.Null(preparation.Diagnostic);
        var run = WordTextSubstitution.Run(preparation.Plan, template, TextBindings, Values);

        Assert.Null(run.Diagnostic);
        Assert.Equal(preparation.Plan.Template.Sha256, run.ActualTemplateSha256);
        Assert.Contains(">Acme Ltd<", ReadPart(run.Docx, "word/document.xml"));
        // Appending a single zero byte changes the SHA-256 digest, so Run must reject bytes that
        // differ from the digest recorded in the plan.
        var tampered = WordTextSubstitution.Run(preparation.Plan, template.Append((byte)0).ToArray(), TextBindings, Values);
        Assert.Equal(WordTextIssue.TemplateDigestMismatch, tampered.Diagnostic.Issue);
    }

    [Fact]
    public void CatalogPreparesFilterAndOrderingWithNativeDescriptor()
    {
        // Unlike the shared Adapter, which only reports Declared, this descriptor marks ordering,
        // condition tree and equality as Available, and it is paired with a snapshot that declares
        // Filter and Ordering support.
        var native = new AdapterDescriptor(1, "1.0", LegacyDatabaseVersion.V11, LegacyCapabilityStatus.Available)
        {
            QueryOrderingStatus = LegacyCapabilityStatus.Available,
            QueryConditionTreeStatus = LegacyCapabilityStatus.Available,
            QueryEqualityStatus = LegacyCapabilityStatus.Available
        };
        var load = DocumentTemplateCatalog.Load(Snapshot(BuildDocx(),
            DocumentTemplateContextSupport.Filter | DocumentTemplateContextSupport.Ordering), Publication, native);
        Assert.Null(load.Diagnostic);

        var preparation = load.Catalog.Prepare(Source, Selector(), new DocumentTemplateRunContext(5, [5],
            new QueryCondition("eq", "1", "Acme Ltd"), [new QueryOrder("Number", "desc")]));

        Assert.Null(preparation.Diagnostic);
        // The prepared plan carries the filter value and the ordering field through unchanged.
        Assert.Equal("Acme Ltd", preparation.Plan.Context.Filter!.Value);
        Assert.Equal("Number", Assert.Single(preparation.Plan.Context.OrderBy!).Field);
    }

    [Fact]
    public void CatalogRejectsUnknownUnavailableAndForeignInputs()
    {
        var template = BuildDocx();
        var catalog = DocumentTemplateCatalog.Load(Snapshot(template), Publication, Adapter).Catalog;

        // Each case alters one input: "invoice" matches no descriptor, "retired" exists but is
        // Unavailable, a repeated selection id is invalid, and adapter version 2.0 differs from
        // the source's 1.0.
        Assert.Equal(DocumentTemplateIssue.TemplateNotFound,
            catalog.Lookup(Source, Selector() with { DocumentType = "invoice" }).Diagnostic.Issue);
        Assert.Equal(DocumentTemplateIssue.TemplateUnavailable, catalog.Prepare(Source,
            Selector() with { TemplateId = "retired" }, new DocumentTemplateRunContext(5, [5])).Diagnostic.Issue);
        Assert.Equal(DocumentTemplateIssue.InvalidSelection, catalog.Prepare(Source, Selector(),
            new DocumentTemplateRunContext(5, [5, 5])).Diagnostic.Issue);
        Assert.Equal(DocumentTemplateIssue.IncompatibleAdapter, DocumentTemplateCatalog.Load(Snapshot(template),
            Publication, Adapter with { AdapterVersion = "2.0" }).Diagnostic.Issue);
    }

    private static IReadOnlyDictionary<string, LegacyValue> Item(string product) =>
        new Dictionary<string, LegacyValue> { ["product"] = LegacyValue.FromText(product) };

    private static readonly DocumentTemplateSource Source = new("ctx", "m1", "templates", "r1", 1, "1.0", LegacyDatabaseVersion.V11);

    private static readonly AdapterDescriptor Adapter = new(1, "1.0", LegacyDatabaseVersion.V11, LegacyCapabilityStatus.Declared);

    private static readonly SavedFilterPublication Publication = new("ctx", new PublishedModelRevision("m1",
    [
        new ClassModel(10, "Order", "m1",
        [
            new ClassField("Name", LegacyFieldType.Text, true) { AttributeId = 1 },
            new ClassField("Number", LegacyFieldType.Integer, false) { AttributeId = 2 }
        ])
    ]));

    /// <summary>
    /// These values mirror the "order-letter" descriptor, and class id 10 matches the Order class
    /// in Publication.
    /// </summary>
    private static DocumentTemplateSelector Selector() => new(10, "sales", "letter", "word", "order-letter", "1");

    private static DocumentTemplateSnapshot Snapshot(byte[] template,
        DocumentTemplateContextSupport support = DocumentTemplateContextSupport.None)
    {
        // Lower-case hex SHA-256 of the exact template bytes, which the prepared plan exposes as
        // Template.Sha256; both descriptors reuse it, so "retired" differs only in id, status and
        // support.
        var sha = Convert.ToHexStringLower(SHA256.HashData(template));
        return new DocumentTemplateSnapshot(Source,
        [
            new DocumentTemplateDescriptor("order-letter", "1", 10, "sales", "letter", "word", sha,
                LegacyCapabilityStatus.Verified, support),
            new DocumentTemplateDescriptor("retired", "1", 10, "sales", "letter", "word", sha,
                LegacyCapabilityStatus.Unavailable, DocumentTemplateContextSupport.None)
        ]);
    }
}
