/*
 * Immutable records carry CRM conversation data in two shapes: threads whose message evidence
 * holds a timeline event and attachment keys, and a view whose messages hold attachment objects
 * and are grouped under timeline entries within a scope; a diagnostic record pairs an issue with a
 * pointer string.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversationMessageReference(
    CrmConversationThreadReference Thread,
    string MessageId);

/// <summary>
/// Record equality compares AttachmentKeys by underlying array identity, not element by element,
/// because ImmutableArray equality works that way.
/// </summary>
public sealed record CrmConversationMessageEvidence(
    string MessageId,
    CrmTimelineEvent Event,
    CrmConversationMessageReference? ReplyTo,
    ImmutableArray<string> AttachmentKeys);

public sealed record CrmConversationThread(
    CrmConversationThreadReference Reference,
    ImmutableArray<CrmConversationMessageEvidence> Messages);

public sealed record CrmConversationAttachmentBinding(
    CrmConversationMessageReference Message,
    CrmStatusAttachment Attachment);

public sealed record CrmConversationMessage(
    CrmConversationMessageReference Reference,
    CrmConversationMessageReference? ReplyTo,
    ImmutableArray<CrmStatusAttachment> Attachments);

public sealed record CrmConversationEntry(
    CrmTimelineEntry Timeline,
    ImmutableArray<CrmConversationMessage> Messages);

public sealed record CrmConversationView(
    CrmTimelineScope Scope,
    ImmutableArray<CrmConversationEntry> Entries);

public sealed record CrmConversationDiagnostic(
    CrmConversationIssue Issue,
    string Pointer,
    CrmTimelineIssue? TimelineIssue = null);
