/*
 * Compares two parity inventory revisions and derives validity and whether any scope changed.
 */
namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>
/// Read-only compatibility summary between two inventory revisions.
/// It never mutates or approves either inventory.
/// </summary>
public sealed record ParityScopeRevisionReport(
    string OwnerDecisionRef,
    ParityInventoryRevision Previous,
    ParityInventoryRevision Active,
    IReadOnlyList<string> Errors,
    IReadOnlyList<ParityFunctionRevisionImpact> Functions,
    IReadOnlyList<ParityProfileRevisionImpact> Profiles,
    IReadOnlyList<ParityStageRevisionImpact> Stages)
{
    /// <summary>
    /// Only the error list decides validity; impact rows do not count.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    /// <summary>
    /// Always true, whatever the report holds.
    /// </summary>
    public bool OwnerSignaturePending => true;

    /// <summary>
    /// Any function whose scope changed, any profile version that adds or removes an obligation, or
    /// target versions that differ in content or order counts as a change; the version check is
    /// skipped if either revision is null.
    /// </summary>
    public bool HasInventoryScopeChanges =>
        Functions.Any(static row => row.ScopeChanged) ||
        Profiles.SelectMany(static row => row.Versions).Any(
            static row => row.RemovedObligations.Count > 0 || row.AddedObligations.Count > 0) ||
        (Previous is not null && Active is not null &&
         !Previous.TargetVersions.SequenceEqual(Active.TargetVersions));
}
