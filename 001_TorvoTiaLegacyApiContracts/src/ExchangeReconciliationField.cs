/*
 * Records that carry the result of comparing a source and a destination exchange snapshot. A
 * report holds both snapshot pins, summary counts and a list of differences. Each difference names
 * a document key and a line key, and lists per-field value mismatches that pair a source attribute
 * with a destination attribute.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeReconciliationField(
    PublishedAttributeId Source,
    string SourceName,
    PublishedAttributeId Destination,
    string DestinationName,
    LegacyFieldType Type);

public sealed record ExchangeReconciliationValueDifference(
    ExchangeReconciliationField Field,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LegacyValue? SourceValue,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LegacyValue? DestinationValue);

public sealed record ExchangeDifference(
    ExchangeDifferenceKind Kind,
    ExchangeReconciliationKey DocumentKey,
    ExchangeReconciliationLineScope LineScope,
    ExchangeReconciliationKey LineKey,
    int? SourceRecordId,
    int? DestinationRecordId,
    ImmutableArray<ExchangeReconciliationValueDifference> Values,
    string SuggestedAction);

public sealed record ExchangeReconciliationSummary(
    int MissingDocuments,
    int AdditionalDocuments,
    int MissingLines,
    int AdditionalLines,
    long DifferingValues);

public sealed record ExchangeReconciliationReport(
    string RunId,
    string MappingRevision,
    ExchangeSnapshotPin Source,
    ExchangeSnapshotPin Destination,
    ExchangeReconciliationSummary Summary,
    ImmutableArray<ExchangeDifference> Differences)
{
    /// <summary>
    /// Computed rather than taken as a constructor parameter, so every report carries 1 however it
    /// was built.
    /// </summary>
    public int FormatVersion => 1;
}
