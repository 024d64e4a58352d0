/*
 * Immutable records carry CRM case and reminder timing snapshots, each pinned to a scope, case key
 * and input revision plus an observed-to-valid-until window; being records, they compare by value.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmTimingScope(string ModelContext, string ModelRevision, string ScopeKey);

public sealed record CrmTimingInputPin(
	CrmTimingScope Scope,
	string CaseKey,
	string InputRevision);

public sealed record CrmTimingEvidenceWindow(DateTimeOffset ObservedAt, DateTimeOffset ValidUntil);

/// <summary>
/// Any of the three timestamps may be null, so readers must check each one before using it.
/// </summary>
public sealed record CrmCaseTimingSnapshot(
	CrmTimingInputPin Input,
	CrmTimingEvidenceWindow Window,
	string StatusKey,
	DateTimeOffset? OpenedAt,
	DateTimeOffset? StatusChangedAt,
	DateTimeOffset? SlaStartedAt);

public sealed record CrmReminderTimingEvidence(
	string Key,
	string Kind,
	CrmReminderState State,
	DateTimeOffset? PriorDueAt);

public sealed record CrmReminderTimingSnapshot(
	CrmTimingInputPin Input,
	CrmTimingEvidenceWindow Window,
	System.Collections.Immutable.ImmutableArray<CrmReminderTimingEvidence> Entries);

public sealed record CrmStatusTimingPolicy(string StatusKey, CrmCaseTimingState State);
