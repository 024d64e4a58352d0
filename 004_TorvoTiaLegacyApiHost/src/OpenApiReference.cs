/*
 * Serves the v1 API reference: the raw OpenAPI document, a set of downloadable example and schema
 * files, and an HTML page at /docs that searches either the documented operations or one
 * database's published classes, or shows that database's read capabilities. Operations are parsed
 * once from the embedded OpenAPI resource into a cached array that every request reuses. Each HTML
 * page is assembled in a StringBuilder: StartPage writes the head and shared links, a render
 * method adds the body, and HtmlResponse closes the markup and wraps it in a response. Route names
 * registered in Map are what the pages later resolve into links.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal static class OpenApiReference
{
    private const string OpenApiName = "getOpenApiV1";
    private const string ReferenceName = "getOperationsReferenceV1";
    private const string CompatibilityView = "compatibility";
    /// <summary>
    /// Enforced on the trimmed q value in Render and echoed as the maxlength of the search input.
    /// </summary>
    private const int MaxSearchLength = 256;
    /// <summary>
    /// RenderClasses fetches one item past this limit so it can tell when the list was cut.
    /// </summary>
    private const int MaxClassResults = 100;

    public static void Map(RouteGroupBuilder v1)
    {
        // The embedded OpenAPI resource is streamed as-is, without being parsed.
        v1.MapGet("/openapi.json", () => Results.Stream(
            OpenDocument(),
            "application/json")).WithName(OpenApiName);

        v1.MapGet("/docs", Render)
            .WithName(ReferenceName)
            .WithMetadata(ReadServiceDrain.Admission);

        // Each download gets its own route, and StartPage resolves its link by the same RouteName,
        // so an entry added to Downloads gets both a route and a page link.
        foreach (var asset in Downloads)
        {
            v1.MapGet($"/docs/{asset.File}", (HttpContext context) => DownloadSource(context, asset))
                .WithName(asset.RouteName);
        }
    }

    /// <summary>
    /// Sends a download as a named file (fileDownloadName), with caching and content sniffing
    /// turned off.
    /// </summary>
    private static IResult DownloadSource(HttpContext context, Download asset)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        return Results.File(
            asset.Open(),
            asset.ContentType,
            fileDownloadName: asset.File);
    }

    private static Stream? OpenDocument() =>
        typeof(OpenApiReference).Assembly
            .GetManifestResourceStream("LegacyApi.openApiV1");

    /// <summary>
    /// Flattens the OpenAPI "paths" object into one Operation for each HTTP method entry, in
    /// document order. Only called through the Operations Lazy, so the parse runs once per process.
    /// </summary>
    private static Operation[] ReadOperations()
    {
        using var stream = OpenDocument();
        using var document = JsonDocument.Parse(stream);
        var operations = new List<Operation>();
        foreach (var path in document.RootElement.GetProperty("paths").EnumerateObject())
        {
            foreach (var definition in path.Value.EnumerateObject())
            {
                // Path items can hold keys such as "parameters" next to the method entries, and
                // those keys are skipped here.
                if (!IsMethod(definition.Name))
                {
                    continue;
                }

                // An entry with no operationId, or an empty one, is left out because the ID is
                // part of the page anchor.
                if (ReadText(definition.Value, "operationId") is not { Length: > 0 } id)
                {
                    continue;
                }

                // The text falls back from description to summary to the 200 response's
                // description, and ends up empty if none of these is a string. The nested
                // ReadProperty calls stay safe when "responses" is absent because an Undefined
                // element goes through unchanged.
                var description = ReadText(definition.Value, "description")
                    ?? ReadText(definition.Value, "summary")
                    ?? ReadText(ReadProperty(ReadProperty(definition.Value, "responses"), "200"), "description");
                // The enclosing path item is passed as well as the operation, together with the
                // document root.
                var details = OpenApiOperationDetails.Render(
                    document.RootElement,
                    path.Value,
                    definition.Value);
                operations.Add(new(
                    definition.Name.ToUpperInvariant(),
                    path.Name,
                    id,
                    description ?? string.Empty,
                    details));
            }
        }

        return operations.ToArray();
    }

    /// <summary>
    /// Matches lowercase OpenAPI method keys only, so callers lowercase user input before checking
    /// it.
    /// </summary>
    private static bool IsMethod(string value) => value is
        "get" or "put" or "post" or "head" or "delete" or "options" or "patch" or "trace";

    /// <summary>
    /// Returns a default (Undefined) JsonElement when the element is not an object or has no such
    /// property, so calls can be chained without null checks.
    /// </summary>
    internal static JsonElement ReadProperty(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value
            : default;

    /// <summary>
    /// Null unless the property exists and is a JSON string. A number, for example, gives null.
    /// </summary>
    internal static string? ReadText(JsonElement element, string property) =>
        ReadProperty(element, property) is { ValueKind: JsonValueKind.String } value
            ? value.GetString()
            : null;

    /// <summary>
    /// The checks run in this order: q length, a single db value, then the view. A valid
    /// view=compatibility needs a db and goes to the capabilities page. With no view, an empty db
    /// shows the operations list and a non-empty db shows that database's class search.
    /// </summary>
    private static Task<IResult> Render(
        HttpContext context,
        LinkGenerator links,
        ILegasyAdapterProvider provider)
    {
        // The query is trimmed before the length check, so surrounding whitespace does not count
        // toward the 256 characters.
        var query = context.Request.Query["q"].FirstOrDefault()?.Trim() ?? string.Empty;
        if (query.Length > MaxSearchLength)
        {
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(
            context,
            400,
            new FieldViolation("/query/q", $"Use up to {MaxSearchLength} characters.")));
        }

        // Only the db value is rejected when repeated. For q, any extra values are ignored and the
        // first one is used.
        var databaseValues = context.Request.Query["db"];
        if (databaseValues.Count > 1)
        {
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(
            context,
            400,
            new FieldViolation("/query/db", "Supply one database alias.")));
        }
        var database = databaseValues.FirstOrDefault() ?? string.Empty;

        if (context.Request.Query.TryGetValue("view", out var viewValues))
        {
            // If the view key is present it must carry exactly one value equal to "compatibility".
            // Anything else, including an empty value, is a 400 error and never falls through to
            // the normal page.
            if (viewValues.Count != 1 || viewValues[0] != CompatibilityView)
            {
                return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(
            context,
            400,
            new FieldViolation("/query/view", $"Use {CompatibilityView} to view database capabilities.")));
            }

            return database.Length == 0
                ? Task.FromResult<IResult>(ApiProblems.ForHttpStatus(
            context,
            400,
            new FieldViolation("/query/db", "Supply a database alias to view compatibility.")))
                : ReadEndpoints.WithAdapterAsync(
                    database,
                    context,
                    provider,
                    (_, capabilities) => Task.FromResult<IResult>(
                        RenderCompatibility(context, links, capabilities)),
                    includeOperations: true);
        }

        return database.Length == 0
            ? Task.FromResult<IResult>(RenderPage(context, links, query, string.Empty, null))
            : ReadEndpoints.WithClassTreeAsync(
                database,
                context,
                provider,
                tree => RenderPage(context, links, query, database, tree));
    }

    /// <summary>
    /// A null tree means the operations page, and in that case Render always passes an empty
    /// database. A tree means the class search for that database.
    /// </summary>
    private static ReadResponse RenderPage(
        HttpContext context,
        LinkGenerator links,
        string query,
        string database,
        ClassTree? tree)
    {
        var referenceUrl = links.GetPathByName(context, ReferenceName)!;
        var heading = tree is null
            ? "TorvoTia Legasy API v1 operations"
            : "Published classes";
        var placeholder = tree is null
            ? "Method, path, operation ID or contract detail"
            : "Class name or signed class ID";
        var html = StartPage(context, links, heading);
        html.AppendLine($$"""
<form action="{{Encode(referenceUrl)}}" method="get" role="search">
<label for="db">Database alias (optional)</label>
<input id="db" name="db" maxlength="64" value="{{Encode(database)}}"/>
<label for="q">Search term</label>
<input id="q" name="q" type="search" maxlength="{{MaxSearchLength}}" value="{{Encode(query)}}"
    placeholder="{{placeholder}}"/>
<button type="submit">Search</button>
<button type="submit" name="view" value="{{CompatibilityView}}">Check compatibility</button>
</form>
""");
        // "Clear search" drops q but keeps db on the class page, so the user stays in the same
        // database.
        var clearTarget = tree is null ? referenceUrl : QueryHelpers.AddQueryString(referenceUrl, "db", database);
        if (query.Length > 0)
        {
            html.AppendLine($"<a href=\"{Encode(clearTarget)}\">Clear search</a>");
        }

        if (tree is null)
        {
            RenderOperations(html, query);
            return HtmlResponse(html);
        }

        html.AppendLine($"<a href=\"{Encode(referenceUrl)}\">Operations reference</a>");
        RenderClasses(html, context, links, query, database, tree);
        return HtmlResponse(html);
    }

    /// <summary>
    /// Lists the database's version details and one table row for each operation or option in
    /// capabilities.Operations. The class search link appears only when ClassTreeStatus is set.
    /// </summary>
    private static ReadResponse RenderCompatibility(
        HttpContext context,
        LinkGenerator links,
        DatabaseCapabilities capabilities)
    {
        var html = StartPage(context, links, "TorvoTia Legasy API v1 compatibility");
        var referenceUrl = links.GetPathByName(context, ReferenceName)!;
        var capabilitiesUrl = links.GetPathByName(
            context,
            "getDatabaseCapabilities",
            new { db = capabilities.Database })!;
        // DbVersion is cast to int and printed as a plain number using the invariant culture.
        var dbVersion = ((int)capabilities.DbVersion).ToString(CultureInfo.InvariantCulture);
        var adapterVersion = capabilities.AdapterContractVersion
            .ToString(CultureInfo.InvariantCulture);
        html.AppendLine($$"""
<p><a href="{{Encode(referenceUrl)}}">Operations reference</a></p>
<dl>
<dt>Database alias</dt><dd><code>{{Encode(capabilities.Database)}}</code></dd>
<dt>Database major version</dt><dd>{{dbVersion}}</dd>
<dt>Adapter build</dt><dd><code>{{Encode(capabilities.AdapterVersion)}}</code></dd>
<dt>Adapter contract version</dt><dd>{{adapterVersion}}</dd>
</dl>
<p><a href="{{Encode(capabilitiesUrl)}}">Database capabilities JSON</a></p>
""");
        if (capabilities.ClassTreeStatus is not null)
        {
            var classTreeUrl = QueryHelpers.AddQueryString(referenceUrl, "db", capabilities.Database);
            html.AppendLine($"<p><a href=\"{Encode(classTreeUrl)}\">Search published classes</a></p>");
        }
        html.AppendLine("""
<table>
<caption>Read capabilities for the current Legacy session</caption>
<thead><tr><th scope="col">Operation or option</th><th scope="col">Status</th><th scope="col">Reason code</th></tr></thead>
<tbody>
""");
        foreach (var (operation, capability) in capabilities.Operations)
        {
            // The status is shown in its default JSON serialized form rather than through
            // ToString, and is read back as a JSON string.
            var status = JsonSerializer.SerializeToElement(capability.Status).GetString();
            html.AppendLine($"<tr><th scope=\"row\"><code>{Encode(operation)}</code></th><td>{Encode(status)}</td><td><code>{Encode(capability.ReasonCode)}</code></td></tr>");
        }

        html.AppendLine("</tbody></table>");
        return HtmlResponse(html);
    }

    /// <summary>
    /// Starts a page with the inline stylesheet, the heading, the OpenAPI link and one link per
    /// download. The heading goes into title and h1 without encoding, and every caller passes fixed
    /// text. The caller must finish the page with HtmlResponse.
    /// </summary>
    private static System.Text.StringBuilder StartPage(
        HttpContext context,
        LinkGenerator links,
        string heading)
    {
        var document = Encode(links.GetPathByName(context, OpenApiName)!);
        var html = new System.Text.StringBuilder($$"""
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<title>{{heading}}</title>
<style>
body { margin: 0; padding: 2rem 1rem; font: 1rem/1.5 system-ui, sans-serif; color: #182237; background: #f6f8fc; }
main { max-width: 68rem; margin: 0 auto; }
a { color: #164ca1; }
form { display: flex; flex-wrap: wrap; align-items: center; gap: .65rem; margin: 1.5rem 0; }
input, button { padding: .45rem .65rem; font: inherit; }
input { flex: 1 1 16rem; min-width: 0; }
button { border: 1px solid #164ca1; border-radius: .25rem; background: #164ca1; color: white; cursor: pointer; }
ul { padding-left: 1.5rem; }
li + li { margin-top: .35rem; }
article { border: 1px solid #d4ddea; background: white; border-radius: .4rem; padding: 1rem; margin-top: .75rem; }
article:target { outline: 2px solid #164ca1; }
article h2 { margin: 0; font-size: 1.1rem; }
article h3 { margin: 1rem 0 .4rem; font-size: 1rem; }
article p { margin: .6rem 0 0; }
article dl { margin: .4rem 0; }
article dt { margin-top: .6rem; }
article dd { margin: .2rem 0 0 1rem; }
article dd > p, article dd > ul { margin: .25rem 0; }
code { overflow-wrap: anywhere; }
table { width: 100%; border-collapse: collapse; background: white; }
caption { text-align: left; font-weight: 600; margin: .6rem 0; }
th, td { padding: .5rem; text-align: left; border-bottom: 1px solid #d4ddea; }
</style>
</head>
<body>
<main>
<h1>{{heading}}</h1>
<a href="{{document}}">OpenAPI JSON</a>
""");
        html.AppendLine();
        foreach (var asset in Downloads)
        {
            var url = Encode(links.GetPathByName(context, asset.RouteName)!);
            html.AppendLine($"<a href=\"{url}\">{Encode(asset.Label)}</a>");
        }

        return html;
    }

    /// <summary>
    /// Appends the closing tags, so it must be called exactly once, after all content is written.
    /// The HTML is encoded to UTF-8 up front so ContentLength is the byte count, not the character
    /// count.
    /// </summary>
    private static ReadResponse HtmlResponse(System.Text.StringBuilder html)
    {
        html.AppendLine("</main></body></html>");
        var payload = System.Text.Encoding.UTF8.GetBytes(html.ToString());
        return new(async (context, cancellationToken) =>
        {
            var response = context.Response;
            response.Headers.CacheControl = "no-store";
            // With default-src 'none', nothing loads except the inline style block that StartPage
            // emits and the search form that posts back to this origin.
            response.Headers.ContentSecurityPolicy =
                "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'";
            response.Headers.XContentTypeOptions = "nosniff";
            response.Headers["Referrer-Policy"] = "no-referrer";
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength = payload.Length;
            await response.Body.WriteAsync(payload, cancellationToken);
        });
    }

    private static void RenderOperations(System.Text.StringBuilder html, string query)
    {
        // A query that is exactly a method name filters by method alone. For example, "get"
        // returns only GET operations, not an operation whose ID merely contains "get". Any other
        // query is a case-insensitive substring match. An empty query is not a method and matches
        // every operation, because Contains("") is true.
        var results = (IsMethod(query.ToLowerInvariant())
                ? Operations.Value.Where(operation =>
                    operation.Method.Equals(query, StringComparison.OrdinalIgnoreCase))
                : Operations.Value.Where(operation => operation.Matches(query)))
            .ToArray();
        if (results.Length == 0)
        {
            html.AppendLine("<p>No matching operations.</p>");
            return;
        }

        html.AppendLine($"<p>Showing {results.Length} of {Operations.Value.Length} operations</p>");
        html.AppendLine("<nav aria-label=\"Matching operations\"><ul>");
        foreach (var operation in results)
        {
            // The anchor is URI-escaped for the fragment and then HTML-encoded for the attribute.
            // The matching id attribute below is only HTML-encoded.
            html.AppendLine($"<li><a href=\"#{Encode(Uri.EscapeDataString(operation.Anchor))}\"><code>{Encode(operation.RequestLine)}</code></a></li>");
        }

        html.AppendLine("</ul></nav>");
        foreach (var operation in results)
        {
            html.AppendLine($$"""
<article id="{{Encode(operation.Anchor)}}">
<h2><code>{{Encode(operation.RequestLine)}}</code></h2>
<p>Operation ID <code>{{Encode(operation.Id)}}</code></p>
""");
            if (operation.Description.Length > 0)
            {
                html.AppendLine($"<p>{Encode(operation.Description)}</p>");
            }

            // Details.Html is appended as-is, without Encode, as ready-made markup from
            // OpenApiOperationDetails.
            html.Append(operation.Details.Html);
            html.AppendLine("</article>");
        }
    }

    private static void RenderClasses(
        System.Text.StringBuilder html,
        HttpContext context,
        LinkGenerator links,
        string query,
        string database,
        ClassTree tree)
    {
        var treeUrl = Encode(links.GetPathByName(context, "getClassTree", new { db = database })!);
        html.AppendLine($"<p><a href=\"{treeUrl}\">Published class tree JSON</a></p>");

        // A query that TryParseClassId accepts is matched by exact ID. Any other query is a
        // case-insensitive substring match on the class name.
        var searchById = ReadEndpoints.TryParseClassId(query, out var classId);
        // Taking MaxClassResults + 1 stops enumeration early. For example, 250 matches yields 101
        // items, which triggers the notice, and then the first 100 are listed.
        var results = tree.Classes
            .Where(node => searchById
                ? node.Id == classId
                : node.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(MaxClassResults + 1)
            .ToArray();
        if (results.Length == 0)
        {
            html.AppendLine("<p>No matching published classes.</p>");
            return;
        }

        if (results.Length > MaxClassResults)
        {
            html.AppendLine($"<p>Showing the first {MaxClassResults} matches. Refine the search to see other classes.</p>");
        }
        html.AppendLine("<ul>");
        foreach (var node in results.Take(MaxClassResults))
        {
            var url = Encode(links.GetPathByName(
                context,
                "getClassModel",
                new { db = database, id = node.Id })!);
            html.AppendLine($"<li><a href=\"{url}\">{Encode(node.Name)}</a> <code>{node.Id.ToString(CultureInfo.InvariantCulture)}</code></li>");
        }

        html.AppendLine("</ul>");
    }

    /// <summary>
    /// Every value that comes from a request, the document or a URL goes through this before being
    /// put into HTML text or attributes.
    /// </summary>
    internal static string Encode(string value) => HtmlEncoder.Default.Encode(value);

    /// <summary>
    /// Open returns a new stream each time it is called, so every download request reads its
    /// content from the start.
    /// </summary>
    private sealed record Download(
        string RouteName,
        string File,
        Func<Stream?> Open,
        string ContentType,
        string Label)
    {
        /// <summary>
        /// Turns an embedded resource name into an opener that looks the resource up on each call.
        /// The AsyncAPI entry instead passes a method directly as the opener through the primary
        /// constructor.
        /// </summary>
        internal Download(
            string routeName,
            string file,
            string resource,
            string contentType,
            string label)
            : this(
                routeName,
                file,
                () => typeof(OpenApiReference).Assembly.GetManifestResourceStream(resource),
                contentType,
                label) { }
    }

    /// <summary>
    /// Details.Html is the markup shown under the operation, and Details.Text is its plain text,
    /// used only for searching.
    /// </summary>
    private sealed record Operation(
        string Method,
        string Path,
        string Id,
        string Description,
        (string Html, string Text) Details)
    {
        /// <summary>
        /// Used both as the article id and as the nav link target, so the two stay in step because
        /// both are built from Id.
        /// </summary>
        internal string Anchor => "operation-" + Id;
        internal string RequestLine => Method + " " + Path;

        /// <summary>
        /// Searches the method and path together, the ID, the description and the detail text, all
        /// case-insensitively.
        /// </summary>
        internal bool Matches(string query)
        {
            return RequestLine.Contains(query, StringComparison.OrdinalIgnoreCase)
                || Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                || Description.Contains(query, StringComparison.OrdinalIgnoreCase)
                || Details.Text.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Lazy&lt;T&gt; runs ReadOperations once, on first use, even when several requests arrive
    /// together. After that every request shares the same array.
    /// </summary>
    private static readonly Lazy<Operation[]> Operations = new(ReadOperations);

    private static readonly Download[] Downloads =
    [
        new(
            "downloadTypeScriptSdkV1",
            "legacy-api-v1.ts",
            "LegacyApi.typeScriptSdkV1",
            "text/plain; charset=utf-8",
            "TypeScript SDK source"),
        new(
            "downloadTypeScriptODataBiExampleV1",
            "legacy-api-odata-bi.ts",
            "LegacyApi.typeScriptODataBiExampleV1",
            "text/plain; charset=utf-8",
            "TypeScript OData BI example"),
        new(
            "downloadPythonExampleV1",
            "legacy_api_v1.py",
            "LegacyApi.pythonExampleV1",
            "text/plain; charset=utf-8",
            "Python client example"),
        new(
            "downloadHttpCollectionV1",
            "legacy-api-v1.postman_collection.json",
            "LegacyApi.httpCollectionV1",
            "application/json",
            "HTTP request collection"),
        new(
            "downloadOneCReadExampleV1",
            "legacy-api-v1-read.bsl",
            "LegacyApi.oneCReadExampleV1",
            "text/plain; charset=utf-8",
            "1C read-only example"),
        new(
            "downloadParityRegistryV1",
            "parity-registry.v1.json",
            "LegacyApi.parityRegistryV1",
            "application/json",
            "Parity registry"),
        new(
            "downloadParityRegistrySchemaV1",
            "parity-registry.schema.v1.json",
            "LegacyApi.parityRegistrySchemaV1",
            "application/schema+json",
            "Parity registry schema"),
        new(
            "downloadAsyncApiV1",
            "asyncapi.v1.json",
            AsyncApiReference.OpenDocument,
            "application/json",
            "AsyncAPI event reference")
    ];
}
