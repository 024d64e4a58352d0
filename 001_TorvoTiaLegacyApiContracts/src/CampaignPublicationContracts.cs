using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A campaign model and revision immutably pinned to one campaign and revision
/// within it; every detection and decision that references the model must name
/// exactly this pair.
/// </summary>
public sealed record CampaignPublicationPin(
    string ModelContext,
    string ModelRevision,
    string CampaignKey,
    string CampaignRevision);

/// <summary>
/// A pinned campaign plus the exactly-resolved recipient channel selectors its
/// audience boundary names.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ChannelKeys"/> is the audience-resolution boundary: each entry is
/// a recipient channel selector exactly resolved against the publication's
/// supplied participant refs before the boundary reaches this contract
/// (case/presence/compatibility authority belongs to the upstream channel
/// identity contract). Unresolved,
/// duplicate-after-normalisation, and otherwise ambiguous audience declarations
/// reject closed before this seam is built — there is no declaration-order or
/// first-match tie-break.
/// </para>
/// <para>
/// <see cref="DestinationConflictPolicy"/> is the closed-by-construction promotion of the old manifest
/// <c>unresolvedConflictPolicy</c> literal onto the modern side-effect seam:
/// absent, the invariant's injective truth is that no channel's manifest
/// original may also be that channel's destination — a colliding channel is a
/// validation rejection before any side effect, closed. Present, an operator
/// preference list ranks destinations by index first; with
/// <see cref="CampaignUnrankedDestinationConflict.FailClosed"/> an unranked
/// conflicting channel still closes the campaign, while
/// <see cref="CampaignUnrankedDestinationConflict.DeferUnresolvedFromSendList"/>
/// defers only the unranked colliding channels — the deferred set is
/// immutable, authenticated, auditable, reachable from the same
/// workflow-attributable records as a sent id and a published normalised file,
/// and no included channel silently fails.
/// </para>
/// </remarks>
public sealed record CampaignAudiencePublication(
    CampaignPublicationPin Pin,
    ImmutableArray<string> ChannelKeys)
{
    /// <summary>
    /// When the policy is null, the property is left out of the serialised JSON. Reading JSON that
    /// lacks it leaves the property null again, which is the absent case: any channel whose
    /// manifest original is also its destination is rejected before any side effect. A policy
    /// object that is present, even one with an empty preference list, is always written. Because
    /// the property is declared as an init property rather than a positional parameter, callers set
    /// it with an object initializer, and the record's deconstruction does not include it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CampaignDestinationConflictPolicy? DestinationConflictPolicy { get; init; }
}

/// <summary>
/// The operator-declared unranked-destination-conflict policy.
/// </summary>
/// <param name="PreferredRecipientKeys">
/// The operator's ordered destination preference by recipient-key index:
/// lower index is stronger. Entries are recipient keys exactly resolved
/// against the pinned campaign's audience the same way
/// <see cref="CampaignAudiencePublication.ChannelKeys"/> entries are. An empty
/// list declares fail-closed for every unranked conflicting channel.
/// </param>
/// <param name="UnrankedConflict">
/// What to do with a channel whose manifest original is also its destination
/// and that the preference list does not rank.
/// </param>
public sealed record CampaignDestinationConflictPolicy(
    ImmutableArray<string> PreferredRecipientKeys,
    CampaignUnrankedDestinationConflict UnrankedConflict);

/// <summary>
/// An exactly-resolved recipient (case-normalised recipient key, channel
/// selector) pair inside a campaign audience.
/// </summary>
public sealed record CampaignRecipientKey(string RecipientKey, string ChannelKey);
