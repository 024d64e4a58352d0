using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk.Tests;

/// <summary>
/// Answers the SDK's requests the way the Host (004) answers them: the same routes, the Host's
/// serializer options (ApiHost.cs ConfigureHttpJsonOptions), the Contracts types it writes, the
/// ETag of RenderConditional, problem+json of ApiProblems and the OData bodies of ODataEndpoints
/// and ODataModel in the form the SDK reads (OData 4.0 "@odata.*" annotations, links as absolute
/// paths, a RecordId per row, the OData profile rows "portable").
/// </summary>
sealed class FakeHost : HttpMessageHandler
{
    internal const string Db = "main";
    internal const int ClassId = 7;
    internal static readonly JsonSerializerOptions HostJson = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.Strict,
        AllowDuplicateProperties = false,
        PropertyNameCaseInsensitive = false,
    };

    internal static readonly ClassModel Customer = new(ClassId, "Customer", "rev1",
    [
        new ClassField("Name", LegacyFieldType.Text, false) { AttributeId = 701 },
        new ClassField("Credit", LegacyFieldType.Integer, true) { AttributeId = 702 },
        new ClassField("Active", LegacyFieldType.Boolean, false) { AttributeId = 703 },
    ]);

    internal static readonly AdapterDescriptor Descriptor = new(1, "1.0.0", Enum.GetValues<LegacyDatabaseVersion>()[0],
        LegacyCapabilityStatus.Available)
    {
        QueryRecordIdsStatus = LegacyCapabilityStatus.Available,
        ReadRecordStatus = LegacyCapabilityStatus.Available,
        QueryTotalCountStatus = LegacyCapabilityStatus.Available,
    };

    internal static readonly (int Id, string Name, long? Credit, bool Active)[] Rows =
        [(1, "Ada", 100, true), (2, "Bob", null, false), (3, "Cy", 300, true)];

    internal readonly List<string> Requests = [];
    internal readonly List<string> Bodies = [];

    internal static LegacyApiClient Client(out FakeHost host)
    {
        host = new FakeHost();
        return new LegacyApiClient(new HttpClient(host) { BaseAddress = new Uri("http://localhost:5087/") });
    }

    internal static IReadOnlyDictionary<string, LegacyValue> Values((int Id, string Name, long? Credit, bool Active) row,
        IReadOnlyList<string>? fields = null)
    {
        var all = new Dictionary<string, LegacyValue>
        {
            ["Name"] = LegacyValue.FromText(row.Name),
            ["Credit"] = row.Credit is { } credit ? LegacyValue.FromInteger(credit) : default,
            ["Active"] = LegacyValue.FromBoolean(row.Active),
        };
        return (fields ?? [.. all.Keys]).ToDictionary(name => name, name => all[name]);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var path = request.RequestUri!.AbsolutePath;
        var query = Uri.UnescapeDataString(request.RequestUri.Query);
        Requests.Add(request.Method + " " + path + query);
        string v1 = "/v1/databases/main/", model = "/v1/model/databases/main/classes";
        string odata = v1 + "odata/classes/7/";
        if (path == v1 + "capabilities")
            return Json(Capabilities(query.Contains("odataClassId=7")));
        if (path == model)
            return Conditional(new ClassTree("rev1", [new ClassTreeNode(ClassId, "Customer", null)]), request);
        if (path == model + "/7")
            return Conditional(Customer, request);
        if (path.StartsWith(model + "/", StringComparison.Ordinal))
            return Problem(404, "CLASS_NOT_FOUND", "The class was not found.");
        if (path == v1 + "classes/7/records/1")
            return Conditional(new LegacyRecord(1, Values(Rows[0])), request);
        if (path == v1 + "classes/7/records/1/related" && query == "?linkAttributeId=704")
            return Conditional(new RelatedRecord(ClassId, new LegacyRecord(2, Values(Rows[1]))), request);
        if (path == v1 + "classes/7/query" && request.Method == HttpMethod.Post)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(token));
            return Json(Query(JsonSerializer.Deserialize<QueryRequest>(Bodies[^1], HostJson)!));
        }
        if (path == odata)
            return OData(new Dictionary<string, object?>
            {
                ["@odata.context"] = odata + "$metadata",
                ["value"] = new[] { new { name = "Records", kind = "EntitySet", url = odata + "Records" } },
            });
        if (path == odata + "$metadata")
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Metadata(), Encoding.UTF8, "application/xml"),
            };
        if (path == odata + "Records")
            return OData(Records(odata, query));
        return Problem(404, "ROUTE_NOT_FOUND", "The route was not found.");
    }

    /// <summary>ReadEndpoints.ReadCapabilities + DescribeOperations, and ODataEndpoints.DescribeProfile.</summary>
    static DatabaseCapabilities Capabilities(bool odata)
    {
        var operations = OperationCapabilityCatalog.DescriptorOperations(Descriptor)
            .ToDictionary(entry => entry.Key, entry => OperationCapability.FromStatus(entry.Value), StringComparer.Ordinal);
        foreach (var (operation, _) in OperationCapabilityCatalog.TransportOperations(Descriptor))
            operations.Add(operation, OperationCapability.FromStatus(null));
        if (odata)
            foreach (var operation in OperationCapabilityCatalog.ODataOperations)
                operations.Add(operation, OperationCapability.FromStatus(LegacyCapabilityStatus.Portable));
        return new DatabaseCapabilities(Db, Descriptor.DbVersion, Descriptor.AdapterVersion, 1, Descriptor.Status)
        {
            Operations = operations,
            ODataClassId = odata ? ClassId : null,
            QueryRecordIdsStatus = Descriptor.QueryRecordIdsStatus,
            ReadRecordStatus = Descriptor.ReadRecordStatus,
            QueryTotalCountStatus = Descriptor.QueryTotalCountStatus,
        };
    }

    /// <summary>The adapter's cursor paging over Rows: cursor "c{offset}", one snapshot "snap1".</summary>
    static QueryPage Query(QueryRequest request)
    {
        var offset = request.Cursor is { } cursor ? int.Parse(cursor[1..], CultureInfo.InvariantCulture) : 0;
        var rows = Rows.Where(row => Matches(request.Where, row)).Skip(offset).Take(request.PageSize).Select(row =>
            new QueryRow(Values(row, request.Fields)) { Id = request.IncludeRecordIds ? row.Id : null }).ToList();
        var next = offset + rows.Count < Rows.Length ? "c" + (offset + rows.Count) : null;
        return new QueryPage("snap1", next, rows) { TotalCount = request.IncludeTotalCount ? Rows.Length : null };
    }

    /// <summary>The adapter's filter, for the leaves the tests use: eq on Active (attribute 703), and "and".</summary>
    static bool Matches(QueryCondition? condition, (int Id, string Name, long? Credit, bool Active) row) => condition switch
    {
        null => true,
        { Op: "and" } => condition.Terms!.All(term => Matches(term, row)),
        { Op: "eq", Attribute: "703" } => condition.Literal!.Value.GetBoolean() == row.Active,
        _ => throw new NotSupportedException(condition.Op),
    };

    /// <summary>ODataEndpoints: pages of 2 records keyed by Attr property names, with RecordId.</summary>
    static Dictionary<string, object?> Records(string odata, string query)
    {
        var offset = query.StartsWith("?$skiptoken=t", StringComparison.Ordinal) ? int.Parse(query[13..]) : 0;
        var body = new Dictionary<string, object?> { ["@odata.context"] = odata + "$metadata#Records" };
        if (query.Contains("$count=true")) body["@odata.count"] = Rows.Length.ToString(CultureInfo.InvariantCulture);
        body["value"] = Rows.Skip(offset).Take(2).Select(row => new Dictionary<string, object?>
        {
            ["RecordId"] = row.Id, ["AttrP701"] = row.Name,
            ["AttrP702"] = row.Credit?.ToString(CultureInfo.InvariantCulture), ["AttrP703"] = row.Active,
        }).ToList();
        if (offset + 2 < Rows.Length) body["@odata.nextLink"] = odata + "Records?$skiptoken=t" + (offset + 2);
        return body;
    }

    /// <summary>ODataModel.Metadata for Customer.</summary>
    static string Metadata()
    {
        XNamespace edmx = "http://docs.oasis-open.org/odata/ns/edmx", edm = "http://docs.oasis-open.org/odata/ns/edm";
        (string Name, string Type, bool Nullable)[] properties =
            [("AttrP701", "Edm.String", false), ("AttrP702", "Edm.Int64", true), ("AttrP703", "Edm.Boolean", false)];
        return new XElement(edmx + "Edmx", new XAttribute(XNamespace.Xmlns + "edmx", edmx.NamespaceName),
            new XAttribute("Version", "4.0"),
            new XElement(edmx + "DataServices", new XElement(edm + "Schema", new XAttribute("Namespace", "TorvoTia.Legacy"),
                new XElement(edm + "EntityType", new XAttribute("Name", "ClassP7"),
                    new XElement(edm + "Key", new XElement(edm + "PropertyRef", new XAttribute("Name", "RecordId"))),
                    new XElement(edm + "Property", new XAttribute("Name", "RecordId"), new XAttribute("Type", "Edm.Int32"),
                        new XAttribute("Nullable", false)),
                    properties.Select(property => new XElement(edm + "Property", new XAttribute("Name", property.Name),
                        new XAttribute("Type", property.Type), new XAttribute("Nullable", property.Nullable)))),
                new XElement(edm + "EntityContainer", new XAttribute("Name", "ReadService"),
                    new XElement(edm + "EntitySet", new XAttribute("Name", "Records"),
                        new XAttribute("EntityType", "TorvoTia.Legacy.ClassP7"))))))
            .ToString(SaveOptions.DisableFormatting);
    }

    static HttpResponseMessage Json<T>(T value, string contentType = "application/json")
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, HostJson)),
        };
        response.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        response.Headers.Add("X-Trace-Id", "trace-1");
        return response;
    }

    static HttpResponseMessage OData(Dictionary<string, object?> body)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)),
        };
        response.Content.Headers.TryAddWithoutValidation("Content-Type",
            "application/json;odata.metadata=minimal;IEEE754Compatible=true");
        response.Headers.Add("X-Trace-Id", "trace-1");
        return response;
    }

    /// <summary>ReadEndpoints.RenderConditional: strong ETag of the serialized bytes, 304 on If-None-Match.</summary>
    static HttpResponseMessage Conditional<T>(T value, HttpRequestMessage request)
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(value, HostJson);
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(content)) + "\"";
        var response = request.Headers.IfNoneMatch.Any(tag => tag.Tag == etag)
            ? new HttpResponseMessage(HttpStatusCode.NotModified) { Content = new ByteArrayContent([]) }
            : Json(value);
        response.Headers.TryAddWithoutValidation("ETag", etag);
        return response;
    }

    /// <summary>ApiProblems.Create: problem details plus traceId, code, retryable, violations.</summary>
    static HttpResponseMessage Problem(int status, string code, string title)
    {
        var body = new Dictionary<string, object?>
        {
            ["type"] = "about:blank", ["title"] = title, ["status"] = status, ["traceId"] = "trace-1",
            ["code"] = code, ["retryable"] = false, ["violations"] = Array.Empty<FieldViolation>(),
        };
        var response = new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, HostJson)),
        };
        response.Content.Headers.TryAddWithoutValidation("Content-Type", "application/problem+json");
        return response;
    }
}

