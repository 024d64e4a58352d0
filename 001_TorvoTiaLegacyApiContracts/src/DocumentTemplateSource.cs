/*
 * Immutable records for a template snapshot: the source it was resolved from, with its model,
 * adapter and database versions, and the templates it holds.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Çözümlenen model kökü ve şablon sürüm adaptör (contract) sürümü.</summary>
public sealed record DocumentTemplateSource(
    string ModelContext,
    string ModelRevision,
    string Id,
    string Revision,
    int AdapterContractVersion,
    string AdapterVersion,
    LegacyDatabaseVersion DatabaseVersion);

/// <summary>
/// Pairs one source with the templates resolved from it, kept in an immutable array.
/// </summary>
public sealed record DocumentTemplateSnapshot(
    DocumentTemplateSource Source,
    ImmutableArray<DocumentTemplateDescriptor> Templates);

/// <summary>
/// Each descriptor carries its hash and capability status, and Picture is left out of written JSON
/// when null.
/// </summary>
public sealed record DocumentTemplateDescriptor(
    string Id,
    string Revision,
    int ClassId,
    string Group,
    string DocumentType,
    string Engine,
    string Sha256,
    LegacyCapabilityStatus Status,
    DocumentTemplateContextSupport ContextSupport)
{
    /// <summary>DocumentSchedulerDocuments alanı olan şablonlar için resim bağlama.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WordPictureBinding? Picture { get; init; }
}
