/*
 * Decides whether a candidate published-model contract version may be released after a previous
 * one, combining the compatibility analysis with version-number and policy rules. Decide collects
 * every problem it finds as a release issue and hands them to Result, which turns the intended
 * status into Blocked whenever the list is not empty. A bump within one major version is a
 * compatible release that must not contain breaking changes. A major bump needs a transition
 * declared in the policy that names both revisions, gives a justification and a consumer journal
 * reference, and keeps the previous version supported for at least twelve months after the
 * candidate's release.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedModelMajorTransition(
    PublishedModelContractRevision Previous,
    PublishedModelContractRevision Candidate,
    string Justification,
    DateTimeOffset? CandidateReleaseAt,
    DateTimeOffset? PreviousSupportUntil,
    string ConsumerJournalReference);

/// <summary>
/// Outcome of Decide; the constructor is internal, so callers outside the assembly cannot build one
/// themselves.
/// </summary>
public sealed class PublishedModelReleaseDecision
{
    internal PublishedModelReleaseDecision(
        PublishedModelContractRevision previous,
        PublishedModelContractRevision candidate,
        PublishedModelCompatibility compatibility,
        PublishedModelReleaseStatus status,
        IReadOnlyList<PublishedModelReleaseIssue> issues,
        PublishedModelReleasePolicy? policy)
    {
        Previous = previous;
        Candidate = candidate;
        Compatibility = compatibility;
        Status = status;
        Issues = issues;
        // The scope is copied from the policy whatever the status, but the declared transition is
        // kept only for an unblocked major transition, so a blocked decision never exposes it.
        PublicationScope = policy?.PublicationScope;
        DeclaredMajorTransition = status is PublishedModelReleaseStatus.MajorVersionTransition ? policy?.MajorTransition : null;
    }

    public PublishedModelContractRevision Previous { get; }

    public PublishedModelContractRevision Candidate { get; }

    public PublishedModelCompatibility Compatibility { get; }

    public IReadOnlyList<string> AffectedOperationIds => Compatibility.AffectedOperationIds;

    public PublishedModelReleaseStatus Status { get; }

    /// <summary>
    /// Any status other than Blocked counts as allowed; Result sets Blocked whenever at least one
    /// issue was recorded.
    /// </summary>
    public bool IsAllowed => Status is not PublishedModelReleaseStatus.Blocked;

    public IReadOnlyList<PublishedModelReleaseIssue> Issues { get; }

    public string? PublicationScope { get; }

    public PublishedModelMajorTransition? DeclaredMajorTransition { get; }
}

public static class PublishedModelContractRelease
{
    public static PublishedModelReleaseDecision Decide(
        PublishedModelRevision previous,
        PublishedModelRevision candidate,
        PublishedOperationDependencyMap dependencies,
        string previousContractVersion,
        string candidateContractVersion,
        PublishedModelReleasePolicy? policy)
    {
        // The analysis runs before any version check, so even a blocked decision carries the
        // compatibility evidence and the revisions it compared.
        var compatibility = PublishedModelCompatibilityAnalyzer.Analyze(
            previous,
            candidate,
            dependencies,
            previousContractVersion);
        var previousRevision = new PublishedModelContractRevision(previousContractVersion, compatibility.PreviousRevision);
        var candidateRevision = new PublishedModelContractRevision(candidateContractVersion, compatibility.CurrentRevision);
        var issues = new List<PublishedModelReleaseIssue>();

        var previousVersion = ParseReleaseVersion(previousContractVersion);
        if (previousVersion is null) issues.Add(PublishedModelReleaseIssue.InvalidPreviousContractVersion);
        var candidateVersion = ParseReleaseVersion(candidateContractVersion);
        if (candidateVersion is null) issues.Add(PublishedModelReleaseIssue.InvalidCandidateContractVersion);
        // A missing policy and incomplete evidence are recorded without returning, so they block
        // every outcome through Result while the later checks still add their own issues.
        if (policy is null) issues.Add(PublishedModelReleaseIssue.PolicyMissing);
        if (!compatibility.IsEvidenceComplete) issues.Add(PublishedModelReleaseIssue.CompatibilityEvidenceIncomplete);
        // Without two parseable versions no ordering can be judged, so the decision stops here.
        if (previousVersion is null || candidateVersion is null)
            return Result(PublishedModelReleaseStatus.Blocked, previousRevision, candidateRevision, compatibility, issues, policy);
        // Versions are compared after normalizing to three parts, so 1.2 followed by 1.2.0 counts
        // as equal and fails to advance, while 1.2.1 after 1.2 advances.
        if (candidateVersion <= previousVersion)
        {
            issues.Add(PublishedModelReleaseIssue.CandidateVersionMustAdvance);
            return Result(PublishedModelReleaseStatus.Blocked, previousRevision, candidateRevision, compatibility, issues, policy);
        }

        // Same major version: a Breaking analysis adds an issue, and Result then turns the
        // compatible release into Blocked. For example, 2.3.0 to 2.4.0 with a Breaking analysis is
        // blocked, while 2.3.0 to 3.0.0 goes down the major-transition path below.
        if (previousVersion.Major == candidateVersion.Major)
        {
            if (compatibility.Status == PublishedModelCompatibilityStatus.Breaking)
                issues.Add(PublishedModelReleaseIssue.BreakingChangeRequiresMajorVersion);
            return Result(PublishedModelReleaseStatus.CompatibleRelease, previousRevision, candidateRevision, compatibility, issues, policy);
        }

        // Majors differ here and the candidate is larger, so a transition must be declared in the
        // policy; when the policy itself is missing, PolicyMissing already explains the block and
        // no second issue is added.
        var transition = policy?.MajorTransition;
        if (transition is null)
        {
            if (policy is not null) issues.Add(PublishedModelReleaseIssue.MajorTransitionMissing);
            return Result(PublishedModelReleaseStatus.Blocked, previousRevision, candidateRevision, compatibility, issues, policy);
        }

        // The declared transition must name exactly the previous and candidate revisions built
        // above, so a transition prepared for another pair of versions is refused.
        if (transition.Previous != previousRevision || transition.Candidate != candidateRevision)
            issues.Add(PublishedModelReleaseIssue.MajorTransitionRevisionMismatch);
        if (string.IsNullOrWhiteSpace(transition.Justification))
            issues.Add(PublishedModelReleaseIssue.MajorTransitionJustificationMissing);
        if (string.IsNullOrWhiteSpace(transition.ConsumerJournalReference))
            issues.Add(PublishedModelReleaseIssue.ConsumerJournalReferenceMissing);
        // Both overlap dates are required; without either one the support window cannot be
        // measured.
        if (transition.CandidateReleaseAt is not { } releaseAt ||
            transition.PreviousSupportUntil is not { } retireAt)
        {
            issues.Add(PublishedModelReleaseIssue.OverlapDatesMissing);
        }
        else
        {
            // Both dates are taken in UTC, so differing offsets don't shift the comparison.
            var release = releaseAt.UtcDateTime;
            var retirement = retireAt.UtcDateTime;
            // Support must end at least twelve calendar months after release, measured with
            // AddMonths. A release in the largest representable year is refused outright, because
            // adding twelve months would pass DateTime.MaxValue and throw. For example, a release
            // on the 15th of a month needs support until at least the 15th of that month a year
            // later.
            if (release.Year == DateTime.MaxValue.Year || retirement < release.AddMonths(12))
                issues.Add(PublishedModelReleaseIssue.InsufficientOverlap);
        }

        return Result(PublishedModelReleaseStatus.MajorVersionTransition, previousRevision, candidateRevision, compatibility, issues, policy);
    }

    /// <summary>
    /// Accepts two or three numeric parts written in canonical form and returns a three-part
    /// version. Version.TryParse refuses a single part, a fourth part is refused through Revision,
    /// and text that does not round-trip through ToString, such as 01.2, is refused too. A two-part
    /// value like 1.2 becomes 1.2.0.
    /// </summary>
    private static Version? ParseReleaseVersion(string value)
    {
        if (!Version.TryParse(value, out var version) || version.Revision >= 0 || version.ToString() != value)
            return null;
        return version.Build >= 0 ? version : new Version(version.Major, version.Minor, 0);
    }

    /// <summary>
    /// Every exit of Decide goes through here; the intended status survives only when no issue was
    /// recorded, so any issue, even one added on an otherwise successful path, yields Blocked.
    /// </summary>
    private static PublishedModelReleaseDecision Result(
        PublishedModelReleaseStatus allowedStatus,
        PublishedModelContractRevision previousRevision,
        PublishedModelContractRevision candidateRevision,
        PublishedModelCompatibility compatibility,
        List<PublishedModelReleaseIssue> issues,
        PublishedModelReleasePolicy? policy) => new(
        previousRevision,
        candidateRevision,
        compatibility,
        issues.Count == 0 ? allowedStatus : PublishedModelReleaseStatus.Blocked,
        issues.AsReadOnly(),
        policy);
}
