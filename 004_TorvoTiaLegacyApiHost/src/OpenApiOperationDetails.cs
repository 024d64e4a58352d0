/*
 * Turns one OpenAPI operation, read as JSON, into an HTML fragment and a plain-text string for
 * search. Render makes a fresh instance for each call and fills it in a fixed order: parameters
 * from the path and the operation, then the request body, then the declared responses. Every piece
 * of document text that is shown passes through Text, which adds the raw value to the search
 * buffer and returns the encoded value for the HTML buffer, so the two outputs grow together.
 * Local "$ref" values are followed into the document's components section by Resolve and
 * ComponentName.
 */
namespace TorvoTia.LegacyApi.Host;

using System.Text;
using System.Text.Json;

internal sealed class OpenApiOperationDetails
{
    /// <summary>
    /// The document is kept only so Resolve can look up components; both buffers start empty and
    /// serve this one rendering.
    /// </summary>
    public OpenApiOperationDetails(JsonElement document)
    {
        _document = document;
        _html = new StringBuilder();
        _search = new StringBuilder();
    }

    /// <summary>
    /// Sections appear in the HTML in call order, and a section with nothing to show adds no
    /// markup.
    /// </summary>
    internal static (string Html, string SearchText) Render(
        JsonElement document,
        JsonElement path,
        JsonElement operation)
    {
        var details = new OpenApiOperationDetails(document);
        details.RenderParameters(path, operation);
        details.RenderRequestBody(OpenApiReference.ReadProperty(operation, "requestBody"));
        details.RenderResponses(OpenApiReference.ReadProperty(operation, "responses"));

        return (details._html.ToString(), details._search.ToString());
    }

    private void RenderParameters(JsonElement path, JsonElement operation)
    {
        // Entries are keyed by location and name, so the operation's entry overwrites a path entry
        // with the same key. For example, a path-level "id" in "query" is replaced by the
        // operation's "id" in "query", while "id" in "header" stays separate.
        var parameters = new Dictionary<(string Location, string Name), (JsonElement Value, string? Description)>();
        var hasUnreadableParameter = false;
        foreach (var entry in Items(OpenApiReference.ReadProperty(path, "parameters"))
            .Concat(Items(OpenApiReference.ReadProperty(operation, "parameters"))))
        {
            var parameter = Resolve(entry, "parameters", out var description);
            var location = OpenApiReference.ReadText(parameter, "in");
            var name = OpenApiReference.ReadText(parameter, "name");
            // An entry lacking either field is dropped; if it carried a "$ref", a notice about the
            // unresolved reference is shown instead.
            if (!string.IsNullOrEmpty(location) && !string.IsNullOrEmpty(name))
            {
                parameters[(location, name)] = (parameter, description);
            }
            else if (OpenApiReference.ReadText(entry, "$ref") is not null)
            {
                hasUnreadableParameter = true;
            }
        }

        // When only unreadable references were found, the section still appears and holds just the
        // notice.
        if (parameters.Count == 0 && !hasUnreadableParameter)
        {
            return;
        }

        _html.AppendLine("<section><h3>Parameters</h3>");
        if (parameters.Count > 0)
        {
            _html.AppendLine("<dl>");
            // Ordinal sorting makes the order independent of declaration order, e.g. "cookie",
            // "header", "path", "query".
            foreach (var item in parameters
                .OrderBy(item => item.Key.Location, StringComparer.Ordinal)
                .ThenBy(item => item.Key.Name, StringComparer.Ordinal))
            {
                var (location, name) = item.Key;
                var (parameter, description) = item.Value;
                _html.AppendLine($"<dt><code>{Text(name)}</code> ({Text(location)}, {Text(Requirement(parameter))})</dt><dd>");
                var schema = OpenApiReference.ReadProperty(parameter, "schema");
                // A parameter with a "content" map lists its media types; otherwise its single
                // "schema" is described.
                if (OpenApiReference.ReadProperty(parameter, "content").ValueKind == JsonValueKind.Object)
                {
                    RenderContent(parameter, "No parameter media types declared.");
                }
                else
                {
                    _html.AppendLine($"<p>{RenderSchema(schema)}</p>");
                }
                RenderDescription(description);
                _html.AppendLine("</dd>");
            }
            _html.AppendLine("</dl>");
        }

        if (hasUnreadableParameter)
        {
            _html.AppendLine("<p>Parameter details unavailable for an unresolved reference.</p>");
        }

        _html.AppendLine("</section>");
    }

