using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CampaignPreparationTransition(
    long Revision,
    string OperationKey,
    DateTimeOffset At,
    CampaignPreparationAction Action,
    CampaignPreparationStatus Status,
    DateTimeOffset? PlannedFor,
    long PreviewRevision);

/// <summary>
/// Immutable; each accepted command returns a new state and leaves the input unchanged.
/// </summary>
public sealed class CampaignPreparationState
{
    internal CampaignPreparationState(
        Guid preparationId,
        CampaignAudiencePublication publication,
        ImmutableArray<CampaignAudienceSelection> selections,
        ImmutableArray<CampaignAudienceExclusion> exclusions,
        ImmutableArray<CampaignPreparationTransition> transitions,
        ImmutableArray<CampaignPreparationReview> reviews)
    {
        PreparationId = preparationId;
        Publication = publication;
        Selections = selections;
        Exclusions = exclusions;
        Transitions = transitions;
        Reviews = reviews;
    }

    public Guid PreparationId { get; }
    public CampaignAudiencePublication Publication { get; }
    public ImmutableArray<CampaignAudienceSelection> Selections { get; }
    public ImmutableArray<CampaignAudienceExclusion> Exclusions { get; }
    public ImmutableArray<CampaignPreparationTransition> Transitions { get; }
    public ImmutableArray<CampaignPreparationReview> Reviews { get; }
    /// <summary>
    /// Revision, Status, PlannedFor and CurrentPreview read the last entries. Open always seeds one
    /// transition and one review, and Apply only appends, so these arrays are never empty here.
    /// </summary>
    public long Revision => Transitions[^1].Revision;
    public CampaignPreparationStatus Status => Transitions[^1].Status;
    public DateTimeOffset? PlannedFor => Transitions[^1].PlannedFor;
    public CampaignPreparationReview CurrentPreview => Reviews[^1];
}

/// <summary>
/// Every path in CampaignPreparation sets exactly one of State or Diagnostic.
/// </summary>
public sealed record CampaignPreparationResult(
    CampaignPreparationState? State,
    CampaignAudiencePreviewDiagnostic? Diagnostic);

public static class CampaignPreparation
{
    public static CampaignPreparationResult Open(
        CampaignAudiencePublication? publication,
        CampaignPreparationStart? request)
    {
        if (publication?.Pin is not { } pin)
            return Reject("INVALID_PUBLICATION", "/publication");
        if (request is null || request.PreparationId == Guid.Empty ||
            !OpaqueQueryToken.IsValid(request.OperationKey) || request.At == default)
            return Reject("INVALID_PREPARATION_START", "/request");
        // Opening has no previous review, so any positive evidence revision is accepted.
        var evidenceRejection = ValidateEvidence(request.Evidence, request.At, null);
        if (evidenceRejection is not null) return new CampaignPreparationResult(null, evidenceRejection);
        var preview = CampaignAudiencePreview.Preview(
            publication,
            new CampaignAudiencePreviewRequest(
                pin,
                request.Selections,
                request.Exclusions,
                request.Evidence.Snapshot));
        if (preview.Report is not { } report) return new CampaignPreparationResult(null, preview.Diagnostic);

        // The first review and the first transition both use revision 1.
        var review = Review(1, request.Evidence, report, null);
        var transition = new CampaignPreparationTransition(
            1,
            request.OperationKey,
            request.At,
            CampaignPreparationAction.Preview,
            CampaignPreparationStatus.Draft,
            null,
            review.Revision);
        var state = new CampaignPreparationState(
            request.PreparationId,
            publication,
            request.Selections,
            request.Exclusions,
            [transition],
            [review]);
        return new CampaignPreparationResult(state, null);
    }

