/*
 * Holds one approved parity evidence entry as an immutable positional record. It links identifiers
 * for the registry, function, requirement, build, run, tests and traces with pass and match flags.
 */
namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>
/// Record equality compares every positional member, so entries differing only in one trace id or
/// flag are unequal.
/// </summary>
public sealed record ApprovedParityEvidence(
    string RegistryRevision,
    string FunctionId,
    string RequirementId,
    string CompetitorRef,
    string OperationId,
    string SourceCommit,
    string BuildSha,
    LegacyDatabaseVersion DbVersion,
    string RunId,
    string FixtureId,
    string PositiveTestId,
    string NegativeTestId,
    string PositiveTraceId,
    string NegativeTraceId,
    string NativeTraceId,
    ParityEvidenceOrigin Origin,
    bool NativeParityMatched,
    bool PositivePassed,
    bool NegativePassed,
    bool ExternalParityMatched);
