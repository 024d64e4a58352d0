/*
 * Starts the API host in-process on a loopback port and checks its public surface. That covers
 * health, the OpenAPI document against the mapped routes, docs search and downloads, and per-read
 * auditing. It also covers retention segments, the audit export command, the pipe framing to a
 * native worker, and refusal of bad configuration. StartAsync is the shared entry: through the
 * builder callback, each test can swap settings or add services before the host starts. Nothing
 * here signs in, so reads answer with IDENTITY_NOT_ESTABLISHED, and several tests expect that
 * code.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Contracts.Parity;
using TorvoTia.LegacyApi.Host;
using TorvoTia.LegacyApi.Host.Native;

namespace LegacyApi.Host.Tests;

public sealed class HostTests
{
    /// <summary>
    /// Default configuration: a single native binding for database demo. This is enough for the
    /// host to start and for demo to be a known database.
    /// </summary>
    private static readonly Dictionary<string, string?> Binding = new()
    {
        ["LegacyApi:NativeBindings:demo:PipeName"] = "legacyapi-host-tests",
        ["LegacyApi:NativeBindings:demo:ProtocolVersion"] = "49",
    };

    /// <summary>Builds the Host with its own registration, listening on a free loopback port.</summary>
    private static async Task<(WebApplication App, HttpClient Client)> StartAsync(
        Dictionary<string, string?>? settings = null, Action<WebApplicationBuilder>? configure = null)
    {
        var app = ApiHost.Create([], builder =>
        {
            // Port 0 lets the operating system pick a free port. app.Urls then reports the real
            // address, which becomes the client's base address.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Passing settings replaces Binding rather than merging with it, so a caller that
            // still needs the binding must include it, as Retention does.
            builder.Configuration.AddInMemoryCollection(settings ?? Binding);
            // Runs after the settings are added, so a test can also register services such as a
            // replacement audit sink.
            configure?.Invoke(builder);
        });
        await app.StartAsync();
        return (app, new HttpClient { BaseAddress = new Uri(app.Urls.First()) });
    }

    private static async Task<JsonElement> ProblemAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact] // HOST-START, HOST-HEALTH
    public async Task Host_starts_and_answers_liveness_and_coded_readiness()
    {
        var (app, client) = await StartAsync();
        // Disposing the app at scope end stops the server, so no listener outlives the test.
        await using var _ = app;
        Assert.Equal("{\"status\":\"live\"}", await client.GetStringAsync("/health/live"));
        var ready = await client.GetAsync("/health/ready?db=demo");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
        // The two codes separate two cases: a database is named but no session exists, or no
        // database is named at all.
        Assert.Equal("IDENTITY_NOT_ESTABLISHED", (await ProblemAsync(ready)).GetProperty("code").GetString());
        var unselected = await client.GetAsync("/health/ready");
        Assert.Equal("READINESS_NOT_ESTABLISHED", (await ProblemAsync(unselected)).GetProperty("code").GetString());
    }

    [Fact] // HOST-OPENAPI
    public async Task OpenApi_names_every_mapped_route_by_its_operation_id()
    {
        var (app, client) = await StartAsync();
        await using var _ = app;
        using var document = JsonDocument.Parse(await client.GetStringAsync("/v1/openapi.json"));
        // Flattens paths, then methods, so each documented operation contributes one operationId.
        // Sorting both sides makes the comparison independent of order.
        var documented = document.RootElement.GetProperty("paths").EnumerateObject()
            .SelectMany(path => path.Value.EnumerateObject())
            .Select(operation => operation.Value.GetProperty("operationId").GetString())
            .Order().ToArray();
        // OfType<string> drops endpoints without a name. Named routes and documented operations
        // must then match one for one.
        var mapped = app.Services.GetRequiredService<EndpointDataSource>().Endpoints
            .Select(endpoint => endpoint.Metadata.GetMetadata<IEndpointNameMetadata>()?.EndpointName)
            .OfType<string>().Order().ToArray();
        Assert.Equal(mapped, documented);
    }

    [Fact] // HOST-DOCS
    public async Task Docs_search_finds_an_operation_and_leaves_out_others()
    {
        var (app, client) = await StartAsync();
        await using var _ = app;
        var page = await client.GetStringAsync("/v1/docs?q=queryClassRecords");
        Assert.Contains("POST /v1/databases/{db}/classes/{id}/query", page);
        Assert.DoesNotContain("GET /health/live", page);
        // A 257-character query is refused with 400 instead of being searched.
        var tooLong = await client.GetAsync("/v1/docs?q=" + new string('a', 257));
        Assert.Equal(HttpStatusCode.BadRequest, tooLong.StatusCode);
    }

    [Fact] // HOST-DOWNLOADS
    public async Task Downloads_serve_each_file_and_the_parity_registry_validates()
    {
        var (app, client) = await StartAsync();
        await using var _ = app;
        string[] files =
        [
            "legacy-api-v1.ts", "legacy-api-odata-bi.ts", "legacy_api_v1.py",
            "legacy-api-v1.postman_collection.json", "legacy-api-v1-read.bsl", "parity-registry.v1.json",
            "parity-registry.schema.v1.json", "asyncapi.v1.json",
        ];
        foreach (var file in files)
        {
            var response = await client.GetAsync("/v1/docs/" + file);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.NotEmpty(await response.Content.ReadAsByteArrayAsync());
        }
        using var openApi = JsonDocument.Parse(await client.GetStringAsync("/v1/openapi.json"));
        var operations = openApi.RootElement.GetProperty("paths").EnumerateObject()
            .SelectMany(path => path.Value.EnumerateObject())
            .Select(operation => operation.Value.GetProperty("operationId").GetString()!);
        // The registry is validated against the operation ids of the live OpenAPI document, so the
        // two downloads must agree.
        var result = ParityRegistryValidator.Validate(
            await client.GetStreamAsync("/v1/docs/parity-registry.v1.json"), operations);
        Assert.Empty(result.Errors);
    }

    /// <summary>
    /// Replaces the host's audit sink. The lock keeps writes arriving on concurrent request threads
    /// from corrupting the list.
    /// </summary>
    private sealed class RecordingSink : IReadAuditSink
    {
        internal List<ReadAuditEntry> Entries { get; } = [];
        public void TryWrite(ReadAuditEntry entry)
        {
            lock (Entries) Entries.Add(entry);
        }
    }

    [Fact] // HOST-AUDIT
    public async Task Each_read_leaves_one_audit_entry()
    {
        var sink = new RecordingSink();
        var (app, client) = await StartAsync(configure: builder => builder.Services.AddSingleton<IReadAuditSink>(sink));
        await using var _ = app;
        // The read is refused for lack of a session, yet it still leaves exactly one entry
        // recording its status and problem code.
        await client.GetAsync("/v1/databases/demo/capabilities");
        var entry = Assert.Single(sink.Entries);
        Assert.Equal(("getDatabaseCapabilities", "demo", 503, "IDENTITY_NOT_ESTABLISHED"),
            (entry.OperationId, entry.DbId, entry.HttpStatus, entry.ProblemCode));
    }

    /// <summary>
    /// Copies Binding and adds the retention settings. The directory must be absolute, since a
    /// relative one makes start fail, as the last test shows.
    /// </summary>
    private static Dictionary<string, string?> Retention(string directory) => new(Binding)
    {
        ["LegacyApi:ReadAuditRetention:Enabled"] = "true",
        ["LegacyApi:ReadAuditRetention:Directory"] = directory,
        ["LegacyApi:ReadAuditRetention:RetentionDays"] = "30",
    };

    [Fact] // HOST-RETAIN
    public async Task Retention_writes_sealed_segments_of_the_reads()
    {
        var directory = Directory.CreateTempSubdirectory("legacyapi-retain-").FullName;
        var (app, client) = await StartAsync(Retention(directory));
        await client.GetAsync("/health/live");
        await client.GetAsync("/health/ready?db=demo");
        // Stopping flushes the pending batch into one sealed segment.
        await app.StopAsync();
        await app.DisposeAsync();
        var segment = Assert.Single(Directory.GetFiles(directory, "legacyapi-read-v1-*.jsonl"));
        var lines = File.ReadAllLines(segment);
        // Two reads give four lines. The readiness read is lines[2] and the seal record is last,
        // so one line comes before the reads and one after them.
        Assert.Equal(4, lines.Length);
        Assert.Contains("\"operationId\":\"getReadiness\"", lines[2]);
        Assert.StartsWith("{\"sealedUtcTicks\":", lines[3]);
    }

    [Fact] // HOST-EXPORT
    public void Export_command_writes_a_package_that_verifies_with_the_public_key()
    {
        var directory = Directory.CreateTempSubdirectory("legacyapi-export-").FullName;
        var output = Directory.CreateTempSubdirectory("legacyapi-export-out-").FullName;
        var options = new ReadAuditRetentionOptions(directory, TimeSpan.FromDays(30));
        // Writes one entry straight through the segment writer, so the export has exactly one
        // record and no server is needed.
        new ReadAuditSegments(options, TimeProvider.System).Write(
        [
            new ReadAuditEntry(DateTimeOffset.UtcNow, "getLiveness", null, null, null, "1.0.0", null, null, null, 200, "success", null, null),
        ]);
        // A fresh P-256 key. The command gets the PKCS#8 private key file, and the package is
        // verified with the public key alone.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.Combine(directory, "export-key.pem");
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        // Main is run synchronously through Result. The --key=value switches supply the same
        // retention settings as configuration, so the command reads the directory just written.
        var exit = Program.Main(
        [
            "export-read-audit", output, keyFile,
            "--LegacyApi:ReadAuditRetention:Enabled=true",
            "--LegacyApi:ReadAuditRetention:Directory=" + directory,
            "--LegacyApi:ReadAuditRetention:RetentionDays=30",
        ]).Result;
        Assert.Equal(0, exit);
        using var package = File.OpenRead(Assert.Single(Directory.GetFiles(output, "legacyapi-read-export-v1-*.jsonl")));
        // Verify checks the package against the public key and returns its manifest. A count of
        // one matches the single entry written.
        var manifest = ReadAuditExportFormat.Verify(package, key.ExportSubjectPublicKeyInfo());
        Assert.Equal(1, manifest.RecordCount);
    }

    [Fact] // HOST-PIPE (the Host's side)
    public async Task Pipe_exchange_sends_and_reads_length_prefixed_frames()
    {
        // The pipe name is unique per run, so concurrent test runs never share a server.
        var name = "legacyapi-test-" + Guid.NewGuid().ToString("N");
        var binding = new NativeAdapterBindings.Binding(name, 1, null, null, null, null);
        // A single instance, limited to the current user. The worker task below plays the native
        // side of one exchange.
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var worker = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            // Each frame is a 4-byte little-endian length followed by that many bytes of JSON. The
            // same prefix buffer is reused for the reply's length.
            var prefix = new byte[4];
            await server.ReadExactlyAsync(prefix);
            var request = new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix)];
            await server.ReadExactlyAsync(request);
            using var parsed = JsonDocument.Parse(request);
            Assert.Equal("describe", parsed.RootElement.GetProperty("operation").GetString());
            // The reply echoes the requestId read from the request. It reports dbVersion 12, which
            // the connection turns into LegacyDatabaseVersion.V12.
            var reply = JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocolVersion = 1,
                requestId = parsed.RootElement.GetProperty("requestId").GetString(),
                database = "demo",
                descriptor = new { contractVersion = 1, adapterVersion = "worker-1", dbVersion = 12, status = "native" },
            });
            BinaryPrimitives.WriteInt32LittleEndian(prefix, reply.Length);
            await server.WriteAsync(prefix);
            await server.WriteAsync(reply);
        });
        var connection = new NativePipeConnection(binding, "demo", "handle-1", "trace-1", null, CancellationToken.None);
        var descriptor = await connection.DescribeAsync(CancellationToken.None);
        // Awaiting the worker surfaces its assertions and exceptions, which would otherwise stay
        // unseen in the background task.
        await worker;
        Assert.Equal(("worker-1", LegacyDatabaseVersion.V12), (descriptor.AdapterVersion, descriptor.DbVersion));
    }

    [Theory]
    [InlineData("LegacyApi:NativeBindings:other:ProtocolVersion=49")]
    [InlineData("LegacyApi:NativeBindings:other:PipeName=p", "LegacyApi:NativeBindings:other:ProtocolVersion=0")]
    [InlineData("LegacyApi:ReadAuditRetention:Enabled=true", "LegacyApi:ReadAuditRetention:Directory=relative/audit",
        "LegacyApi:ReadAuditRetention:RetentionDays=30")]
    public void Start_refuses_an_invalid_binding_or_retention_directory(params string[] settings)
    {
        // Splits each setting at '=' into key and value. None of the values contains a further
        // '='.
        var values = settings.Select(setting => setting.Split('=')).ToDictionary(pair => pair[0], pair => (string?)pair[1]);
        // Creation alone must throw, in each of three cases. The cases are a binding with no pipe
        // name, a protocol version of 0, and a relative retention directory.
        Assert.Throws<InvalidOperationException>(() => ApiHost.Create([], builder =>
            builder.Configuration.AddInMemoryCollection(values)));
    }
}