public class SdkTests
{
    static readonly string Db = FakeHost.Db;

    [Fact] // SDK-CAPS
    public async Task Capabilities_and_the_OData_probe_decode_the_Host_reply()
    {
        var client = FakeHost.Client(out _);
        var plain = await client.GetCapabilitiesAsync(Db);
        Assert.Equal(LegacyCapabilityStatus.Available, plain.Value.Status);
        Assert.Null(plain.Value.ODataClassId);
        Assert.Equal("trace-1", plain.TraceId);
        var probe = await client.GetODataCapabilitiesAsync(Db, FakeHost.ClassId);
        Assert.Equal(FakeHost.ClassId, probe.Value.ODataClassId);
        Assert.Equal(LegacyCapabilityStatus.Portable, probe.Value.Operations!["getODataRecords"].Status);
    }

    [Fact] // SDK-MODEL
    public async Task Class_tree_and_class_read_and_revalidate_with_the_ETag()
    {
        var client = FakeHost.Client(out _);
        var tree = await client.GetClassTreeAsync(Db);
        Assert.Equal("Customer", Assert.Single(tree.Value.Classes).Name);
        var model = await client.GetClassAsync(Db, FakeHost.ClassId);
        Assert.Equal(["Name", "Credit", "Active"], model.Value.Fields.Select(field => field.Name));
        var same = await client.RevalidateClassAsync(Db, FakeHost.ClassId, model.ETag!);
        Assert.Equal((HttpStatusCode.NotModified, null, model.ETag), (same.StatusCode, same.Value, same.ETag));
        var changed = await client.RevalidateClassTreeAsync(Db, "\"stale\"");
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        Assert.Equal(tree.ETag, changed.ETag);
    }

