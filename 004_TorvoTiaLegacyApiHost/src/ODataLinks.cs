namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Absolute paths of the OData routes of one class, built from their route names.
/// </summary>
internal static class Links
{
    internal static string ODataMetadata(HttpContext context, string database, int classId) =>
        Generator(context).GetPathByName(context, "getODataMetadata", new { db = database, id = classId })!;

    /// <summary>
    /// The token is URL-safe Base64, so it is appended as it is.
    /// </summary>
    internal static string ODataRecords(HttpContext context, string database, int classId, string skipToken) =>
        Generator(context).GetPathByName(context, "getODataRecords", new { db = database, id = classId })
            + "?$skiptoken=" + skipToken;

    private static LinkGenerator Generator(HttpContext context) =>
        context.RequestServices.GetRequiredService<LinkGenerator>();
}
