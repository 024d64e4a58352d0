using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Optional reverse link expansion for a record-level query. The starting class
/// filter stays in the query, while matching rows are reached through this
/// LegacyApi-managed link attribute.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryReverseLink(int TargetClassId, int TargetRecordId, int LinkAttributeId);
