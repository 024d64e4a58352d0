/*
 * Reads a previous and an active parity registry from streams, validates both, and reports
 * per-function, per-profile and per-stage differences between them, or a sorted error list
 * instead. Review sends each stream through ReadInventory, which checks structure and builds
 * dictionaries keyed by function id, profile id and (function, version). The active side also has
 * to match the pinned revision, a fixed specification hash, the given operation ids and the
 * owner-removed lists. Stage plans are then validated against their own inventory before
 * CompareFunctions, CompareProfile and CompareStage build ordered impact rows. Any error at a step
 * ends in Invalid, which returns errors and no impact rows.
 */
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts.Parity;
public static class ParityScopeRevisionReview
{
    /// <summary>
    /// OwnerDecision is stamped on every report, valid or not, and the active inventory's revision
    /// must equal ActiveRevision exactly.
    /// </summary>
    public const string ActiveRevision = "2026-12-02-scope-1.4"; public const string OwnerDecision = "OWNER_API_SCOPE_REVISION_20261202";
    /// <summary>
    /// Function ids that may not appear in the active inventory. Matching is ordinal, so an id that
    /// differs only in letter case is not caught here.
    /// </summary>
    private static readonly HashSet<string> RemovedFunctionIds = new(["registered-database-discovery","database-registration","template-engine-version-matrix","legacy-artifact-compatibility","deliver-and-reconcile-message","migrate-mailing-api","link-communications","erp-production","erp-project-and-service","erp-financial-accounting"], StringComparer.Ordinal);
    /// <summary>
    /// Errors from both sides are collected before returning, so one report can list faults in both
    /// inventories. The revision and removed-list checks run only when the active side parsed. Null
    /// plan lists are treated as empty.
    /// </summary>
    public static ParityScopeRevisionReport Review(Stream previousSource, Stream activeSource, IEnumerable<string> activeOperationIds, IReadOnlyList<ParityStagePlan>? previousPlans = null, IReadOnlyList<ParityStagePlan>? activePlans = null)
    { ArgumentNullException.ThrowIfNull(previousSource); ArgumentNullException.ThrowIfNull(activeSource); ArgumentNullException.ThrowIfNull(activeOperationIds); List<string> errors = []; var previous = ReadInventory(previousSource, "Previous", errors); var active = ReadInventory(activeSource, "Active", errors, activeOperationIds); if (active is not null) { if (active.Identity.Revision != ActiveRevision || active.Identity.SpecificationSha256 != "752292cba607e17c451e0bc221b86e0dde70a3c20b95108240d146fbb045780e") errors.Add("Active: revision does not match the scope decision for specification 1.4."); foreach (var id in active.Functions.Keys.Where(RemovedFunctionIds.Contains)) errors.Add($"Active: owner-removed function '{id}' cannot reenter the inventory."); if (active.Profiles.ContainsKey("industry-erp")) errors.Add("Active: owner-removed profile 'industry-erp' cannot reenter the inventory."); }
        // Stage plans are checked only after both inventories are valid, because IndexStages needs
        // their identities and profiles.
        if (previous is null || active is null || errors.Count > 0) return Invalid(previous, active, errors);
        var oldStages = IndexStages(previous, previousPlans, "Previous", errors); var newStages = IndexStages(active, activePlans, "Active", errors); if (errors.Count > 0) return Invalid(previous, active, errors);
        var functions = CompareFunctions(previous, active);
        var profiles = previous.Profiles.Keys.Union(active.Profiles.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(id => CompareProfile(id, previous.Profiles.GetValueOrDefault(id), active.Profiles.GetValueOrDefault(id))).ToArray();
        // CompareStage uses this set to report obligations on scope-changed functions even when
        // the obligation row itself is unchanged.
        var changedScope = functions.Where(row => row.ScopeChanged).Select(row => row.FunctionId).ToHashSet(StringComparer.Ordinal);
        var stages = oldStages.Keys.Union(newStages.Keys).Order().Select(stage => CompareStage(stage, oldStages.GetValueOrDefault(stage), newStages.GetValueOrDefault(stage), active, changedScope)).ToArray();
        var report = new ParityScopeRevisionReport(OwnerDecision, previous.Identity, active.Identity, Array.Empty<string>(), Array.AsReadOnly(functions), Array.AsReadOnly(profiles), Array.AsReadOnly(stages));
        // Reusing a revision is allowed only when the report flags no inventory scope change and
        // the specification hash is the same.
        if (previous.Identity.Revision == active.Identity.Revision && (report.HasInventoryScopeChanges || previous.Identity.SpecificationSha256 != active.Identity.SpecificationSha256)) return Invalid(previous, active, new[] { "Changed inventory scope requires a distinct registry revision." });
        return report; }
    /// <summary>
    /// Errors are sorted ordinally, so their order does not depend on the order in which they were
    /// found. Any identity that parsed is still returned.
    /// </summary>
    private static ParityScopeRevisionReport Invalid(Inventory? previous, Inventory? active, IEnumerable<string> errors) => new(OwnerDecision, previous?.Identity, active?.Identity, Array.AsReadOnly(errors.Order(StringComparer.Ordinal).ToArray()), [], [], []);
    private static Inventory? ReadInventory(Stream source, string side, List<string> errors, IEnumerable<string>? activeOperations = null)
    { using var copy = new MemoryStream(); source.CopyTo(copy); copy.Position = 0;
        ParityRegistry registry;
        // Only JSON errors become messages. A missing path is shown as the root "$". Other
        // exceptions propagate to the caller.
        try { registry = ParityRegistryValidator.Read(copy); } catch (System.Text.Json.JsonException e) { errors.Add($"{side}: invalid registry JSON at {e.Path ?? "$"}."); return null; }
        // Errors from this side are counted from here, so errors already recorded for the other
        // side do not make this side return null.
        var before = errors.Count;
        // Only the active side gets this exact check against the operation ids.
        if (activeOperations is not null) { copy.Position = 0; var exact = ParityRegistryValidator.Validate(copy, activeOperations); errors.AddRange(exact.Errors.Select(error => $"{side}: {error}")); }
        // The registry's own target versions are the allowed set. Every later version list must be
        // a non-empty subset of it.
        var expected = registry.TargetVersions.ToHashSet();
        if (registry.SchemaVersion != 1 || string.IsNullOrWhiteSpace(registry.Revision) || !IsHash(registry.SpecificationSha256, 64) || !IsHash(registry.InventoryBaseCommit, 40) || !HasVersions(registry.TargetVersions, expected) || registry.Functions.Length == 0 || registry.Profiles.Length == 0) errors.Add($"{side}: invalid inventory revision, versions, functions or profiles.");
        var functions = new Dictionary<string, ParityFunction>(StringComparer.Ordinal); var assessments = new Dictionary<(string, LegacyDatabaseVersion), ParityAssessment>();
        // For a duplicate id the first entry is kept, and the later one's assessments are never
        // read.
        foreach (var function in registry.Functions)
        { if (function is null || string.IsNullOrWhiteSpace(function.FunctionId) || !functions.TryAdd(function.FunctionId, function)) { errors.Add($"{side}: missing or duplicate functionId '{function?.FunctionId}'."); continue; } if (string.IsNullOrWhiteSpace(function.RequirementId)) errors.Add($"{side}: '{function.FunctionId}' requires a requirementId.");
            // An assessment with a single DbVersion must list exactly that one version. One
            // assessment covering versions A and B registers two keys, and a second claim on
            // either key is reported as a duplicate.
            foreach (var assessment in function.Assessments) { if (assessment is null || !HasVersions(assessment.TargetVersions, expected) || assessment.DbVersion is { } single && !assessment.TargetVersions.SequenceEqual([single])) { errors.Add($"{side}: invalid assessment versions for '{function.FunctionId}'."); continue; } foreach (var version in assessment.TargetVersions) if (!assessments.TryAdd((function.FunctionId, version), assessment)) errors.Add($"{side}: duplicate assessment for '{function.FunctionId}', version {(int)version}."); }
            // Every function needs an assessment for every allowed version. For example, allowed
            // {A, B} with only A covered gives one missing-B error.
            foreach (var version in expected) if (!assessments.ContainsKey((function.FunctionId, version))) errors.Add($"{side}: missing assessment for '{function.FunctionId}', version {(int)version}."); }
        var profiles = new Dictionary<string, ParityProfile>(StringComparer.Ordinal);
        foreach (var profile in registry.Profiles)
        { if (profile is null || string.IsNullOrWhiteSpace(profile.ProfileId) || !profiles.TryAdd(profile.ProfileId, profile) || !HasVersions(profile.TargetVersions, expected) || profile.FunctionIds.Length == 0) { errors.Add($"{side}: missing, invalid or duplicate profile '{profile?.ProfileId}'."); continue; }
            // A function id must exist, appear once in the profile, and not be ExcludedByOwner for
            // any version the profile targets. A missing assessment yields a null status, so this
            // check does not treat it as excluded.
            var rows = new HashSet<string>(StringComparer.Ordinal); foreach (var id in profile.FunctionIds) { if (id is null || !functions.ContainsKey(id) || !rows.Add(id) || profile.TargetVersions.Any(version => assessments.GetValueOrDefault((id, version))?.Status == ParityStatus.ExcludedByOwner)) errors.Add($"{side}: '{profile.ProfileId}' has a missing, excluded or duplicate functionId '{id}'."); }
        }
        // The copy is rewound so the hash covers the full raw bytes.
        if (errors.Count != before) return null; copy.Position = 0;
        // The identity carries a lowercase hex SHA-256 of the raw input and the allowed versions
        // in sorted order.
        return new(new(registry.Revision, registry.SpecificationSha256, registry.InventoryBaseCommit, Convert.ToHexStringLower(SHA256.HashData(copy)), Array.AsReadOnly([.. expected.Order()])), functions, profiles, assessments); }
    /// <summary>
    /// The value must have exactly the given length, contain only hex digits in either case, and
    /// not consist only of '0' characters.
    /// </summary>
    private static bool IsHash(string? value, int length) => value?.Length == length && value.All(char.IsAsciiHexDigit) && value.Any(c => c != '0');
    /// <summary>
    /// The list must be non-empty, free of repeats, and contain only defined enum members that are
    /// also in the allowed set.
    /// </summary>
    private static bool HasVersions(LegacyDatabaseVersion[] versions, HashSet<LegacyDatabaseVersion> allowed) => versions.Length > 0 && versions.Distinct().Count() == versions.Length && versions.All(version => Enum.IsDefined(version) && allowed.Contains(version));
    /// <summary>
    /// The scope is marked changed when the declared versions differ, or when both sides declare
    /// versions and the fields differ. Changed versions are those across both sides' target
    /// versions whose assessments differ. A row is kept only if something changed. For example, a
    /// version moving from excluded to implemented changes the declared versions and so marks the
    /// scope as changed.
    /// </summary>
    private static ParityFunctionRevisionImpact[] CompareFunctions(Inventory before, Inventory after) { var rows = new List<ParityFunctionRevisionImpact>(); foreach (var id in before.Functions.Keys.Union(after.Functions.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal)) { var old = before.Functions.GetValueOrDefault(id); var current = after.Functions.GetValueOrDefault(id); var oldVersions = before.DeclaredVersions(id); var newVersions = after.DeclaredVersions(id); var scope = !oldVersions.SequenceEqual(newVersions) || oldVersions.Length > 0 && !SameFunctionScope(old, current); var changed = before.Identity.TargetVersions.Union(after.Identity.TargetVersions).Order().Where(version => !SameAssessment(before.Assessments.GetValueOrDefault((id, version)), after.Assessments.GetValueOrDefault((id, version)))).ToArray(); if (scope || changed.Length > 0) rows.Add(new(id, old, current, Array.AsReadOnly(oldVersions), Array.AsReadOnly(newVersions), Array.AsReadOnly(changed), scope)); } return rows.ToArray(); }
    /// <summary>
    /// A null on either side counts as different. Alternate operation ids are compared as sets, so
    /// order and repeats are ignored.
    /// </summary>
    private static bool SameFunctionScope(ParityFunction? before, ParityFunction? after) => before is not null && after is not null && before.Area == after.Area && before.Title == after.Title && before.RequirementId == after.RequirementId && before.CompetitorRef == after.CompetitorRef && before.OperationId == after.OperationId && before.RequiresExternalEvidence == after.RequiresExternalEvidence && before.AlternateOperationIds.ToHashSet(StringComparer.Ordinal).SetEquals(after.AlternateOperationIds);
    /// <summary>
    /// Two nulls are equal and one null is a difference. Otherwise the records are compared with
    /// TargetVersions blanked, so splitting or merging the same content across versions is not a
    /// change. One shared array is used because record equality compares arrays by reference.
    /// </summary>
    private static bool SameAssessment(ParityAssessment? before, ParityAssessment? after) { if (before is null || after is null) return before == after; LegacyDatabaseVersion[] versions = []; return before with { TargetVersions = versions } == after with { TargetVersions = versions }; }
    /// <summary>
    /// A side contributes its function ids only for versions it targets, and its count is null
    /// otherwise. For example, if a profile adds version Y, the Y entry has a null old count and
    /// lists every function id as added.
    /// </summary>
    private static ParityProfileRevisionImpact CompareProfile(string id, ParityProfile? before, ParityProfile? after) { var impacts = (before?.TargetVersions ?? []).Union(after?.TargetVersions ?? []).Order().Select(version => { var oldRows = before?.TargetVersions.Contains(version) == true ? before.FunctionIds : null; var newRows = after?.TargetVersions.Contains(version) == true ? after.FunctionIds : null; return new ParityProfileVersionImpact(version, oldRows?.Length, newRows?.Length, null, Array.AsReadOnly((oldRows ?? []).Except(newRows ?? [], StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()), Array.AsReadOnly((newRows ?? []).Except(oldRows ?? [], StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray())); }).ToList(); return new(id, before, after, impacts.AsReadOnly()); }
    /// <summary>
    /// Each plan must have a stage from 0 to 5, match its inventory's revision, and be the only
    /// plan for that stage. Each requirement must name an obligation the inventory actually
    /// contains. The (function, version) pair must be unique within a plan, so the same function
    /// under two profiles for one version is rejected as a duplicate.
    /// </summary>
    private static Dictionary<int, ParityStagePlan> IndexStages(Inventory inventory, IReadOnlyList<ParityStagePlan>? plans, string side, List<string> errors) { var result = new Dictionary<int, ParityStagePlan>(); foreach (var plan in plans ?? []) { if (plan is null || plan.Stage is < 0 or > 5 || plan.RegistryRevision != inventory.Identity.Revision || plan.Requirements is null || !result.TryAdd(plan.Stage, plan)) { errors.Add($"{side}: missing, invalid, duplicate or stale stage plan '{plan?.Stage}'."); continue; } var seen = new HashSet<(string, LegacyDatabaseVersion)>(); foreach (var row in plan.Requirements) { if (row is null || string.IsNullOrWhiteSpace(row.ProfileId) || string.IsNullOrWhiteSpace(row.FunctionId) || string.IsNullOrWhiteSpace(row.ExpectedEvidenceRef) || string.IsNullOrWhiteSpace(row.Responsible) || row.Capability is { } status && !Enum.IsDefined(status) || !inventory.ContainsObligation(row) || !seen.Add((row.FunctionId, row.TargetVersion))) errors.Add($"{side}: stage {plan.Stage} has a missing, out-of-scope or duplicate obligation '{row?.ProfileId}/{row?.FunctionId}/{(int?)row?.TargetVersion}'."); } } return result; }
    private static ParityStageRevisionImpact CompareStage(int stage, ParityStagePlan? before, ParityStagePlan? after, Inventory active, HashSet<string> changedScope)
    {
        // ToDictionary throws on duplicate keys. Plans that passed IndexStages have unique
        // (function, version) pairs, so these triple keys are unique too.
        var oldRows = (before?.Requirements ?? []).ToDictionary(Key); var newRows = (after?.Requirements ?? []).ToDictionary(Key);
        // A row is kept when its record changed or its function's scope changed. The in-scope flag
        // is checked against the active inventory, using the old row if one exists and the new row
        // otherwise.
        var rows = oldRows.Keys.Union(newRows.Keys).OrderBy(key => key.ProfileId, StringComparer.Ordinal).ThenBy(key => key.FunctionId, StringComparer.Ordinal).ThenBy(key => key.Version).Select(key => { var old = oldRows.GetValueOrDefault(key); var current = newRows.GetValueOrDefault(key); return new ParityStageObligationImpact(old, current, active.ContainsObligation(old ?? current!), changedScope.Contains(key.FunctionId)); }).Where(row => row.Previous != row.Active || row.FunctionScopeChanged).ToArray();
        return new(stage, before is not null, after is not null, Array.AsReadOnly(rows)); }
    /// <summary>
    /// This triple identifies one obligation and is used for matching rows across stage revisions.
    /// </summary>
    internal static (string ProfileId, string FunctionId, LegacyDatabaseVersion Version) Key(ParityStageRequirement row) => (row.ProfileId, row.FunctionId, row.TargetVersion);
    /// <summary>
    /// DeclaredVersions returns the allowed versions whose assessment is neither ExcludedByOwner
    /// nor NotApplicable. ContainsObligation requires that the profile exists, targets the version
    /// and lists the function.
    /// </summary>
    private sealed record Inventory(ParityInventoryRevision Identity, Dictionary<string, ParityFunction> Functions, Dictionary<string, ParityProfile> Profiles, Dictionary<(string FunctionId, LegacyDatabaseVersion Version), ParityAssessment> Assessments)
    { internal LegacyDatabaseVersion[] DeclaredVersions(string id) => Identity.TargetVersions.Where(version => Assessments.GetValueOrDefault((id, version)) is { Status: not ParityStatus.ExcludedByOwner and not ParityStatus.NotApplicable }).ToArray(); internal bool ContainsObligation(ParityStageRequirement row) => Profiles.TryGetValue(row.ProfileId, out var profile) && profile.TargetVersions.Contains(row.TargetVersion) && profile.FunctionIds.Contains(row.FunctionId, StringComparer.Ordinal); }
}
