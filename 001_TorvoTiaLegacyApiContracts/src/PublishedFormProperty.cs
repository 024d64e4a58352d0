/*
 * Holds a named, typed form property whose value stays raw JSON of any shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedFormProperty(
    string Name,
    string Type,
    JsonElement Value)
{
    /// <summary>
    /// Catches extra JSON members.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}
