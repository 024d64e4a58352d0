/*
 * Names a report folder and, optionally, its parent folder by id.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportFolder(string Id, string Name, string? ParentId = null);
