/*
 * Immutable records describe escalation data: a case input with its acknowledgement revision goes
 * in, and a per-case decision and scheduled work items come out. A report gathers these with the
 * request, and a result pairs the report with an overall diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmEscalationCaseInput(
    CrmTimingInputPin Input,
    string AcknowledgementRevision,
    CrmCaseTimingSnapshot Case,
    CrmEscalationAcknowledgementSnapshot Acknowledgements);

/// <summary>
/// AcknowledgedAt is nullable, so a work item can exist without an acknowledgement time.
/// </summary>
public sealed record CrmEscalationWorkItem(
    CrmTimingInputPin Input,
    string LevelKey,
    DateTimeOffset TriggerAt,
    CrmEscalationReason Reason,
    TimeSpan DelayAfterSla,
    CrmEscalationDestination Destination,
    CrmEscalationAcknowledgementState AcknowledgementState,
    DateTimeOffset? AcknowledgedAt);

public sealed record CrmEscalationCaseDecision(
    CrmTimingInputPin Input,
    string AcknowledgementRevision,
    CrmEscalationCaseDisposition Disposition,
    CrmSlaTiming Sla,
    CrmTimingDiagnostic Diagnostic);

/// <summary>
/// Decisions and worklist are separate immutable arrays, linked only through their Input pins.
/// </summary>
public sealed record CrmEscalationReport(
    CrmEscalationRequest Request,
    ImmutableArray<CrmEscalationCaseDecision> Cases,
    ImmutableArray<CrmEscalationWorkItem> Worklist);

/// <summary>
/// This diagnostic sits alongside the per-case diagnostics held in each decision.
/// </summary>
public sealed record CrmEscalationResult(
    CrmEscalationReport Report,
    CrmTimingDiagnostic Diagnostic);
