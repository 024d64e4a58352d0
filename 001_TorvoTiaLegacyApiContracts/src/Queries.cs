using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One sort directive on a <c>POST /api/legacy/query</c>. Mirrors the
/// "Sort by / Additional Criteria / And then by" rows on the legacy
/// search editor.
///
/// <see cref="Field"/> uses the legacy vocabulary as a single string:
/// - "id" / "_id" (or empty) sorts by record id
/// - "&lt;Name&gt;" sorts by a real attribute
/// - "$&lt;literal&gt;" is a literal constant.
///
/// <see cref="Direction"/> is "ASC" or "DESC".
/// </summary>
/// <param name="Field">Attribute name, "id" / "_id" / "", or literal "$value".</param>
/// <param name="Direction">"ASC" or "DESC".</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryOrder(string Field, string Direction);

/// <summary>
/// A record reached over a q1..q4 link path, together with the id of the
/// class it belongs to.
/// </summary>
/// <param name="ClassId">The class the related record belongs to.</param>
/// <param name="Record">The related record.</param>
public sealed record RelatedRecord(int ClassId, LegacyRecord Record)
{
    /// <summary>
    /// Maximum number of links (q1..q4) in one link path.
    /// </summary>
    public const int MaxLinks = 4;

    /// <summary>
    /// Reports whether <paramref name="linkAttributeIds"/> is a valid
    /// q1..q4 walk: 1..4 entries, every entry non-zero.
    /// </summary>
    public static bool IsValidPath(IReadOnlyList<int> linkAttributeIds) =>
        linkAttributeIds is { Count: >= 1 and <= MaxLinks } &&
        linkAttributeIds.All(id => id != 0);
}