    [Fact]
    public async Task An_unknown_class_gives_the_coded_failure()
    {
        var client = FakeHost.Client(out _);
        var failure = await Assert.ThrowsAsync<LegacyApiRequestException>(() => client.GetClassAsync(Db, 99));
        Assert.Equal((HttpStatusCode.NotFound, "CLASS_NOT_FOUND", "trace-1"),
            (failure.StatusCode, failure.Code, failure.TraceId));
    }

    [Fact] // SDK-RECORD
    public async Task Record_and_related_record_reads()
    {
        var client = FakeHost.Client(out _);
        var record = await client.GetRecordAsync(Db, FakeHost.ClassId, 1);
        Assert.Equal("Ada", record.Value.Values["Name"].GetString());
        Assert.Equal(100, record.Value.Values["Credit"].GetInteger());
        var related = await client.GetRelatedRecordAsync(Db, FakeHost.ClassId, 1, [704]);
        Assert.Equal((2, true), (related.Value.Record.Id, related.Value.Record.Values["Credit"].IsNull));
    }

    [Fact] // SDK-QUERY
    public async Task Query_pages_are_followed_to_the_end_on_one_snapshot()
    {
        var client = FakeHost.Client(out var host);
        var query = new QueryRequest(2) { Fields = ["Name"], IncludeRecordIds = true };
        var first = await client.QueryAsync(Db, FakeHost.ClassId, query);
        Assert.Equal("c2", first.Value.NextCursor);
        var ids = new List<int>();
        await foreach (var page in client.QueryPagesAsync(Db, FakeHost.ClassId, query))
            ids.AddRange(page.Value.Rows.Select(row => row.Id!.Value));
        Assert.Equal([1, 2, 3], ids);
        Assert.Equal(3, host.Requests.Count(request => request.StartsWith("POST", StringComparison.Ordinal)));
    }

