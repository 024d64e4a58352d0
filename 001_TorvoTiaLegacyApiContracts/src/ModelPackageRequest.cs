/*
 * Defines immutable records for importing, exporting and preflight-checking model packages, plus a
 * preflight result that carries install and rollback orders with their issue lists. The result's
 * flags come from those lists: an empty preflight issue list means an install order exists, and
 * the rollback and dependency flags build on that.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ModelPackageImport(ModelPackageInput Input, ModelPackageIssue? Issue);

public sealed record ModelPackageExport(
    string ManifestJson,
    IReadOnlyList<ModelPackageMemberContent> Members,
    ModelPackageIssue? Issue
);

public sealed record ModelPackageManifestImport(ModelPackageManifest? Manifest, ModelPackageIssue? Issue);

/// <summary>
/// Only Code is required; each issue fills just the package, subject and version fields that apply.
/// </summary>
public sealed record ModelPackageIssue(
    ModelPackageIssueCode Code,
    string? PackageId = null,
    string? SubjectId = null,
    Version? ExpectedVersion = null,
    Version? ActualVersion = null
);

public sealed record ModelPackageCheckedMember(string Id, string Sha256, ModelPackageMemberEvidenceKind EvidenceKind);

public sealed record ModelPackageInstallStep(
    ModelPackageRelease Release,
    IReadOnlyList<ModelPackageCheckedMember> CheckedMembers
);

public sealed record ModelPackageRollbackPrerequisite(
    ModelPackageRelease Release,
    ModelPackageRelease? PreviousRelease,
    ModelPackageRollback Declaration
);

public sealed class ModelPackagePreflightResult
{
	/// <summary>
	/// The constructor is internal, so only code in this assembly can build a result.
	/// </summary>
	internal ModelPackagePreflightResult(
		ModelPackageTarget target,
		IReadOnlyList<ModelPackageInstallStep> installationOrder,
		IReadOnlyList<ModelPackageRollbackPrerequisite> rollbackOrder,
		IReadOnlyList<ModelPackageIssue> preflightIssues,
		IReadOnlyList<ModelPackageIssue> rollbackIssues,
		bool retainedDependenciesChecked,
		IReadOnlyList<ModelPackageRelease> installedBefore
	)
	{
		Target = target;
		InstallationOrder = installationOrder;
		RollbackOrder = rollbackOrder;
		PreflightIssues = preflightIssues;
		RollbackIssues = rollbackIssues;
		// HasInstallOrder reads PreflightIssues, so this must run after that property is set. With
		// dependencies checked but one preflight issue, this is false.
		HasVerifiedFinalDependencies = retainedDependenciesChecked && HasInstallOrder;
		InstalledBefore = installedBefore;
	}

	public ModelPackageTarget Target { get; }
	public IReadOnlyList<ModelPackageInstallStep> InstallationOrder { get; }
	public IReadOnlyList<ModelPackageRollbackPrerequisite> RollbackOrder { get; }
	public IReadOnlyList<ModelPackageIssue> PreflightIssues { get; }
	public IReadOnlyList<ModelPackageIssue> RollbackIssues { get; }
	public bool HasInstallOrder => PreflightIssues.Count == 0;
	/// <summary>
	/// A single preflight issue makes this false even when RollbackIssues is empty.
	/// </summary>
	public bool HasCompleteRollbackDeclarations => HasInstallOrder && RollbackIssues.Count == 0;
	public bool HasVerifiedFinalDependencies { get; }
	internal IReadOnlyList<ModelPackageRelease> InstalledBefore { get; }
}
