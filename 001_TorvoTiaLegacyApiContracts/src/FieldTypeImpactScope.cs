/*
 * Record holding a publication pin, a published attribute id and a data snapshot revision.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record FieldTypeImpactScope(
    ExchangePublicationPin Publication,
    PublishedAttributeId Attribute,
    string DataSnapshotRevision);
