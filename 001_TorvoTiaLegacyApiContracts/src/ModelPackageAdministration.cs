using System.Collections.Immutable;
using System.Net;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Identifies the public target whose exact state or operation scope must remain
/// unchanged between a plan and its later administrative use.
/// </summary>
public sealed record AdministrativePlanState(
    string PublicationScope,
    ModelPackageTarget Target,
    string SnapshotRevision);

/// <summary>
/// Pairs a candidate and the state/operation it was contracted for with only the
/// caller reference carried by the local request. No claim identity is implied.
/// </summary>
public sealed record AdministrativePackagePlan(
    ModelPackagePreflightResult Preflight,
    AdministrativePlanState Baseline,
    PublishedOperationRevisionDeclaration Operation,
    string ActorReference);

/// <summary>
/// Echoes a requested administrative actor and their reviewed full SHA-256.
/// </summary>
public sealed record AdministrativePlanConfirmation(
    string ActorReference,
    string ConfirmedSha256);

/// <summary>
/// A provider-refreshed point-in-time view.
/// </summary>
public sealed record AdministrativePlanSnapshot(
    AdministrativePlanState State,
    PublishedOperationRevisionDeclaration Operation,
    ImmutableArray<ModelPackageRelease> Installed,
    DateTimeOffset EvaluatedAt);

/// <summary>
/// Stable, correlatable conflict category, optionally accompanied by inventory issues.
/// </summary>
public sealed record AdministrativePlanConflict(
    AdministrativePlanConflictCode Code,
    IReadOnlyList<ModelPackageIssue>? InventoryIssues = null)
{
    /// <summary>
    /// Contract-defined status: conflicting target state, not transport failure.
    /// </summary>
    public HttpStatusCode Status => HttpStatusCode.Conflict;

    /// <summary>
    /// A conflict is never reported as retryable.
    /// </summary>
    public bool Retryable => false;
}

/// <summary>
/// All target facts needed by a caller to pass through the existing lower
/// operation contracts without losing the reviewed provenance or issuing
/// authority to claim a service request.
/// </summary>
public sealed record AdministrativePlanMatch(
    string ActorReference,
    string ConfirmedSha256,
    AdministrativePlanState State,
    PublishedOperationRevisionDeclaration Operation,
    DateTimeOffset EvaluatedAtUtc);

/// <summary>
/// The shared outcome of plan validation and context refresh. A transport host
/// chooses its own envelope, but the target-state code and retryability remain
/// comparable across endpoints.
/// </summary>
public sealed record AdministrativePlanReview(
    AdministrativePlanMatch? Match,
    AdministrativePlanConflict? Conflict);
