/*
 * Immutable records describing duplicate checks: a policy bundles rules made of typed attribute
 * fields, projections carry each record's values in an int-keyed dictionary, and a review reports
 * compared pairs with the rules they matched plus a status for each record.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmDuplicateField(int AttributeId, LegacyFieldType Type);

public sealed record CrmDuplicateRule(string Id, ImmutableArray<CrmDuplicateField> Fields);

public sealed record CrmDuplicatePolicy(
    ExchangePublicationPin Publication,
    int ClassId,
    string Revision,
    ImmutableArray<CrmDuplicateRule> Rules);

public sealed record CrmDuplicateProjection(
    CrmDuplicateScope Scope,
    int RecordId,
    ImmutableDictionary<int, LegacyValue> Values);

public sealed record CrmDuplicatePair(
    int FirstRecordId,
    int SecondRecordId,
    CrmDuplicatePairStatus Status,
    ImmutableArray<CrmDuplicateRule> MatchingRules);

/// <summary>
/// Incomplete rules are listed here by their string Id, whereas a pair carries the full rule
/// records it matched.
/// </summary>
public sealed record CrmDuplicateRecordReview(
    int RecordId,
    CrmDuplicateRecordStatus Status,
    ImmutableArray<string> IncompleteRuleIds);

public sealed record CrmDuplicateReview(
    CrmDuplicateScope Scope,
    ImmutableArray<CrmDuplicatePair> Pairs,
    ImmutableArray<CrmDuplicateRecordReview> Records);
