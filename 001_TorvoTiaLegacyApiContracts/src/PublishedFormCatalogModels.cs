using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The canonical document for the form catalogue that the webserver serves to
/// clients.
/// </summary>
public sealed record PublishedFormCatalogSnapshot(
    int SchemaVersion,
    string ModelRevision,
    IReadOnlyList<PublishedFormSchema> Forms
)
{
    /// <summary>Version of this contract document itself, not of any form.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Unrecognised keys from older or newer catalogue writers.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>
/// One published form, in the shape the client renders.
/// </summary>
public sealed record PublishedFormSchema(
    string Id,
    string Revision,
    IReadOnlyList<PublishedFormComponent> Components
)
{
    /// <summary>
    /// How the form is presented. Null means the kind was absent.
    /// </summary>
    public string? Kind { get; init; }

    /// <summary>Object class the form binds to, when it has one.</summary>
    public int? ClassId { get; init; }

    /// <summary>Menu/folder placements of the form.</summary>
    public IReadOnlyList<PublishedFormPlacement>? Placements { get; init; }

    /// <summary>Display texts of the form.</summary>
    public IReadOnlyDictionary<string, string>? Labels { get; init; }

    /// <summary>Initial filter of the form, when it has one.</summary>
    public JsonElement? InitialFilter { get; init; }

    /// <summary>
    /// Actions the client may apply.
    /// </summary>
    public IReadOnlyList<string>? AllowedActions { get; init; }

    /// <summary>Unrecognised keys from older or newer catalogue writers.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>One location in the menu hierarchy where a form appears.</summary>
public sealed record PublishedFormPlacement(
    string? FolderId = null,
    string? MenuId = null,
    string? MenuItemId = null
)
{
    /// <summary>Unrecognised keys from older or newer catalogue writers.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>
/// One form as seen by discovery, paired with its revision. Unlike the catalogue records, this
/// record has no extension data, so System.Text.Json drops unknown keys when reading it.
/// </summary>
public sealed record PublishedFormDiscoveryEntry(
    string FormId,
    string FormRevision,
    IReadOnlyList<PublishedFormPlacement> Placements
);

/// <summary>
/// The form chosen by menu resolution. Issue is nullable while Form is not annotated as nullable,
/// so a resolution can still carry a form alongside an issue. This record also drops unknown JSON
/// keys.
/// </summary>
public sealed record PublishedFormMenuResolution(
    PublishedFormSchema Form,
    PublishedFormMenuResolutionIssue? Issue
);

/// <summary>
/// Roots holds the top level of one form revision's component tree.
/// </summary>
public sealed record PublishedFormComponentTree(
    string FormId,
    string FormRevision,
    IReadOnlyList<PublishedFormComponentNode> Roots
);
