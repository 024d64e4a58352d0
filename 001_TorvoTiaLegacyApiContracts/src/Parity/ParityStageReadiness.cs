/*
 * Builds a readiness review for one stage plan from registry JSON. The stream is buffered so that
 * ParityRegistryValidator can read it twice: once to deserialize the registry and once to validate
 * it against the operation ids and optional approvals. Invalid JSON or an unapproved specification
 * hash ends the review early with empty row sets. Otherwise the plan's requirements are indexed,
 * readiness rows are built for each uniquely identified non-process function across four versions,
 * and each valid requirement becomes a list of blockers.
 */
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>
/// Evaluates only the closed 0..5 dependency chain without granting resources.
/// </summary>
public static class ParityStageReadiness
{
    /// <summary>
    /// Each qualifying function gets exactly one readiness row per entry here, and
    /// IndexRequirements rejects requirements naming any other version.
    /// </summary>
    private static readonly LegacyDatabaseVersion[] Versions =
    {
        LegacyDatabaseVersion.V9, LegacyDatabaseVersion.V10,
        LegacyDatabaseVersion.V11, LegacyDatabaseVersion.V12
    };

    /// <summary>Readiness of one pinned stage against current registry evidence and independent approvals.</summary>
    /// <param name="source">Registry JSON. The stream is not closed.</param>
    /// <param name="operationIds">Registered application contract operation identifiers.</param>
    /// <param name="plan">Versioned and pinned stage plan. Absent or pinned-only declarations are not approvals.</param>
    /// <param name="approvals">Independent registry and scope approval evaluator.</param>
    public static ParityReadinessReview Review(
        Stream source,
        IEnumerable<string> operationIds,
        ParityStagePlan plan,
        IParityApprovals? approvals = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(operationIds);
        ArgumentNullException.ThrowIfNull(plan);

        // The source is read twice and may not be seekable, so it is copied once into a buffer
        // that is rewound before each read. The using disposes only this buffer and leaves the
        // caller's stream open.
        using var buffered = new MemoryStream();
        source.CopyTo(buffered);
        buffered.Position = 0;

        ParityRegistry registry;
        try { registry = ParityRegistryValidator.Read(buffered); }
        catch (JsonException jsonException)
        {
            // Only JsonException is caught; other failures from Read propagate. Revision is null
            // because none was parsed, and a missing path is reported as "$".
            return new ParityReadinessReview(plan.Stage, null,
                new[] { "Invalid registry JSON at " + (jsonException.Path ?? "$") + "." },
                Array.Empty<ParityVersionCoverage>(), Array.Empty<ParityVersionReadiness>(), Array.Empty<ParityStageRequirementReview>());
        }

        buffered.Position = 0;
        var validation = ParityRegistryValidator.Validate(buffered, operationIds, approvals);
        // On a hash mismatch only the validator's errors are returned, so revision, stage and
        // requirement problems in the plan go unreported.
        if (registry.SpecificationSha256 != Parity.ParityRegistry.ApprovedSpecificationSha256)
            return new ParityReadinessReview(plan.Stage, registry.Revision, validation.Errors,
                Array.Empty<ParityVersionCoverage>(), Array.Empty<ParityVersionReadiness>(), Array.Empty<ParityStageRequirementReview>());

        var errors = new List<string>(validation.Errors);
        var matchesRevision = string.Equals(plan.RegistryRevision, registry.Revision, StringComparison.Ordinal);
        if (!matchesRevision) errors.Add("The stage plan is pinned to a different registry revision.");
        // An out-of-range stage adds an error, but the review still runs.
        if (plan.Stage is < 0 or > 5) errors.Add("Stage must be between 0 and 5.");

        var requirements = IndexRequirements(plan.Requirements, errors);
        // Sorting by ordinal profile id, then version, keeps the output deterministic.
        var coverage = validation.Coverage
            .OrderBy(static row => row.ProfileId, StringComparer.Ordinal).ThenBy(static row => row.TargetVersion)
            .ToArray();
        // A coverage row counts as approved scope only when RequiredFunctions is non-null.
        // ReviewRequirement receives this as scopeApproved.
        var approvedCoverage = coverage
            .Where(static row => row.RequiredFunctions is not null)
            .Select(static row => (row.ProfileId, row.TargetVersion))
            .ToHashSet();

        // The lookup tolerates duplicate profile ids; the ambiguity is resolved when requirements
        // are reviewed.
        var profilesById = registry.Profiles.Where(static profile => profile is not null).ToLookup(static profile => profile.ProfileId);
        var versionChecks = new List<ParityVersionReadiness>();

        // Versions are modelled independently: missing, ambiguous, or non-applicable values must not be masked
        // by another legacy release carrying independently accepted evidence.
        foreach (var function in registry.Functions.Where(static function => function is not null && function.Area != "processes")
            .GroupBy(static function => function.FunctionId)
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .OrderBy(static function => function.FunctionId, StringComparer.Ordinal))
        {
            // Functions with a duplicated id are dropped entirely, as are those in the "processes"
            // area. A requirement for such a function therefore has no row and gets
            // FUNCTION_MISSING.
            foreach (var version in Versions)
            {
                requirements.TryGetValue((function.FunctionId, version), out var required);
                // Take(2) is enough to tell none, one and several apart. Two assessments that both
                // list V10 give null here, which later becomes ASSESSMENT_MISSING_OR_AMBIGUOUS.
                var row = function.Assessments.Where(row => row is not null && row.TargetVersions.Contains(version)).Take(2).ToArray() is [var only] ? only : null;
                // Evidence counts as accepted only if the whole registry validated. One validation
                // error anywhere makes every accepted row report ACCEPTED_EVIDENCE_REQUIRED.
                var evidenceRef = validation.IsValid && row?.Status == ParityStatus.Accepted ? row.EvidenceRef : null;
                versionChecks.Add(new ParityVersionReadiness(function.FunctionId, function.RequirementId,
                    version, required is not null, required?.Capability, row?.Status, row?.Reason, row?.EvidenceRef, evidenceRef));
            }
        }

        // Keys are unique because function ids were deduplicated above and each version is visited
        // once.
        var versionByKey = versionChecks.ToDictionary(static row => (row.FunctionId, row.TargetVersion));
        var stageChecks = new List<ParityStageRequirementReview>();
        foreach (var requirement in requirements.Values.OrderBy(static row => row.FunctionId, StringComparer.Ordinal).ThenBy(static row => row.TargetVersion))
        {
            // A missing row means the function was excluded or absent from the inventory.
            var row = versionByKey.GetValueOrDefault((requirement.FunctionId, requirement.TargetVersion));
            // No profile, or several profiles with the same id, leaves profile null and yields
            // OUTSIDE_PROFILE_SCOPE.
            var profile = profilesById[requirement.ProfileId].Take(2).ToArray() is [var onlyProfile] ? onlyProfile : null;
            var profileApproved = approvedCoverage.Contains((requirement.ProfileId, requirement.TargetVersion));
            stageChecks.Add(ReviewRequirement(requirement, row, profile, profileApproved, matchesRevision));
        }

        // Errors are sorted ordinally, so their order does not depend on the order of the checks.
        return new ParityReadinessReview(plan.Stage, registry.Revision,
            errors.Order(StringComparer.Ordinal).ToArray().AsReadOnly(), Array.AsReadOnly(coverage), versionChecks.AsReadOnly(), stageChecks.AsReadOnly());
    }