    [Fact] // SDK-ODATA
    public async Task OData_pages_are_followed_through_nextLink_and_read_as_typed_BI_records()
    {
        var client = FakeHost.Client(out _);
        var service = await client.GetODataServiceAsync(Db, FakeHost.ClassId);
        Assert.Equal("Records", service.Value.GetProperty("value")[0].GetProperty("name").GetString());
        Assert.Contains("ClassP7", (await client.GetODataMetadataAsync(Db, FakeHost.ClassId)).Value);
        var page = await client.GetODataRecordsAsync(Db, FakeHost.ClassId, null, null, null, true);
        Assert.Equal(3, page.Value.TotalCount);
        var ids = page.Value.Records.Select(row => row.GetProperty("RecordId").GetInt32()).ToList();
        var next = await client.ContinueODataRecordsAsync(Db, FakeHost.ClassId, page.Value.NextLink!);
        ids.AddRange(next.Value.Records.Select(row => row.GetProperty("RecordId").GetInt32()));
        Assert.Equal([1, 2, 3], ids);
        Assert.Null(next.Value.NextLink);

        var window = Assert.IsType<ODataBiWindow>(await client.ReadBiPagesAsync(Db, FakeHost.ClassId, maxPages: 1));
        Assert.NotNull(window.NextLink);
        var rest = await window.Continuation(client, Db, FakeHost.ClassId);
        var records = window.Records.Concat(rest.Records).ToList();
        Assert.Equal(["Ada", "Bob", "Cy"], records.Select(record => record.Values["Name"].GetString()));
        Assert.Equal([100L, null, 300L], records.Select(record => record.Values["Credit"].GetInteger()));
        Assert.Null(rest.NextLink);
    }

