/*
 * Runs the form publication command end to end on temporary JSON files: a publication holding a
 * model and a component registry, a form catalog, and an edit set that changes one label and one
 * width. The edit set carries the SHA-256 of the catalog text it was based on. The success test
 * hashes the exact catalog string, and the failure test hashes it with one extra space. Each test
 * gets its own temporary directory from the field initializer, and Dispose removes it with
 * everything written into it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.FormPublication;

namespace LegacyApi.FormPublication.Tests;

/// <summary>CLI-FRM: LegacyApi.FormPublication run as a user runs it, on files the test writes.</summary>
public sealed class FormPublicationCommandTests : IDisposable
{
    /// <summary>
    /// xUnit constructs a new instance for each test, so every test writes into its own directory
    /// and the fixed file names used by Run never collide.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("form-publication-").FullName;

    /// <summary>
    /// The delete is recursive because Run leaves the publication, catalog and edits files in the
    /// directory, and possibly the new catalog too.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, true);

    // Model "crm" revision m1: class 10 Customer with field 1 Name (text). The registry installs a
    // container "panel" and a "textBox" whose width is a layout property and whose value slot takes text.
    private const string Publication = """
        {"publication":{"modelContext":"crm","model":{"modelRevision":"m1","classes":[{"id":10,"name":"Customer","modelRevision":"m1",
          "fields":[{"name":"Name","type":"text","nullable":false,"attributeId":1}]}]}},
         "adapter":{"contractVersion":1,"adapterVersion":"adapter-1","dbVersion":"v11","status":"exact"},
         "componentRegistry":{"schemaVersion":1,"modelContext":"crm","modelRevision":"m1","adapterContractVersion":1,
          "adapterVersion":"adapter-1","dbVersion":"v11","components":[
           {"kind":"panel","isContainer":true,"properties":[],"bindings":[]},
           {"kind":"textBox","isContainer":false,"properties":[{"name":"width","type":"number","valueKinds":["number"],"isLayoutOrAppearance":true}],
            "bindings":[{"slot":"value","fieldTypes":["text"]}]}]}}
        """;

    /// <summary>
    /// One form, revision r1, for class 10: a panel root with the text box as its only child. The
    /// width 120 and the label Name are the values the edits replace. The binding to attribute 1
    /// with type text matches both the model field and the registry's value slot.
    /// </summary>
    private const string Catalog = """
        {"schemaVersion":1,"modelRevision":"m1","forms":[{"id":"customer-card","revision":"r1","classId":10,
          "placements":[{"folderId":"customers"}],"components":[
           {"id":"main","kind":"panel","parentId":null,"order":0,"isContainer":true},
           {"id":"name","kind":"textBox","parentId":"main","order":0,"labels":{"en":"Name"},
            "properties":[{"name":"width","type":"number","value":120}],
            "bindings":[{"slot":"value","classId":10,"attributeId":1,"fieldType":"text"}]}]}]}
        """;

    /// <summary>
    /// Overwrites any file of the same name, so Run can be called more than once within one test.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds the edit set around the given digest and writes the three inputs. It then passes
    /// their paths, plus the output path, as the four arguments. Standard output and errors go to
    /// StringWriters so the tests can parse them as JSON.
    /// </summary>
    private (int Code, string Output, string Errors, string NewCatalog) Run(string sha256)
    {
        // The edits name the same model context, model revision, form id and base form revision as
        // the catalog does. Only baseCatalogSha256 differs between tests.
        var edits = new JsonObject
        {
            ["modelContext"] = "crm", ["modelRevision"] = "m1", ["baseCatalogSha256"] = sha256,
            ["formId"] = "customer-card", ["baseFormRevision"] = "r1",
            ["labels"] = new JsonArray(new JsonObject { ["componentId"] = "name", ["locale"] = "en", ["translation"] = "Customer name" }),
            ["properties"] = new JsonArray(new JsonObject
            {
                ["componentId"] = "name",
                ["values"] = new JsonArray(new JsonObject { ["name"] = "width", ["value"] = 240 }),
            }),
        };
        // This is only a path: the command is expected to create the file, and the failure test
        // checks that it never appears.
        var newCatalog = Path.Combine(directory, "new-catalog.json");
        var output = new StringWriter();
        var errors = new StringWriter();
        var code = FormPublicationCommand.Run(
            [Write("publication.json", Publication), Write("catalog.json", Catalog), Write("edits.json", edits.ToJsonString()), newCatalog],
            output, errors);
        return (code, output.ToString(), errors.ToString(), newCatalog);
    }

    /// <summary>
    /// Gives lowercase hex of the UTF-8 bytes. Hashing the const matches the bytes
    /// File.WriteAllText writes, since both use UTF-8 without a byte order mark.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void Edits_a_label_and_a_property_and_writes_a_catalog_that_reimports_equal()
    {
        var (code, output, errors, newCatalog) = Run(Sha256(Catalog));

        // The errors text is the assertion message, so a failed run shows the command's
        // diagnostic.
        Assert.True(code == 0, errors);
        var summary = JsonNode.Parse(output)!;
        Assert.Equal("Name", (string?)summary["labels"]![0]!["before"]);
        Assert.Equal("Customer name", (string?)summary["labels"]![0]!["after"]);
        Assert.Equal(120, (int)summary["properties"]![0]!["before"]!);
        Assert.Equal(240, (int)summary["properties"]![0]!["after"]!);
        // The command assigns a new form revision instead of keeping r1, and ReadForm below needs
        // it to find the edited form.
        var revision = (string)summary["publishedFormRevision"]!;
        Assert.NotEqual("r1", revision);

        // Rebuilds the same model that the publication JSON describes, so the written catalog can
        // be imported without going through the command.
        var model = new PublishedModelRevision("m1",
            [new ClassModel(10, "Customer", "m1", [new ClassField("Name", LegacyFieldType.Text, false) { AttributeId = 1 }])]);
        var written = File.ReadAllText(newCatalog);
        var reimported = PublishedFormCatalog.Import(model, written).Catalog!;
        // This is a round trip: exporting the imported catalog must give JSON deeply equal to the
        // file that was written.
        Assert.True(JsonElement.DeepEquals(JsonDocument.Parse(written).RootElement, reimported.Export()));
        var form = reimported.ReadForm("customer-card", revision)!;
        var name = form.Components.Single(component => component.Id == "name");
        Assert.Equal("Customer name", name.Labels!["en"]);
        Assert.Equal(240, name.Properties!.Single().Value.GetInt32());
    }

    [Fact]
    public void A_catalog_digest_that_does_not_match_fails_with_its_code_and_writes_nothing()
    {
        // A trailing space changes the digest, so the edit set no longer names the catalog that
        // was written.
        var (code, output, errors, newCatalog) = Run(Sha256(Catalog + " "));

        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Equal("BASE_PUBLICATION_MISMATCH", (string?)JsonNode.Parse(errors)!["diagnostic"]!["code"]);
        // The command refuses before writing, so no partial catalog is left at the output path.
        Assert.False(File.Exists(newCatalog));
    }
}
