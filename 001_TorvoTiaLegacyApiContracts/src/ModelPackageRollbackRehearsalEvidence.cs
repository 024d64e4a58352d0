/*
 * Carries the results of two package checks: a predicted inventory change (releases before and
 * after, per-release changes) and a rollback rehearsal (restored inventory and prerequisite
 * steps). Both classes can only be built inside the assembly and keep every input as given.
 * Neither stores a success flag; each derives it from whether its issue list is empty.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed class ModelPackageInventoryPrediction
{
    internal ModelPackageInventoryPrediction(
        ModelPackageTarget target,
        IReadOnlyList<ModelPackageRelease> before,
        IReadOnlyList<ModelPackageRelease> after,
        IReadOnlyList<ModelPackageInventoryChange> changes,
        IReadOnlyList<ModelPackageIssue> issues) =>
        (Target, Before, After, Changes, Issues) = (target, before, after, changes, issues);

    public ModelPackageTarget Target { get; }

    /// <summary>
    /// True only when no issues were recorded. Before, After and Changes are still exposed either
    /// way.
    /// </summary>
    public bool HasPrediction => Issues.Count is 0;

    public IReadOnlyList<ModelPackageRelease> Before { get; }

    public IReadOnlyList<ModelPackageRelease> After { get; }

    public IReadOnlyList<ModelPackageInventoryChange> Changes { get; }

    public IReadOnlyList<ModelPackageIssue> Issues { get; }
}

public sealed class ModelPackageRollbackRehearsal
{
    internal ModelPackageRollbackRehearsal(
        ModelPackageTarget target,
        IReadOnlyList<ModelPackageRelease> restoredInventory,
        IReadOnlyList<ModelPackageRollbackPrerequisite> steps,
        IReadOnlyList<ModelPackageIssue> issues) =>
        (Target, RestoredInventory, Steps, Issues) = (target, restoredInventory, steps, issues);

    public ModelPackageTarget Target { get; }

    /// <summary>
    /// Zero issues means BaselineRestored. A single issue is enough to make the status Incomplete.
    /// </summary>
    public ModelPackageRollbackRehearsalStatus Status =>
        Issues.Count is 0 ? ModelPackageRollbackRehearsalStatus.BaselineRestored : ModelPackageRollbackRehearsalStatus.Incomplete;

    public IReadOnlyList<ModelPackageRelease> RestoredInventory { get; }

    public IReadOnlyList<ModelPackageRollbackPrerequisite> Steps { get; }

    public IReadOnlyList<ModelPackageIssue> Issues { get; }
}

/// <summary>
/// Pairs a release with the release it replaces in the predicted inventory.
/// </summary>
public sealed record ModelPackageInventoryChange(
    ModelPackageRelease Release,
    ModelPackageRelease PreviousRelease);
