/*
 * Builds a no-send audience preview. It validates the publication, the destination-conflict policy
 * and the request in a fixed order, and the first failure returns a diagnostic. Candidate pairs
 * from all selections are counted per selection key. Each pair is then checked against explicit
 * exclusions and at most one eligibility entry, and its exclusion reasons go into a sorted set.
 * Reason-free pairs that share a destination group are resolved by the policy, and each losing
 * pair records the pair retained for that destination. The report lists pairs ordinally, with
 * counts taken from the same maps.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// No-send audience preview of one pinned campaign: deduplicates the selected candidates, applies
/// explicit exclusions, eligibility evidence and the destination-conflict policy, and reports the
/// audience with every excluded pair and its reasons. The first malformed input returns a single
/// diagnostic and no report.
/// </summary>
public static class CampaignAudiencePreview
{
    /// <param name="channelKey">When given, every candidate must be on this recipient channel.</param>
    public static CampaignAudiencePreviewResult Preview(
        CampaignAudiencePublication? publication,
        CampaignAudiencePreviewRequest? request,
        string? channelKey = null)
    {
        // A default ChannelKeys array is rejected before Any runs, since enumerating a default
        // ImmutableArray throws.
        if (publication?.Pin is not { } pin || publication.ChannelKeys.IsDefault ||
            publication.ChannelKeys.Any(key => !OpaqueQueryToken.IsValid(key)))
            return Reject("INVALID_PUBLICATION", "/publication");
        var policy = publication.DestinationConflictPolicy;
        // A policy is optional. When one is given, a key's index in PreferredRecipientKeys is its
        // rank later, so the list must be non-default, valid and free of ordinal duplicates, and
        // UnrankedConflict must be a defined member.
        if (policy is not null && (policy.PreferredRecipientKeys.IsDefault || !Enum.IsDefined(policy.UnrankedConflict) ||
            policy.PreferredRecipientKeys.Any(key => !OpaqueQueryToken.IsValid(key)) ||
            policy.PreferredRecipientKeys.Distinct(StringComparer.Ordinal).Count() != policy.PreferredRecipientKeys.Length))
            return Reject("INVALID_DESTINATION_POLICY", "/publication/destinationConflictPolicy");
        if (request is null || request.Selections.IsDefault || request.Exclusions.IsDefault)
            return Reject("INVALID_PREVIEW_REQUEST", "/request");
        if (request.Publication != pin) return Reject("PUBLICATION_MISMATCH", "/request/publication");
        // The optional channel is checked against the published keys before any candidate is
        // compared with it.
        if (channelKey is not null && !publication.ChannelKeys.Contains(channelKey, StringComparer.Ordinal))
            return Reject("CHANNEL_NOT_IN_AUDIENCE", "/request/scope/channel");
        if (request.Eligibility is not { } snapshot || snapshot.Entries.IsDefault)
            return Reject("MISSING_ELIGIBILITY_SNAPSHOT", "/request/eligibility");
        if (snapshot.Publication != pin) return Reject("ELIGIBILITY_SCOPE_MISMATCH", "/request/eligibility/publication");

        // Candidates keep their first-seen order only until the report sorts them ordinally.
        var occurrences = new Dictionary<CampaignRecipientKey, Dictionary<string, long>>();
        // This counts every occurrence, including repeats within and across selections. For
        // example, one pair listed twice in selection A and once in B adds 3 here but only one key
        // to occurrences.
        long candidateOccurrences = 0;
        for (var i = 0; i < request.Selections.Length; i++)
        {
            if (request.Selections[i] is not { } selection || !OpaqueQueryToken.IsValid(selection.SelectionKey) ||
                selection.Candidates.IsDefault)
                return Reject("INVALID_SELECTION", $"/request/selections/{i}");
            for (var j = 0; j < selection.Candidates.Length; j++)
            {
                var candidate = selection.Candidates[j];
                // Validation runs before the channel test, so a null candidate never has its
                // ChannelKey read.
                if (!IsValid(candidate)) return Reject("INVALID_CANDIDATE", $"/request/selections/{i}/candidates/{j}");
                // The publication's channel keys are the audience boundary.
                if (!publication.ChannelKeys.Contains(candidate.ChannelKey, StringComparer.Ordinal) ||
                    channelKey is not null && candidate.ChannelKey != channelKey)
                    return Reject("CANDIDATE_CHANNEL_NOT_PUBLISHED", $"/request/selections/{i}/candidates/{j}/channelKey");
                // Pairs are keyed by CampaignRecipientKey equality, so repeated pairs collapse
                // into one entry whose inner map counts hits per selection key.
                if (!occurrences.TryGetValue(candidate, out var bySelection))
                    occurrences.Add(candidate, bySelection = new Dictionary<string, long>(StringComparer.Ordinal));
                // GetValueOrDefault yields 0 on a first hit, so counts start at 1. In the example
                // above this gives A=2 and B=1.
                bySelection[selection.SelectionKey] = bySelection.GetValueOrDefault(selection.SelectionKey) + 1;
                candidateOccurrences++;
            }
        }

        var exclusions = new Dictionary<CampaignRecipientKey, SortedSet<string>>();
        for (var i = 0; i < request.Exclusions.Length; i++)
        {
            if (request.Exclusions[i] is not { } exclusion || !IsValid(exclusion.Recipient) ||
                !OpaqueQueryToken.IsValid(exclusion.ReasonKey))
                return Reject("INVALID_EXCLUSION", $"/request/exclusions/{i}");
            // Repeated exclusions of one pair merge their reason keys into an ordinal set, which
            // drops duplicates. Exclusions of pairs that were never selected pass validation but
            // have no effect, because reasons exist only for selected pairs.
            if (!exclusions.TryGetValue(exclusion.Recipient, out var keys))
                exclusions.Add(exclusion.Recipient, keys = new SortedSet<string>(StringComparer.Ordinal));
            keys.Add(exclusion.ReasonKey);
        }

        var eligibility = new Dictionary<CampaignRecipientKey, CampaignEligibility>();
        for (var i = 0; i < snapshot.Entries.Length; i++)
        {
            if (snapshot.Entries[i] is not { } entry || !IsValid(entry.Recipient) || !OpaqueQueryToken.IsValid(entry.EvidenceKey))
                return Reject("INVALID_ELIGIBILITY_EVIDENCE", $"/request/eligibility/entries/{i}");
            // One entry per recipient, so evidence never depends on entry order.
            if (!eligibility.TryAdd(entry.Recipient, entry))
                return Reject("AMBIGUOUS_ELIGIBILITY_EVIDENCE", $"/request/eligibility/entries/{i}");
        }

        // Every selected pair starts with an empty set, and a set that is still empty at the end
        // puts the pair in the audience.
        var reasons = occurrences.Keys.ToDictionary(static candidate => candidate, static _ => new SortedSet<CampaignAudienceExclusionReason>());
        foreach (var (candidate, found) in reasons)
        {
            // An explicit exclusion does not stop evaluation, so the pair still collects any
            // eligibility reasons.
            if (exclusions.ContainsKey(candidate)) found.Add(CampaignAudienceExclusionReason.ExplicitExclusion);
            if (!eligibility.TryGetValue(candidate, out var entry))
            {
                // Without an entry no other evidence can be read, so this is the pair's only
                // eligibility reason.
                found.Add(CampaignAudienceExclusionReason.MissingEligibilityEvidence);
                continue;
            }
            // These nullable flags have three states: null adds a missing-evidence reason, false
            // adds a denial or invalidity reason, and true adds nothing.
            if (entry.ConsentConfirmed is null) found.Add(CampaignAudienceExclusionReason.MissingConsentEvidence);
            else if (entry.ConsentConfirmed == false) found.Add(CampaignAudienceExclusionReason.ConsentDenied);
            if (entry.DestinationValid is null) found.Add(CampaignAudienceExclusionReason.MissingDestinationEvidence);
            else if (entry.DestinationValid == false) found.Add(CampaignAudienceExclusionReason.InvalidDestination);
            // With a declared policy every otherwise eligible pair needs destination-group evidence.
            if (policy is not null && found.Count == 0)
            {
                // Guid.Empty counts as invalid group evidence rather than as a group.
                if (entry.DestinationGroupKey is null) found.Add(CampaignAudienceExclusionReason.MissingDestinationGroupEvidence);
                else if (entry.DestinationGroupKey == Guid.Empty) found.Add(CampaignAudienceExclusionReason.InvalidDestinationGroupEvidence);
            }
        }

        // Eligible pairs that share one destination: a declared preference ranks them; otherwise
        // the unranked policy decides, and without a policy every colliding pair is excluded.
        var retainedFor = new Dictionary<CampaignRecipientKey, CampaignRecipientKey?>();
        // Only reason-free pairs with a group key take part, even without a policy. Groups of one
        // are dropped, so a lone pair in a group is never touched.
        var groups = reasons.Where(row => row.Value.Count == 0 && eligibility[row.Key].DestinationGroupKey is not null)
            .GroupBy(row => eligibility[row.Key].DestinationGroupKey!.Value, row => row.Key)
            .Where(static group => group.Count() > 1);
        foreach (var group in groups)
        {
            // Sorting makes members[0] the ordinal winner and keeps the result independent of
            // dictionary order.
            var members = group.OrderBy(static key => key.RecipientKey, StringComparer.Ordinal)
                .ThenBy(static key => key.ChannelKey, StringComparer.Ordinal).ToArray();
            CampaignRecipientKey? retained = null;
            if (policy is not null)
            {
                // Recipients missing from the preferred list get index -1 and are filtered out,
                // and the lowest index wins. For example, with preferences [r2, r1] and members
                // r1/email and r2/sms, the ranks are 1 and 0, so r2/sms is retained.
                var ranked = members.Select(key => (Key: key, Rank: policy.PreferredRecipientKeys.IndexOf(key.RecipientKey)))
                    .Where(static row => row.Rank >= 0).OrderBy(static row => row.Rank).ToArray();
                // Two channels of one preferred recipient tie, and a tie is not a preference.
                if (ranked.Length > 0 && (ranked.Length == 1 || ranked[1].Rank != ranked[0].Rank)) retained = ranked[0].Key;
                else if (ranked.Length == 0 && policy.UnrankedConflict == CampaignUnrankedDestinationConflict.PreferOrdinalRecipientKey)
                    retained = members[0];
            }
            // When retained is null, every member is excluded and records a null retained pair.
            foreach (var member in members.Where(member => member != retained))
            {
                reasons[member].Add(CampaignAudienceExclusionReason.SharedDestinationConflict);
                // The winning pair, or null, is reported as RetainedForDestination on each
                // excluded member.
                retainedFor[member] = retained;
            }
        }

        // The final order is ordinal by recipient key, then by channel key.
        var ordered = occurrences.Keys.OrderBy(static key => key.RecipientKey, StringComparer.Ordinal)
            .ThenBy(static key => key.ChannelKey, StringComparer.Ordinal).ToArray();
        var audience = ordered.Where(key => reasons[key].Count == 0).ToImmutableArray();
        // Each excluded row carries its per-selection counts sorted by key, a duplicate count
        // equal to total occurrences minus one (A=2 and B=1 give 2), its reasons, its explicit
        // reason keys and its evidence key when an entry exists.
        var excluded = ordered.Where(key => reasons[key].Count > 0).Select(key => new CampaignAudienceExcludedCandidate(
                key,
                occurrences[key].OrderBy(static row => row.Key, StringComparer.Ordinal)
                    .Select(static row => new CampaignAudienceSelectionCount(row.Key, row.Value)).ToImmutableArray(),
                occurrences[key].Values.Sum() - 1,
                [.. reasons[key]],
                exclusions.TryGetValue(key, out var keys) ? [.. keys] : [],
                eligibility.GetValueOrDefault(key)?.EvidenceKey)
            { RetainedForDestination = retainedFor.GetValueOrDefault(key) })
            .ToImmutableArray();
        // Duplicates are all occurrences minus distinct pairs, so 5 occurrences over 3 pairs give
        // 2. The policy counters are null rather than zero when no policy is declared.
        var counts = new CampaignAudienceCounts(
            candidateOccurrences, occurrences.Count, audience.Length, excluded.Length, candidateOccurrences - occurrences.Count)
        {
            DestinationConflictExcludedPairs = policy is null ? null
                : excluded.Count(static row => row.Reasons.Contains(CampaignAudienceExclusionReason.SharedDestinationConflict)),
            DestinationGroupEvidenceExcludedPairs = policy is null ? null
                : excluded.Count(static row => row.Reasons.Any(static reason => reason is CampaignAudienceExclusionReason.MissingDestinationGroupEvidence
                    or CampaignAudienceExclusionReason.InvalidDestinationGroupEvidence))
        };
        // A successful result carries a report and a null diagnostic, which is the inverse of
        // Reject.
        return new CampaignAudiencePreviewResult(new CampaignAudiencePreviewReport(pin, counts, audience, excluded), null);
    }

    /// <summary>
    /// The same check serves candidates, exclusions and eligibility entries: a null key or an
    /// invalid token in either part fails it.
    /// </summary>
    private static bool IsValid(CampaignRecipientKey? key) =>
        key is not null && OpaqueQueryToken.IsValid(key.RecipientKey) && OpaqueQueryToken.IsValid(key.ChannelKey);

    /// <summary>
    /// Pointers name the first failing element by path and array index, and no report is built.
    /// </summary>
    private static CampaignAudiencePreviewResult Reject(string code, string pointer) =>
        new(null, new CampaignAudiencePreviewDiagnostic(code, pointer));
}
