/*
 * Binds a form slot to a class id, with optional attribute and field type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedFormBinding(
    string Slot,
    int ClassId,
    int? AttributeId = null,
    LegacyFieldType? FieldType = null)
{
    /// <summary>
    /// Keeps unmapped JSON members so they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}
