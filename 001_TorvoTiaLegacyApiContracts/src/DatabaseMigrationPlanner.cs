/*
 * Reviews a database migration plan against its pinned source and target publications, route
 * declaration, identity correspondences and rollback evidence, recording problems as issues
 * instead of throwing. Review checks the plan pin first and stops early if it is invalid.
 * Otherwise it checks the route, indexes each publication, maps identities only when both indexes
 * were built, and then checks rollback. All steps append to shared issue lists, and Result sorts
 * them into a stable order. Resolved identities and checked members are returned only when no
 * migration issue was recorded.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static class DatabaseMigrationPlanner
{
    /// <summary>
    /// Cap on the entry count of each list: identities, links, classes, correspondences, manifest
    /// members, dependencies and evidence items.
    /// </summary>
    public const int MaxDeclarationsPerList = 4096;
    /// <summary>
    /// Cap on the field count summed over all classes of one published model.
    /// </summary>
    public const int MaxPublishedFields = 65536;
    /// <summary>
    /// Cap on the summed content length of all rollback evidence items.
    /// </summary>
    public const int MaxRollbackContentBytes = 4194304;

    /// <summary>
    /// Puts null first, then orders by Kind, ClassId, RecordId and finally FileId ordinally; for
    /// example, records (5,1) and (5,2) differ only at RecordId.
    /// </summary>
    private static readonly IComparer<MigrationPublicId?> PublicIdOrder = Comparer<MigrationPublicId?>.Create((left, right) =>
    {
        if (left is not { } leftId) return right is null ? 0 : -1;
        if (right is not { } rightId) return 1;
        int comparison = leftId.Kind.CompareTo(rightId.Kind);
        if (comparison == 0) comparison = leftId.ClassId.CompareTo(rightId.ClassId);
        if (comparison == 0) comparison = leftId.RecordId.CompareTo(rightId.RecordId);
        return comparison != 0 ? comparison : StringComparer.Ordinal.Compare(leftId.FileId, rightId.FileId);
    });

    public static DatabaseMigrationPlanReview Review(
        DatabaseMigrationPlanPin plan,
        MigrationRouteDeclaration route,
        MigrationPublication source,
        MigrationPublication target,
        IReadOnlyList<MigrationIdCorrespondence> correspondences,
        MigrationRollbackEvidence rollback)
    {
        // These lists and maps are shared by the helper checks, which append to them. Result reads
        // whatever they hold at the moment it is called.
        var issues = new List<DatabaseMigrationIssue>();
        var modelIssues = new List<PublishedModelCompatibilityIssue>();
        // Stays empty unless CheckRollback reaches package preflight.
        var packageIssues = ImmutableArray<ModelPackageIssue>.Empty;
        var resolvedIdentities = new Dictionary<MigrationPublicId, MigrationPublicId>();
        var checkedMembers = ImmutableArray<ModelPackageCheckedMember>.Empty;

        // Duplicate issues are removed with Distinct before sorting, so the output order does not
        // depend on the order in which checks ran. Only the count of migration issues withholds
        // the correspondences and checked members; model and package issues do not.
        DatabaseMigrationPlanReview Result() => new(
            plan,
            [.. issues.Distinct()
                .OrderBy(issue => issue.Code)
                .ThenBy(issue => issue.Side)
                .ThenBy(issue => issue.Identity, PublicIdOrder)
                .ThenBy(issue => issue.TargetIdentity, PublicIdOrder)
                .ThenBy(issue => issue.ExternalKey?.Namespace, StringComparer.Ordinal)
                .ThenBy(issue => issue.ExternalKey?.Value, StringComparer.Ordinal)
                .ThenBy(issue => issue.Subject, StringComparer.Ordinal)],
            [.. modelIssues.Distinct()
                .OrderBy(issue => issue.Source)
                .ThenBy(issue => issue.Code)
                .ThenBy(issue => issue.ClassId)
                .ThenBy(issue => issue.AttributeId)],
            packageIssues,
            issues.Count == 0
                ? [.. resolvedIdentities
                    .OrderBy(entry => entry.Key, PublicIdOrder)
                    .Select(entry => new MigrationIdCorrespondence(entry.Key, entry.Value))]
                : [],
            issues.Count == 0 ? checkedMembers : []);

        // A pin with the same DbVersion on both sides is rejected as well. The early return means
        // no other check runs, so InvalidPlanPin is the only issue reported.
        if (plan is null || !ValidRoutePin(plan.Route) || !ValidPublicationPin(plan.Source) || !ValidPublicationPin(plan.Target) || plan.Source.DbVersion == plan.Target.DbVersion)
        {
            issues.Add(new(DatabaseMigrationIssueCode.InvalidPlanPin));
            return Result();
        }

        if (route is null) issues.Add(new(DatabaseMigrationIssueCode.MissingRoute));
        else if (route.Route != plan.Route || !MatchesDirection(route, plan.Source, plan.Target)) issues.Add(new(DatabaseMigrationIssueCode.RouteMismatch));

        // Both sides are always indexed, so problems in the source and in the target are reported
        // together.
        PublicationIndex? before = IndexPublication(plan.Source, source, MigrationPublicationSide.Source, issues, modelIssues);
        PublicationIndex? after = IndexPublication(plan.Target, target, MigrationPublicationSide.Target, issues, modelIssues);
        // If either index is null, its own issues are already recorded and the correspondence
        // check is skipped.
        if (correspondences is null) issues.Add(new(DatabaseMigrationIssueCode.MissingCorrespondences));
        else if (correspondences.Count > MaxDeclarationsPerList) issues.Add(new(DatabaseMigrationIssueCode.DeclarationLimitExceeded, Subject: "correspondences"));
        else if (before is not null && after is not null) CheckCorrespondence(before, after, correspondences, resolvedIdentities, issues);

        // Evidence must name this exact plan and restore the source pin; otherwise the package is
        // not examined.
        if (rollback is null) issues.Add(new(DatabaseMigrationIssueCode.MissingRollbackEvidence));
        else if (rollback.Plan != plan || rollback.Restores != plan.Source) issues.Add(new(DatabaseMigrationIssueCode.RollbackPinMismatch));
        else checkedMembers = CheckRollback(plan, rollback, issues, out packageIssues);

        return Result();
    }

    /// <summary>
    /// Returns null whenever this publication produced any issue. On success it returns the set of
    /// ids, which includes model classes, and the external-key map.
    /// </summary>
    private static PublicationIndex? IndexPublication(MigrationPublicationPin expected, MigrationPublication? publication, MigrationPublicationSide side, List<DatabaseMigrationIssue> issues, List<PublishedModelCompatibilityIssue> modelIssues)
    {
        // The model revision is compared apart from the pin, so a publication whose model
        // disagrees with the expected revision is rejected.
        if (publication is null || publication.Pin != expected || publication.Model?.ModelRevision != expected.Model.ModelRevision)
        {
            issues.Add(new(DatabaseMigrationIssueCode.PublicationMismatch, side));
            return null;
        }

        if (!publication.IsComplete || publication.RecordsAndFiles is not { } identities || publication.ExternalLinks is not { } links)
        {
            issues.Add(new(DatabaseMigrationIssueCode.IncompletePublication, side));
            return null;
        }

        // A null class or a null Fields list counts as zero fields in the sum.
        if (identities.Count > MaxDeclarationsPerList || links.Count > MaxDeclarationsPerList ||
            publication.Model?.Classes is { } schemaClasses && (schemaClasses.Count > MaxDeclarationsPerList ||
                schemaClasses.Sum(schemaClass => (long?)schemaClass?.Fields?.Count ?? 0L) > MaxPublishedFields))
        {
            issues.Add(new(DatabaseMigrationIssueCode.DeclarationLimitExceeded, side));
            return null;
        }

        // The loops keep going after a failure so every bad entry is reported before null is
        // returned.
        var locallyValid = true;
        var modelEvidence = side == MigrationPublicationSide.Source
            ? PublishedModelEvidenceSource.OldPublication
            : PublishedModelEvidenceSource.NewPublication;
        // IndexModel appends to modelIssues; a null result means the model cannot be used.
        var modelIndex = PublishedModelCompatibilityAnalyzer.IndexModel(publication.Model, modelEvidence, modelIssues);
        if (modelIndex is null)
        {
            issues.Add(new(DatabaseMigrationIssueCode.InvalidPublishedModel, side));
            return null;
        }

        // The set starts with one Class identity per model class, so correspondences and links may
        // refer to classes as well as records and files.
        var ids = modelIndex.Classes.Keys.Select(id => new MigrationPublicId(MigrationPublicIdKind.Class, id)).ToHashSet();
        foreach (MigrationPublicId id in identities)
        {
            // Class-kind entries are refused here, because only records and files are listed.
            if (!ValidRecordOrFile(id))
            {
                issues.Add(new(DatabaseMigrationIssueCode.InvalidPublicId, side, id));
                locallyValid = false;
            }
            else if (id.Kind == MigrationPublicIdKind.Record && !modelIndex.Classes.ContainsKey(id.ClassId))
            {
                issues.Add(new(DatabaseMigrationIssueCode.UnknownRecordClass, side, id));
                locallyValid = false;
            }
            else if (!ids.Add(id))
            {
                issues.Add(new(DatabaseMigrationIssueCode.DuplicatePublicId, side, id));
                locallyValid = false;
            }
        }

        // Each link needs valid key tokens and an identity present in ids.
        var linkIndex = new Dictionary<MigrationExternalKey, MigrationPublicId>();
        foreach (MigrationExternalLink? link in links)
        {
            MigrationExternalKey? key = link?.Key;
            if (key is null || !OpaqueQueryToken.IsValid(key.Namespace) || !OpaqueQueryToken.IsValid(key.Value) || !ids.Contains(link.Identity))
            {
                issues.Add(new(DatabaseMigrationIssueCode.InvalidExternalLink, side, link?.Identity, link?.Key));
                locallyValid = false;
            }
            else if (!linkIndex.TryAdd(key, link.Identity))
            {
                issues.Add(new(DatabaseMigrationIssueCode.InvalidExternalLink, side, ExternalKey: key));
                locallyValid = false;
            }
        }

        return locallyValid ? new(ids, linkIndex) : null;
    }

    /// <summary>
    /// Resolves every source identity to a target identity, then checks record classes and external
    /// keys against that mapping.
    /// </summary>
    private static void CheckCorrespondence(PublicationIndex before, PublicationIndex after, IReadOnlyList<MigrationIdCorrespondence> supplied, Dictionary<MigrationPublicId, MigrationPublicId> resolved, List<DatabaseMigrationIssue> issues)
    {
        // Earlier issues may already exist, so only issues added by this loop count toward
        // stopping.
        int initial = issues.Count;
        var declared = new Dictionary<MigrationPublicId, MigrationPublicId>();
        foreach (MigrationIdCorrespondence? item in supplied)
        {
            // A correspondence must keep the same kind, and its source and target must exist on
            // their respective sides.
            if (item is null || item.Source.Kind != item.Target.Kind || !before.Ids.Contains(item.Source) || !after.Ids.Contains(item.Target))
                issues.Add(new(DatabaseMigrationIssueCode.InvalidCorrespondence, Identity: item?.Source, TargetIdentity: item?.Target));
            else if (!declared.TryAdd(item.Source, item.Target))
                issues.Add(new(DatabaseMigrationIssueCode.DuplicateCorrespondence, Identity: item.Source));
        }

        // Resolution runs only on a declaration map with no errors.
        if (issues.Count != initial) return;
        var usedTargets = new HashSet<MigrationPublicId>();
        foreach (MigrationPublicId oldIdentity in before.Ids)
        {
            // Undeclared identities map to themselves; for example, Class 7 with no entry is
            // expected as Class 7 in the target.
            var expected = declared.GetValueOrDefault(oldIdentity, oldIdentity);
            if (!after.Ids.Contains(expected)) issues.Add(new(DatabaseMigrationIssueCode.MissingTargetIdentity, Identity: oldIdentity, TargetIdentity: expected));
            else
            {
                resolved.Add(oldIdentity, expected);
                // The colliding mapping is still stored in resolved. Issues from here on withhold
                // it from the result anyway.
                if (!usedTargets.Add(expected)) issues.Add(new(DatabaseMigrationIssueCode.TargetIdentityCollision, TargetIdentity: expected));
            }
        }

        // A record's old class must resolve to the record's new ClassId. For example,
        // Record(5,9)→Record(8,9) needs Class 5→Class 8, and if Class 5 did not resolve, the
        // record is flagged too.
        foreach ((MigrationPublicId oldIdentity, MigrationPublicId newIdentity) in resolved)
        {
            if (oldIdentity.Kind == MigrationPublicIdKind.Record &&
                (!resolved.TryGetValue(new(MigrationPublicIdKind.Class, oldIdentity.ClassId), out var mappedClass) || mappedClass.ClassId != newIdentity.ClassId))
                issues.Add(new(DatabaseMigrationIssueCode.RecordClassMismatch, Identity: oldIdentity, TargetIdentity: newIdentity));
        }

        // Every source external key must exist in the target and point at the resolved counterpart
        // of its old identity.
        foreach ((MigrationExternalKey oldKey, MigrationPublicId oldTarget) in before.Links)
        {
            if (!after.Links.TryGetValue(oldKey, out MigrationPublicId newTarget)) issues.Add(new(DatabaseMigrationIssueCode.MissingExternalKey, Identity: oldTarget, ExternalKey: oldKey));
            else if (!resolved.TryGetValue(oldTarget, out MigrationPublicId expectedTarget) || newTarget != expectedTarget)
                issues.Add(new(DatabaseMigrationIssueCode.ExternalKeyTargetMismatch, Identity: oldTarget, TargetIdentity: newTarget, ExternalKey: oldKey));
        }
    }

    private static ImmutableArray<ModelPackageCheckedMember> CheckRollback(DatabaseMigrationPlanPin plan, MigrationRollbackEvidence rollback, List<DatabaseMigrationIssue> issues, out ImmutableArray<ModelPackageIssue> packageIssues)
    {
        // Assigned first because the early returns leave through the out parameter.
        packageIssues = [];
        ModelPackageInput? rollbackPackage = rollback.Package;
        if (rollbackPackage is null)
        {
            issues.Add(new(DatabaseMigrationIssueCode.MissingRollbackEvidence, Subject: "package"));
            return [];
        }

        // A null manifest or evidence list makes these lifted comparisons false, which leaves
        // those cases to Preflight.
        if (rollbackPackage.Manifest?.Members?.Count > MaxDeclarationsPerList ||
            rollbackPackage.Manifest?.Dependencies?.Count > MaxDeclarationsPerList ||
            rollbackPackage.Evidence?.Count > MaxDeclarationsPerList ||
            (rollbackPackage.Evidence?.Sum(item => (long?)item?.Content?.Length ?? 0L) > MaxRollbackContentBytes))
        {
            issues.Add(new(DatabaseMigrationIssueCode.DeclarationLimitExceeded, Subject: "rollbackPackage"));
            return [];
        }

        // Only this one package is passed, so the first entries of RollbackOrder and
        // InstallationOrder below belong to it.
        ModelPackagePreflightResult preflight = ModelPackagePlanner.Preflight(plan.Target.Model, [rollbackPackage], []);
        packageIssues = [.. preflight.PreflightIssues, .. preflight.RollbackIssues];
        if (!preflight.HasCompleteRollbackDeclarations)
        {
            issues.Add(new(DatabaseMigrationIssueCode.InvalidRollbackPackage));
            return [];
        }

        ModelPackageRollback declaration = preflight.RollbackOrder[0].Declaration;
        IReadOnlyList<ModelPackageCheckedMember> checkedMembers = preflight.InstallationOrder[0].CheckedMembers;

        // A reverse migration must not name a snapshot member. Its route must be a different route
        // id running from target back to source, with the adapter versions swapped.
        if (declaration.Method == ModelPackageRollbackMethod.ReverseMigration)
        {
            if (rollback.SnapshotMemberId is not null) issues.Add(new(DatabaseMigrationIssueCode.ContradictoryRollback, Subject: "snapshotMemberId"));
            MigrationRouteDeclaration? reverse = rollback.ReverseRoute;
            if (reverse is null) issues.Add(new(DatabaseMigrationIssueCode.MissingReverseRoute));
            else if (!ValidRoutePin(reverse.Route) || reverse.Route == plan.Route || !MatchesDirection(reverse, plan.Target, plan.Source)) issues.Add(new(DatabaseMigrationIssueCode.ReverseRouteMismatch));
        }
        else
        {
            // Any other method requires a snapshot member instead of a reverse route.
            if (rollback.ReverseRoute is not null) issues.Add(new(DatabaseMigrationIssueCode.ContradictoryRollback, Subject: "reverseRoute"));
            string? snapshotMember = rollback.SnapshotMemberId;
            // The snapshot must be a checked package member other than the plan member itself.
            if (snapshotMember is null) issues.Add(new(DatabaseMigrationIssueCode.MissingSnapshotEvidence));
            else if (snapshotMember == declaration.PlanMemberId || !checkedMembers.Any(member => member.Id == snapshotMember))
                issues.Add(new(DatabaseMigrationIssueCode.InvalidSnapshotEvidence, Subject: snapshotMember));
        }
        // Returned even when issues were added here; Result then withholds it.
        return [.. checkedMembers];
    }

    private static bool ValidPublicationPin(MigrationPublicationPin? pin)
    {
        return pin is not null && OpaqueQueryToken.IsValid(pin.PublicationId) && OpaqueQueryToken.IsValid(pin.SnapshotRevision) &&
               Enum.IsDefined(pin.DbVersion) && OpaqueQueryToken.IsValid(pin.AdapterVersion) && OpaqueQueryToken.IsValid(pin.Model?.ModelRevision) &&
               pin.Model?.ModelVersion is { } version && version.Build >= 0 && version.Revision == -1;
    }

    private static bool ValidRoutePin(MigrationRoutePin? route)
    {
        return route is not null && OpaqueQueryToken.IsValid(route.Id) && OpaqueQueryToken.IsValid(route.Revision);
    }

    /// <summary>
    /// The rollback check calls this with target and source swapped to test the reverse direction.
    /// </summary>
    private static bool MatchesDirection(MigrationRouteDeclaration route, MigrationPublicationPin source, MigrationPublicationPin target) =>
        route.SourceVersion == source.DbVersion && route.TargetVersion == target.DbVersion &&
        route.SourceAdapterVersion == source.AdapterVersion && route.TargetAdapterVersion == target.AdapterVersion;

    /// <summary>
    /// A record needs nonzero class and record ids and no file id. A file needs both ids at zero
    /// and a valid file token. Every other kind fails.
    /// </summary>
    private static bool ValidRecordOrFile(MigrationPublicId id) => id.Kind switch
    {
        MigrationPublicIdKind.Record => id.ClassId != 0 && id.RecordId != 0 && id.FileId is null,
        MigrationPublicIdKind.File => id.ClassId == 0 && id.RecordId == 0 && OpaqueQueryToken.IsValid(id.FileId),
        _ => false
    };

    /// <summary>
    /// Validated view of one publication: its id set and its map from external key to identity.
    /// </summary>
    private sealed record PublicationIndex(HashSet<MigrationPublicId> Ids, Dictionary<MigrationExternalKey, MigrationPublicId> Links);
}
