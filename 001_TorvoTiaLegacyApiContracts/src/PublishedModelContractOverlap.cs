/*
 * Decides whether an allowed release has proven overlap declarations. For each affected operation,
 * it looks up declarations in the release's publication scope for both the previous and the
 * candidate revision. Each side needs exactly one valid declaration whose inclusive interval spans
 * the whole window, from the candidate release date to the end of previous support. The per-side
 * results roll up into one model status, and a separate flag records whether the evaluation
 * instant falls inside that window.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Versioned interval during which a published operation projection is authoritative.
/// The interval boundaries are inclusive.
/// </summary>
public sealed record PublishedOperationRevisionDeclaration(
    string PublicationScope,
    string OperationId,
    PublishedModelContractRevision Revision,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidThrough);

public enum PublishedModelOverlapStatus
{
    ReleaseBlocked = 0,
    NotApplicable = 1,
    DeclaredAndProven = 4,
    Unproven = 3,
    PublicationScopeMissing = 2
}

public enum PublishedOperationOverlapStatus
{
    CoversInterval = 4,
    MissingDeclaration = 3,
    ConflictingDeclarations = 1,
    InvalidInterval = 2
}

/// <summary>
/// DeclarationIncludesEvaluationInstant is true only when a single valid declaration was found;
/// every other outcome reports false.
/// </summary>
public sealed record PublishedOperationVersionOverlap(
    PublishedOperationOverlapStatus Status,
    bool DeclarationIncludesEvaluationInstant);

public sealed record PublishedOperationOverlap(
    string OperationId,
    PublishedOperationVersionOverlap Previous,
    PublishedOperationVersionOverlap Candidate);

public sealed record PublishedModelOverlapEvaluation(
    PublishedModelReleaseDecision Release,
    DateTimeOffset EvaluatedAt,
    bool IsWithinDeclaredOverlap,
    PublishedModelOverlapStatus Status,
    IReadOnlyList<PublishedOperationOverlap> Operations);

public static class PublishedModelContractOverlap
{
    /// <summary>
    /// Evaluates whether a release has explicit, unambiguous projection revisions
    /// that are valid throughout the durable dual-publication overlap window.
    /// </summary>
    public static PublishedModelOverlapEvaluation Evaluate(
        PublishedModelReleaseDecision release,
        IReadOnlyList<PublishedOperationRevisionDeclaration> declarations,
        DateTimeOffset evaluatedAt)
    {
        // Only release is guarded; a null declarations list is treated as empty further down.
        ArgumentNullException.ThrowIfNull(release);

        if (!release.IsAllowed)
        {
            return new PublishedModelOverlapEvaluation(
                release,
                evaluatedAt,
                false,
                PublishedModelOverlapStatus.ReleaseBlocked,
                Array.Empty<PublishedOperationOverlap>());
        }

        // Checked before the transition is read, so releases that touch no operation never need
        // transition dates.
        if (release.AffectedOperationIds.Count == 0)
        {
            return new PublishedModelOverlapEvaluation(
                release,
                evaluatedAt,
                false,
                PublishedModelOverlapStatus.NotApplicable,
                Array.Empty<PublishedOperationOverlap>());
        }

        // From here the release must carry a declared transition with both dates set; the
        // null-forgiving operators perform no check of their own.
        var transition = release.DeclaredMajorTransition!;
        var start = transition.CandidateReleaseAt!.Value;
        var end = transition.PreviousSupportUntil!.Value;
        // Both ends are inclusive, so an evaluation exactly at the end of previous support still
        // counts as within the overlap.
        var isWithinDeclaredOverlap = start <= evaluatedAt && evaluatedAt <= end;

        // Runs after the window is computed, so a missing scope still reports whether the instant
        // is inside the overlap.
        if (string.IsNullOrWhiteSpace(release.PublicationScope))
        {
            return new PublishedModelOverlapEvaluation(
                release,
                evaluatedAt,
                isWithinDeclaredOverlap,
                PublishedModelOverlapStatus.PublicationScopeMissing,
                Array.Empty<PublishedOperationOverlap>());
        }

        // Declarations from other scopes are dropped; the key relies on record value equality, so
        // a revision matches when both contract version and model revision are equal.
        var declarationsByOperationAndRevision = (declarations ?? Array.Empty<PublishedOperationRevisionDeclaration>())
            .Where(item => item is not null && item.PublicationScope == release.PublicationScope)
            .ToLookup(item => (item.OperationId, item.Revision));

        var operations = release.AffectedOperationIds
            .Select(operationId => new PublishedOperationOverlap(
                operationId,
                EvaluateOperationVersion(operationId, release.Previous),
                EvaluateOperationVersion(operationId, release.Candidate)))
            .ToArray();

        // Every operation needs both sides covering the window; one missing, conflicting or short
        // declaration makes the whole release Unproven.
        var status = operations.All(operation =>
                operation.Previous.Status == PublishedOperationOverlapStatus.CoversInterval
                && operation.Candidate.Status == PublishedOperationOverlapStatus.CoversInterval)
            ? PublishedModelOverlapStatus.DeclaredAndProven
            : PublishedModelOverlapStatus.Unproven;

        return new PublishedModelOverlapEvaluation(
            release,
            evaluatedAt,
            isWithinDeclaredOverlap,
            status,
            Array.AsReadOnly(operations));

        PublishedOperationVersionOverlap EvaluateOperationVersion(
            string operationId,
            PublishedModelContractRevision revision)
        {
            // Distinct collapses value-identical duplicates into one, and taking two is enough to
            // tell a single declaration from a conflict.
            var declarations = declarationsByOperationAndRevision[(operationId, revision)]
                .Distinct()
                .Take(2)
                .ToArray();
            if (declarations.Length == 0)
            {
                return new PublishedOperationVersionOverlap(
                    PublishedOperationOverlapStatus.MissingDeclaration,
                    false);
            }

            if (declarations.Length > 1)
            {
                return new PublishedOperationVersionOverlap(
                    PublishedOperationOverlapStatus.ConflictingDeclarations,
                    false);
            }

            var declaration = declarations[0];
            // A reversed interval is rejected before coverage is tested.
            if (declaration.ValidThrough < declaration.ValidFrom)
            {
                return new PublishedOperationVersionOverlap(
                    PublishedOperationOverlapStatus.InvalidInterval,
                    false);
            }

            // The declaration must contain the whole window; one ending a day before previous
            // support ends reports MissingDeclaration, yet its evaluation-instant flag is still
            // computed from its own bounds.
            var coversInterval = declaration.ValidFrom <= start && end <= declaration.ValidThrough;
            return new PublishedOperationVersionOverlap(
                coversInterval
                    ? PublishedOperationOverlapStatus.CoversInterval
                    : PublishedOperationOverlapStatus.MissingDeclaration,
                declaration.ValidFrom <= evaluatedAt && evaluatedAt <= declaration.ValidThrough);
        }
    }
}
