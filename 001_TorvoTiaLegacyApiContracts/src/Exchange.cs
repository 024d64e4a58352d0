/*
 * Immutable records describe how a source document, pinned to a model context and revision, maps
 * onto a destination: one header object mapping plus line mappings, each pairing class ids, keys
 * and field attribute pairs.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangePublicationPin(string ModelContext, string ModelRevision);

public sealed record ExchangeFieldMapping(PublishedAttributeId Source, PublishedAttributeId Destination);

public sealed record ExchangeObjectMapping(
    int SourceClassId,
    int DestinationClassId,
    string SourceKey,
    string DestinationKey,
    System.Collections.Immutable.ImmutableArray<ExchangeFieldMapping> Fields);

/// <summary>
/// Reuses the object mapping shape for rows and adds source and destination parent attribute ids as
/// plain ints.
/// </summary>
public sealed record ExchangeLineMapping(
    ExchangeObjectMapping Row,
    int SourceParentAttributeId,
    int DestinationParentAttributeId);

public sealed record ExchangeMapping(
    ExchangePublicationPin Source,
    ExchangePublicationPin Destination,
    ExchangeObjectMapping Header,
    System.Collections.Immutable.ImmutableArray<ExchangeLineMapping> Lines);

/// <summary>
/// Groups source rows under a parent attribute.
/// </summary>
public sealed record ExchangeSourceLines(PublishedAttributeId ParentAttribute, System.Collections.Immutable.ImmutableArray<LegacyRecord> Rows);

public sealed record ExchangeSourceDocument(
    ExchangePublicationPin Publication,
    int ClassId,
    LegacyRecord Header,
    System.Collections.Immutable.ImmutableArray<ExchangeSourceLines> Lines);
