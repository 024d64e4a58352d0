/*
 * Immutable records that compare a previous and an active form of parity functions, profiles and
 * stages; a profile impact holds one entry per target version, and a stage impact holds one entry
 * per obligation.
 */
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts.Parity;

public sealed record ParityFunctionRevisionImpact(
    string FunctionId,
    ParityFunction Previous,
    ParityFunction Active,
    IReadOnlyList<LegacyDatabaseVersion> PreviousVersions,
    IReadOnlyList<LegacyDatabaseVersion> ActiveVersions,
    IReadOnlyList<LegacyDatabaseVersion> ChangedAssessments,
    bool ScopeChanged);

/// <summary>
/// The nullable counts allow for a version that has no value on one side, and the two string lists
/// keep removed and added obligations apart.
/// </summary>
public sealed record ParityProfileVersionImpact(
    LegacyDatabaseVersion TargetVersion,
    int? PreviousDeclaredFunctions,
    int? ActiveDeclaredFunctions,
    int? ActiveDenominator,
    IReadOnlyList<string> RemovedObligations,
    IReadOnlyList<string> AddedObligations);

public sealed record ParityProfileRevisionImpact(
    string ProfileId,
    ParityProfile Previous,
    ParityProfile Active,
    IReadOnlyList<ParityProfileVersionImpact> Versions);

public sealed record ParityStageObligationImpact(
    ParityStageRequirement Previous,
    ParityStageRequirement Active,
    bool InActiveProfileScope,
    bool FunctionScopeChanged);

/// <summary>
/// The two booleans record whether each side supplied a plan.
/// </summary>
public sealed record ParityStageRevisionImpact(
    int Stage,
    bool PreviousPlanSupplied,
    bool ActivePlanSupplied,
    IReadOnlyList<ParityStageObligationImpact> Obligations);
