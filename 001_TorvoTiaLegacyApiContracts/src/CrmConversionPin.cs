/*
 * Plain immutable records: a class-and-record id pair, a scope pinning publication, database
 * version and adapter versions, and a source-key/receipt provenance pair.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public readonly record struct CrmConversionRecordRef(int ClassId, int RecordId);

public sealed record CrmConversionScope(
    ExchangePublicationPin Publication,
    LegacyDatabaseVersion DbVersion,
    int AdapterContractVersion,
    string AdapterVersion);

public sealed record CrmConversionProvenance(string SourceKey, string ReceiptId);