    public static CampaignPreparationResult Apply(
        CampaignPreparationState? state,
        CampaignPreparationCommand? command)
    {
        if (state is null) return Reject("MISSING_PREPARATION_STATE", "/state");
        if (command is null || !OpaqueQueryToken.IsValid(command.OperationKey) ||
            command.At == default || !Enum.IsDefined(command.Action))
            return Reject("INVALID_PREPARATION_COMMAND", "/command");
        if (command.PreparationId != state.PreparationId || command.Publication != state.Publication.Pin)
            return Reject("PREPARATION_SCOPE_MISMATCH", "/command");
        // The replay check runs before the revision check, so a resent command is reported as a
        // replay rather than as stale.
        if (state.Transitions.Any(transition => transition.OperationKey == command.OperationKey))
            return Reject("REPLAYED_PREPARATION_COMMAND", "/command/operationKey");
        if (command.ExpectedRevision != state.Revision)
            return Reject("STALE_PREPARATION_REVISION", "/command/expectedRevision");
        // Commands may share the last transition's timestamp but never precede it, which keeps the
        // history in time order.
        if (command.At < state.Transitions[^1].At) return Reject("LATE_PREPARATION_COMMAND", "/command/at");

        var currentStatus = state.Status;
        if (currentStatus == CampaignPreparationStatus.Cancelled)
            return Reject("PREPARATION_CANCELLED", "/state/status");

        // Evidence is accepted only for Preview and Resume, and PlannedFor only for Schedule.
        // Sending either one with another action is rejected, not ignored.
        var requiresEvidence = command.Action is CampaignPreparationAction.Preview or CampaignPreparationAction.Resume;
        if ((command.Evidence is not null && !requiresEvidence) ||
            (command.PlannedFor is not null && command.Action != CampaignPreparationAction.Schedule))
            return Reject("UNSUPPORTED_PREPARATION_INPUT", "/command");
        // Preview keeps the current status. Cancel is allowed from Draft, Scheduled or Paused,
        // since Cancelled was rejected above. Any other pairing yields null and is rejected.
        var nextStatus = command.Action switch
        {
            CampaignPreparationAction.Preview => currentStatus,
            CampaignPreparationAction.Schedule when currentStatus == CampaignPreparationStatus.Draft =>
                CampaignPreparationStatus.Scheduled,
            CampaignPreparationAction.Pause when currentStatus == CampaignPreparationStatus.Scheduled =>
                CampaignPreparationStatus.Paused,
            CampaignPreparationAction.Resume when currentStatus == CampaignPreparationStatus.Paused =>
                CampaignPreparationStatus.Scheduled,
            CampaignPreparationAction.Cancel => CampaignPreparationStatus.Cancelled,
            _ => (CampaignPreparationStatus?)null
        };
        if (nextStatus is not { } status) return Reject("INVALID_PREPARATION_TRANSITION", "/command/action");

        // Values are carried forward unless this command replaces them. PlannedFor survives Pause
        // and Resume, and the review stays current unless new evidence is taken.
        var plannedFor = state.PlannedFor;
        var review = state.CurrentPreview;
        var reviews = state.Reviews;
        var revision = state.Revision + 1;
        if (command.Action == CampaignPreparationAction.Schedule)
        {
            // The planned time must be strictly later than the command time.
            if ((command.PlannedFor is not { } requestedAt) || requestedAt <= command.At)
                return Reject("INVALID_PREPARATION_TIME", "/command/plannedFor");
            // Schedule takes no new evidence, so the current preview's evidence must still be
            // valid at command time.
            if (command.At >= review.ValidThrough)
                return Reject("STALE_ELIGIBILITY_EVIDENCE", "/state/currentPreview/validThrough");
            plannedFor = requestedAt;
        }
        if (requiresEvidence)
        {
            if (command.Evidence is null) return Reject("MISSING_ELIGIBILITY_SNAPSHOT", "/request/eligibility");
            // Passing the current review makes new evidence strictly newer in both revision and
            // ObservedAt.
            var rejection = ValidateEvidence(command.Evidence, command.At, review);
            if (rejection is not null) return new CampaignPreparationResult(null, rejection);
            var preview = CampaignAudiencePreview.Preview(
                state.Publication,
                new CampaignAudiencePreviewRequest(
                    state.Publication.Pin,
                    state.Selections,
                    state.Exclusions,
                    command.Evidence.Snapshot));
            if (preview.Report is not { } report) return new CampaignPreparationResult(null, preview.Diagnostic);
            // A new review takes this transition's revision. Transitions without evidence keep
            // pointing at the older review's revision.
            review = Review(revision, command.Evidence, report, review);
            reviews = reviews.Add(review);
        }
        var transition = new CampaignPreparationTransition(
            revision,
            command.OperationKey,
            command.At,
            command.Action,
            status,
            plannedFor,
            review.Revision);
        return new CampaignPreparationResult(
            new CampaignPreparationState(
                state.PreparationId,
                state.Publication,
                state.Selections,
                state.Exclusions,
                state.Transitions.Add(transition),
                reviews),
            null);
    }

    private static CampaignAudiencePreviewDiagnostic? ValidateEvidence(
        CampaignPreparationEvidence? evidence,
        DateTimeOffset at,
        CampaignPreparationReview? previous)
    {
        if (evidence?.Snapshot is null)
            return new CampaignAudiencePreviewDiagnostic("MISSING_ELIGIBILITY_SNAPSHOT", "/request/eligibility");
        if (evidence.Revision <= 0 || evidence.ObservedAt == default ||
            evidence.ValidThrough <= evidence.ObservedAt)
            return new CampaignAudiencePreviewDiagnostic("INVALID_ELIGIBILITY_VERSION", "/request/eligibility");
        if (previous is not null &&
            (evidence.Revision <= previous.EvidenceRevision || evidence.ObservedAt <= previous.ObservedAt))
            return new CampaignAudiencePreviewDiagnostic("STALE_ELIGIBILITY_VERSION", "/request/eligibility");
        // Evidence is usable over the half-open window [ObservedAt, ValidThrough). At exactly
        // ValidThrough it is rejected below.
        if (at < evidence.ObservedAt)
            return new CampaignAudiencePreviewDiagnostic(
                "ELIGIBILITY_NOT_YET_EFFECTIVE",
                "/request/eligibility/observedAt");
        if (at >= evidence.ValidThrough)
            return new CampaignAudiencePreviewDiagnostic(
                "STALE_ELIGIBILITY_EVIDENCE",
                "/request/eligibility/validThrough");
        return null;
    }

    private static CampaignPreparationReview Review(
        long revision,
        CampaignPreparationEvidence evidence,
        CampaignAudiencePreviewReport report,
        CampaignPreparationReview? previous) => new(
            revision,
            evidence.Revision,
            evidence.ObservedAt,
            evidence.ValidThrough,
            report,
            previous is null ? null : report.Counts.AudiencePairs - previous.Report.Counts.AudiencePairs);

    private static CampaignPreparationResult Reject(string code, string pointer) => new(
        null,
        new CampaignAudiencePreviewDiagnostic(code, pointer));
}

public sealed record ChangeFeedScope(
    ExchangePublicationPin Publication,
    int ClassId);

public sealed record ChangeFeedObservation(string Position, string EventId, string ContentKey)
{
    /// <summary>
    /// An observation is valid only when all three fields are valid tokens.
    /// </summary>
    internal bool HasValidIdentity() =>
        OpaqueQueryToken.IsValid(EventId) && OpaqueQueryToken.IsValid(ContentKey) &&
        OpaqueQueryToken.IsValid(Position);
}
