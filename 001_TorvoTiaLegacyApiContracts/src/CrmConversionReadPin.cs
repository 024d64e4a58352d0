namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Snapshot-consistent fingerprint of every input the proof depends on.
/// </summary>
public sealed record CrmConversionReadPin(
    CrmConversionScope Scope,
    string MappingKey,
    string MappingRevision,
    CrmConversionRecordRef Lead,
    CrmConversionProvenance Provenance,
    string ReceiptRevision,
    string BeforeRevision,
    string AfterRevision);
