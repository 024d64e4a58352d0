/*
 * Immutable positional record bundling an outcome, a transaction id, per-step results and optional
 * failure details.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The last three parameters are optional: FailurePointer and Diagnostic default to null,
/// RepeatedResponseMatched to false.
/// </summary>
public sealed record CommandTransactionReviewResult(
    CommandTransactionOutcome Outcome,
    string TransactionId,
    ImmutableArray<CommandTransactionStepResult> Steps,
    string? FailurePointer = null,
    CommandTransactionDiagnostic? Diagnostic = null,
    bool RepeatedResponseMatched = false);
