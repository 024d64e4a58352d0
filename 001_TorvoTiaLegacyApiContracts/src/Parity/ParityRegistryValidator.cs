/*
 * Parses a parity registry with strict JSON rules and checks it in one pass, collecting every
 * problem as a message instead of stopping at the first. Validate reads the document through Read
 * and checks the header fields. It then walks the functions to build a map of function ids, an
 * operation-to-owner map, and the set of (function, version) pairs whose Accepted assessment
 * passed CheckAcceptance. Profiles come last because their coverage counts draw on that map and
 * that set. Counts appear only when an IParityApprovals evaluator confirms the profile's scope;
 * otherwise each coverage row carries nulls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>
/// Reads the parity registry JSON (parity-registry.v1.json) and validates it against the registered
/// operation ids and, when given, the independent approvals.
/// </summary>
public static class ParityRegistryValidator
{
    /// <summary>
    /// camelCase members that must all be present (nullable ones may be null), no unknown or
    /// repeated members, enum names for statuses and numbers for database versions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters =
        {
            new JsonStringEnumConverter<ParityStatus>(null, false),
            new JsonStringEnumConverter<ParityScopeStatus>(null, false)
        }
    };

    /// <summary>Statuses that leave a function out of a version's required set.</summary>
    private static readonly ParityStatus[] Undeclared = [ParityStatus.ExcludedByOwner, ParityStatus.NotApplicable, ParityStatus.OutOfScope];

    /// <summary>Throws JsonException when the source is not a registry document. The stream is not closed.</summary>
    public static ParityRegistry Read(Stream source)
    {
        // A null stream throws ArgumentNullException, even from Validate, which only turns
        // JsonException into a result.
        ArgumentNullException.ThrowIfNull(source);
        // Deserialize returns null for a body that is the JSON literal null, and that is reported
        // as a JsonException like any other malformed document.
        return JsonSerializer.Deserialize<ParityRegistry>(source, Json) ?? throw new JsonException("The registry must be a JSON object.");
    }

    /// <summary>
    /// Returns every problem found, plus coverage rows for the profiles that passed their checks,
    /// one row per target version.
    /// </summary>
    public static ParityValidationResult Validate(Stream source, IEnumerable<string> operationIds, IParityApprovals? approvals = null)
    {
        ArgumentNullException.ThrowIfNull(operationIds);
        ParityRegistry registry;
        // A parse failure ends validation at once: the result holds one message with the failing
        // JSON path, or $ when the serializer gives none, and no coverage.
        try { registry = Read(source); }
        catch (JsonException e) { return new(["Invalid registry JSON at " + (e.Path ?? "$") + "."], []); }

        var errors = new List<string>();
        // Null ids are dropped so they never match an operation; lookups are ordinal and
        // case-sensitive.
        var operations = operationIds.Where(static id => id is not null).ToHashSet(StringComparer.Ordinal);
        if (registry.SchemaVersion != 1) errors.Add("Only registry schema version 1 is supported.");
        if (string.IsNullOrWhiteSpace(registry.Revision)) errors.Add("The registry revision is missing.");
        // IsHex accepts upper- and lower-case digits, so only the length and the character set are
        // checked.
        if (!IsHex(registry.SpecificationSha256, 64)) errors.Add("specificationSha256 must be 64 hex digits.");
        if (!IsHex(registry.InventoryBaseCommit, 40)) errors.Add("inventoryBaseCommit must be 40 hex digits.");
        // Distinctness is tested by comparing the set size with the array length: [V, V] gives a
        // set of one against a length of two, and fails.
        var versions = registry.TargetVersions.ToHashSet();
        // Database versions arrive as numbers, so a number that names no declared member
        // deserializes and is caught only by Enum.IsDefined.
        if (versions.Count == 0 || versions.Count != registry.TargetVersions.Length || versions.Any(static version => !Enum.IsDefined(version)))
            errors.Add("targetVersions must list distinct defined database versions.");

        var functions = new Dictionary<string, ParityFunction>(StringComparer.Ordinal);
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        // (function, version) pairs whose Accepted status is backed by approved evidence.
        var accepted = new HashSet<(string, LegacyDatabaseVersion)>();
        // Functions are handled in document order; for a repeated id the map keeps the first
        // function, so later lookups by that id see only it.
        foreach (var function in registry.Functions)
        {
            if (function is null || string.IsNullOrWhiteSpace(function.FunctionId) || !functions.TryAdd(function.FunctionId, function))
            {
                // The message quotes the repeated id; for a null function the quoted id is empty.
                errors.Add($"Missing or duplicate functionId '{function?.FunctionId}'.");
                continue;
            }
            var id = function.FunctionId;
            // Each registered operation belongs to one function only.
            foreach (var operation in function.AlternateOperationIds.Prepend(function.OperationId))
            {
                // The primary operation is checked together with the alternates. Listing the same
                // operation twice within one function passes, because the owner check compares the
                // recorded owner with the current id.
                if (operation is null || !operations.Contains(operation)) errors.Add($"'{id}' names operation '{operation}', which is not registered.");
                else if (!owners.TryAdd(operation, id) && owners[operation] != id) errors.Add($"Operation '{operation}' is claimed by '{owners[operation]}' and '{id}'.");
            }
            foreach (var assessment in function.Assessments)
            {
                // An assessment with no target versions, or one naming a version missing from the
                // registry's own list, is reported once and skipped without any status checks.
                if (assessment is null || assessment.TargetVersions.Length == 0 || !Enum.IsDefined(assessment.Status) ||
                    assessment.TargetVersions.Any(version => !versions.Contains(version)))
                {
                    errors.Add($"Invalid assessment for '{id}'.");
                    continue;
                }
                // The && applies to the whole status pattern, so only these five statuses need a
                // non-blank reason; Accepted is backed by evidence instead.
                if (assessment.Status is ParityStatus.AcceptedGap or ParityStatus.Redirect or ParityStatus.ExcludedByOwner
                        or ParityStatus.NotApplicable or ParityStatus.OutOfScope && string.IsNullOrWhiteSpace(assessment.Reason))
                    errors.Add($"'{id}': status {assessment.Status} requires a reason.");
                // Only Accepted assessments reach the evidence check; AcceptedGap and Redirect are
                // never added to the accepted set.
                if (assessment.Status != ParityStatus.Accepted) continue;
                // Acceptance is per database version and needs its own independently approved run.
                var error = CheckAcceptance(registry, function, assessment, approvals);
                // DbVersion is cast to int?, so a missing version prints as nothing.
                // CheckAcceptance returns null only after proving that DbVersion has a value,
                // which is why the ! cannot meet a null here.
                if (error is not null) errors.Add($"'{id}', version {(int?)assessment.DbVersion}: {error}");
                else accepted.Add((id, assessment.DbVersion!.Value));
            }
        }

        // Coverage is built only after every function has been seen, so a profile may name
        // functions declared after it.
        var coverage = new List<ParityVersionCoverage>();
        var profileIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var profile in registry.Profiles)
        {
            // The id is added to profileIds before the remaining checks run. A profile rejected
            // for, say, empty targetVersions still claims its id, and a later profile with the
            // same id is then reported as a duplicate.
            if (profile is null || string.IsNullOrWhiteSpace(profile.ProfileId) || !profileIds.Add(profile.ProfileId) ||
                !Enum.IsDefined(profile.ScopeStatus) || profile.TargetVersions.Length == 0 ||
                profile.TargetVersions.Distinct().Count() != profile.TargetVersions.Length || profile.TargetVersions.Any(version => !versions.Contains(version)))
            {
                errors.Add($"Missing, invalid or duplicate profile '{profile?.ProfileId}'.");
                continue;
            }
            // Null or unknown function ids are reported but do not stop the profile from producing
            // coverage; they are simply left out of the required set.
            foreach (var functionId in profile.FunctionIds.Where(functionId => functionId is null || !functions.ContainsKey(functionId)))
                errors.Add($"Profile '{profile.ProfileId}' names unknown function '{functionId}'.");
            // Rows come in ascending enum order, not in document order.
            foreach (var version in profile.TargetVersions.Order())
            {
                // Counts exist only for an in-scope profile whose scope is independently approved.
                var approved = profile.ScopeStatus == ParityScopeStatus.InScope && approvals is not null &&
                               !string.IsNullOrWhiteSpace(profile.ApprovalRef) && !string.IsNullOrWhiteSpace(registry.Revision) &&
                               approvals.IsScopeApproved(registry.Revision, profile.ProfileId, version, profile.ApprovalRef);
                // A function is required for a version when at least one non-null assessment of it
                // targets that version with a status outside Undeclared, and rows that failed
                // validation above still count. Example: functions [A, B, A], where A has an
                // Accepted row for V and B has only a NotApplicable row for V, give required [A];
                // if A's acceptance passed, the row reads 1 required and 1 accepted.
                var required = profile.FunctionIds.Where(functionId => functionId is not null && functions.ContainsKey(functionId) &&
                        functions[functionId].Assessments.Any(row => row is not null && row.TargetVersions.Contains(version) && !Undeclared.Contains(row.Status)))
                    .Distinct(StringComparer.Ordinal).ToArray();
                // Without scope approval both counts are null rather than zero, so an unapproved
                // scope can be told apart from an empty one.
                coverage.Add(new ParityVersionCoverage(profile.ProfileId, version,
                    approved ? required.Length : null,
                    approved ? required.Count(functionId => accepted.Contains((functionId, version))) : null));
            }
        }
        return new ParityValidationResult(errors.AsReadOnly(), coverage.AsReadOnly());
    }

    /// <summary>Null when the Accepted assessment is backed by matching, passing, independent evidence.</summary>
    private static string? CheckAcceptance(ParityRegistry registry, ParityFunction function, ParityAssessment assessment, IParityApprovals? approvals)
    {
        // Needs DbVersion set and TargetVersions exactly equal to [DbVersion]; for example,
        // dbVersion V with targetVersions [V, W] fails.
        if (assessment.DbVersion is not { } version || !assessment.TargetVersions.SequenceEqual([version]))
            return "an accepted assessment must name exactly one dbVersion.";
        // Null or blank strings count as missing. The checks below run in order, so the first one
        // that fails decides the message.
        if (new[] { assessment.EvidenceRef, assessment.SourceCommit, assessment.BuildSha, assessment.PositiveTestId, assessment.NegativeTestId, assessment.ApprovalRef }
            .Any(string.IsNullOrWhiteSpace))
            return "an accepted assessment needs evidenceRef, sourceCommit, buildSha, both test ids and approvalRef.";
        // Without an approval evaluator only the registry's own shape is checked; coverage then
        // carries no counts, so nothing is granted.
        if (approvals is null) return null;
        // Evidence is found by the assessment's approvalRef alone; everything it must agree with
        // is compared next.
        if (approvals.FindEvidence(assessment.ApprovalRef!) is not { } evidence)
            return "accepted without independent approval.";
        // Every identifying field must be equal under ordinal comparison, which ties the evidence
        // to this revision, function, operation, build, database version and test pair. Evidence
        // for the same function under another build fails here.
        var matches = evidence.RegistryRevision == registry.Revision && evidence.FunctionId == function.FunctionId &&
                      evidence.RequirementId == function.RequirementId && evidence.CompetitorRef == function.CompetitorRef &&
                      evidence.OperationId == function.OperationId && evidence.SourceCommit == assessment.SourceCommit &&
                      evidence.BuildSha == assessment.BuildSha && evidence.DbVersion == version &&
                      evidence.PositiveTestId == assessment.PositiveTestId && evidence.NegativeTestId == assessment.NegativeTestId;
        if (!matches) return "the approved evidence belongs to another revision, function, build, version or test.";
        // Origin is checked only after identity, so evidence that is both mismatched and not
        // independent reports the mismatch.
        if (evidence.Origin != ParityEvidenceOrigin.Independent) return "the approved evidence is not independent.";
        if (new[] { evidence.RunId, evidence.FixtureId, evidence.PositiveTraceId, evidence.NegativeTraceId, evidence.NativeTraceId }.Any(string.IsNullOrWhiteSpace))
            return "the approved evidence lacks its run, fixture or traces.";
        // External parity is demanded only when the function sets RequiresExternalEvidence;
        // otherwise ExternalParityMatched is ignored.
        if (!evidence.NativeParityMatched || !evidence.PositivePassed || !evidence.NegativePassed ||
            function.RequiresExternalEvidence && !evidence.ExternalParityMatched)
            return "the approved evidence did not pass.";
        return null;
    }

    /// <summary>
    /// A null value gives a null length, which never equals length, so null returns false; a
    /// 40-digit value where 64 digits are expected also fails.
    /// </summary>
    private static bool IsHex(string? value, int length) => value?.Length == length && value.All(char.IsAsciiHexDigit);
}
