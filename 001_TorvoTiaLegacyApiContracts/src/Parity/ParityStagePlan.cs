
/*
 * Immutable records: a stage plan lists per-function requirements under a registry revision, and a
 * readiness row joins one version's declared capability, assessment and evidence.
 */
namespace TorvoTia.LegacyApi.Contracts.Parity;

public sealed record ParityStagePlan(
    int Stage,
    string RegistryRevision,
    IReadOnlyList<ParityStageRequirement> Requirements
);

public sealed record ParityStageRequirement(
    string ProfileId,
    string FunctionId,
    LegacyDatabaseVersion TargetVersion,
    string ExpectedEvidenceRef,
    string Responsible,
    LegacyCapabilityStatus? Capability = null,
    string? UnresolvedReason = null
);

/// <summary>
/// Reported and accepted evidence references are kept as separate fields, and either may be null.
/// </summary>
public sealed record ParityVersionReadiness(
    string FunctionId,
    string RequirementId,
    LegacyDatabaseVersion TargetVersion,
    bool IsRequired,
    LegacyCapabilityStatus? DeclaredCapability,
    ParityStatus? AssessmentStatus,
    string? AssessmentReason,
    string? ReportedEvidenceRef,
    string? AcceptedEvidenceRef
);
