/*
 * Records one field disagreement between a line's local and external records, with an optional
 * baseline value, an owner and a disposition.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeFieldConflict(
    ExchangeReconciliationKey DocumentKey,
    ExchangeReconciliationLineScope LineScope,
    ExchangeReconciliationKey LineKey,
    int? BaselineRecordId,
    int LocalRecordId,
    int ExternalRecordId,
    ExchangeReconciliationField Field,
    // Omitted from the wire when null, never emitted as null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LegacyValue? BaselineValue,
    LegacyValue LocalValue,
    LegacyValue ExternalValue,
    ExchangeFieldOwner? Owner,
    ExchangeConflictDisposition Disposition)
{
    /// <summary>
    /// Only the two review dispositions yield a value, taken from the local or external side; every
    /// other disposition gives null, so the property is left out of JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyValue? SuggestedValue =>
        Disposition switch
        {
            ExchangeConflictDisposition.ReviewProposedLocalValue => LocalValue,
            ExchangeConflictDisposition.ReviewProposedExternalValue => ExternalValue,
            _ => null
        };
}
