/*
 * Declares the package installation issue codes and the data impact, member evidence, rollback
 * method and rollback rehearsal status vocabularies, all numbered implicitly from zero.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Forty-seven codes run from 0 to 46, ending with PackageManifestDigestMismatch at 46.
/// </summary>
public enum ModelPackageIssueCode
{
    InvalidTargetModel,
    PackageSelectionMissing,
    InstalledInventoryMissing,
    InvalidPackageIdentity,
    InvalidInstalledIdentity,
    AmbiguousPackageIdentity,
    AmbiguousInstalledIdentity,
    ReleaseAlreadyInstalled,
    UnsupportedManifestVersion,
    InvalidMinimumModelVersion,
    ModelVersionTooLow,
    DependencyDeclarationsMissing,
    InvalidDependencyIdentity,
    AmbiguousDependencyIdentity,
    MissingDependency,
    DependencyVersionMismatch,
    DependencyCycle,
    MemberDeclarationsMissing,
    InvalidMemberIdentity,
    AmbiguousMemberIdentity,
    InvalidDeclaredDigest,
    InvalidEvidenceIdentity,
    AmbiguousEvidenceIdentity,
    UnexpectedMemberEvidence,
    MissingMemberEvidence,
    InvalidMemberEvidence,
    UntrustedMemberDigest,
    DigestMismatch,
    UnknownRollbackData,
    UnknownRollbackMember,
    SnapshotRestoreRequired,
    InvalidRetainedManifestIdentity,
    AmbiguousRetainedManifest,
    MissingRetainedManifest,
    RetainedManifestVersionMismatch,
    PreflightFailed,
    TargetModelMismatch,
    InstalledInventoryMismatch,
    InventoryPredictionFailed,
    RollbackPlanMismatch,
    RollbackInventoryMismatch,
    RollbackBaselineMismatch,
    VerifiedSnapshotRequired,
    InvalidManifestJson,
    InvalidPackageArtifact,
    PackageArtifactLimitExceeded,
    PackageManifestDigestMismatch
}

/// <summary>
/// Unknown is the zero default, so an impact that was never set reads as Unknown rather than
/// NoDataLoss.
/// </summary>
public enum ModelPackageDataImpact
{
    Unknown,
    NoDataLoss,
    DataLossPossible
}

/// <summary>
/// UntrustedDigest is the first member, so it is the zero default of an evidence kind.
/// </summary>
public enum ModelPackageMemberEvidenceKind
{
    UntrustedDigest,
    SuppliedContent,
    CallerAttestedDigest,
    SignedDigest
}

public enum ModelPackageRollbackMethod
{
    /// <summary>
    /// Unknown is again the zero default, separate from the two named methods.
    /// </summary>
    Unknown,
    ReverseMigration,
    RestoreSnapshot
}

public enum ModelPackageRollbackRehearsalStatus
{
    /// <summary>
    /// Incomplete is 0, so an unset rehearsal status is Incomplete.
    /// </summary>
    Incomplete,
    BaselineRestored
}
