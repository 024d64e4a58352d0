/*
 * Issue codes for assembling CRM conversation threads, covering threads, messages, reply links
 * including cycles, attachments and the resulting timeline.
 */
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;

public enum CrmConversationIssue
{
    MissingThreads, MissingAttachments, ScopeMismatch, InvalidThread,
    InvalidMessage, ConflictingMessage, InvalidReply, MissingReply,
    CyclicReply, InvalidAttachment, MissingAttachmentMessage,
    UndeclaredAttachment, ConflictingAttachment, MissingAttachment,
    TimelineRejected
}
