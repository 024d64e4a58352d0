/*
 * Records holding one stage's parity readiness review, where each required combination carries its
 * own list of blockers.
 */
namespace TorvoTia.LegacyApi.Contracts.Parity;

public sealed record ParityReadinessBlocker(string Code, string Reason);

public sealed record ParityStageRequirementReview(
    ParityStageRequirement Requirement,
    IReadOnlyList<ParityReadinessBlocker> Blockers);

public sealed record ParityReadinessReview(
    int Stage,
    string RegistryRevision,
    IReadOnlyList<string> Errors,
    IReadOnlyList<ParityVersionCoverage> ProfileCoverage,
    IReadOnlyList<ParityVersionReadiness> Matrix,
    IReadOnlyList<ParityStageRequirementReview> RequiredCombinations)
{
    /// <summary>
    /// True only with no errors, at least one required combination and no blockers on any; an empty
    /// requirement list gives false.
    /// </summary>
    public bool AllDeclaredRequirementsAccepted =>
        Errors.Count == 0 &&
        RequiredCombinations.Count > 0 &&
        RequiredCombinations.All(item => item.Blockers.Count == 0);
}
