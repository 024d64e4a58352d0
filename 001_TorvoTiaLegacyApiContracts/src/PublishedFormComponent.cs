/*
 * Models published form components as JSON records, with a recursive node type that nests children
 * into a tree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedFormComponentNode(
    PublishedFormComponent Component,
    IReadOnlyList<PublishedFormComponentNode> Children);

/// <summary>
/// ParentId must appear in the JSON, though its value may be null.
/// </summary>
public sealed record PublishedFormComponent(
    string Id,
    string Kind,
    [property: JsonRequired] string? ParentId,
    int? Order,
    bool IsContainer = false)
{
    public IReadOnlyDictionary<string, string>? Labels { get; init; }

    public IReadOnlyList<PublishedFormProperty>? Properties { get; init; }

    public IReadOnlyList<PublishedFormBinding>? Bindings { get; init; }

    /// <summary>
    /// Unmapped JSON members are collected here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}