    internal static readonly SavedFilterPublication Publication =
        new("ctx1", new PublishedModelRevision("rev1", [FakeHost.Customer])) { Database = FakeHost.Db };

    [Fact] // SDK-NAMED
    public async Task A_named_query_is_bound_and_read_page_by_page()
    {
        var client = FakeHost.Client(out _);
        var definition = new NamedQueryDefinition("credit-list", 1, "rev1", FakeHost.ClassId,
            new QueryRequest(2) { Fields = ["Name", "Credit"] }, [],
            [new NamedQueryResultColumn("Name", LegacyFieldType.Text, false),
             new NamedQueryResultColumn("Credit", LegacyFieldType.Integer, true)]);
        var load = NamedQueryCatalog.Load(Publication, [definition]);
        Assert.Null(load.Diagnostic);
        var result = await client.ExecuteNamedQueryAsync(Db, load.Catalog, Publication, "credit-list", 1, []);
        Assert.True(result.IsComplete);
        Assert.Equal(["Ada", "Bob", "Cy"], result.Rows.Select(row => row.Values["Name"].GetString()));
        var pages = new List<NamedQueryReadPage>();
        await foreach (var page in client.ReadNamedQueryPagesAsync(Db, load.Catalog, Publication, "credit-list", 1, []))
            pages.Add(page);
        Assert.Equal([2, 1], pages.Select(page => page.Rows.Count));
        Assert.Equal([false, true], pages.Select(page => page.IsComplete));
        var unknown = Assert.Throws<NamedQueryBindingException>(() =>
            client.ReadNamedQueryPagesAsync(Db, load.Catalog, Publication, "credit-list", 2, []));
        Assert.Equal(NamedQueryIssue.UnknownVersion, unknown.Diagnostic.Issue);
    }