    /// <summary>
    /// Any problem with a combination is written to errors, and the combination is left out of the
    /// map. Such a combination therefore gets no stage review at all.
    /// </summary>
    private static Dictionary<(string FunctionId, LegacyDatabaseVersion TargetVersion), ParityStageRequirement> IndexRequirements(
        IReadOnlyList<ParityStageRequirement> requirements, List<string> errors)
    {
        var map = new Dictionary<(string, LegacyDatabaseVersion), ParityStageRequirement>();
        if (requirements is null || requirements.Count == 0)
        {
            errors.Add("The stage plan must declare at least one mandatory combination.");
            return map;
        }

        foreach (var group in requirements.Where(static row => row is not null).GroupBy(static row => (row.FunctionId, row.TargetVersion)))
        {
            var (functionId, version) = group.Key;
            // Every copy of a duplicated function and version pair is dropped, not just the extra
            // ones.
            if (group.Count() != 1)
            {
                errors.Add($"Duplicate mandatory combination for '{functionId}', version {(int)version}.");
                continue;
            }

            var requirement = group.Single();
            // Capability is optional, but if it is present it must be a defined enum value.
            if (string.IsNullOrWhiteSpace(functionId) || string.IsNullOrWhiteSpace(requirement.ProfileId)
                || string.IsNullOrWhiteSpace(requirement.ExpectedEvidenceRef) || string.IsNullOrWhiteSpace(requirement.Responsible)
                || !Versions.Contains(version) || requirement.Capability is { } capability && !Enum.IsDefined(capability))
            {
                errors.Add($"Invalid mandatory combination for '{functionId}', version {(int)version}.");
                continue;
            }

            map.Add(group.Key, requirement);
        }

        // Null entries were skipped by the grouping above and are reported here only once, however
        // many there are.
        if (requirements.Any(static row => row is null)) errors.Add("A mandatory combination is missing.");
        return map;
    }

