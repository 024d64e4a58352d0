/*
 * Runs the report workbook command in its three forms, export, recalculate and
 * review-recalculation, on inputs written as JSON to a per-test temporary directory. Export tests
 * build a model publication and a report profile, write snapshot rows, and read the produced
 * workbook back through the import preview. Recalculation tests need a local Calc engine: the
 * runtime is pinned to the engine file's digest and version. The evidence bundle that run writes
 * is then checked without a runtime. Refusals show as exit 1 and a diagnostic code in the error
 * text.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.ReportWorkbook;
using static XlsxWorkbook;

namespace LegacyApi.ReportWorkbook.Tests;

/// <summary>CLI-RWB1..3: LegacyApi.ReportWorkbook run as a user runs it, on files the test writes.</summary>
public sealed class ReportWorkbookCommandTests : IDisposable
{
    /// <summary>
    /// Camel-case names and camel-case enum strings as the command reads them; null properties are
    /// omitted from the written files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string directory = Directory.CreateTempSubdirectory("report-workbook-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Writes to a fixed file name, so writing the same name again in one test replaces the earlier
    /// file.
    /// </summary>
    private string Write(string name, object value)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        return path;
    }

    /// <summary>
    /// Export and the evidence check pass a null runtime; only recalculate is given an engine.
    /// </summary>
    private static (int Exit, string Output, string Errors) Run(LocalCalcRuntime? runtime, params string[] args)
    {
        var output = new StringWriter();
        var errors = new StringWriter();
        var exit = ReportWorkbookCommand.Run(args, output, errors, runtime);
        return (exit, output.ToString(), errors.ToString());
    }

    // Class 10 "Order" with "Number" (text, attribute 1) and "Qty" (integer, attribute 2) in model
    // context "ctx" at revision "r1"; report "rep1" v1 projects both into dataset "orders".
    private (string Publication, string Profile) WriteReportInputs(string outputFormat = "xlsx")
    {
        var publication = new SavedFilterPublication("ctx", new PublishedModelRevision("r1",
            [new ClassModel(10, "Order", "r1", [Field("Number", LegacyFieldType.Text, 1), Field("Qty", LegacyFieldType.Integer, 2)])]))
        { Database = "db" };
        // One revision object is shared by request and capabilities, so both name the same model
        // context, model revision, report and report revision.
        var revision = new { modelContext = "ctx", modelRevision = "r1", reportId = "rep1", reportRevision = "v1" };
        // outputFormat is written into both the request and the single capability entry, so those
        // two always agree; a "pdf" profile is still expected to get outputFormatMismatch.
        var profile = new
        {
            catalog = new ReportDefinitionSnapshot("ctx", "r1", [new ReportFolder("f1", "Sales")],
                [new ReportDefinition("rep1", "v1", "Orders", "f1", [new ReportDataset("orders", 10, [1, 2])], [], [])]),
            elementSchemas = Array.Empty<object>(),
            request = new { revision, engine = "builtin", outputFormat, locale = "en-US", dataSnapshotRevision = "snap1", parameters = Array.Empty<object>() },
            capabilities = new
            {
                revision, adapterContractVersion = 1, adapterVersion = "a1", databaseVersion = "v12",
                outputs = new[] { new { engine = "builtin", outputFormat, status = "supported" } },
            },
            adapter = new { contractVersion = 1, adapterVersion = "a1", dbVersion = "v12", status = "supported" },
            datasetId = "orders",
        };
        return (Write("publication.json", publication), Write("profile.json", profile));

        // Attribute ids 1 and 2 match the attribute list [1, 2] of dataset "orders" on class 10.
        static ClassField Field(string name, LegacyFieldType type, int attribute) => new(name, type, false) { AttributeId = attribute };
    }

    /// <summary>
    /// Row ids count from 1 in the order given and values are keyed by field name; revision and
    /// dataSnapshotRevision repeat the profile's, since the profile request names "snap1".
    /// </summary>
    private string WriteSnapshot(params (string Number, long Qty)[] rows) => Write("snapshot.json", new
    {
        revision = new { modelContext = "ctx", modelRevision = "r1", reportId = "rep1", reportRevision = "v1" },
        dataSnapshotRevision = "snap1",
        datasetId = "orders",
        classId = 10,
        rows = rows.Select((row, index) => new { id = index + 1, values = new Dictionary<string, object> { ["Number"] = row.Number, ["Qty"] = row.Qty } }),
    });

    [Fact]
    public void ExportWritesTheSnapshotRowsIntoTheWorkbook()
    {
        var (publication, profile) = WriteReportInputs();
        var workbook = Path.Combine(directory, "report.xlsx");

        var run = Run(null, publication, profile, WriteSnapshot(("A-1", 3), ("A-2", 5)), workbook);

        Assert.True(run.Exit == 0, run.Errors);
        var summary = JsonNode.Parse(run.Output)!;
        var bytes = File.ReadAllBytes(workbook);
        // The printed sha256 is the lowercase hex SHA-256 of the exact bytes written.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), (string?)summary["sha256"]);
        // The workbook reads back through the import preview: row 1 is the heading, rows 2-3 the snapshot.
        var model = JsonSerializer.Deserialize<SavedFilterPublication>(File.ReadAllText(publication), Json)!;
        var read = XlsxImportPreview.Read(bytes, new XlsxImportRequest("ctx", "r1", 10, "Data", [new(1, 1), new(2, 2)]), model);
        Assert.Empty(read.Diagnostics);
        Assert.Equal(["A-1", "A-2"], read.Rows.Select(row => row.Values["Number"].GetString()));
        Assert.Equal([3L, 5L], read.Rows.Select(row => row.Values["Qty"].GetInteger()));
    }

    [Fact]
    public void ExportRefusesAnOutputTheAdapterDoesNotOfferAndAnExistingDestination()
    {
        var (publication, profile) = WriteReportInputs("pdf");
        var run = Run(null, publication, profile, WriteSnapshot(("A-1", 3)), Path.Combine(directory, "report.xlsx"));
        Assert.Equal(1, run.Exit);
        Assert.Contains("outputFormatMismatch", run.Errors);

        (publication, profile) = WriteReportInputs();
        var existing = Path.Combine(directory, "taken.xlsx");
        File.WriteAllText(existing, "keep");
        run = Run(null, publication, profile, WriteSnapshot(("A-1", 3)), existing);
        Assert.Equal(1, run.Exit);
        Assert.Contains("OUTPUT_WRITE_FAILED", run.Errors);
        // The existing file keeps its content, so a refused export leaves the destination
        // untouched.
        Assert.Equal("keep", File.ReadAllText(existing));
    }

    [Fact]
    public void RecalculateRunsTheEngineAndReviewRecalculationChecksItsEvidence()
    {
        // CI installs LibreOffice Calc; without it on this machine there is no engine to run.
        if (FindEngine() is not { } executable) return;
        // This first runtime pins no digest or version; it is used only to read the engine's
        // version.
        var runtime = new LocalCalcRuntime(new(executable, null, null));
        var version = runtime.ReadVersion(executable);
        Assert.NotNull(version);
        // The second runtime pins the uppercase hex SHA-256 of the engine file and the version
        // just read.
        runtime = new LocalCalcRuntime(new(executable, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))), version));
        var input = Path.Combine(directory, "input.xlsx");
        File.WriteAllBytes(input, FormulaWorkbook());
        // C1 = 2 × 3.5 = 7 and D1 = "x" & 2 = "x2"; the stored results 0 and "old" differ, so a
        // match shows the engine recalculated.
        var expectations = new object[]
        {
            new { sheetName = "Orders", cell = "C1", type = "decimal", value = "7" },
            new { sheetName = "Orders", cell = "D1", type = "text", value = "x2" },
        };
        // trustedInputSha256 is the uppercase hex digest of input.xlsx as just written, so the
        // profile matches only that exact input.
        object Profile(bool requirePdf) => new
        {
            profile = "xlsx-recalculation-v1", trustedInputSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input))),
            engineName = "LibreOffice Calc", engineVersion = version, expectedFormulas = expectations, requirePdf,
        };
        var plain = Write("plain.json", Profile(false));
        var withPdf = Write("with-pdf.json", Profile(true));

        // CLI-RWB3: the workbook form, then the bundle form.
        var recalculated = Path.Combine(directory, "recalculated.xlsx");
        // The workbook form writes one recalculated file and reports both expected cells as
        // checked.
        var run = Run(runtime, "recalculate", input, plain, recalculated);
        Assert.True(run.Exit == 0, run.Errors);
        Assert.Equal(2, JsonNode.Parse(run.Output)!["checkedFormulas"]!.AsArray().Count);
        var bundle = Path.Combine(directory, "bundle");
        // With --pdf and a profile that requires PDF, the output path is a directory that receives
        // evidence, workbook and PDF.
        run = Run(runtime, "recalculate", input, withPdf, bundle, "--pdf");
        Assert.True(run.Exit == 0, run.Errors);
        Assert.Equal(["evidence.json", "recalculated.xlsx", "rendered.pdf"], Directory.GetFiles(bundle).Select(Path.GetFileName).Order());

        // CLI-RWB2: the bundle reviews; a changed output digest in its evidence does not.
        var evidence = Path.Combine(bundle, "evidence.json");
        // The check runs without an engine, on the trusted input, the PDF profile, the evidence
        // and both bundle outputs.
        run = Run(null, "review-recalculation", input, withPdf, evidence, Path.Combine(bundle, "recalculated.xlsx"), Path.Combine(bundle, "rendered.pdf"));
        Assert.True(run.Exit == 0, run.Errors);
        Assert.Equal("reviewed", (string?)JsonNode.Parse(run.Output)!["status"]);
        var tampered = JsonNode.Parse(File.ReadAllText(evidence))!;
        // Only the recorded output digest is replaced; the bundle files stay as written, and the
        // run is expected to fail with outputIdentityMismatch.
        tampered["evidence"]!["outputSha256"] = new string('0', 64);
        File.WriteAllText(evidence, tampered.ToJsonString());
        run = Run(null, "review-recalculation", input, withPdf, evidence, Path.Combine(bundle, "recalculated.xlsx"), Path.Combine(bundle, "rendered.pdf"));
        Assert.Equal(1, run.Exit);
        Assert.Contains("outputIdentityMismatch", run.Errors);
    }

    [Fact]
    public void RecalculateRefusesAnUnconfiguredEngineAndAFlagThatDisagreesWithTheProfile()
    {
        var input = Path.Combine(directory, "input.xlsx");
        File.WriteAllBytes(input, FormulaWorkbook());
        var profile = Write("profile.json", new
        {
            profile = "xlsx-recalculation-v1", trustedInputSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input))),
            engineName = "LibreOffice Calc", engineVersion = "7.4", requirePdf = false,
            expectedFormulas = new[] { new { sheetName = "Orders", cell = "C1", type = "decimal", value = "7" } },
        });
        // A runtime with no executable, digest or version is expected to give
        // ENGINE_NOT_CONFIGURED.
        var run = Run(new LocalCalcRuntime(new(null, null, null)), "recalculate", input, profile, Path.Combine(directory, "out.xlsx"));
        Assert.Equal(1, run.Exit);
        Assert.Contains("ENGINE_NOT_CONFIGURED", run.Errors);
        // Same unconfigured engine, but --pdf against a profile with requirePdf false is expected
        // to report pdfEvidenceRequired.
        run = Run(new LocalCalcRuntime(new(null, null, null)), "recalculate", input, profile, Path.Combine(directory, "out"), "--pdf");
        Assert.Equal(1, run.Exit);
        Assert.Contains("pdfEvidenceRequired", run.Errors);
    }

    /// <summary>Orders!A1 = 2, B1 = 3.5, C1 = A1*B1 and D1 = "x"&amp;A1, both with stale cached results.</summary>
    private static byte[] FormulaWorkbook() => Workbook(("A1", "<v>2</v>", null), ("B1", "<v>3.5</v>", null),
        ("C1", "<f>A1*B1</f><v>0</v>", null), ("D1", "<f>\"x\"&amp;A1</f><v>old</v>", "str"));

    /// <summary>The real soffice program on PATH (the engine's own file, not a link to it), or null.</summary>
    private static string? FindEngine()
    {
        // The first PATH folder holding soffice wins; an unset PATH splits into one empty folder,
        // so only soffice in the current directory is tried.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            var candidate = Path.Combine(folder, "soffice");
            if (File.Exists(candidate))
                return File.ResolveLinkTarget(candidate, true)?.FullName ?? candidate;
        }
        return null;
    }
}