    private void RenderRequestBody(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A failed reference leaves body undefined, so the section still appears, carrying a
        // notice.
        var body = Resolve(entry, "requestBodies", out var description);
        _html.AppendLine("<section><h3>Request body</h3>");
        RenderDescription(description);
        if (body.ValueKind == JsonValueKind.Object)
        {
            _html.AppendLine($"<p>Body is {Text(Requirement(body))}.</p>");
            RenderContent(body, "No request media types declared.");
        }
        else
        {
            _html.AppendLine("<p>Request body reference unavailable.</p>");
        }

        _html.AppendLine("</section>");
    }

    private void RenderResponses(JsonElement responses)
    {
        if (responses.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Only status-like keys and "default" are listed, so extension keys are dropped. Ordinal
        // order puts digits before "XX" and "default" last, e.g. "200", "2XX", "404", "default".
        var statuses = responses.EnumerateObject()
            .Where(response => IsResponseStatus(response.Name))
            .OrderBy(response => response.Name, StringComparer.Ordinal)
            .ToArray();
        if (statuses.Length == 0)
        {
            return;
        }

        _html.AppendLine("<section><h3>Responses</h3><dl>");
        foreach (var status in statuses)
        {
            var response = Resolve(status.Value, "responses", out var description);
            _html.AppendLine($"<dt><code>{Text(status.Name)}</code></dt><dd>");
            RenderDescription(description);
            if (response.ValueKind == JsonValueKind.Object)
            {
                RenderContent(response, "No response content declared.");
            }
            else
            {
                _html.AppendLine("<p>Response details unavailable.</p>");
            }

            _html.AppendLine("</dd>");
        }

        _html.AppendLine("</dl></section>");
    }

    /// <summary>
    /// Accepts "default", or three characters: a first digit from 1 to 5, then either two digits or
    /// an upper-case "XX". "404" and "4XX" pass, while "600", "4xx" and "4X0" fail.
    /// </summary>
    private static bool IsResponseStatus(string value) =>
        value is "default"
        || (value is { Length: 3 }
            && value[0] is >= '1' and <= '5'
            && ((value[1] is >= '0' and <= '9' && value[2] is >= '0' and <= '9')
                || (value[1] == 'X' && value[2] == 'X')));

    private void RenderContent(JsonElement owner, string emptyMessage)
    {
        var content = OpenApiReference.ReadProperty(owner, "content");
        // A missing, non-object or empty "content" map produces the caller's fallback sentence
        // instead of an empty list.
        if (content.ValueKind != JsonValueKind.Object || !content.EnumerateObject().Any())
        {
            _html.AppendLine($"<p>{emptyMessage}</p>");
            return;
        }

        _html.AppendLine("<ul>");
        foreach (var media in content.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            var schema = OpenApiReference.ReadProperty(media.Value, "schema");
            _html.AppendLine($"<li><code>{Text(media.Name)}</code> &#8212; {RenderSchema(schema)}</li>");
        }

        _html.AppendLine("</ul>");
    }

    private string RenderSchema(JsonElement schema)
    {
        // Object schemas and boolean true/false schemas are described; anything else gets a fixed
        // sentence.
        if (schema.ValueKind is not JsonValueKind.Object and not JsonValueKind.True and not JsonValueKind.False)
        {
            return "Schema not specified.";
        }

        var reference = OpenApiReference.ReadText(schema, "$ref");
        var referencedName = ComponentName(reference, "schemas");
        // The shown name comes from the schema's own reference, while the type comes from the end
        // of the resolved chain. For example, a "$ref" to Pet whose component is {"type":"object"}
        // renders as Pet · object.
        var resolved = Resolve(schema, "schemas", out var description);
        var type = DescribeType(resolved);
        var output = referencedName is null ? string.Empty : $"<code>{Text(referencedName)}</code>";
        if (type is not null)
        {
            output += (output.Length == 0 ? string.Empty : " &#183; ") + $"<code>{Text(type)}</code>";
        }

        // Resolve yields an undefined element when the chain loops or leaves
        // "#/components/schemas/", so this notice follows any name already found.
        if (resolved.ValueKind == JsonValueKind.Undefined)
        {
            output += (output.Length == 0 ? string.Empty : " &#183; ") + "Schema reference unavailable.";
        }

        if (output.Length == 0)
        {
            output = "See schema in the OpenAPI JSON.";
        }

        return string.IsNullOrEmpty(description) ? output : $"{output} &#8212; {Text(description)}";
    }

    /// <summary>
    /// Returns null when neither type nor format is known, leaving the fallback text to
    /// RenderSchema.
    /// </summary>
    private static string? DescribeType(JsonElement schema)
    {
        if (schema.ValueKind == JsonValueKind.True)
        {
            return "any value";
        }

        if (schema.ValueKind == JsonValueKind.False)
        {
            return "no value allowed";
        }

        // This is reached for schemas that did not go through Resolve, such as array "items". For
        // example, items {"$ref":"#/components/schemas/Pet"} give "array of Pet".
        var reference = OpenApiReference.ReadText(schema, "$ref");
        if (reference is not null)
        {
            return ComponentName(reference, "schemas");
        }

        var typeValue = OpenApiReference.ReadProperty(schema, "type");
        // A type list is joined, so ["string","null"] gives "string or null"; a joined value never
        // equals "array", so its items are not described.
        var type = typeValue.ValueKind == JsonValueKind.Array
            ? string.Join(" or ", Items(typeValue)
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()))
            : OpenApiReference.ReadText(schema, "type");
        if (type == "array")
        {
            var items = DescribeType(OpenApiReference.ReadProperty(schema, "items"));
            if (items is not null)
            {
                type = "array of " + items;
            }
        }

        // Format goes in parentheses, as in "string (date-time)", or stands alone as "format uuid"
        // when no type is set.
        var format = OpenApiReference.ReadText(schema, "format");
        return string.IsNullOrEmpty(type)
            ? (format is null ? null : "format " + format)
            : format is null ? type : type + " (" + format + ")";
    }

