/*
 * Runs the host against a real worker session. LiveHost starts the external application, reads the
 * handle it prints, and starts the host with a native binding to that pipe. It then signs in once,
 * so the shared cookie container holds the session. xUnit creates one LiveHost for each test class
 * that asks for it, and that class's tests share its client and session. LiveODataTests,
 * LiveReadTests and SignOutTests therefore each get their own application and host, so signing out
 * in SignOutTests leaves the read tests' session intact.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using TorvoTia.LegacyApi.Host;

namespace LegacyApi.Host.Tests;

/// <summary>
/// The stand-in application (stubs/LegacyApplication) loads the Worker and registers a session
/// over sample-data.json; the Host is started with its own registration and the binding for
/// that pipe, and the client signs in with the handle the application printed.
/// </summary>
public sealed class LiveHost : IAsyncLifetime
{
    /// <summary>
    /// A short random suffix, so concurrent fixtures, one per test class, use separate pipes.
    /// </summary>
    private readonly string pipeName = "legacyapi-live-" + Guid.NewGuid().ToString("N")[..8];
    private Process application = null!;
    private WebApplication host = null!;
    public string Handle { get; private set; } = null!;
    public Uri Address { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    /// <summary>
    /// The HttpClient handler uses this container, so the sign-in cookie goes with every later
    /// request and SignOutTests can read it back.
    /// </summary>
    public CookieContainer Cookies { get; } = new();

    /// <summary>
    /// Order matters. The application must be running and have printed its handle before the host
    /// binds to its pipe and the client signs in with that handle.
    /// </summary>
    public async Task InitializeAsync()
    {
        (application, Handle) = await StandInApplication.StartAsync(pipeName);
        host = ApiHost.Create([], builder =>
        {
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // The binding names the pipe the application listens on. The other values describe the
            // database the host expects behind that binding.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["LegacyApi:NativeBindings:demo:PipeName"] = pipeName,
                ["LegacyApi:NativeBindings:demo:ProtocolVersion"] = "49",
                ["LegacyApi:NativeBindings:demo:DbVersion"] = "V12",
                ["LegacyApi:NativeBindings:demo:DbRevision"] = "12001",
                ["LegacyApi:NativeBindings:demo:AdapterVersion"] = "1.0.0",
                ["LegacyApi:NativeBindings:demo:TargetFingerprint"] = "fd976b1979a15c268097590e28aabb04fea32a4b41ad3b27933b73607f8f454b",
            });
        });
        await host.StartAsync();
        Address = new Uri(host.Urls.First());
        // With the fixture's cookie container on the handler, the cookie from sign-in persists for
        // all tests of the class.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }) { BaseAddress = Address };
        (await Client.PostAsJsonAsync("/v1/session/sign-in", new { database = "demo", user = "alice", handle = Handle })).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        // The host goes first, then the application process. WaitForExitAsync ensures the process
        // has ended before the fixture finishes.
        await host.DisposeAsync();
        application.Kill();
        await application.WaitForExitAsync();
    }
}

public sealed class LiveReadTests(LiveHost live) : IClassFixture<LiveHost>
{
    private HttpClient Client => live.Client;

    private async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        // The body is read once for the failure message and once for parsing. Both reads see the
        // same content because GetAsync and PostAsJsonAsync buffer the response by default.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<JsonElement> GetAsync(string path) => await JsonAsync(await Client.GetAsync(path));

    [Fact] // HOST-SESSION, HOST-PIPE, HOST-CAPS, HOST-ADMIN
    public async Task Signed_in_caller_reads_capabilities_and_the_registered_databases()
    {
        Assert.Equal("ready", (await GetAsync("/health/ready?db=demo")).GetProperty("status").GetString());
        var capabilities = await GetAsync("/v1/databases/demo/capabilities");
        Assert.Equal("native", capabilities.GetProperty("operations").GetProperty("queryClassRecords").GetProperty("status").GetString());
        Assert.Equal("demo", (await GetAsync("/v1/admin/databases"))[0].GetProperty("database").GetString());
    }

    [Fact] // HOST-TREE, HOST-CLASS
    public async Task Class_tree_revalidates_by_etag_and_class_model_comes_from_the_application()
    {
        var tree = await Client.GetAsync("/v1/model/databases/demo/classes");
        // Names come in the order the host returns them. Sending the first response's ETag as
        // If-None-Match then gets 304 while the tree is unchanged.
        Assert.Equal(["Catalogs", "Customers", "Orders"], (await JsonAsync(tree)).GetProperty("classes").EnumerateArray().Select(node => node.GetProperty("name").GetString()));
        var again = new HttpRequestMessage(HttpMethod.Get, "/v1/model/databases/demo/classes");
        again.Headers.IfNoneMatch.Add(tree.Headers.ETag!);
        Assert.Equal(HttpStatusCode.NotModified, (await Client.SendAsync(again)).StatusCode);
        var model = await GetAsync("/v1/model/databases/demo/classes/101");
        Assert.Equal(["Name", "City", "Credit"], model.GetProperty("fields").EnumerateArray().Select(field => field.GetProperty("name").GetString()));
    }

    [Fact] // HOST-RECORD
    public async Task Record_and_its_related_record_are_read()
    {
        Assert.Equal(5001, (await GetAsync("/v1/databases/demo/classes/102/records/10")).GetProperty("values").GetProperty("Number").GetInt32());
        // Record 11 of class 102 links through attribute 1023 to the customer record named Cobalt.
        var related = await GetAsync("/v1/databases/demo/classes/102/records/11/related?linkAttributeId=1023");
        Assert.Equal("Cobalt", related.GetProperty("record").GetProperty("values").GetProperty("Name").GetString());
    }

    [Fact] // HOST-RECORD, WRK: an absent record, and a link attribute that is no reference
    public async Task Unknown_record_and_a_non_reference_link_answer_record_not_found()
    {
        var absent = await Client.GetAsync("/v1/databases/demo/classes/102/records/999");
        Assert.Equal(HttpStatusCode.NotFound, absent.StatusCode);
        Assert.Equal("RECORD_NOT_FOUND", JsonDocument.Parse(await absent.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // Attribute 1011 holds text, not a reference, and is answered with the same code as an
        // absent record.
        var textLink = await Client.GetAsync("/v1/databases/demo/classes/101/records/1/related?linkAttributeId=1011");
        Assert.Equal("RECORD_NOT_FOUND", JsonDocument.Parse(await textLink.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
    }

    [Fact] // HOST-QUERY
    public async Task Query_pages_through_the_cursor()
    {
        var first = await JsonAsync(await Client.PostAsJsonAsync("/v1/databases/demo/classes/101/query",
            new { pageSize = 2, orderBy = new[] { new { field = "Name", direction = "asc" } } }));
        Assert.Equal(["Acme", "Birch"], first.GetProperty("rows").EnumerateArray().Select(row => row.GetProperty("values").GetProperty("Name").GetString()));
        // Repeats the page size and ordering together with the cursor and snapshot revision from
        // the first page. The third name comes back, and nextCursor is null since nothing remains.
        var second = await JsonAsync(await Client.PostAsJsonAsync("/v1/databases/demo/classes/101/query", new
        {
            pageSize = 2, orderBy = new[] { new { field = "Name", direction = "asc" } },
            cursor = first.GetProperty("nextCursor").GetString(), snapshotRevision = first.GetProperty("snapshotRevision").GetString()
        }));
        Assert.Equal("Cobalt", second.GetProperty("rows")[0].GetProperty("values").GetProperty("Name").GetString());
        Assert.Equal(JsonValueKind.Null, second.GetProperty("nextCursor").ValueKind);
    }

    [Fact]
    public async Task Unknown_class_and_a_caller_without_sign_in_get_coded_problems()
    {
        var unknown = await Client.GetAsync("/v1/model/databases/demo/classes/999");
        Assert.Equal("CLASS_NOT_FOUND", JsonDocument.Parse(await unknown.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // An order field the class lacks is refused with its own code.
        var misordered = await Client.PostAsJsonAsync("/v1/databases/demo/classes/101/query",
            new { pageSize = 2, orderBy = new[] { new { field = "Nope", direction = "asc" } } });
        Assert.Equal("INVALID_QUERY_ORDERING", JsonDocument.Parse(await misordered.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // This client has no cookie container content, so it has no session and even a model read
        // is refused.
        using var anonymous = new HttpClient { BaseAddress = live.Address };
        var refused = await anonymous.GetAsync("/v1/model/databases/demo/classes/101");
        Assert.Equal("IDENTITY_NOT_ESTABLISHED", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
    }
}

public sealed class SignOutTests(LiveHost live) : IClassFixture<LiveHost>
{
    [Fact] // HOST-SESSION: sign-out ends the published session
    public async Task Reads_are_refused_after_sign_out()
    {
        Assert.True((await live.Client.GetAsync("/v1/model/databases/demo/classes/101")).IsSuccessStatusCode);
        // The cookie is captured before sign-out so the same value can be replayed afterwards.
        var cookie = live.Cookies.GetCookieHeader(live.Address);
        (await live.Client.PostAsync("/v1/session/sign-out", null)).EnsureSuccessStatusCode();
        var refused = await live.Client.GetAsync("/v1/model/databases/demo/classes/101");
        Assert.Equal("IDENTITY_NOT_ESTABLISHED", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // The cookie replayed after sign-out is signed in, but its session is gone.
        using var replay = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = live.Address };
        replay.DefaultRequestHeaders.Add("Cookie", cookie);
        var replayed = await replay.GetAsync("/v1/model/databases/demo/classes/101");
        Assert.Equal("IDENTITY_NOT_ESTABLISHED", JsonDocument.Parse(await replayed.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
    }
}
