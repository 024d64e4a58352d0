/*
 * Immutable records for ERP fulfilment mapping: a profile pins a model publication and nests
 * quantity roles, each holding a document profile of header and line class ids, while coverage
 * pairs an order scope with a profile id, a revision and the expected documents.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpFulfilmentDocumentProfile(
    string Id,
    string Revision,
    int HeaderClassId,
    int LineClassId);

public sealed record ErpFulfilmentQuantityRoles(
    ErpFulfilmentDocumentProfile Document,
    int QuantityAttributeId,
    int UnitAttributeId);

public sealed record ErpFulfilmentDocumentRoles(
    ErpFulfilmentQuantityRoles Line,
    int OriginalDocumentAttributeId,
    int OriginalLineAttributeId,
    bool OriginalDocumentOnHeader = false);

public sealed record ErpFulfilmentProfile(
    ExchangePublicationPin Model,
    string Id,
    string Revision,
    ErpFulfilmentQuantityRoles Order,
    System.Collections.Immutable.ImmutableArray<ErpFulfilmentDocumentRoles> Fulfilments);

/// <summary>
/// Records compare by value, so two ids with the same header class id and record id are equal.
/// </summary>
public sealed record ErpFulfilmentDocumentId(int HeaderClassId, int RecordId);

public sealed record ErpFulfilmentCoverage(
    ErpDocumentScope Order,
    string ProfileId,
    string ProfileRevision,
    System.Collections.Immutable.ImmutableArray<ErpFulfilmentDocumentId> ExpectedDocuments);