    /// <summary>
    /// The evidence checks form an else-if chain, so only the first evidence failure is reported,
    /// and the profile checks work the same way. The capability and unresolved-reason checks are
    /// independent of both. For example, matching accepted evidence in an approved profile with
    /// Capability Unavailable yields only VERSION_UNAVAILABLE.
    /// </summary>
    private static ParityStageRequirementReview ReviewRequirement(
        ParityStageRequirement requirement, ParityVersionReadiness? row, ParityProfile? profile, bool scopeApproved, bool matchesRevision)
    {
        var blockers = new List<ParityReadinessBlocker>();
        // A revision mismatch is repeated on every requirement as well as appearing in the review
        // errors.
        if (!matchesRevision) blockers.Add(new("REGISTRY_REVISION_MISMATCH", "The plan refers to a different registry revision."));
        if (row is null) blockers.Add(new("FUNCTION_MISSING", "The function is absent from the active inventory."));
        else if (row.AssessmentStatus is null) blockers.Add(new("ASSESSMENT_MISSING_OR_AMBIGUOUS", "The inventory must contain one assessment for this version."));
        else if (row.AssessmentStatus == ParityStatus.NotApplicable) blockers.Add(new("REQUIRED_VERSION_NOT_APPLICABLE", "The plan requires a version marked not applicable."));
        else if (row.AcceptedEvidenceRef is null) blockers.Add(new("ACCEPTED_EVIDENCE_REQUIRED", "Independent acceptance of installed evidence is missing for this version."));
        else if (!StringComparer.Ordinal.Equals(row.AcceptedEvidenceRef, requirement.ExpectedEvidenceRef)) blockers.Add(new("EVIDENCE_MISMATCH", "The accepted evidence differs from the evidence required by the plan."));

        // The profile must list both the function, compared ordinally, and the required version.
        if (profile is null || !profile.FunctionIds.Contains(requirement.FunctionId, StringComparer.Ordinal)
                            || !profile.TargetVersions.Contains(requirement.TargetVersion))
            blockers.Add(new("OUTSIDE_PROFILE_SCOPE", "The profile does not declare this function and version."));
        else if (!scopeApproved)
            blockers.Add(new("PROFILE_SCOPE_UNAPPROVED", "Independent approval of this profile and version is missing."));

        if (requirement.Capability is LegacyCapabilityStatus.Unavailable or LegacyCapabilityStatus.MigrationRequired)
            blockers.Add(new("VERSION_UNAVAILABLE", "The adapter declaration does not support this function on the required version."));
        // The plan's own reason text becomes the blocker message.
        if (!string.IsNullOrWhiteSpace(requirement.UnresolvedReason))
            blockers.Add(new("DECLARED_UNRESOLVED", requirement.UnresolvedReason));

        return new ParityStageRequirementReview(requirement, blockers.AsReadOnly());
    }
}