    private JsonElement Resolve(JsonElement value, string group, out string? description)
    {
        // The description beside the "$ref" wins; the ??= in the loop only fills it from the chain
        // when the referrer had none.
        description = OpenApiReference.ReadText(value, "description");
        var reference = OpenApiReference.ReadText(value, "$ref");
        if (reference is null)
        {
            return value;
        }

        var components = OpenApiReference.ReadProperty(OpenApiReference.ReadProperty(_document, "components"), group);
        // Already visited names end the walk, so a cycle such as Pet → Animal → Pet yields an
        // undefined element instead of looping forever.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            var name = ComponentName(reference, group);
            if (name is null || !seen.Add(name))
            {
                break;
            }

            // Every step must point back into the same group, and the first entry without a "$ref"
            // is returned.
            value = OpenApiReference.ReadProperty(components, name);
            description ??= OpenApiReference.ReadText(value, "description");
            var nextReference = OpenApiReference.ReadText(value, "$ref");
            if (nextReference is null)
            {
                return value;
            }

            reference = nextReference;
        }

        return default;
    }

    private static string? ComponentName(string? reference, string group)
    {
        // For example, "#/components/schemas/Pet%20Store" gives "Pet Store". An empty name, or one
        // that contains "/" after unescaping such as "a%2Fb", is rejected.
        var prefix = "#/components/" + group + "/";
        if (reference is null || !reference.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var name = Uri.UnescapeDataString(reference[prefix.Length..]);
        return name.Length > 0 && !name.Contains('/') ? name : null;
    }

    private static IEnumerable<JsonElement> Items(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : default;

    /// <summary>
    /// Only a JSON true counts as required; a missing flag, false, or the string "true" all read as
    /// optional.
    /// </summary>
    private static string Requirement(JsonElement value) =>
        OpenApiReference.ReadProperty(value, "required").ValueKind == JsonValueKind.True
            ? "required"
            : "optional";

    private void RenderDescription(string? description)
    {
        if (!string.IsNullOrEmpty(description))
        {
            _html.AppendLine($"<p>{Text(description)}</p>");
        }
    }

    /// <summary>
    /// The raw value is recorded for search before encoding, so search text matches what readers
    /// see. Fixed labels and fallback sentences skip this method and are not searchable.
    /// </summary>
    private string Text(string value)
    {
        _search.AppendLine(value);
        return OpenApiReference.Encode(value);
    }

    private JsonElement _document;
    private readonly StringBuilder _html;
    private readonly StringBuilder _search;
}
