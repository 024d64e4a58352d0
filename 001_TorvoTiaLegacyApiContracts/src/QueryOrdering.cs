/*
 * Validates an optional sort list: null means no ordering, and otherwise it needs 1 to 16 terms,
 * each "asc" or "desc" on a valid field token of up to 512 characters, with no field repeated.
 */
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static class QueryOrdering
{
    public static bool IsValid(IReadOnlyList<QueryOrder>? orderBy)
    {
        if (orderBy is null)
            return true;
        if (orderBy.Count is < 1 or > 16)
            return false;
        var fields = new HashSet<string>(StringComparer.Ordinal);
        return orderBy.All(term => term is { Direction: "asc" or "desc" }
            && OpaqueQueryToken.IsValid(term.Field, 512)
            && fields.Add(term.Field));
    }
}
