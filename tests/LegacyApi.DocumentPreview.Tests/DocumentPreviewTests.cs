/*
 * Drives DocumentPreviewCommand.Run in process, capturing its stdout and stderr in string writers.
 * Each test writes a template, a profile and a context JSON into its own temporary directory. It
 * then opens the produced .docx as a zip archive to inspect word/document.xml and the word/media
 * entries. The catalog's sha256 is computed from the template actually written, and both the
 * profile and the context embed the same Source and model publication. The cases cover record mode
 * with and without a picture, detail mode, a binding the template lacks, an existing output file,
 * and usage errors.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static WordTemplate;

namespace TorvoTia.LegacyApi.DocumentPreview.Tests;

public sealed class DocumentPreviewTests : IDisposable
{
    /// <summary>
    /// WordprocessingML namespace, used to count w:tr table rows.
    /// </summary>
    private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Replacement picture bytes; the tests find them in word/media by exact byte comparison.
    /// </summary>
    private static readonly byte[] NewPng = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 9, 9, 9, 9];
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("docpreview").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void RecordWithPictureFillsBindingsAndReplacesPicture()
    {
        var (code, stdout, _) = RunRecord(withPicture: true);

        Assert.Equal(0, code);
        var text = ReadDocument(Path.Combine(dir, "out.docx"), out var media);
        Assert.Contains("Acme Ltd", text);
        // Matching ">1042<" requires the value to be the whole text between two tags, not a
        // substring of a longer run.
        Assert.Contains(">1042<", text);
        // The source value is the string "99.50", and the output keeps both decimals.
        Assert.Contains(">99.50<", text);
        // The mergeField binding for Total must replace the field instruction entirely, leaving no
        // MERGEFIELD text.
        Assert.DoesNotContain("MERGEFIELD", text);
        Assert.Contains(media, bytes => bytes.SequenceEqual(NewPng));
        using var json = JsonDocument.Parse(stdout);
        Assert.Equal("order-letter", json.RootElement.GetProperty("templateEvidence").GetProperty("templateId").GetString());
        Assert.Equal(0, json.RootElement.GetProperty("warnings").GetArrayLength());
    }

    [Fact]
    public void RecordWithoutPictureKeepsTemplatePictureWithWarning()
    {
        var (code, stdout, _) = RunRecord(withPicture: false);

        Assert.Equal(0, code);
        ReadDocument(Path.Combine(dir, "out.docx"), out var media);
        // Without a picture argument, word/media must hold only the template's own picture. The
        // catalog marks the Logo picture as not required, and the run still succeeds with a
        // Preserved warning.
        Assert.Equal([TemplatePng], media);
        using var json = JsonDocument.Parse(stdout);
        var warning = Assert.Single(json.RootElement.GetProperty("warnings").EnumerateArray());
        Assert.Equal("Preserved", warning.GetProperty("action").GetString());
        Assert.Equal("Logo", warning.GetProperty("tag").GetString());
    }

    [Fact]
    public void DetailRepeatsPrototypeRowPerDetailRecord()
    {
        // Detail mode uses the order-lines template entry and a repeat profile whose mappings
        // target class 20 attributes 1 and 2, Product and Qty.
        var template = Write("template.docx", BuildDocx());
        var profile = Write("profile.json", $$"""
            { "catalog": {{Catalog(template)}}, "selector": {{Selector("order-lines")}},
              "repeat": { "binding": { "componentId": "orderForm", "slot": "lines" }, "prototypeTag": "LineRow",
                "mappings": [ {{Mapping("Product", "product", "text", "contentControl", 20, 1)}},
                              {{Mapping("Qty", "qty", "integer", "contentControl", 20, 2)}} ],
                "emptyPolicy": "preservePrototype" } }
            """);
        // The same selection object is embedded twice, once under details.selection and once
        // inside the dataset's refresh.
        var selection = """
            { "scope": "ctx", "modelRevision": "m1", "formId": "orderForm", "formRevision": "f1", "selectionRevision": 1,
              "master": { "binding": { "componentId": "orderForm", "slot": "master" }, "classId": 10, "recordId": 5 }, "parentKeys": [] }
            """;
        // The refresh links lines to the order through attribute 3 (the Order reference of class
        // 20) and targets order record 5. Both rows carry Order 5.
        var context = Write("context.json", $$"""
            { {{Shared}}, "source": {{Source}}, "selection": { "currentRowId": 5, "selectedRowIds": [5] },
              "details": { "selection": {{selection}}, "datasets": [ {
                "refresh": { "binding": { "master": { "componentId": "orderForm", "slot": "master" },
                                          "detail": { "componentId": "orderForm", "slot": "lines" }, "linkAttributeId": 3 },
                             "detailClassId": 20, "masterClassId": 10, "depth": 1, "selection": {{selection}},
                             "request": { "includeRecordIds": true, "reverseLink": { "targetClassId": 10, "targetRecordId": 5, "linkAttributeId": 3 } } },
                "rows": [ { "id": 1, "values": { "Product": "Bolt", "Qty": 3, "Order": 5 } },
                          { "id": 2, "values": { "Product": "Nut", "Qty": 10, "Order": 5 } } ] } ] } }
            """);

        var (code, _, errors) = Run("--detail", template, profile, context, Path.Combine(dir, "out.docx"));

        Assert.True(code == 0, errors);
        var text = ReadDocument(Path.Combine(dir, "out.docx"), out _);
        // Two detail records replace the one prototype row, so three rows means the template has
        // one other w:tr besides the prototype.
        Assert.Equal(3, CountRows(text));
        Assert.Contains(">Bolt<", text);
        Assert.Contains(">Nut<", text);
        Assert.Contains(">10<", text);
        // The prototype tag must not survive into the repeated rows.
        Assert.DoesNotContain("LineRow", text);
    }

    [Fact]
    public void ProfileBindingTheTemplateLacksFailsWithoutOutput()
    {
        // The extra mapping is appended after the three standard ones, so its zero-based
        // bindingIndex is 3.
        var (code, _, errors) = RunRecord(withPicture: false, extraMapping: Mapping("Missing", "name", "text", "contentControl", 10, 1));

        Assert.Equal(1, code);
        using var json = JsonDocument.Parse(errors);
        Assert.Equal("render", json.RootElement.GetProperty("stage").GetString());
        Assert.Equal("MissingControl", json.RootElement.GetProperty("code").GetString());
        Assert.Equal(3, json.RootElement.GetProperty("bindingIndex").GetInt32());
        // A render failure must leave no output file behind.
        Assert.False(File.Exists(Path.Combine(dir, "out.docx")));
    }

    [Fact]
    public void ExistingOutputIsNotOverwritten()
    {
        // The pre-existing file must survive untouched, and the run reports OutputCreateFailed.
        File.WriteAllText(Path.Combine(dir, "out.docx"), "keep");

        var (code, _, errors) = RunRecord(withPicture: false);

        Assert.Equal(1, code);
        Assert.Contains("\"code\":\"OutputCreateFailed\"", errors);
        Assert.Equal("keep", File.ReadAllText(Path.Combine(dir, "out.docx")));
    }

    [Fact]
    public void WrongArgumentCountPrintsUsage()
    {
        // "--detail" plus two paths is too few arguments, which gives exit 2 and a usage line on
        // stderr.
        var (code, _, errors) = Run("--detail", "a", "b");

        Assert.Equal(2, code);
        Assert.StartsWith("Usage:", errors);
    }

    /// <summary>
    /// The three mappings cover each target kind once: bookmark, content control and merge field.
    /// OfType&lt;string&gt; drops extraMapping when it is null.
    /// </summary>
    private (int Code, string Output, string Errors) RunRecord(bool withPicture, string? extraMapping = null)
    {
        var template = Write("template.docx", BuildDocx());
        var mappings = string.Join(", ", new[]
        {
            Mapping("CustomerName", "name", "text", "bookmark", 10, 1),
            Mapping("OrderNo", "number", "integer", "contentControl", 10, 2),
            Mapping("Total", "total", "decimal", "mergeField", 10, 4),
            extraMapping
        }.OfType<string>());
        var profile = Write("profile.json", $$"""
            { "catalog": {{Catalog(template)}}, "selector": {{Selector("order-letter")}}, "mappings": [ {{mappings}} ] }
            """);
        // Record values are keyed by field name. Total is supplied as the string "99.50" while its
        // field type is decimal.
        var context = Write("context.json", $$"""
            { {{Shared}}, "selection": { "currentRowId": 5, "selectedRowIds": [5] },
              "record": { "source": {{Source}}, "classId": 10,
                          "record": { "id": 5, "values": { "Name": "Acme Ltd", "Number": 1042, "Total": "99.50" } } } }
            """);
        var output = Path.Combine(dir, "out.docx");
        // The picture path is passed as an optional fifth argument.
        return withPicture
            ? Run(template, profile, context, output, Write("new.png", NewPng))
            : Run(template, profile, context, output);
    }

    private static (int, string, string) Run(params string[] args)
    {
        var output = new StringWriter();
        var errors = new StringWriter();
        var code = DocumentPreviewCommand.Run(args, output, errors);
        return (code, output.ToString(), errors.ToString());
    }

    /// <summary>
    /// Source is embedded in both the catalog and the template context, so both carry the same
    /// model context, model revision and adapter versions.
    /// </summary>
    private const string Source = """
        { "modelContext": "ctx", "modelRevision": "m1", "id": "templates", "revision": "r1",
          "adapterContractVersion": 1, "adapterVersion": "1.0", "databaseVersion": 11 }
        """;

    /// <summary>
    /// Shared is a run of JSON properties, not an object, and is spliced inside the context's
    /// braces. Its model defines class 10 with attributes 1, 2 and 4, and class 20 with attributes
    /// 1 and 2 plus reference attribute 3 to class 10, which the mappings and the reverse link use.
    /// </summary>
    private const string Shared = """
        "adapter": { "contractVersion": 1, "adapterVersion": "1.0", "dbVersion": 11, "status": "declared" },
        "publication": { "modelContext": "ctx", "model": { "modelRevision": "m1", "classes": [
          { "id": 10, "name": "Order", "modelRevision": "m1", "references": [],
            "reverseReferences": [ { "attributeId": 3, "sourceClassId": 20 } ],
            "fields": [ { "name": "Name", "type": "text", "nullable": true, "attributeId": 1 },
                        { "name": "Number", "type": "integer", "nullable": false, "attributeId": 2 },
                        { "name": "Total", "type": "decimal", "nullable": true, "attributeId": 4 } ] },
          { "id": 20, "name": "Line", "modelRevision": "m1",
            "references": [ { "attributeId": 3, "fieldName": "Order", "targetClassId": 10 } ], "reverseReferences": [],
            "fields": [ { "name": "Product", "type": "text", "nullable": true, "attributeId": 1 },
                        { "name": "Qty", "type": "integer", "nullable": true, "attributeId": 2 },
                        { "name": "Order", "type": "reference", "nullable": false, "attributeId": 3 } ] } ] } }
        """;

    private static string Catalog(string template)
    {
        // Hashing the written template makes the catalog's sha256 match the file. Both catalog
        // entries point at the same template bytes.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(template)));
        return $$"""
            { "source": {{Source}}, "templates": [
              { "id": "order-letter", "revision": "1", "classId": 10, "group": "sales", "documentType": "letter", "engine": "word",
                "sha256": "{{sha}}", "status": "declared", "contextSupport": "none", "picture": { "tag": "Logo", "required": false } },
              { "id": "order-lines", "revision": "1", "classId": 10, "group": "sales", "documentType": "lines", "engine": "word",
                "sha256": "{{sha}}", "status": "verified", "contextSupport": "details" } ] }
            """;
    }

    /// <summary>
    /// The document type is derived from the id: order-letter gives letter, and any other id gives
    /// lines, matching the two catalog entries.
    /// </summary>
    private static string Selector(string id) => $$"""
        { "classId": 10, "group": "sales", "documentType": "{{(id == "order-letter" ? "letter" : "lines")}}", "engine": "word",
          "templateId": "{{id}}", "templateRevision": "1" }
        """;

    /// <summary>
    /// Every generated binding is marked required, which is why an unknown tag produces
    /// MissingControl.
    /// </summary>
    private static string Mapping(string tag, string key, string type, string target, int classId, int attributeId) => $$"""
        { "binding": { "tag": "{{tag}}", "valueKey": "{{key}}", "type": "{{type}}", "required": true, "target": "{{target}}" },
          "attribute": { "classId": {{classId}}, "attributeId": {{attributeId}} } }
        """;

    private string Write(string name, string text) => Write(name, Encoding.UTF8.GetBytes(text));

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Copies each word/media entry into a byte array and returns the raw XML text of
    /// word/document.xml.
    /// </summary>
    private static string ReadDocument(string path, out List<byte[]> media)
    {
        using var archive = ZipFile.OpenRead(path);
        media = archive.Entries.Where(entry => entry.FullName.StartsWith("word/media/")).Select(entry =>
        {
            using var stream = new MemoryStream();
            entry.Open().CopyTo(stream);
            return stream.ToArray();
        }).ToList();
        using var reader = new StreamReader(archive.GetEntry("word/document.xml")!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Descendants also counts rows of nested tables.
    /// </summary>
    private static int CountRows(string document) =>
        System.Xml.Linq.XDocument.Parse(document).Descendants((System.Xml.Linq.XNamespace)WordNs + "tr").Count();
}
