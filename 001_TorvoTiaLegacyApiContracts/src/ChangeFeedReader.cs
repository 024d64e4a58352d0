/*
 * Immutable records that describe a change-feed reconciliation: a batch holds one window's
 * observations, a receipt records that window's bounds, findings pair one event's outbox and
 * change-stream observations, and a report and result combine these with a diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ChangeFeedBatch(
    ChangeFeedScope Scope,
    string WindowId,
    string FromPosition,
    string ThroughPosition,
    bool IsComplete,
    ImmutableArray<ChangeFeedObservation> Observations);

public sealed record ChangeFeedWindowReceipt(
    string WindowId,
    string FromPosition,
    string ThroughPosition,
    bool IsComplete)
{
    /// <summary>
    /// A complete window reports ThroughPosition and an incomplete one reports FromPosition; a
    /// window from "A" through "B" with IsComplete false yields "A".
    /// </summary>
    public string ReviewPosition =>
        IsComplete ? ThroughPosition : FromPosition;
}

public sealed record ChangeFeedFinding(
    string EventId,
    ChangeFeedFindingKind Kind,
    bool IsConfirmedGap,
    ImmutableArray<ChangeFeedObservation> Outbox,
    ImmutableArray<ChangeFeedObservation> ChangeStream);

public sealed record ChangeFeedReconciliationReport(
    ChangeFeedScope Scope,
    ChangeFeedWindowReceipt Outbox,
    ChangeFeedWindowReceipt ChangeStream,
    ImmutableArray<ChangeFeedFinding> Findings);

public sealed record ChangeFeedReconciliationResult(
    ChangeFeedReconciliationReport Report,
    ExchangeReconciliationDiagnostic Diagnostic);
