/*
 * Checks a provider command, its declaration, retry bounds and a list of observations, and returns
 * either a receipt or a diagnostic, never both. Input checks run in a fixed order, and the first
 * failure returns a refusal with an issue, a code and a slash-separated path to the offending
 * input. Observations are then deduplicated, and their provider command ids and result keys are
 * compared to derive one outcome. That outcome, the bounds and the declaration's same-key replay
 * flag pick a proposal. A retry delay reaches the receipt only when the proposal is RetrySameKey.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Validation requires Unknown to carry at most a non-negative retry delay, Accepted a provider
/// command id only, and Confirmed both an id and a result key.
/// </summary>
public sealed record ProviderCommandObservation(
    ProviderCommandIdentity Command,
    string ObservationId,
    ProviderCommandOutcome Outcome,
    string? ProviderCommandId = null,
    string? ResultKey = null,
    int? RetryAfterSeconds = null);

/// <summary>
/// All three values must be non-negative; once Used reaches Limit, Accepted and Unknown outcomes
/// are sent to Quarantine.
/// </summary>
public sealed record ProviderCommandReviewBounds(
    int Used,
    int Limit,
    int MinimumRetryAfterSeconds);

public sealed record ProviderCommandReviewReceipt(
    ProviderCommandIdentity Command,
    ProviderCommandOutcome Outcome,
    ProviderCommandProposal Proposal,
    ProviderCommandReviewBounds Bounds,
    int? RetryAfterSeconds,
    ImmutableArray<ProviderCommandObservation> Evidence);

/// <summary>
/// Refuse fills only Diagnostic and a successful review fills only Receipt.
/// </summary>
public sealed record ProviderCommandReviewResult(
    ProviderCommandReviewReceipt? Receipt,
    ExchangeReconciliationDiagnostic? Diagnostic);

public static class ProviderCommandReview
{
    public static ProviderCommandReviewResult Review(
        ProviderCommandIdentity command,
        ProviderCommandDeclaration declaration,
        ProviderCommandReviewBounds bounds,
        ImmutableArray<ProviderCommandObservation> observations)
    {
        // The property pattern both rejects a null Profile or Publication and binds the
        // publication for ValidIdentity.
        if (command is null || command.Profile is not { Publication: { } publication } ||
            !ValidIdentity(command, publication))
            return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                "INVALID_PROVIDER_COMMAND", "/command");

        if (declaration is null || declaration.Capability is not { } capability)
            return Refuse(ExchangeReconciliationIssue.IncompleteInput,
                "MISSING_PROVIDER_CAPABILITY", "/declaration");
        if (declaration.Command != command)
            return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                "PROVIDER_DECLARATION_MISMATCH", "/declaration/command");
        if (capability.Status is not (LegacyCapabilityStatus.Supported
            or LegacyCapabilityStatus.ImplementedUnconfigured))
            return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                "PROVIDER_OPERATION_UNAVAILABLE", "/declaration/capability");
        if (!capability.Matches(capability.Status))
            return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                "INVALID_PROVIDER_CAPABILITY", "/declaration/capability");

        if (bounds is null || bounds.Used < 0 || bounds.Limit < 0 ||
            bounds.MinimumRetryAfterSeconds < 0)
            return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                "INVALID_PROVIDER_REVIEW_BOUNDS", "/bounds");

        // A default array is refused, but an empty one passes and yields an Unknown outcome with
        // no backoff, so the proposal is ReviewStatus or, with exhausted bounds, Quarantine.
        if (observations.IsDefault)
            return Refuse(ExchangeReconciliationIssue.IncompleteInput,
                "MISSING_PROVIDER_OBSERVATIONS", "/observations");

        var builder = ImmutableArray.CreateBuilder<ProviderCommandObservation>();
        // Record value equality lets an exact repeat be dropped silently, while the ordinal id set
        // flags a reused ObservationId with different content as a conflict.
        var exact = new HashSet<ProviderCommandObservation>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        string? mutationIdentity = null;
        string? resultIdentity = null;
        // Stays null until an Unknown observation is seen, which seeds it with the minimum; with
        // minimum 5 and retries 3 then 10, it goes Max(5,3)=5, then Max(5,10)=10.
        var backoff = default(int?);
        var changedDuplicate = false;

        for (var index = 0; index < observations.Length; index++)
        {
            var observation = observations[index];
            // One invalid observation refuses the whole review, even after earlier ones were
            // collected.
            if (observation is null || !ValidObservation(observation))
                return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                    "INVALID_PROVIDER_OBSERVATION", $"/observations/{index}");
            if (observation.Command != command)
                return Refuse(ExchangeReconciliationIssue.IncompatibleInput,
                    "PROVIDER_OBSERVATION_MISMATCH", $"/observations/{index}/command");
            if (!exact.Add(observation))
                continue;

            builder.Add(observation);
            if (!identifiers.Add(observation.ObservationId))
                changedDuplicate = true;

            if (observation.Outcome == ProviderCommandOutcome.Unknown)
            {
                backoff = Math.Max(backoff ?? bounds.MinimumRetryAfterSeconds,
                    observation.RetryAfterSeconds ?? 0);
                continue;
            }

            // Because && binds tighter than ||, either a different provider id or a different
            // non-null result key marks a conflict; Accepted id A then Confirmed id A key K is
            // consistent, while a later Confirmed id A key L conflicts.
            if (mutationIdentity is not null &&
                mutationIdentity != observation.ProviderCommandId ||
                resultIdentity is not null && observation.ResultKey is not null &&
                resultIdentity != observation.ResultKey)
                changedDuplicate = true;
            // The first non-null values become the reference, and later differing values are only
            // flagged above.
            mutationIdentity ??= observation.ProviderCommandId;
            resultIdentity ??= observation.ResultKey;
        }

        // Conflicting takes precedence, and any Confirmed observation makes the outcome Confirmed,
        // even alongside Unknown ones.
        var outcome = changedDuplicate
            ? ProviderCommandOutcome.Conflicting
            : resultIdentity is not null
                ? ProviderCommandOutcome.Confirmed
                : mutationIdentity is not null
                    ? ProviderCommandOutcome.Accepted
                    : ProviderCommandOutcome.Unknown;

        // RetrySameKey needs an Unknown outcome, at least one Unknown observation (non-null
        // backoff), room left in the bounds and a same-key replay guarantee; otherwise Accepted
        // and Unknown fall to ReviewStatus.
        var proposal = outcome switch
        {
            ProviderCommandOutcome.Conflicting => ProviderCommandProposal.Quarantine,
            ProviderCommandOutcome.Confirmed => ProviderCommandProposal.None,
            _ => bounds.Used >= bounds.Limit
                ? ProviderCommandProposal.Quarantine
                : outcome == ProviderCommandOutcome.Unknown && backoff is not null &&
                  declaration.SameKeyReplayGuaranteed
                    ? ProviderCommandProposal.RetrySameKey
                    : ProviderCommandProposal.ReviewStatus,
        };

        // Evidence keeps the deduplicated observations in input order.
        return new ProviderCommandReviewResult(
            new ProviderCommandReviewReceipt(
                command, outcome, proposal, bounds,
                proposal == ProviderCommandProposal.RetrySameKey ? backoff : null,
                builder.ToImmutable()), null);
    }

    private static bool ValidIdentity(
        ProviderCommandIdentity command, ExchangePublicationPin publication)
    {
        var profile = command.Profile;
        // Every listed token must pass OpaqueQueryToken.IsValid, and the adapter contract version
        // must equal the current one exactly.
        return OpaqueQueryToken.IsValid(publication.ModelContext) &&
               OpaqueQueryToken.IsValid(publication.ModelRevision) &&
               OpaqueQueryToken.IsValid(profile.ProviderKey) &&
               OpaqueQueryToken.IsValid(profile.ProfileKey) &&
               OpaqueQueryToken.IsValid(profile.ProfileRevision) &&
               OpaqueQueryToken.IsValid(profile.ProviderVersion) &&
               profile.AdapterContractVersion == ILegasyAdapter.CurrentContractVersion &&
               OpaqueQueryToken.IsValid(profile.AdapterVersion) &&
               OpaqueQueryToken.IsValid(profile.OperationId) &&
               OpaqueQueryToken.IsValid(command.ExternalKey) &&
               OpaqueQueryToken.IsValid(command.RequestKey);
    }

    /// <summary>
    /// Any outcome other than these three, including Conflicting, makes an incoming observation
    /// invalid.
    /// </summary>
    private static bool ValidObservation(ProviderCommandObservation observation) =>
        OpaqueQueryToken.IsValid(observation.ObservationId) && observation.Outcome switch
        {
            ProviderCommandOutcome.Unknown =>
                observation.ProviderCommandId is null && observation.ResultKey is null &&
                                   observation.RetryAfterSeconds is null or >= 0,
            ProviderCommandOutcome.Accepted =>
                OpaqueQueryToken.IsValid(observation.ProviderCommandId) &&
                observation.ResultKey is null && observation.RetryAfterSeconds is null,
            ProviderCommandOutcome.Confirmed =>
                OpaqueQueryToken.IsValid(observation.ProviderCommandId) &&
                OpaqueQueryToken.IsValid(observation.ResultKey) &&
                observation.RetryAfterSeconds is null,
            _ => false,
        };

    /// <summary>
    /// Receipt is left null so callers can tell a refusal by the presence of the diagnostic.
    /// </summary>
    private static ProviderCommandReviewResult Refuse(
        ExchangeReconciliationIssue issue, string code, string pointer) =>
        new(null,
            new ExchangeReconciliationDiagnostic(issue, code, pointer));
}
