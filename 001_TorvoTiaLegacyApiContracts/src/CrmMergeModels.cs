/*
 * Immutable contract records for CRM merges: a snapshot holds records, external references and
 * history at a revision, a view describes the survivor with retained references and history, and
 * diagnostics point at issues.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public readonly record struct CrmMergeItemIdentity(int OriginalRecordId, string SourceKey, string ItemId);
public sealed record CrmMergeExternalReference(int OwnerRecordId, CrmMergeItemIdentity Identity);
public sealed record CrmMergeHistoryEntry(int OwnerRecordId, int OriginalRecordId, CrmTimelineEvent Event)
{
 /// <summary>
 /// Recomputed on each access from the event's source key and event id; the record struct compares
 /// by value, so entries for the same event and original record yield equal identities.
 /// </summary>
 internal CrmMergeItemIdentity Identity => new(OriginalRecordId, Event.Source.SourceKey, Event.Source.EventId);
}

public sealed record CrmMergeSnapshot(
 CrmMergeScope Scope,
 string Revision,
 bool IsComplete,
 ImmutableArray<CrmMergeRecord> Records,
 ImmutableArray<CrmMergeExternalReference> References,
 ImmutableArray<CrmMergeHistoryEntry> History);

public sealed record CrmMergeView(
 CrmMergeReadPin Pin,
 ImmutableArray<int> OriginalRecordIds,
 CrmMergeRecord Survivor,
 ImmutableArray<CrmCompletedMerge> Merges,
 ImmutableArray<CrmMergeExternalReference> RetainedReferences,
 ImmutableArray<CrmMergeHistoryEntry> RetainedHistory);

public sealed record CrmMergeDiagnostic(
 CrmMergeIssue Issue,
 string Pointer,
 int? RecordId = null,
 CrmMergeItemIdentity? Identity = null);
