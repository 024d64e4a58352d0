// Part of the STAND-IN for the native legacy application: its data, read from the JSON data file,
// and the query evaluation the application would do (filter, order, page, cursor).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TorvoTia.LegacyApi.Stubs;

internal sealed class LegacyData(JsonObject root)
{
    public JsonObject Root { get; } = root;

    private JsonObject Class(int classId) =>
        Root["classes"]!.AsArray().Select(node => node!.AsObject()).SingleOrDefault(node => (int)node["id"]! == classId)
        ?? throw new KeyNotFoundException($"class {classId}");

    private static string Digest(JsonObject model) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(model.ToJsonString())));

    /// <summary>The class and the digest of its JSON, as the application publishes them.</summary>
    public JsonNode ReadClass(int classId)
    {
        var model = Class(classId);
        return new JsonArray(model.DeepClone(), Digest(model));
    }

    public JsonNode? Query(int classId, JsonObject query)
    {
        var model = Class(classId);
        if ((string?)query["modelRevision"] != (string?)model["modelRevision"] ||
            query["publicationDigest"] is { } digest && (string?)digest != Digest(model) ||
            query["distinct"] is not null || query["groupCountBy"] is not null || query["groupAggregates"] is not null || query["fields"] is not null)
            return null;
        var fields = model["fields"]!.AsArray().Select(field => field!.AsObject()).ToArray();
        IEnumerable<JsonObject> rows = (Root["records"]?[classId.ToString(CultureInfo.InvariantCulture)]?.AsArray() ?? [])
            .Select(row => row!.AsObject());
        if (query["recordId"] is { } recordId) rows = rows.Where(row => (int)row["id"]! == (int)recordId);
        if (query["textPrefix"] is JsonArray prefix)
            rows = rows.Where(row => Text(row, fields, prefix[0]!)?.StartsWith((string)prefix[1]!, StringComparison.Ordinal) == true);
        if (query["textContains"] is JsonArray contains)
            rows = rows.Where(row => Text(row, fields, contains[0]!)?.Contains((string)contains[1]!, StringComparison.Ordinal) == true);
        if (query["nullFilter"] is JsonArray nulls)
            rows = rows.Where(row => (Value(row, fields, nulls[0]!) is null) == (bool)nulls[1]!);
        if (query["conditionTree"] is JsonArray tree) rows = rows.Where(row => Matches(row, fields, tree));
        var ordered = rows.ToList();
        if (query["orderBy"] is JsonArray order)
        {
            ordered.Sort((left, right) =>
            {
                foreach (var term in order)
                {
                    var name = (string)term![0]!;
                    var compared = Compare(left["values"]![name], right["values"]![name]);
                    if (compared != 0) return (string)term[1]! == "desc" ? -compared : compared;
                }
                return ((int)left["id"]!).CompareTo((int)right["id"]!);
            });
        }
        var offset = query["cursor"] is { } cursor ? int.Parse((string)cursor!, CultureInfo.InvariantCulture) : 0;
        var size = (int)query["pageSize"]!;
        var includeIds = (bool?)query["includeRecordIds"] == true;
        var page = new JsonArray(ordered.Skip(offset).Take(size).Select(row =>
        {
            var result = new JsonObject();
            if (includeIds) result["id"] = (int)row["id"]!;
            result["values"] = row["values"]!.DeepClone();
            return (JsonNode)result;
        }).ToArray());
        var reply = new JsonObject
        {
            ["snapshotRevision"] = (string?)Root["snapshotRevision"] ?? "snapshot-1",
            ["nextCursor"] = offset + size < ordered.Count ? (offset + size).ToString(CultureInfo.InvariantCulture) : null,
            ["rows"] = page
        };
        if ((bool?)query["includeTotalCount"] == true) reply["totalCount"] = ordered.Count;
        return reply;
    }

    private static JsonNode? Value(JsonObject row, JsonObject[] fields, JsonNode attributeId)
    {
        var field = fields.Single(field => (int?)field["attributeId"] == (int)attributeId);
        return row["values"]![(string)field["name"]!];
    }

    private static string? Text(JsonObject row, JsonObject[] fields, JsonNode attributeId) =>
        Value(row, fields, attributeId) is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A condition tree: [op, terms...] for and/or/not, [op, attributeId] for null tests,
    /// [op, [attributeId, text]] for startsWith/contains, [op, attributeId, literal] for refEq and
    /// [op, attributeId, type, literal] for eq/lt/gt/lte/gte.</summary>
    private static bool Matches(JsonObject row, JsonObject[] fields, JsonArray node)
    {
        var op = (string)node[0]!;
        switch (op)
        {
            case "and": return node.Skip(1).All(term => Matches(row, fields, term!.AsArray()));
            case "or": return node.Skip(1).Any(term => Matches(row, fields, term!.AsArray()));
            case "not": return !Matches(row, fields, node[1]!.AsArray());
            case "isNull": return Value(row, fields, node[1]!) is null;
            case "isNotNull": return Value(row, fields, node[1]!) is not null;
            case "startsWith": return Text(row, fields, node[1]![0]!)?.StartsWith((string)node[1]![1]!, StringComparison.Ordinal) == true;
            case "contains": return Text(row, fields, node[1]![0]!)?.Contains((string)node[1]![1]!, StringComparison.Ordinal) == true;
            case "refEq": return Compare(Value(row, fields, node[1]!), node[2]) == 0;
        }
        var value = Value(row, fields, node[1]!);
        if (value is null) return false;
        var compared = Compare(value, node[3]);
        return op switch
        {
            "eq" => compared == 0,
            "lt" => compared < 0,
            "gt" => compared > 0,
            "lte" => compared <= 0,
            "gte" => compared >= 0,
            _ => throw new NotSupportedException(op)
        };
    }

    /// <summary>Nulls first; numbers and decimal text by value; other text ordinally (ISO dates and
    /// times sort correctly as text).</summary>
    private static int Compare(JsonNode? left, JsonNode? right)
    {
        if (left is null || right is null) return (left is null ? 0 : 1) - (right is null ? 0 : 1);
        var a = left.AsValue();
        var b = right.AsValue();
        if (a.TryGetValue<bool>(out var x) && b.TryGetValue<bool>(out var y)) return x.CompareTo(y);
        if (Number(a) is { } m && Number(b) is { } n) return m.CompareTo(n);
        return string.CompareOrdinal(a.ToString(), b.ToString());
    }

    private static decimal? Number(JsonValue value) =>
        value.TryGetValue<decimal>(out var number) ? number
        : value.TryGetValue<string>(out var text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
}
