/*
 * Computes a SHA-256 digest over a fixed binary encoding of an administrative package plan, and
 * reviews a plan against its submitted digest, a confirmation and caller-supplied current state.
 * ComputeDigest first checks that the plan is complete and consistent, returning null otherwise,
 * and only then lets HashPlan serialize it. Review recomputes that digest and requires the
 * submitted and confirmed digests to match it. It then compares the baseline, operation and
 * validity window with the current snapshot and asks ModelPackagePlanner to predict the resulting
 * inventory. The first failed check yields a refusal with one conflict code; no state is kept
 * between calls.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Pure digest, confirmation and injected-state review for a package plan.</summary>
public static class AdministrativePackagePlanReview
{
    /// <summary>
    /// Writes no byte order mark and throws on invalid text such as an unpaired surrogate instead
    /// of substituting a replacement, so distinct strings cannot encode to the same bytes;
    /// ComputeDigest turns that throw into a null digest.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static string? ComputeDigest(AdministrativePackagePlan? plan)
    {
        // Every field that HashPlan dereferences with ! is checked here, together with consistency
        // rules: the baseline target must equal the preflight target, the operation must share the
        // publication scope and model revision, and ValidFrom must not be after ValidThrough.
        if (plan?.Preflight is not { HasInstallOrder: true } preflight ||
            plan.Baseline is not { } baseline ||
            plan.Operation is not { } operation ||
            baseline.Target is not { } target ||
            target != plan.Preflight.Target ||
            !OpaqueQueryToken.IsValid(baseline.PublicationScope) ||
            !OpaqueQueryToken.IsValid(baseline.SnapshotRevision) ||
            !OpaqueQueryToken.IsValid(target.ModelRevision) ||
            target.ModelVersion is null ||
            !OpaqueQueryToken.IsValid(plan.ActorReference) ||
            !OpaqueQueryToken.IsValid(operation.OperationId) ||
            operation.PublicationScope != baseline.PublicationScope ||
            operation.Revision is not { } revision ||
            revision.ModelRevision != target.ModelRevision ||
            !OpaqueQueryToken.IsValid(revision.ContractVersion) ||
            operation.ValidFrom > operation.ValidThrough)
        {
            return null;
        }

        try
        {
            return HashPlan(plan);
        }
        catch (EncoderFallbackException)
        {
            return null;
        }
    }

    public static AdministrativePlanReview Review(AdministrativePackagePlan? plan, string? planSha256,
        AdministrativePlanConfirmation? confirmation, AdministrativePlanSnapshot? current)
    {
        // A null digest covers both a null plan and an inconsistent one; checks then run in a
        // fixed order and the first failure decides the code, so the submitted digest is judged
        // before the confirmation and both before current state.
        var computed = plan is null ? null : ComputeDigest(plan);
        if (computed is null) return Refuse(AdministrativePlanConflictCode.InvalidPlan);
        if (string.IsNullOrWhiteSpace(planSha256)) return Refuse(AdministrativePlanConflictCode.MissingPlanDigest);
        if (!IsSha256(planSha256)) return Refuse(AdministrativePlanConflictCode.InvalidPlanDigest);
        // Case-insensitive because HashPlan emits lowercase hex while IsSha256 accepts either
        // case.
        if (!string.Equals(computed, planSha256, StringComparison.OrdinalIgnoreCase))
            return Refuse(AdministrativePlanConflictCode.PlanDigestMismatch);
        if (confirmation is null || string.IsNullOrWhiteSpace(confirmation.ConfirmedSha256))
            return Refuse(AdministrativePlanConflictCode.MissingConfirmation);
        if (!IsSha256(confirmation.ConfirmedSha256))
            return Refuse(AdministrativePlanConflictCode.InvalidConfirmationDigest);
        if (!string.Equals(computed, confirmation.ConfirmedSha256, StringComparison.OrdinalIgnoreCase))
            return Refuse(AdministrativePlanConflictCode.ConfirmationDigestMismatch);
        // plan is non-null here because computed is non-null.
        if (confirmation.ActorReference != plan!.ActorReference)
            return Refuse(AdministrativePlanConflictCode.ActorReferenceMismatch);
        // The injected snapshot needs a target, publication scope, snapshot revision, operation
        // and an initialized Installed array, with the same token checks the plan passed;
        // otherwise it counts as missing.
        if (current?.State is not
            {
                Target: not null,
                PublicationScope: { } publication,
                SnapshotRevision: { } snapshot
            } state ||
            current.Operation is null ||
            current.Installed.IsDefault ||
            !OpaqueQueryToken.IsValid(publication) ||
            !OpaqueQueryToken.IsValid(snapshot) ||
            !OpaqueQueryToken.IsValid(state.Target.ModelRevision) ||
            state.Target.ModelVersion is null)
        {
            return Refuse(AdministrativePlanConflictCode.MissingCurrentState);
        }
        if (state.PublicationScope != plan.Baseline.PublicationScope)
            return Refuse(AdministrativePlanConflictCode.PublicationMismatch);
        if (state.Target != plan.Baseline.Target)
            return Refuse(AdministrativePlanConflictCode.ModelChanged);
        if (state.SnapshotRevision != plan.Baseline.SnapshotRevision)
            return Refuse(AdministrativePlanConflictCode.SnapshotChanged);
        if (current.Operation != plan.Operation)
            return Refuse(AdministrativePlanConflictCode.OperationChanged);
        // Both bounds are inclusive: an evaluation time equal to ValidThrough still passes.
        if (current.EvaluatedAt < current.Operation.ValidFrom ||
            current.EvaluatedAt > current.Operation.ValidThrough)
            return Refuse(AdministrativePlanConflictCode.OperationOutsideValidity);

        // On failure the planner's issues are carried in the refusal.
        var prediction = ModelPackagePlanner.PredictInventory(
            plan.Preflight,
            state.Target,
            current.Installed);
        if (!prediction.HasPrediction)
            return Refuse(AdministrativePlanConflictCode.InventoryConflict, prediction.Issues);

        return new AdministrativePlanReview(
            new AdministrativePlanMatch(
                plan.ActorReference,
                computed,
                state,
                current.Operation,
                current.EvaluatedAt.ToUniversalTime()),
            null);
    }

    private static AdministrativePlanReview Refuse(
        AdministrativePlanConflictCode code,
        IReadOnlyList<ModelPackageIssue>? inventoryIssues = null) =>
        new(null, new AdministrativePlanConflict(code, inventoryIssues));

    /// <summary>
    /// Exactly 64 ASCII hex digits of either case; whitespace is not trimmed, so a padded value has
    /// the wrong length and is refused.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(char.IsAsciiHexDigit);

    private static string HashPlan(AdministrativePackagePlan plan)
    {
        using var content = new MemoryStream();
        using (var writer = new BinaryWriter(content, StrictUtf8, leaveOpen: true))
        {
            // A fixed tag leads the stream, binding the digest to this encoding layout.
            writer.Write("TorvoTia.LegacyApi.AdministrativePackagePlan/v1");
            // BinaryWriter prefixes each string with its encoded byte length, so adjacent fields
            // cannot run together.
            writer.Write(plan.ActorReference);
            writer.Write(plan.Baseline!.PublicationScope);
            writer.Write(plan.Baseline.SnapshotRevision);
            writer.Write(plan.Baseline.Target!.ModelRevision);
            writer.Write(plan.Baseline.Target.ModelVersion!.ToString());
            writer.Write(plan.Operation!.OperationId);
            writer.Write(plan.Operation.Revision!.ContractVersion);
            // Ticks of the UTC instant, so equal instants given with different offsets hash the
            // same.
            writer.Write(plan.Operation.ValidFrom.UtcDateTime.Ticks);
            writer.Write(plan.Operation.ValidThrough.UtcDateTime.Ticks);
            var preflight = plan.Preflight!;
            writer.Write(preflight.HasVerifiedFinalDependencies);
            // Each list is preceded by its count and hashed in its given order, so reordering
            // items changes the digest.
            writer.Write(preflight.InstalledBefore.Count);
            foreach (var release in preflight.InstalledBefore) WriteRelease(writer, release);
            writer.Write(preflight.InstallationOrder.Count);
            foreach (var step in preflight.InstallationOrder)
            {
                WriteRelease(writer, step.Release);
                writer.Write(step.CheckedMembers.Count);
                foreach (var member in step.CheckedMembers)
                {
                    writer.Write(member.Id);
                    writer.Write(member.Sha256);
                    writer.Write(member.EvidenceKind.ToString());
                }
            }

            writer.Write(preflight.RollbackOrder.Count);
            foreach (var prerequisite in preflight.RollbackOrder)
            {
                WriteRelease(writer, prerequisite.Release);
                // A presence flag precedes each optional value, keeping a missing value distinct
                // from any written one.
                writer.Write(prerequisite.PreviousRelease is not null);
                if (prerequisite.PreviousRelease is { } previous) WriteRelease(writer, previous);
                writer.Write(prerequisite.Declaration is not null);
                if (prerequisite.Declaration is { } rollback)
                {
                    writer.Write(rollback.DataImpact.ToString());
                    writer.Write(rollback.Method.ToString());
                    WriteOptional(writer, rollback.PlanMemberId);
                }
            }

            writer.Write(preflight.RollbackIssues.Count);
            foreach (var issue in preflight.RollbackIssues)
            {
                writer.Write(issue.Code.ToString());
                WriteOptional(writer, issue.PackageId);
                WriteOptional(writer, issue.SubjectId);
                WriteOptional(writer, issue.ExpectedVersion?.ToString());
                WriteOptional(writer, issue.ActualVersion?.ToString());
            }
            writer.Flush();
        }
        // GetBuffer avoids a copy but may be longer than the data, so only Length bytes are
        // hashed; the checked cast throws OverflowException rather than truncate.
        return Convert.ToHexStringLower(SHA256.HashData(content.GetBuffer().AsSpan(0, checked((int)content.Length))));
    }

    private static void WriteRelease(BinaryWriter writer, ModelPackageRelease release)
    {
        writer.Write(release.Id);
        writer.Write(release.Version.ToString());
    }

    private static void WriteOptional(BinaryWriter writer, string? value)
    {
        writer.Write(value is not null);
        if (value is not null) writer.Write(value);
    }
}
