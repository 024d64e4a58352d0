/*
 * Immutable records that group the queue, SLA timing and attachment evidence for a CRM status
 * review, plus coded diagnostics and request-result pairs.
 */
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmStatusSlaEvidence(CrmTimingPreviewRequest Request, CrmTimingPolicy Policy, CrmCaseTimingSnapshot Case);
public sealed record CrmStatusAttachment(string Key, string Revision);
/// <summary>
/// Record equality compares the ImmutableArray by its underlying array reference, not element by
/// element.
/// </summary>
public sealed record CrmStatusAttachmentSnapshot(CrmStatusRecordPin Record, string Revision, ImmutableArray<CrmStatusAttachment> Attachments);
public sealed record CrmStatusAttachmentEvidence(string ExpectedRevision, CrmStatusAttachmentSnapshot Snapshot);
/// <summary>
/// Each evidence part defaults to null, so a review can carry any subset.
/// </summary>
public sealed record CrmStatusReviewEvidence(CrmStatusQueueEvidence? Queue = null, CrmStatusSlaEvidence? Sla = null, CrmStatusAttachmentEvidence? Attachments = null);
public sealed record CrmStatusReviewDiagnostic(string Code, string Pointer);
public sealed record CrmStatusQueueObservation(CrmQueuePreviewRequest Request, CrmCaseRoutingDecision Decision);
public sealed record CrmStatusSlaObservation(CrmTimingPreviewRequest Request, CrmCaseTimingSnapshot Case, CrmSlaTimingPreview Preview);
