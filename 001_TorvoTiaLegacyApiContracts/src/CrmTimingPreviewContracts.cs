using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Computed SLA deadline timing.</summary>
public sealed record CrmSlaTiming(
    DateTimeOffset StartedAt,
    DateTimeOffset EffectiveAt,
    DateTimeOffset DueAt,
    CrmTimingBasis Basis,
    CrmSlaDeadlineState State,
    TimeSpan Remaining,
    TimeSpan OverdueBy);

/// <summary>Child SLA timing preview.</summary>
public sealed record CrmSlaTimingPreview(
    CrmSlaTiming Timing,
    CrmTimingDiagnostic Diagnostic);

/// <summary>Explained future reminder timing decision.</summary>
public sealed record CrmReminderTimingDecision(
    CrmReminderTimingEvidence Evidence,
    DateTimeOffset? ProposedDueAt,
    CrmTimingBasis? Basis,
    CrmTimingDiagnostic Diagnostic);

/// <summary>Case-wide reminder timing preview.</summary>
public sealed record CrmReminderTimingPreview(
    ImmutableArray<CrmReminderTimingDecision> Decisions,
    CrmTimingDiagnostic Diagnostic,
    CrmTimingEvidenceWindow? EvidenceWindow = null);

/// <summary>Complete v1 timing preview.</summary>
public sealed record CrmTimingReport(
    CrmTimingPreviewRequest Request,
    CrmCaseTimingSnapshot Case,
    CrmCaseTimingState CaseState,
    CrmSlaTimingPreview Sla,
    CrmReminderTimingPreview Reminders);

/// <summary>Service result combining report and diagnostic.</summary>
public sealed record CrmTimingPreviewResult(
    CrmTimingReport Report,
    CrmTimingDiagnostic Diagnostic);
