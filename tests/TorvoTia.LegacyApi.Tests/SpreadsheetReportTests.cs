/*
 * Exercises the Contracts library's spreadsheet paths from end to end: XLSX export and import,
 * template fill, recalculation checks, report catalogs with drafts, artifacts and previews, and
 * bulk export jobs with import preflight. Every test builds its inputs from one shared publication
 * (class 10 with attributes 1 to 3) and a few static builders, so no test mutates state another
 * one reads. Many tests round-trip, feeding export output straight into the import reader, so a
 * change on either side shows up in both. Diagnostics are compared as whole records, which pins
 * sheet, row, column and attribute numbers exactly.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using TorvoTia.LegacyApi.Contracts;
using static PackageParts;
using static XlsxWorkbook;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>Spreadsheet, report and bulk import/export jobs of the Contracts library.</summary>
public sealed class SpreadsheetReportTests
{
    // Class 10 "Order" in model context "ctx" at revision "r1": attribute 1 "Number" (text),
    // 2 "Qty" (integer), 3 "Due" (date).
    private static readonly SavedFilterPublication Publication = new("ctx", new PublishedModelRevision("r1",
        [new ClassModel(10, "Order", "r1", [Field("Number", LegacyFieldType.Text, 1), Field("Qty", LegacyFieldType.Integer, 2), Field("Due", LegacyFieldType.Date, 3)])]))
    { Database = "db" };

    /// <summary>
    /// Requests and mappings refer to a field by this AttributeId (1 to 3 here), while records and
    /// query rows refer to it by name.
    /// </summary>
    private static ClassField Field(string name, LegacyFieldType type, int attribute) => new(name, type, false) { AttributeId = attribute };

    /// <summary>
    /// Only Number and Qty are filled; Due stays absent, so tests that use attribute 3 build their
    /// own record.
    /// </summary>
    private static LegacyRecord Order(int id, string number, LegacyValue qty) =>
        new(id, new Dictionary<string, LegacyValue> { ["Number"] = LegacyValue.FromText(number), ["Qty"] = qty });

    /// <summary>
    /// After export, the heading takes sheet row 1, so these two records land in rows 2 and 3,
    /// which the import tests assert.
    /// </summary>
    private static readonly LegacyRecord[] Orders = [Order(1, "A-1", LegacyValue.FromInteger(3)), Order(2, "A-2", LegacyValue.FromInteger(5))];

    /// <summary>
    /// Each pair maps a sheet column to an attribute. The test that passes attribute 9, which the
    /// publication lacks, shows that the second value is looked up in the publication.
    /// </summary>
    private static XlsxImportRequest ImportRequest(string sheet) => new("ctx", "r1", 10, sheet, [new(1, 1), new(2, 2)]);

    // ---- XLSX export and import ----

    [Fact] // C-XLSXOUT
    public void ExportWritesHeadingsAndRowValues()
    {
        // The first column takes its heading from the field name (Number); the second overrides it
        // with Quantity.
        var result = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1), new(2, "Quantity")]), Publication, Orders);

        Assert.Null(result.Diagnostic);
        var sheet = ReadPart(result.Xlsx!);
        Assert.Contains("Number", sheet);
        Assert.Contains("Quantity", sheet);
        Assert.Contains("A-2", sheet);
        // An integer is written as a numeric cell value, not as a string, which is why the import
        // can later read Qty back as an integer.
        Assert.Contains("<v>5</v>", sheet);
    }

    [Fact]
    public void ExportRejectsNullsAndNumberFormatsOnTextWithTheirCell()
    {
        // A default LegacyValue for Qty counts as null. It is reported at row 2 (row 1 holds
        // headings), column 2, and no workbook bytes are returned.
        var missing = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1), new(2)]), Publication,
            [Order(1, "A-1", default)]);
        Assert.Null(missing.Xlsx);
        Assert.Equal(XlsxExportIssue.NullNotAllowed, missing.Diagnostic!.Issue);
        Assert.Equal((2, 2), (missing.Diagnostic.Row, missing.Diagnostic.Column));

        // A number format on the text attribute is refused before any row is written; the
        // diagnostic points at row 1, column 1 and its second field is null.
        var format = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1) { NumberFormat = "0.00" }]), Publication, Orders);
        Assert.Equal(new XlsxExportDiagnostic(XlsxExportIssue.UnsupportedNumberFormat, null, 1, 1), format.Diagnostic);
    }

    [Fact] // C-XLSXIN
    public void ImportReadsExportedRowsFromATable()
    {
        // Setting TableName makes the export add a table part, xl/tables/table1.xml, whose ref
        // A1:B3 covers the heading row plus the two data rows.
        var workbook = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1), new(2)]) { TableName = "OrderTable" },
            Publication, Orders).Xlsx!;

        var read = XlsxImportPreview.Read(workbook, ImportRequest("Orders") with { TableName = "OrderTable" }, Publication);

        Assert.Empty(read.Diagnostics);
        // Rows keep their sheet row numbers, so the first data row is 2.
        Assert.Equal([2, 3], read.Rows.Select(row => row.Row));
        Assert.Equal(["A-1", "A-2"], read.Rows.Select(row => row.Values["Number"].GetString()));
        Assert.Equal(5L, read.Rows[1].Values["Qty"].GetInteger());

        // An insert row is the blank entry row at the bottom of the table, so the first data row stays.
        var xml = ReadPart(workbook, "xl/tables/table1.xml").Replace("ref=\"A1:B3\"", "ref=\"A1:B4\" insertRow=\"1\"");
        // The workbook bytes are copied into a growable stream so the archive can be opened for
        // update in place. The leaveOpen flag keeps the stream usable after the archive is
        // disposed.
        using var package = new MemoryStream();
        package.Write(workbook);
        // The archive must be disposed before ToArray, because disposal writes the updated entries
        // and the central directory.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Update, true))
        {
            // Deleting the entry and creating a new one replaces its content completely, rather
            // than writing over the old bytes.
            zip.GetEntry("xl/tables/table1.xml")!.Delete();
            // The writer is declared inside the block, so it is disposed and flushed before the
            // archive that owns the entry.
            using var writer = new StreamWriter(zip.CreateEntry("xl/tables/table1.xml").Open());
            writer.Write(xml);
        }
        // The ref now spans rows 1 to 4, and the last row is flagged as the insert row. The reader
        // must drop row 4 and still return rows 2 and 3.
        var withInsertRow = XlsxImportPreview.Read(package.ToArray(), ImportRequest("Orders") with { TableName = "OrderTable" }, Publication);
        Assert.Equal([2, 3], withInsertRow.Rows.Select(row => row.Row));
    }

    [Fact]
    public void ImportReportsBadCellsPerRowAndMissingRangesForTheWholeRead()
    {
        // Qty exported as text cells.
        var textual = new SavedFilterPublication("ctx", new PublishedModelRevision("r1",
            [new ClassModel(10, "Order", "r1", [Field("Number", LegacyFieldType.Text, 1), Field("Qty", LegacyFieldType.Text, 2)])])) { Database = "db" };
        var workbook = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1), new(2)]), textual,
            [Order(1, "A-1", LegacyValue.FromText("many")), new(2, new Dictionary<string, LegacyValue>
            {
                ["Number"] = LegacyValue.FromText("A-2"), ["Qty"] = LegacyValue.FromText("4"),
            })]).Xlsx!;

        // Reading uses the real publication, where Qty is an integer, so every Qty cell written as
        // text fails.
        var read = XlsxImportPreview.Read(workbook, ImportRequest("Orders"), Publication);
        // Text, even "4", is no number: each row reports its Qty cell and no row is returned.
        Assert.Equal([new XlsxImportDiagnostic(XlsxImportIssue.IncompatibleValue, "Orders", 2, 2, 2), new(XlsxImportIssue.IncompatibleValue, "Orders", 3, 2, 2)],
            read.Diagnostics.ToArray());
        Assert.Empty(read.Rows);

        // A missing named range is one diagnostic for the whole read, not one per row.
        var range = XlsxImportPreview.Read(workbook, ImportRequest("Orders") with { NamedRangeName = "Nowhere" }, Publication);
        Assert.Equal(XlsxImportIssue.NamedRangeNotFound, Assert.Single(range.Diagnostics).Issue);
        Assert.Empty(range.Rows);
    }

    // ---- template fill and recalculation review ----

    private static readonly byte[] Template = Workbook(
        ("A1", "<is><t>Number</t></is>", "inlineStr"), ("B1", "<is><t>Qty</t></is>", "inlineStr"), ("D1", "<f>SUM(B2:B9)</f><v>0</v>", null));

    /// <summary>
    /// The input region spans rows 2 to 9 and columns 1 to 3, so it holds eight records. The rows
    /// argument goes into the scope and is kept equal to the record count in each test.
    /// </summary>
    private static XlsxTemplateFillRequest FillRequest(long rows, params XlsxImportColumn[] columns) => new(XlsxTemplateFill.ProfileV1,
        new BulkExportScope("ctx", "r1", 10, "snap1", rows), "Orders", new XlsxTemplateInputRegion(2, 1, 9, 3), [.. columns]);

    [Fact] // C-XLSXTPL
    public void TemplateFillWritesRowsIntoTheRegionAndKeepsTheRest()
    {
        // Fill returns a diagnostic even when it succeeds: the template's SUM over B2:B9 has a
        // stale cached value of 0, so the output is flagged as needing recalculation while its
        // bytes are still returned.
        var result = XlsxTemplateFill.Fill(Template, FillRequest(2, new XlsxImportColumn(1, 1), new XlsxImportColumn(2, 2)), Publication, Orders);

        Assert.Equal(XlsxTemplateIssue.RecalculationRequired, result.Diagnostic.Issue);
        Assert.True(result.RequiresRecalculation);
        var read = XlsxImportPreview.Read(result.Xlsx!, ImportRequest("Orders"), Publication);
        Assert.Empty(read.Diagnostics);
        Assert.Equal([("A-1", 3L), ("A-2", 5L)], read.Rows.Select(row => (row.Values["Number"].GetString(), row.Values["Qty"].GetInteger()!.Value)));
        // Cells outside the region, such as the D1 formula, keep their XML as it was.
        Assert.Contains("<f>SUM(B2:B9)</f>", ReadPart(result.Xlsx!));
    }

    [Fact]
    public void TemplateFillRefusesOverflowUnformattedDatesAndUnpublishedAttributes()
    {
        // Nine records against the eight rows of the region, 2 to 9, overflow the region by one
        // row.
        var tooMany = Enumerable.Range(1, 9).Select(index => Order(index, "N" + index, LegacyValue.FromInteger(index))).ToArray();
        Assert.Equal(XlsxTemplateIssue.RegionOverflow, XlsxTemplateFill.Fill(Template, FillRequest(9, new XlsxImportColumn(1, 1)), Publication, tooMany).Diagnostic.Issue);

        // Due arrives as a text date. Column 3 of the template carries no date format, so the fill
        // stops at row 2, column 3, attribute 3 and returns no workbook.
        var dated = new[] { new LegacyRecord(1, new Dictionary<string, LegacyValue> { ["Due"] = LegacyValue.FromText("2026-01-31") }) };
        var unformatted = XlsxTemplateFill.Fill(Template, FillRequest(1, new XlsxImportColumn(3, 3)), Publication, dated);
        Assert.Null(unformatted.Xlsx);
        Assert.Equal(new XlsxTemplateDiagnostic(XlsxTemplateIssue.CellFormatMismatch, "Orders", 2, 3, 3), unformatted.Diagnostic);

        // The missing attribute is reported through the publication issue that the import side
        // uses.
        var unpublished = XlsxTemplateFill.Fill(Template, FillRequest(2, new XlsxImportColumn(1, 9)), Publication, Orders);
        Assert.Equal(XlsxImportIssue.PublishedFieldNotFound, unpublished.Diagnostic.PublicationIssue);
    }

    /// <summary>
    /// C1 holds the formula A1*B1 with a stale cached value of 0; computing it with A1 = 2 and B1 =
    /// 3.5 gives 7.
    /// </summary>
    private static readonly byte[] FormulaInput = Workbook(("A1", "<v>2</v>", null), ("B1", "<v>3.5</v>", null), ("C1", "<f>A1*B1</f><v>0</v>", null));

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, used here for the recalculation digests.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The request pins the input bytes by digest, names the calculator and its version, and
    /// expects C1 on sheet Orders to equal the given decimal.
    /// </summary>
    private static XlsxRecalculationRequest RecalculationRequest(string expected) => new(XlsxRecalculationReview.ProfileV1, Hex(FormulaInput),
        "LibreOffice Calc", "7.4.7.2", [new XlsxFormulaExpectation("Orders", "C1", LegacyFieldType.Decimal, LegacyValue.FromText(expected))]);

    [Fact] // C-RECALC
    public void RecalculationReviewAcceptsAnOutputWhoseFormulaHoldsTheExpectedResult()
    {
        var output = Workbook(("A1", "<v>2</v>", null), ("B1", "<v>3.5</v>", null), ("C1", "<f>A1*B1</f><v>7</v>", null));
        // The expected value "7.0" is compared as a decimal, so it matches the cached 7 even
        // though the text differs.
        var request = RecalculationRequest("7.0");
        // A null result means the input bytes match the pinned digest and C1 holds a formula.
        Assert.Null(XlsxRecalculationReview.ValidateCalculationInput(request, FormulaInput));

        // The evidence repeats the calculator identity and digests of both workbooks, and Review
        // compares it against the bytes it is given.
        var result = XlsxRecalculationReview.Review(request, new("LibreOffice Calc", "7.4.7.2", Hex(FormulaInput), Hex(output)), FormulaInput, output);

        Assert.Null(result.Diagnostic);
        Assert.Equal("Orders", Assert.Single(result.Artifact!.Sheets));
        Assert.Equal(1, result.Artifact.FormulaCount);
        var formula = Assert.Single(result.Artifact.CheckedFormulas);
        // The checked formula keeps its text and the output's cached value as written, "7" and not
        // "7.0".
        Assert.Equal(("A1*B1", "7"), (formula.Formula, formula.Cached.GetString()));
    }

    [Fact]
    public void RecalculationReviewRefusesWrongResultsChangedOutputsAndCellsWithoutFormula()
    {
        // A cached 8 where 2 × 3.5 = 7 gives a value mismatch, located by sheet and cell.
        var wrong = Workbook(("A1", "<v>2</v>", null), ("B1", "<v>3.5</v>", null), ("C1", "<f>A1*B1</f><v>8</v>", null));
        var evidence = new XlsxRecalculationEvidence("LibreOffice Calc", "7.4.7.2", Hex(FormulaInput), Hex(wrong));
        Assert.Equal(new XlsxRecalculationDiagnostic(XlsxRecalculationIssue.ValueMismatch, "Orders", "C1"),
            XlsxRecalculationReview.Review(RecalculationRequest("7"), evidence, FormulaInput, wrong).Diagnostic);

        var changed = Workbook(("A1", "<v>2</v>", null), ("B1", "<v>3.5</v>", null), ("C1", "<f>A1+B1</f><v>7</v>", null));
        // With the evidence digest updated to match, the altered formula text (A1+B1) is what gets
        // reported.
        Assert.Equal(XlsxRecalculationIssue.FormulaChanged, XlsxRecalculationReview.Review(RecalculationRequest("7"),
            evidence with { OutputSha256 = Hex(changed) }, FormulaInput, changed).Diagnostic!.Issue);
        // The evidence still names the digest of the other output, so these bytes fail the
        // identity match.
        Assert.Equal(XlsxRecalculationIssue.OutputIdentityMismatch,
            XlsxRecalculationReview.Review(RecalculationRequest("7"), evidence, FormulaInput, changed).Diagnostic!.Issue);

        // The input digest is replaced with the digest of this workbook, so only the missing
        // formula at C1 can fail.
        var plain = Workbook(("C1", "<v>7</v>", null));
        Assert.Equal(XlsxRecalculationIssue.FormulaNotFound, XlsxRecalculationReview.ValidateCalculationInput(
            RecalculationRequest("7") with { TrustedInputSha256 = Hex(plain) }, plain)!.Issue);
    }

    // ---- reports ----

    private static readonly ReportRunRevision Revision = new("ctx", "r1", "rep1", "v1");

    /// <summary>
    /// The snapshot holds one folder and report rep1 at v1, with dataset orders over class 10
    /// attributes 1 and 2. The default model revision r1 matches the publication.
    /// </summary>
    private static ReportDefinitionCatalog Catalog(string modelRevision = "r1")
    {
        var load = ReportDefinitionCatalog.Load(new ReportDefinitionSnapshot("ctx", modelRevision, [new ReportFolder("f1", "Sales")],
            [new ReportDefinition("rep1", "v1", "Orders", "f1", [new ReportDataset("orders", 10, [1, 2])], [], [])]), Publication, []);
        Assert.Null(load.Diagnostic);
        return load.Catalog;
    }

    /// <summary>
    /// The capabilities advertise only the builtin engine with xlsx output, so any other format
    /// fails during preparation.
    /// </summary>
    private static ReportRunPreparation Prepare(ReportDefinitionCatalog catalog, string outputFormat = "xlsx") => catalog.PrepareRun(
        new ReportRunRequest(Revision, "builtin", outputFormat, "en-US", "snap1", []),
        new ReportRunCapabilities(Revision, 1, "a1", LegacyDatabaseVersion.V12, [new("builtin", "xlsx", LegacyCapabilityStatus.Supported)]),
        new AdapterDescriptor(1, "a1", LegacyDatabaseVersion.V12, LegacyCapabilityStatus.Supported));

    /// <summary>
    /// The snapshot is bound to the plan's scope, so it only fits that one run.
    /// </summary>
    private static ReportDatasetSnapshot Snapshot(ReportRunPlan plan) => new(plan.Scope, "orders", 10, [.. Orders]);

    [Fact] // C-REPORT
    public void CatalogLoadsAndPreparesARunPlan()
    {
        var catalog = Catalog();

        Assert.Equal("Orders", catalog.ReadRevision("rep1", "v1")!.Definition.Name);
        Assert.NotNull(catalog.ResolveLayout(Revision));
        var plan = Prepare(catalog).Plan!;
        Assert.Equal(Revision, plan.Revision);
        Assert.Equal("orders", Assert.Single(plan.DatasetSelections).Dataset.Id);
    }

    [Fact]
    public void CatalogRefusesAnotherModelRevisionAndAnOutputNotAdvertised()
    {
        // Revision r0 differs from the publication's r1, so the load is refused before its
        // contents are looked at.
        var load = ReportDefinitionCatalog.Load(new ReportDefinitionSnapshot("ctx", "r0", [], []), Publication, []);
        Assert.Equal(ReportDefinitionIssue.ModelRevisionMismatch, load.Diagnostic.Issue);

        var preparation = Prepare(Catalog(), "pdf");
        Assert.Null(preparation.Plan);
        // The diagnostic names the request path /outputFormat and the value that was refused.
        Assert.Equal(new ReportRunDiagnostic(ReportRunIssue.OutputNotAdvertised, "/outputFormat", "pdf"), preparation.Diagnostic);
    }

    [Fact] // C-REPDRAFT
    public void DraftEditsPublishANewRevision()
    {
        var catalog = Catalog();
        // A draft carries a revision token, and every edit must quote the current one.
        var draft = catalog.OpenDraft("rep1", "v1")!;

        // Narrowing the dataset to attribute 1 returns a new draft with its own revision token.
        var edited = draft.ReplaceDataSources(draft.DraftRevision, [new ReportDataset("orders", 10, [1])], []);
        Assert.Null(edited.Diagnostic);
        // Publishing names the base version v1, the current draft token and the new version v2.
        var published = catalog.Publish(edited.Draft!, "v1", edited.Draft!.DraftRevision, "v2");

        Assert.Null(published.Diagnostic);
        Assert.Equal([1], published.Catalog.ReadRevision("rep1", "v2")!.Definition.Datasets[0].AttributeIds.ToArray());
        // v1 keeps both attributes after v2 is published, so publishing adds a revision and leaves
        // the existing one unchanged.
        Assert.Equal([1, 2], published.Catalog.ReadRevision("rep1", "v1")!.Definition.Datasets[0].AttributeIds.ToArray());
    }

    [Fact]
    public void DraftRefusesStaleRevisionsAndUnknownDatasets()
    {
        var draft = Catalog().OpenDraft("rep1", "v1")!;
        // A token other than the draft's current one is refused.
        Assert.Equal(ReportDefinitionIssue.DraftRevisionMismatch,
            draft.ReplaceDataSources("stale", [new ReportDataset("orders", 10, [1])], []).Diagnostic!.Issue);
        // Editing a dataset id that the draft lacks is refused before any change is made.
        Assert.Equal(ReportDefinitionIssue.UnknownDataset, draft.ReplaceDatasetFilter(draft.DraftRevision, "missing", null).Diagnostic!.Issue);
        // A no-op edit keeps the same draft.
        Assert.Same(draft, draft.ReplaceDatasetFilter(draft.DraftRevision, "orders", null).Draft);
    }

    [Fact] // C-REPXLSX
    public void DatasetExportCapturesAnArtifactThatTheStoreKeeps()
    {
        var plan = Prepare(Catalog()).Plan!;

        // Writes the orders dataset for this plan from a snapshot of the same run.
        var exported = ReportDatasetXlsxExport.Write(plan, "orders", Snapshot(plan));
        var captured = ReportArtifact.Capture(plan, exported);

        Assert.Null(captured.Diagnostic);
        Assert.Contains("A-2", ReadPart([.. captured.Artifact!.Content]));
        var store = new ReportArtifactStore();
        var now = DateTimeOffset.UtcNow;
        // Saving the same artifact again is reported as AlreadySaved, not as an error. The first
        // time value is one hour after now.
        Assert.Equal(ReportArtifactSaveOutcome.Saved, store.Save(captured.Artifact, now.AddHours(1), now));
        Assert.Equal(ReportArtifactSaveOutcome.AlreadySaved, store.Save(captured.Artifact, now.AddHours(1), now));
        Assert.Same(captured.Artifact, store.Read(plan.Scope, now)!.Artifact);
        // Reading two hours later, past that first time value, finds nothing.
        Assert.Null(store.Read(plan.Scope, now.AddHours(2)));
    }

    [Fact]
    public void DatasetExportRefusesASnapshotOfAnotherRunAndUnknownDatasets()
    {
        var plan = Prepare(Catalog()).Plan!;
        // Two preparations from the same catalog give separate scopes, so a snapshot of one does
        // not fit the other.
        var other = Prepare(Catalog()).Plan!;

        Assert.NotNull(ReportDatasetXlsxExport.Write(plan, "orders", Snapshot(other)).Diagnostic);
        Assert.Equal(ReportDatasetXlsxIssue.UnknownDataset, ReportDatasetXlsxExport.Write(plan, "nope", Snapshot(plan)).Diagnostic!.Issue);
        // Capture with no output is refused with MissingOutput.
        Assert.Equal(ReportArtifactIssue.MissingOutput, ReportArtifact.Capture(plan, null).Diagnostic!.Issue);
    }

    [Fact] // C-REPPREV
    public void PreviewAssemblesPagesInNumberOrder()
    {
        var plan = Prepare(Catalog()).Plan!;
        var format = new ReportPreviewFormat("builtin", "xlsx");
        // The page count is 2, and the pages arrive out of order, p2 first. Page 1 has two bytes
        // and page 2 has one.
        var evidence = new ReportPreviewEvidence(plan.Scope, format, 2, DateTimeOffset.UtcNow.AddHours(1),
            [new(plan.Scope, format, 2, "p2", new byte[] { 2 }), new(plan.Scope, format, 1, "p1", new byte[] { 1, 1 })])
        {
            // Dataset evidence must carry the filter fingerprint of the plan's selection.
            Datasets = [new(plan.Scope, "orders", 10, plan.DatasetSelections[0].FilterFingerprint)],
        };

        var manifest = ReportPreviewAssembler.Assemble(plan, evidence, TimeProvider.System).Manifest!;
        Assert.Equal(["p1", "p2"], manifest.Pages.Select(page => page.Id));
        // Pages come back sorted by number, so p1 with its two bytes comes first.
        Assert.Equal(2, manifest.Pages[0].ByteLength);

        // Any other fingerprint, even one of the same length, is a filter mismatch.
        var filtered = evidence with { Datasets = [new(plan.Scope, "orders", 10, new string('0', 64))] };
        Assert.Equal(ReportPreviewIssue.DatasetFilterMismatch, ReportPreviewAssembler.Assemble(plan, filtered, TimeProvider.System).Diagnostic!.Issue);
    }

    // ---- bulk export and import ----

    private static readonly BulkExportScope ExportScope = new("ctx", "r1", 10, "snap1", 2);

    /// <summary>
    /// Runs a job through its whole lifecycle: Prepare, Control with a Start that has no effective
    /// expiry, Advance with a 1024 budget, then Complete. Each call passes the latest receipt
    /// revision and checkpoint, along with the fence from the lease that Start granted.
    /// </summary>
    private static (JobReceipt Receipt, BulkExportArtifact? Artifact, BulkExportDiagnostic? Diagnostic) Export(BulkExportFormat format, params QueryRow[] rows)
    {
        var jobId = Guid.NewGuid();
        var job = BulkExportJob.Prepare(jobId, ExportScope, Publication, [1, 2], format, new(ExportScope, new QueryPage("snap1", null, rows))).Job!;
        var receipt = job.Control(new JobChange(jobId, job.Read().Receipt.Revision, "start",
            new JobAction.Start(JobCheckpoint.Initial, DateTimeOffset.MaxValue))).Receipt!;
        var advanced = job.Advance(receipt.Revision, receipt.Checkpoint, receipt.Lease!.Fence, 1024).Receipt!;
        job.Complete(advanced.Revision, advanced.Checkpoint, receipt.Lease.Fence);
        return job.Read();
    }

    /// <summary>
    /// Same fields as Order, but as a query row carrying its own Id.
    /// </summary>
    private static QueryRow Row(int id, string number, LegacyValue qty) =>
        new(new Dictionary<string, LegacyValue> { ["Number"] = LegacyValue.FromText(number), ["Qty"] = qty }) { Id = id };

    [Fact] // C-BULKEXP
    public void BulkExportRendersCsvJsonLinesAndXlsx()
    {
        var rows = new[] { Row(1, "A-1", LegacyValue.FromInteger(3)), Row(2, "A-2", LegacyValue.FromInteger(5)) };

        var csv = Export(BulkExportFormat.Csv, rows);
        Assert.Equal(JobState.Succeeded, csv.Receipt.State);
        // CSV quotes text and leaves integers bare, as in "A-2",5.
        Assert.Contains("\"A-2\",5", Encoding.UTF8.GetString(csv.Artifact!.Content.AsSpan()));
        var jsonl = Encoding.UTF8.GetString(Export(BulkExportFormat.Jsonl, rows).Artifact!.Content.AsSpan());
        // JSON Lines gives one non-empty line per row.
        Assert.Equal(2, jsonl.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("A-2", jsonl);
        var xlsx = Export(BulkExportFormat.Xlsx, rows).Artifact!;
        // The metadata digest is lowercase hex of the SHA-256 of the content.
        Assert.Equal(xlsx.Metadata.Sha256, Convert.ToHexStringLower(SHA256.HashData(xlsx.Content.AsSpan())));
        Assert.Contains("A-2", ReadPart([.. xlsx.Content]));

        // A job cancelled through Control reopens from its checkpoint.
        var jobId = Guid.NewGuid();
        var snapshot = new BulkExportSnapshot(ExportScope, new QueryPage("snap1", null, rows));
        var job = BulkExportJob.Prepare(jobId, ExportScope, Publication, [1, 2], BulkExportFormat.Csv, snapshot).Job!;
        // The job is cancelled straight after Prepare, without ever being started.
        job.Control(new JobChange(jobId, job.Read().Receipt.Revision, "cancel", new JobAction.Cancel()));
        var capture = job.CaptureCheckpoint();
        // Reopen takes the captured head and bytes with the same scope, publication, attributes,
        // format and snapshot, and restores the Canceled state.
        var reopened = BulkExportJob.Reopen(jobId, capture.Head, capture.Bytes, ExportScope, Publication, [1, 2], BulkExportFormat.Csv, snapshot);
        Assert.Equal(JobState.Canceled, reopened.Job!.Read().Receipt.State);
    }

    [Fact]
    public void BulkExportFailsOnAValueOfTheWrongKind()
    {
        // Row 2 holds text for the integer attribute Qty, so only row 1 can be projected.
        var result = Export(BulkExportFormat.Csv, Row(1, "A-1", LegacyValue.FromInteger(3)), Row(2, "A-2", LegacyValue.FromText("five")));

        // One row committed, so the job ends SucceededWithErrors, without an artifact.
        Assert.Equal(JobState.SucceededWithErrors, result.Receipt.State);
        Assert.Null(result.Artifact);
        var error = Assert.Single(result.Receipt.RowErrors);
        // RowNumber counts query rows from 1, so the failing second row is 2.
        Assert.Equal((2L, "INVALID_PROJECTED_VALUE"), (error.RowNumber, error.Code));
        Assert.Equal("EXPORT_ROW_ERRORS", result.Diagnostic!.Code);
    }

    /// <summary>
    /// Mapping m1 binds source header names to attribute ids.
    /// </summary>
    private static readonly BulkImportMapping NamedMapping = new("m1", [new("Number", 1), new("Qty", 2)]);

    private static (BulkImportPreflight Preflight, BulkImportPage Page) OpenImport(BulkImportFormat format, BulkImportMapping mapping, byte[] bytes)
    {
        // The pin fixes context, revision, class, mapping id, format and the lowercase SHA-256 of
        // these exact bytes. Open checks the bytes against it.
        var pin = new BulkImportPin("ctx", "r1", 10, "m1", format, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        var preparation = BulkImportPreflight.Open(pin, mapping, [.. bytes], Publication);
        Assert.Null(preparation.Diagnostic);
        // Reads one page of up to 1024 rows, starting from the initial checkpoint.
        return (preparation.Preflight!, preparation.Preflight!.Advance(BulkImportCheckpoint.Initial, 1024));
    }

    [Fact] // C-BULKIMP
    public void BulkImportPreflightsCsvJsonLinesAndXlsx()
    {
        // The CSV header is not counted, so the bad line "A-2,many" becomes row 2.
        var csv = OpenImport(BulkImportFormat.Csv, NamedMapping, Encoding.UTF8.GetBytes("Number,Qty\nA-1,3\nA-2,many\n"));
        var json = OpenImport(BulkImportFormat.Jsonl, NamedMapping, Encoding.UTF8.GetBytes("{\"Number\":\"A-1\",\"Qty\":3}\n{\"Number\":\"A-2\",\"Qty\":\"many\"}\n"));
        var workbook = XlsxExport.Write(new XlsxExportRequest("ctx", "r1", 10, "Orders", [new(1), new(2)]), new SavedFilterPublication("ctx",
            new PublishedModelRevision("r1", [new ClassModel(10, "Order", "r1", [Field("Number", LegacyFieldType.Text, 1), Field("Qty", LegacyFieldType.Text, 2)])])) { Database = "db" },
            [new(1, new Dictionary<string, LegacyValue> { ["Number"] = LegacyValue.FromText("A-1"), ["Qty"] = LegacyValue.FromText("x") }),
             new(2, new Dictionary<string, LegacyValue> { ["Number"] = LegacyValue.FromText("A-2"), ["Qty"] = LegacyValue.FromText("y") })]).Xlsx!;
        // Qty is text in the sheet, so both workbook rows are rejected by the XLSX reader.
        var xlsx = OpenImport(BulkImportFormat.Xlsx, new BulkImportMapping("m1", default, ImportRequest("Orders")), workbook);

        foreach (var (preflight, page) in new[] { csv, json })
        {
            Assert.Equal(BulkImportStatus.Partial, page.Status);
            // Only the valid row is kept, with one cell per mapped attribute, in attribute order.
            Assert.Equal([1, 2], page.Rows.Single().Cells.Select(cell => cell.AttributeId));
            Assert.Equal(2, Assert.Single(page.RejectedRows).Error.RowNumber);
            // Completion over this single page keeps the Partial status.
            Assert.Equal(BulkImportStatus.Partial, preflight.CaptureCompletion([page])!.Status);
        }
        Assert.Equal(BulkImportStatus.NoValidRows, xlsx.Page.Status);
        // Each rejection code is XLSX_ followed by the import issue name.
        Assert.Equal(["XLSX_IncompatibleValue", "XLSX_IncompatibleValue"], xlsx.Page.RejectedRows.Select(row => row.Diagnostics[0].Code));
        // XLSX rejections keep their sheet rows, 2 and 3, and not a data-row count.
        Assert.Equal([2, 3], xlsx.Page.RejectedRows.Select(row => row.SourceRow));
    }

    [Fact]
    public void BulkImportRefusesBytesOtherThanThePinnedOnesAndAMismatchedHeader()
    {
        var bytes = Encoding.UTF8.GetBytes("Number,Qty\nA-1,3\n");
        var pin = new BulkImportPin("ctx", "r1", 10, "m1", BulkImportFormat.Csv, new string('0', 64));
        // The pinned digest is not the hash of these bytes, so Open refuses before it reads the
        // header.
        Assert.Equal("SOURCE_DIGEST_MISMATCH", BulkImportPreflight.Open(pin, NamedMapping, [.. bytes], Publication).Diagnostic!.Code);

        var header = Encoding.UTF8.GetBytes("Number,Quantity\nA-1,3\n");
        // The pin now matches the bytes, so the failure comes from the Quantity header, which
        // mapping m1 does not name.
        Assert.Equal("CSV_HEADER_MAPPING_MISMATCH", BulkImportPreflight.Open(
            pin with { SourceSha256 = Convert.ToHexStringLower(SHA256.HashData(header)) }, NamedMapping, [.. header], Publication).Diagnostic!.Code);
    }

    [Fact] // C-BULKFIX
    public void BulkImportCorrectionsRevalidateRejectedRows()
    {
        var (preflight, page) = OpenImport(BulkImportFormat.Csv, NamedMapping, Encoding.UTF8.GetBytes("Number,Qty\nA-1,3\nA-2,many\n"));
        var evidence = preflight.CaptureCompletion([page])!;
        // The single rejected row is the one holding "many".
        var rejected = Assert.Single(evidence.RejectedRows);
        var fix = Encoding.UTF8.GetBytes("Number,Qty\nA-2,4\n");
        // The reference ties the rejected row to the completion evidence digest and its source
        // row. PinCorrections binds it to the exact correction bytes.
        var correction = BulkImportPreflight.PinCorrections([new BulkImportRowReference(evidence.Sha256, 2, rejected.SourceRow)], [.. fix]);

        var result = preflight.Revalidate(evidence, correction, [.. fix], Publication);

        Assert.Null(result.Diagnostic);
        // The corrected row replaces the rejected one, so the review holds positions 1 and 2 and
        // no rejections.
        Assert.Equal(BulkImportStatus.Ready, result.Review.Status);
        Assert.Equal([1, 2], result.Review.Rows.Select(row => row.Position));
        Assert.Empty(result.Review.RejectedRows);

        // A correction pinned for other bytes is refused.
        Assert.Equal("CORRECTION_DIGEST_MISMATCH",
            preflight.Revalidate(evidence, correction, [.. Encoding.UTF8.GetBytes("Number,Qty\nA-2,5\n")], Publication).Diagnostic!.Code);
    }
}
