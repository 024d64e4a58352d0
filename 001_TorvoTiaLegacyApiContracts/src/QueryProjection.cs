/*
 * Validates an optional field projection and checks that a returned page obeys it; a null
 * projection is valid and matches any page.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvoTia.LegacyApi.Contracts;

public static class QueryProjection
{
    private const int MaxFields = 128;
    private const int MaxFieldCharacters = 512;

    public static bool IsValid(IReadOnlyList<string>? fields)
    {
        if (fields is null)
            return true;
        if (fields.Count is < 1 or > MaxFields)
            return false;
        var unique = new HashSet<string>(StringComparer.Ordinal);
        return fields.All(field => OpaqueQueryToken.IsValid(field, MaxFieldCharacters) && unique.Add(field));
    }

    public static bool Matches(IReadOnlyList<string>? fields, QueryPage page)
    {
        if (fields is null)
            return true;
        var expected = fields.ToHashSet(StringComparer.Ordinal);
        // Each row must hold exactly the requested keys, checked by equal count plus membership;
        // an empty page always matches.
        return page.Rows.All(row => row.Values.Count == expected.Count && row.Values.Keys.All(expected.Contains));
    }
}