    [Fact] // SDK-EXPORT
    public async Task Exports_write_CSV_JSONL_and_XLSX_whose_rows_match_the_data()
    {
        var client = FakeHost.Client(out _);
        var query = new QueryRequest(2) { Fields = ["Name", "Credit"], IncludeTotalCount = true };
        var csv = await client.ExportQueryAsync(Db, FakeHost.ClassId, query, Publication, BulkExportFormat.Csv);
        var csvText = Encoding.UTF8.GetString(csv.Content.AsSpan());
        var lines = csvText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
        Assert.Equal(4, lines.Length);
        Assert.Contains("Ada", lines[1]);
        Assert.Contains("300", lines[3]);
        var jsonl = await client.ExportQueryAsync(Db, FakeHost.ClassId, query, Publication, BulkExportFormat.Jsonl);
        Assert.Equal(3, Encoding.UTF8.GetString(jsonl.Content.AsSpan()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        var directory = Directory.CreateTempSubdirectory("sdk-export-");
        try
        {
            var path = Path.Combine(directory.FullName, "customers.xlsx");
            var scope = await client.ExportQueryToXlsxAsync(Db, FakeHost.ClassId, query, Publication, path);
            Assert.Equal(3, scope.TotalRows);
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            var sheet = string.Concat(zip.Entries.Where(entry => entry.FullName.StartsWith("xl/", StringComparison.Ordinal))
                .Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
            Assert.All(["Ada", "Bob", "Cy", "300"], value => Assert.Contains(value, sheet));
        }
        finally { directory.Delete(true); }
    }

    internal const string FormCatalogJson = """
        {"schemaVersion":1,"modelRevision":"rev1","forms":[{"id":"customers","revision":"r1","classId":7,
         "components":[
          {"id":"main","kind":"panel","parentId":null,"order":0,"isContainer":true},
          {"id":"pages","kind":"tabs","parentId":"main","order":0,"isContainer":true},
          {"id":"list","kind":"tabPage","parentId":"pages","order":0,"isContainer":true},
          {"id":"notes","kind":"tabPage","parentId":"pages","order":1,"isContainer":true},
          {"id":"grid","kind":"grid","parentId":"list","order":0,"bindings":[{"slot":"rows","classId":7}]},
          {"id":"name","kind":"textBox","parentId":"list","order":1,
           "bindings":[{"slot":"value","classId":7,"attributeId":701,"fieldType":"text"}]}]}]}
        """;

    [Fact] // SDK-FORM
    public async Task A_form_view_reads_its_root_dataset_pages_tabs_and_reviews_an_edit_draft_locally()
    {
        var client = FakeHost.Client(out _);
        var snapshot = JsonSerializer.Deserialize<PublishedFormCatalogSnapshot>(FormCatalogJson, PublishedFormCatalog.JsonFormat);
        var load = PublishedFormCatalog.Load(Publication, snapshot!, null!, null!);
        Assert.Empty(load.Diagnostics);
        var revision = new PublishedFormSessionRevision("ctx1", "rev1", "customers", "r1");
        var opening = new PublishedFormViewOpening(revision, load.Catalog, Publication,
            new PublishedMasterDetailBindings("ctx1", "rev1", "customers", "r1", []))
        { PageSize = 2, TabPages = ["list", "notes"] };
        var open = await client.OpenFormViewAsync(opening);
        Assert.Null(open.Diagnostic);
        var view = open.View;
        var grid = new FormBindingSlot("grid", "rows");
        Assert.Equal(["Ada", "Bob"], view.Snapshot.Datasets[grid].Rows.Select(row => row.Values["Name"].GetString()));
        var next = await view.LoadNextPageAsync(grid, Publication);
        Assert.Null(next.Diagnostic);
        Assert.Equal([1, 2, 3], next.Snapshot.Datasets[grid].Rows.Select(row => row.Id!.Value));
        Assert.False(next.Snapshot.Datasets[grid].HasMore);
        var filtered = await view.ApplySavedFilterAsync(grid, Filters(), ActiveFilter, Publication);
        Assert.Null(filtered.Diagnostic);
        Assert.Equal([1, 3], filtered.Snapshot.Datasets[grid].Rows.Select(row => row.Id!.Value));

        var selected = await view.SelectAsync(grid, 1, Publication);
        Assert.Equal(1, selected.Snapshot.Selections[grid]);
        var begun = view.BeginEditDraft(grid, 1, view.Snapshot.Generation);
        Assert.Null(begun.Diagnostic);
        var edited = view.EditDraftField(begun.Draft, new PublishedAttributeId(FakeHost.ClassId, 701),
            LegacyValue.FromText("Ada Lovelace"));
        Assert.Null(edited.Diagnostic);
        Assert.Single(edited.Draft.Changes);
        Assert.Null(view.ReviewEditDraft(edited.Draft).Diagnostic);
        // Hiding the tab that shows the grid marks the draft stale.
        Assert.Null(view.SelectTab("notes").Diagnostic);
        Assert.Equal(PublishedFormEditIssue.DraftStale, view.ReviewEditDraft(view.Snapshot.EditDraft!).Diagnostic!.Issue);
    }

    static readonly SavedFilterRevision ActiveFilter = new("ctx1", "rev1", "active", "f1");

    static SavedFilterCatalog Filters()
    {
        var load = SavedFilterCatalog.Load(Publication, [new PublishedSavedFilter(ActiveFilter, FakeHost.ClassId,
            new QueryCondition("eq", "703") { Literal = JsonSerializer.SerializeToElement(true) })]);
        Assert.Null(load.Diagnostic);
        return load.Catalog!;
    }

    [Fact] // SDK-QUERY, saved-filter overload
    public async Task A_saved_filter_query_sends_the_saved_condition_under_its_model_revision()
    {
        var client = FakeHost.Client(out var host);
        var page = await client.QueryAsync(Db, FakeHost.ClassId, new QueryRequest(10) { Fields = ["Name"] },
            Filters(), Publication, ActiveFilter);
        Assert.Equal(["Ada", "Cy"], page.Value.Rows.Select(row => row.Values["Name"].GetString()));
        var sent = JsonSerializer.Deserialize<QueryRequest>(host.Bodies.Single(), FakeHost.HostJson)!;
        Assert.Equal("rev1", sent.ModelRevision);
        var unknown = Assert.Throws<SavedFilterQueryException>(() => { _ = client.QueryAsync(Db, FakeHost.ClassId,
            new QueryRequest(10), Filters(), Publication, ActiveFilter with { FilterId = "missing" }); });
        Assert.NotNull(unknown.Diagnostic);
    }

    [Fact] // SDK-FILES
    public void A_filter_checkpoint_file_is_created_reopened_and_replaced()
    {
        var directory = Directory.CreateTempSubdirectory("sdk-files-");
        try
        {
            var path = Path.Combine(directory.FullName, "filters.checkpoint");
            var created = SavedFilterCheckpointFile.CreateNew(path, Publication, Filters());
            Assert.Null(created.Diagnostic);
            Assert.Equal(SavedFilterFileIssue.AlreadyExists,
                SavedFilterCheckpointFile.CreateNew(path, Publication, Filters()).Diagnostic!.Issue);
            var opened = SavedFilterCheckpointFile.Open(path, Publication, created.Digest);
            Assert.NotNull(opened.Catalog!.Find(ActiveFilter));
            var replacement = opened.Catalog.Replace(Publication, ActiveFilter, "f2",
                new QueryCondition("eq", "703") { Literal = JsonSerializer.SerializeToElement(false) });
            Assert.Null(replacement.Diagnostic);
            var replaced = SavedFilterCheckpointFile.Replace(path, Publication, opened.Catalog, created.Digest!);
            Assert.Null(replaced.Diagnostic);
            Assert.Equal(SavedFilterFileIssue.StaleCheckpoint, SavedFilterCheckpointFile.Replace(
                path, Publication, opened.Catalog, created.Digest!).Diagnostic!.Issue);
            Assert.NotNull(SavedFilterCheckpointFile.Open(path, Publication, replaced.Digest).Catalog!
                .Find(ActiveFilter with { FilterRevision = "f2" }));
        }
        finally { directory.Delete(true); }
    }

    [Fact] // SDK-FILES
    public void A_directory_snapshot_file_is_encoded_and_opened_against_its_digest()
    {
        var directory = Directory.CreateTempSubdirectory("sdk-files-");
        try
        {
            var pin = new AdminDirectoryPin(new AdminDirectoryContext(Db, FakeHost.Descriptor.DbVersion, "1.0.0",
                "site", "all"), "dir-1");
            AdminDirectoryIdentity ada = new(AdminDirectoryKind.User, "ada"), admins = new(AdminDirectoryKind.Group, "admins");
            var snapshot = new AdminDirectorySnapshot(pin,
                [new(ada, "Ada", "active"), new(admins, "Admins", "active")], [new(admins, ada)]);
            var encoded = AdminDirectorySnapshotFile.Encode(snapshot, pin);
            Assert.Null(encoded.Diagnostic);
            var snapshotPath = Path.Combine(directory.FullName, "directory.json");
            File.WriteAllBytes(snapshotPath, encoded.Bytes!);
            var view = AdminDirectorySnapshotFile.Open(snapshotPath, pin, encoded.Digest);
            Assert.Null(view.Diagnostic);
            Assert.Equal("Ada", Assert.Single(view.View!.MembersOf(new(pin, admins)).Value!.Items).DisplayName);
            Assert.Equal(AdminDirectoryFileIssue.DigestMismatch,
                AdminDirectorySnapshotFile.Open(snapshotPath, pin, new string('0', 64)).Diagnostic!.Issue);
        }
        finally { directory.Delete(true); }
    }
}
