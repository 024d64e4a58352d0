/*
 * Holds immutable records for migration links, identity pairs, rollback evidence and issues, plus
 * a review object that bundles a plan pin with its blockers, model issues, rollback package
 * issues, identity pairs and checked rollback members. The review's constructor is internal, so
 * only code in this assembly builds reviews.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record MigrationExternalLink(MigrationExternalKey Key, MigrationPublicId Identity);

public sealed record MigrationIdCorrespondence(MigrationPublicId Source, MigrationPublicId Target);

/// <summary>
/// ReverseRoute and SnapshotMemberId default to null, so evidence can name only a plan, a restored
/// publication and a package.
/// </summary>
public sealed record MigrationRollbackEvidence(
    DatabaseMigrationPlanPin Plan, MigrationPublicationPin Restores, ModelPackageInput Package,
    MigrationRouteDeclaration? ReverseRoute = null, string? SnapshotMemberId = null);

/// <summary>
/// Only Code is required; every other field defaults to null.
/// </summary>
public sealed record DatabaseMigrationIssue(
    DatabaseMigrationIssueCode Code, MigrationPublicationSide? Side = null, MigrationPublicId? Identity = null,
    MigrationExternalKey? ExternalKey = null, MigrationPublicId? TargetIdentity = null, string? Subject = null);

public sealed class DatabaseMigrationPlanReview
{
    internal DatabaseMigrationPlanReview(
        DatabaseMigrationPlanPin plan, ImmutableArray<DatabaseMigrationIssue> blockers,
        ImmutableArray<PublishedModelCompatibilityIssue> modelIssues, ImmutableArray<ModelPackageIssue> rollbackPackageIssues,
        ImmutableArray<MigrationIdCorrespondence> identities, ImmutableArray<ModelPackageCheckedMember> rollbackMembers)
    {
        Plan = plan;
        Blockers = blockers;
        ModelIssues = modelIssues;
        RollbackPackageIssues = rollbackPackageIssues;
        Identities = identities;
        RollbackMembers = rollbackMembers;
    }

    public DatabaseMigrationPlanPin Plan { get; }
    /// <summary>
    /// Only Blockers decide this, so a review still counts as valid when ModelIssues or
    /// RollbackPackageIssues have entries.
    /// </summary>
    public bool HasValidDeclarations => Blockers.IsEmpty;
    public ImmutableArray<DatabaseMigrationIssue> Blockers { get; }
    public ImmutableArray<PublishedModelCompatibilityIssue> ModelIssues { get; }
    public ImmutableArray<ModelPackageIssue> RollbackPackageIssues { get; }
    public ImmutableArray<MigrationIdCorrespondence> Identities { get; }
    public ImmutableArray<ModelPackageCheckedMember> RollbackMembers { get; }
    /// <summary>
    /// Set the same way for every review, whatever the constructor gets.
    /// </summary>
    public ImmutableArray<MigrationPendingCheck> PendingChecks { get; } = ImmutableArray.Create(
        MigrationPendingCheck.ApprovedNativeRoute, MigrationPendingCheck.InstalledRollback);
}
