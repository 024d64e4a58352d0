/*
 * Declares immutable record contracts for CRM timing: a policy combining per-status rules, an SLA,
 * reminder delays and a working calendar, plus a preview request and a diagnostic.
 */
namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;

/// <summary>
/// Duration is nullable, so a rule can name a basis without giving a length.
/// </summary>
public sealed record CrmDurationRule(CrmTimingBasis Basis, TimeSpan? Duration);

public sealed record CrmReminderTimingRule(
    string Kind,
    CrmDurationRule DelayAfterReassignment);

public sealed record CrmWorkingInterval(DateTimeOffset Start, DateTimeOffset End);

/// <summary>
/// Record equality compares ImmutableArray fields by their underlying array reference, not element
/// by element.
/// </summary>
public sealed record CrmWorkingCalendar(
    DateTimeOffset CoveredFrom,
    DateTimeOffset CoveredThrough,
    ImmutableArray<CrmWorkingInterval> Intervals);

public sealed record CrmTimingPolicy(
    CrmTimingScope Scope,
    string Revision,
    ImmutableArray<CrmStatusTimingPolicy> Statuses,
    CrmDurationRule Sla,
    ImmutableArray<CrmReminderTimingRule> Reminders,
    CrmWorkingCalendar Calendar);

public sealed record CrmTimingPreviewRequest(
    CrmTimingInputPin Input,
    string PolicyRevision,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? ReassignedAt);

public sealed record CrmTimingDiagnostic(string Code, string Pointer);
