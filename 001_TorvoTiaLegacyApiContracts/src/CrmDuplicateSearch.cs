/*
 * Checks that a duplicate-search request is bound to one published class and rules revision, then
 * finds record pairs that share all of a rule's field values. Search validates the scope, policy
 * and projections in that order, normalises rules and record values so the output does not depend
 * on input order, groups records per rule through GroupRecords, and then rates each pair and
 * record. Every failure returns through Reject as a result with no review and one diagnostic.
 * RecordEvidence holds per-record values, peer counts and incomplete rule ids that each later
 * stage reads and updates.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Names the first failed check and, where known, the record and attribute it concerns.
/// </summary>
public sealed record CrmDuplicateDiagnostic(CrmDuplicateSearchIssue Issue, int? RecordId = null, int? AttributeId = null);

/// <summary>
/// Search fills exactly one side: a review with a null diagnostic on success, or a null review with
/// a diagnostic from Reject.
/// </summary>
public sealed record CrmDuplicateSearchResult(CrmDuplicateReview? Review, CrmDuplicateDiagnostic? Diagnostic);

public static class CrmDuplicateSearch
{
    public const int MaxRecords = 2048;
    public const int MaxRules = 16;
    public const int MaxFieldsPerRule = 8;
    public const int MaxValueLength = 512;
    /// <summary>
    /// Counts rule hits, not distinct pairs: a pair matched by two rules uses two units of this
    /// budget.
    /// </summary>
    public const int MaxPairRuleHits = 16384;
    /// <summary>
    /// Keys are equal when they are the same array or hold equal values in the same order, and the
    /// hash mixes every element in order, so rules with the same values group together.
    /// </summary>
    private static readonly EqualityComparer<LegacyValue[]> KeyComparer = EqualityComparer<LegacyValue[]>.Create(
        (left, right) => left == right || left is not null && right is not null && left.AsSpan().SequenceEqual(right),
        values =>
        {
            var hash = new HashCode();
            foreach (var value in values) { hash.Add(value); }
            return hash.ToHashCode();
        });

    public static CrmDuplicateSearchResult Search(
        SavedFilterPublication publication,
        CrmDuplicateScope scope,
        CrmDuplicatePolicy policy,
        ImmutableArray<CrmDuplicateProjection> projections)
    {
        // The scope needs a nonzero class, a publication pin, and valid model, rules and snapshot
        // tokens before anything else is compared.
        if (scope is null || scope.ClassId == 0 || scope.Publication is not { } publicationPin
            || !OpaqueQueryToken.IsValid(publicationPin.ModelContext) || !OpaqueQueryToken.IsValid(publicationPin.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.RulesRevision) || !OpaqueQueryToken.IsValid(scope.SnapshotRevision))
        {
            return Reject(CrmDuplicateSearchIssue.InvalidScope);
        }
        // The pin derived from the supplied publication must equal the pin the scope was created
        // for.
        if (ExchangeFieldProjection.PublicationPin(publication) != publicationPin)
        {
            return Reject(CrmDuplicateSearchIssue.PublicationMismatch);
        }

        // The policy must target the same publication, class and rules revision as the scope.
        if (policy is null || policy.Publication != publicationPin || policy.ClassId != scope.ClassId || policy.Revision != scope.RulesRevision)
        {
            return Reject(CrmDuplicateSearchIssue.PolicyMismatch);
        }
        // Only a default array is rejected; an empty projection list passes and yields a review
        // with no pairs and no records.
        if (projections.IsDefault) { return Reject(CrmDuplicateSearchIssue.MissingProjections); }
        if (policy.Rules.IsDefaultOrEmpty) { return Reject(CrmDuplicateSearchIssue.InvalidRules); }
        if (projections.Length > MaxRecords || policy.Rules.Length > MaxRules) { return Reject(CrmDuplicateSearchIssue.LimitExceeded); }

        // Duplicate searches must bind to the caller's current published model
        // snapshot.
        if (policy.Rules.Any(rule => rule is null)) { return Reject(CrmDuplicateSearchIssue.InvalidRules); }
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            publication?.Model,
            PublishedModelEvidenceSource.CurrentModel,
            []);
        if (index is null)
        {
            return Reject(CrmDuplicateSearchIssue.InvalidPublication);
        }
        if (!index.Classes.ContainsKey(scope.ClassId))
        {
            return Reject(CrmDuplicateSearchIssue.ClassNotPublished);
        }

        // Ordinal ordering of rule ids makes each pair's matched rules and each record's
        // incomplete rule ids come out in a stable order, and puts equal ids next to each other
        // for the check below.
        CrmDuplicateRule[] rules = [.. policy.Rules.OrderBy(rule => rule.Id, StringComparer.Ordinal)];
        var referencedFields = new SortedDictionary<int, ClassField>();
        for (var ruleIndex = 0; ruleIndex < rules.Length; ruleIndex++)
        {
            var rule = rules[ruleIndex];
            if (!OpaqueQueryToken.IsValid(rule.Id) || ruleIndex + 1 < rules.Length && rule.Id == rules[ruleIndex + 1].Id
                || rule.Fields.IsDefaultOrEmpty) { return Reject(CrmDuplicateSearchIssue.InvalidRules); }
            if (rule.Fields.Length > MaxFieldsPerRule) { return Reject(CrmDuplicateSearchIssue.LimitExceeded); }
            if (rule.Fields.Any(field => field is null)) { return Reject(CrmDuplicateSearchIssue.InvalidRules); }
            // Policy equality is order-insensitive, but every retained rule,
            // projection, counter, and pair set must be byte-for-byte equal
            // independent of the caller's incidental field order.
            var fields = ImmutableArray.ToImmutableArray(rule.Fields
                .OrderBy(field => field.AttributeId)
                .ThenBy(field => field.Type));
            var seenAttributes = new HashSet<int>();
            foreach (var field in fields)
            {
                // Rejects an attribute repeated within one rule, an attribute the published class
                // does not have, or a field whose declared type differs from the published one.
                if (!seenAttributes.Add(field.AttributeId) || !index.Fields.TryGetValue(new PublishedAttributeId(scope.ClassId, field.AttributeId), out var classField) || field.Type != classField.Type) { return Reject(CrmDuplicateSearchIssue.IncompatibleFieldValue, attributeId: field.AttributeId); }
                // Builds the union of attributes over all rules, so each record reads only the
                // values some rule can use.
                referencedFields.TryAdd(field.AttributeId, classField);
            }
            // The stored rule carries the sorted fields, and the pairs report these normalised
            // rules.
            rules[ruleIndex] = rule with { Fields = fields };
        }

        if (projections.Any(row => row is null)) { return Reject(CrmDuplicateSearchIssue.InvalidRecord); }
        var records = new SortedDictionary<int, RecordEvidence>();
        // Sorting by record id makes duplicate ids adjacent and makes every group list ascending,
        // which the pair keys below rely on.
        CrmDuplicateProjection[] ordered = [.. projections.OrderBy(row => row.RecordId)];
        for (var projectionIndex = 0; projectionIndex < ordered.Length; projectionIndex++)
        {
            var projection = ordered[projectionIndex];
            if (projectionIndex + 1 < ordered.Length && projection.RecordId == ordered[projectionIndex + 1].RecordId)
            {
                return Reject(CrmDuplicateSearchIssue.AmbiguousRecordIdentity, projection.RecordId);
            }
            if (projection.Scope != scope) { return Reject(CrmDuplicateSearchIssue.ProjectionScopeMismatch, projection.RecordId); }
            if (projection.RecordId == 0 || projection.Values is null) { return Reject(CrmDuplicateSearchIssue.InvalidRecord, projection.RecordId); }
            var evidence = new RecordEvidence();
            foreach (var (attributeId, field) in referencedFields)
            {
                // A value counts only when the key stored in the projection is the same id that
                // was requested and the value is not null; otherwise the attribute is treated as
                // absent.
                if (projection.Values.TryGetKey(attributeId, out var actualId) && actualId == attributeId
                    && projection.Values.TryGetValue(attributeId, out var value) && !value.IsNull)
                {
                    var text = value.GetString();
                    if (text is not null && text.Length > MaxValueLength)
                    {
                        return Reject(CrmDuplicateSearchIssue.LimitExceeded, projection.RecordId, attributeId);
                    }
                    if (!ExchangeFieldProjection.MatchesField(field, value))
                    {
                        return Reject(CrmDuplicateSearchIssue.IncompatibleFieldValue, projection.RecordId, attributeId);
                    }
                    // Blank or whitespace-only text is dropped, so such a record becomes
                    // incomplete for every rule using that field rather than matching other blank
                    // records.
                    if (field.Type != LegacyFieldType.Text || !string.IsNullOrWhiteSpace(value.GetString()))
                    {
                        // Decimals are stored in canonical form, so "01.50" and "1.5" produce the
                        // same key.
                        evidence.Values[attributeId] = field.Type == LegacyFieldType.Decimal ? DecimalKey(value.GetString()!) : value;
                    }
                }
            }
            records.Add(projection.RecordId, evidence);
        }

        // Left is always the smaller record id, because groups list ids in ascending order.
        var pairsToAnalyse = new Dictionary<(int Left, int Right), List<CrmDuplicateRule>>();
        var remainingPairHits = MaxPairRuleHits;
        foreach (var rule in rules)
        {
            foreach (var group in GroupRecords(records, rule).Values)
            {
                // A group of n records adds n(n-1)/2 pairs; with 2048 records at most this product
                // stays within int range.
                remainingPairHits -= group.Count * (group.Count - 1) / 2;
                if (remainingPairHits < 0)
                {
                    return Reject(CrmDuplicateSearchIssue.LimitExceeded);
                }
                for (var left = 0; left < group.Count; left++)
                {
                    for (var right = left + 1; right < group.Count; right++)
                    {
                        var key = (group[left], group[right]);
                        if (!pairsToAnalyse.TryGetValue(key, out var matchedRules))
                        {
                            pairsToAnalyse.Add(key, matchedRules = []);
                            // Peer counts rise only the first time a pair appears, so a pair
                            // matched by several rules counts once for each record.
                            records[key.Item1].PeerCount++;
                            records[key.Item2].PeerCount++;
                        }
                        matchedRules.Add(rule);
                    }
                }
            }
        }

        // Capacity equals the final count, which MoveToImmutable requires.
        var pairs = ImmutableArray.CreateBuilder<CrmDuplicatePair>(pairsToAnalyse.Count);
        foreach (var ((left, right), matchedRules) in pairsToAnalyse.OrderBy(pair => pair.Key.Left).ThenBy(pair => pair.Key.Right))
        {
            // Ambiguity is judged only after every rule has run. For example, if records 1, 2 and
            // 3 share a key, each has two peers, so all three pairs are Ambiguous, while a lone
            // pair 4 and 5 stays Candidate.
            var ambiguous = records[left].PeerCount > 1 || records[right].PeerCount > 1;
            if (ambiguous)
            {
                // A record with a single peer still becomes Ambiguous when that peer has other
                // pairs.
                records[left].HasAmbiguousPair = true;
                records[right].HasAmbiguousPair = true;
            }
            pairs.Add(new CrmDuplicatePair(left, right,
                ambiguous ? CrmDuplicatePairStatus.Ambiguous : CrmDuplicatePairStatus.Candidate,
                [.. matchedRules]));
        }

        // Reviews come out in ascending record id, one for every accepted projection.
        var recordReviews = ImmutableArray.Create(records
            .Select(entry => entry.Value.Review(entry.Key))
            .ToArray());
        return new CrmDuplicateSearchResult(new CrmDuplicateReview(scope, pairs.MoveToImmutable(), recordReviews), null);
    }

    /// <summary>
    /// Mutable per-record state that is filled while projections are read, then updated by
    /// GroupRecords and by the pair loops.
    /// </summary>
    private sealed class RecordEvidence
    {
        public Dictionary<int, LegacyValue> Values { get; } = [];
        public List<string> IncompleteRuleIds { get; } = [];
        public int PeerCount { get; set; }
        public bool HasAmbiguousPair { get; set; }
        public CrmDuplicateRecordReview Review(int recordId)
        {
            // Statuses rank Ambiguous, then Candidate, then MissingEvidence, then NoMatch.
            CrmDuplicateRecordStatus status =
                HasAmbiguousPair ? CrmDuplicateRecordStatus.Ambiguous :
                PeerCount > 0 ? CrmDuplicateRecordStatus.Candidate :
                IncompleteRuleIds.Count > 0 ? CrmDuplicateRecordStatus.MissingEvidence :
                CrmDuplicateRecordStatus.NoMatch;
            // The incomplete rule ids are copied into the review in ordinal rule id order.
            return new(recordId, status, [.. IncompleteRuleIds]);
        }
    }

    private static Dictionary<LegacyValue[], List<int>> GroupRecords(SortedDictionary<int, RecordEvidence> records, CrmDuplicateRule rule)
    {
        var groups = new Dictionary<LegacyValue[], List<int>>(KeyComparer);
        foreach (var (recordId, evidence) in records)
        {
            // One slot per rule field, in the rule's sorted field order, so equal keys line up
            // element by element.
            var key = new LegacyValue[rule.Fields.Length];
            for (var index = 0; index < key.Length; index++)
            {
                // An attribute the record lacks leaves its slot at its default value, and the
                // IsNull test below examines each slot.
                evidence.Values.TryGetValue(rule.Fields[index].AttributeId, out key[index]);
            }
            // A record missing any field of the rule takes no part in that rule's groups and lists
            // the rule as incomplete. Its review shows MissingEvidence only if no pair matched it.
            if (key.Any(value => value.IsNull)) { evidence.IncompleteRuleIds.Add(rule.Id); continue; }
            // Records with the same key share one list, so only groups with two or more ids
            // produce pairs.
            if (!groups.TryGetValue(key, out var recordIds)) { groups.Add(key, recordIds = []); }
            recordIds.Add(recordId);
        }
        return groups;
    }

    // Legacy values retain user decimal forms such as `1.0` and `1`. A
    // duplicate key must identify numeric equality; leading zero units and
    // trailing fractional zeros make no legacy semantic difference.
    private static LegacyValue DecimalKey(string value)
    {
        // Worked example: "-007.500" sets the sign, leaves whole "7" and fraction "5", and yields
        // "-7.5"; ".5" becomes "0.5" and "1." becomes "1".
        var span = value.AsSpan();
        var negative = span[0] == '-';
        if (negative) { span = span[1..]; }
        var dot = span.IndexOf('.');
        var whole = (dot < 0 ? span : span[..dot]).TrimStart('0');
        var fraction = dot < 0 ? [] : span[(dot + 1)..].TrimEnd('0');
        // An all-zero input such as "-0.00" returns "0", so zero carries no sign.
        if (whole.IsEmpty && fraction.IsEmpty) { return LegacyValue.FromText("0"); }
        if (whole.IsEmpty) { whole = "0".AsSpan(); }
        return LegacyValue.FromText($"{(negative ? "-" : "")}{whole}{(fraction.IsEmpty ? "" : ".")}{fraction}");
    }

    private static CrmDuplicateSearchResult Reject(CrmDuplicateSearchIssue issue, int? recordId = null, int? attributeId = null)
    {
        // The result has no review, and the diagnostic carries the issue with the optional record
        // and attribute ids.
        return new(null, new(issue, recordId, attributeId));
    }
}
