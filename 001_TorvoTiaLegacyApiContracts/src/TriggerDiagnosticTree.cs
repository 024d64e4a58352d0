/*
 * Defines the final diagnostic tree: a root record that keeps the capture's pin, transaction
 * evidence and both coverage values, with call nodes nested through their Children arrays.
 */
using System;
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;
/// <summary>The final diagnostic tree of trigger calls.</summary>
public sealed record TriggerDiagnosticTree(TriggerCapturePin Pin, TriggerTransactionEvidence Transaction, TriggerCaptureCoverage TransactionCallCoverage, TriggerCaptureCoverage PostCommitCallCoverage, ImmutableArray<TriggerDiagnosticNode> Roots);
/// <summary>
/// Each node names its parent by id and also holds its child calls directly in Children.
/// </summary>
public sealed record TriggerDiagnosticNode(Guid CallId, Guid? ParentCallId, string EventId, TriggerEventPhase Phase, long Order, TriggerInvocationOutcome Outcome, TriggerRollbackEvidence? Rollback, ImmutableArray<TriggerDiagnosticNode> Children);
/// <summary>
/// Pairs a diagnostic issue with a Pointer string.
/// </summary>
public sealed record TriggerDiagnosticRejection(TriggerDiagnosticIssue Issue, string Pointer);
