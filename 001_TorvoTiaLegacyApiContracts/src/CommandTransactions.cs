namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Travels on every CommandTransactionResponse, pairing the idempotency key with the request
/// fingerprint.
/// </summary>
public sealed record CommandTransactionRequestIdentity(string IdempotencyKey, string RequestFingerprint);

/// <summary>
/// ReferenceClassId is null unless given.
/// </summary>
public sealed record CommandTransactionField(
    string Name,
    LegacyFieldType Type,
    LegacyValue Value,
    int? ReferenceClassId = null);

/// <summary>
/// Per-step payload of CommandTransactionResponse, without resolved arguments; JobReceipt defaults
/// to null.
/// </summary>
public sealed record CommandTransactionStepResponse(
    string StepId,
    string OperationId,
    System.Collections.Immutable.ImmutableArray<CommandTransactionField> Results,
    JobReceipt? JobReceipt = null);

/// <summary>
/// A single sparse command transaction. <see cref="Committed"/> is true only after a durable commit
/// decision has been reached; it becomes false when a durable canonical rollback decision is recorded.
/// Null is reserved for unknowable/required-durability outcomes and must not be treated as rollback.
/// </summary>
public sealed record CommandTransactionResponse(
    CommandGraphScope Scope,
    CommandTransactionRequestIdentity Request,
    int HttpStatus,
    bool? Committed,
    string TransactionId,
    System.Collections.Immutable.ImmutableArray<CommandTransactionStepResponse> Steps,
    string? FailurePointer = null);

/// <summary>
/// Unlike the step response, this keeps resolved arguments beside results, and JobReceipt has no
/// default, so every caller must pass it, even as null.
/// </summary>
public sealed record CommandTransactionStepResult(
    string StepId,
    string OperationId,
    System.Collections.Immutable.ImmutableArray<CommandTransactionField> ResolvedArguments,
    System.Collections.Immutable.ImmutableArray<CommandTransactionField> Results,
    JobReceipt? JobReceipt);

/// <summary>
/// Stable transaction-level code paired with an optional underlying command-graph issue when the
/// failure came from graph validation. Request/concurrency diagnostics leave PlanIssue null.
/// </summary>
public sealed record CommandTransactionDiagnostic(
    CommandTransactionIssue Issue,
    string Pointer,
    CommandGraphIssue? PlanIssue = null);
