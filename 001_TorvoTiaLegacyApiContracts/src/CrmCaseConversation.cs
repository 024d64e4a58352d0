/*
 * Checks caller-supplied conversation threads, message evidence and attachment bindings against
 * one timeline scope, and attaches the accepted messages to that scope's timeline entries. Read
 * runs the stages in a fixed order: BindThreads indexes messages by reference and groups them by
 * event source, the timeline read checks one event per group, ValidateReplies walks reply chains,
 * and BindAttachments fills each message's attachments. The two dictionaries made in Read are the
 * state shared by every stage. The first failing check returns only a diagnostic whose pointer
 * locates the bad input; success returns only the view.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Immutable server result for a CRM conversation and its CRM-ready DTO projection.</summary>
public sealed record CrmConversationReadResult(CrmConversationView? View, CrmConversationDiagnostic? Diagnostic);

/// <summary>Server-owned projection from complete reference evidence to CRM-ready conversations.</summary>
public static class CrmCaseConversation
{
    /// <summary>Projects all consistent message references for an already-pinned CRM timeline scope.</summary>
    public static CrmConversationReadResult Read(SavedFilterPublication publication, CrmTimelineScope scope, CrmRecordActivitySnapshot activity,
        ImmutableArray<CrmConversationThread> threads,
        ImmutableArray<CrmConversationAttachmentBinding> attachments)
    {
        // Order of these guards fixes which issue is reported when several inputs are bad; a
        // default (uninitialized) array is rejected, but an empty one passes and simply
        // contributes no messages or bindings.
        if (scope is null) return new(null, new(CrmConversationIssue.TimelineRejected, "/scope", CrmTimelineIssue.InvalidRequest));
        if (threads.IsDefault) return new(null, new(CrmConversationIssue.MissingThreads, "/threads", null));
        if (attachments.IsDefault) return new(null, new(CrmConversationIssue.MissingAttachments, "/attachments", null));
        // The messages dictionary is keyed by thread reference plus message id and holds one
        // BoundMessage per distinct message. The events dictionary groups messages sharing an
        // event source, so a source seen in two threads yields one timeline event with several
        // messages.
        Dictionary<CrmConversationMessageReference, BoundMessage> messages = new();
        Dictionary<CrmTimelineSource, List<BoundMessage>> events = new();
        CrmConversationDiagnostic? bindingDiagnostic = BindThreads(scope, threads, messages, events);
        if (bindingDiagnostic is not null) return new(null, bindingDiagnostic);
        // Only the first message's event of each group is sent, which is enough because
        // BindThreads rejects a group whose events are not SameEvent.
        CrmTimelineReadResult timeline = CrmRecordTimeline.Read(publication, scope, activity,
            new(scope, [.. events.Values.Select(static group => group[0].Evidence.Event)]));
        if (timeline.Diagnostic is { } diagnostic)
        {
            string pointer = diagnostic.Pointer;
            // Timeline pointers under /communications/ index into the synthesized event list,
            // which the caller never sent, so they are rewritten to the first message that
            // supplied that source, e.g. /threads/1/messages/0/event.
            if (diagnostic.Source is { } source && pointer.StartsWith("/communications/", StringComparison.Ordinal))
                pointer = events[source][0].Pointer + "/event";
            return new(null, new(CrmConversationIssue.TimelineRejected, pointer, diagnostic.Issue));
        }
        // Replies and attachments are checked only after the timeline accepts the events, so a
        // timeline rejection takes precedence over reply or attachment problems.
        CrmConversationDiagnostic? replyDiagnostic = ValidateReplies(scope, messages);
        if (replyDiagnostic is not null) return new(null, replyDiagnostic);
        CrmConversationDiagnostic? attachmentDiagnostic = BindAttachments(scope, attachments, messages);
        if (attachmentDiagnostic is not null) return new(null, attachmentDiagnostic);
        // Entries follow the timeline view's order; an entry whose source came from no message
        // gets an empty message list.
        IEnumerable<CrmConversationEntry> entries = timeline.View!.Entries.Select(entry => new CrmConversationEntry(entry,
            events.TryGetValue(entry.Event.Source, out List<BoundMessage>? group) ? ProjectMessages(group) : []));
        return new(new(scope, [.. entries]), null);
    }

    static CrmConversationDiagnostic? BindThreads(CrmTimelineScope scope, ImmutableArray<CrmConversationThread> threads,
        Dictionary<CrmConversationMessageReference, BoundMessage> messages, Dictionary<CrmTimelineSource, List<BoundMessage>> events)
    {
        for (int index = 0; index < threads.Length; index++)
        {
            CrmConversationThread? thread = threads[index];
            string threadPointer = ItemPointer("/threads", index);
            // Null thread entries, default message arrays and invalid channel or thread tokens all
            // map to the same InvalidThread pointer at the thread's index.
            if (thread?.Reference is not { } threadReference || thread.Messages.IsDefault || !IsValidThread(threadReference))
                return new(CrmConversationIssue.InvalidThread, threadPointer, null);
            if (threadReference.Scope != scope)
                return new(CrmConversationIssue.ScopeMismatch, threadPointer + "/reference/scope", null);
            for (int messageIndex = 0; messageIndex < thread.Messages.Length; messageIndex++)
            {
                CrmConversationMessageEvidence? evidence = thread.Messages[messageIndex];
                string messagePointer = ItemPointer(threadPointer + "/messages", messageIndex);
                // A message fails here if its event, attachment-key array, message id token or
                // event shape is unusable; an empty attachment-key array is allowed.
                if (evidence?.Event is not { } evidenceEvent || evidence.AttachmentKeys.IsDefault ||
                    !OpaqueQueryToken.IsValid(evidence.MessageId) || !CrmRecordTimeline.IsValidEvent(evidenceEvent))
                    return new(CrmConversationIssue.InvalidMessage, messagePointer, null);
                // Duplicate keys within one message collapse into this set, so later comparisons
                // and counts treat them as one declaration.
                HashSet<string> declaredAttachments = new(StringComparer.Ordinal);
                for (int attachmentIndex = 0; attachmentIndex < evidence.AttachmentKeys.Length; attachmentIndex++)
                {
                    string attachmentKey = evidence.AttachmentKeys[attachmentIndex];
                    if (!OpaqueQueryToken.IsValid(attachmentKey))
                        return new(CrmConversationIssue.InvalidAttachment, ItemPointer(messagePointer + "/attachmentKeys", attachmentIndex), null);
                    declaredAttachments.Add(attachmentKey);
                }
                CrmConversationMessageReference reference = new(threadReference, evidence.MessageId);
                // The same message may appear more than once, for instance in repeated thread
                // entries; a repeat is accepted and skipped only if its event, reply target and
                // declared key set all match the first copy, which keeps its pointer.
                if (messages.TryGetValue(reference, out BoundMessage? existing))
                {
                    if (!CrmRecordTimeline.SameEvent(existing.Evidence.Event, evidenceEvent) ||
                        existing.Evidence.ReplyTo != evidence.ReplyTo || !existing.AttachmentKeys.SetEquals(declaredAttachments))
                        return new(CrmConversationIssue.ConflictingMessage, messagePointer, null);
                    continue;
                }
                BoundMessage message = new(reference, evidence, messagePointer, declaredAttachments);
                // A new source starts a group; an existing source must carry the same event as the
                // group's first message, otherwise two different events would claim one identity.
                if (!events.TryGetValue(evidenceEvent.Source, out List<BoundMessage>? group))
                {
                    group = [];
                    events.Add(evidenceEvent.Source, group);
                }
                else if (!CrmRecordTimeline.SameEvent(group[0].Evidence.Event, evidenceEvent))
                    return new(CrmConversationIssue.TimelineRejected, messagePointer + "/event", CrmTimelineIssue.AmbiguousEventIdentity);
                messages.Add(reference, message);
                group.Add(message);
            }
        }
        return null;
    }

    /// <summary>
    /// Every reply target must be a valid, in-scope, already-bound message and no chain may loop;
    /// the first failing message's /replyTo pointer is reported.
    /// </summary>
    static CrmConversationDiagnostic? ValidateReplies(CrmTimelineScope scope,
        Dictionary<CrmConversationMessageReference, BoundMessage> messages)
    {
        // acyclic holds messages whose chains are already known to end, so each message is walked
        // at most once across all roots; path holds the messages visited in the current walk.
        HashSet<CrmConversationMessageReference> acyclic = [];
        HashSet<CrmConversationMessageReference> path = [];
        foreach (BoundMessage root in messages.Values)
        {
            BoundMessage current = root;
            while (!acyclic.Contains(current.Reference))
            {
                CrmConversationMessageReference? parentReference = current.Evidence.ReplyTo;
                if (parentReference is null) break;
                string pointer = current.Pointer + "/replyTo";
                // Revisiting a message in the same walk means a loop: for A replying to B and B
                // replying to A, the walk from A adds A, then B, then fails adding A again.
                if (!path.Add(current.Reference)) return new(CrmConversationIssue.CyclicReply, pointer, null);
                if (!IsValidMessageReference(parentReference))
                    return new(CrmConversationIssue.InvalidReply, pointer, null);
                if (parentReference.Thread.Scope != scope)
                    return new(CrmConversationIssue.ScopeMismatch, pointer, null);
                if (!messages.TryGetValue(parentReference, out BoundMessage? parent))
                    return new(CrmConversationIssue.MissingReply, pointer, null);
                current = parent;
            }
            // Everything on a walk that ended without error reaches a root, so later walks stop as
            // soon as they meet one of these messages.
            acyclic.UnionWith(path);
            path.Clear();
        }
        return null;
    }

    /// <summary>
    /// Each binding must name a bound, in-scope message and one of its declared keys; afterwards
    /// every declared key must be bound.
    /// </summary>
    static CrmConversationDiagnostic? BindAttachments(CrmTimelineScope scope, ImmutableArray<CrmConversationAttachmentBinding> attachments,
        Dictionary<CrmConversationMessageReference, BoundMessage> messages)
    {
        for (int index = 0; index < attachments.Length; index++)
        {
            CrmConversationAttachmentBinding? binding = attachments[index];
            string bindingPointer = ItemPointer("/attachments", index);
            if (binding?.Message is not { } message || binding.Attachment is not { } attachment ||
                !IsValidMessageReference(message) || !OpaqueQueryToken.IsValid(attachment.Key) || !OpaqueQueryToken.IsValid(attachment.Revision))
                return new(CrmConversationIssue.InvalidAttachment, bindingPointer, null);
            if (message.Thread.Scope != scope)
                return new(CrmConversationIssue.ScopeMismatch, bindingPointer + "/message", null);
            if (!messages.TryGetValue(message, out BoundMessage? owner))
                return new(CrmConversationIssue.MissingAttachmentMessage, bindingPointer + "/message", null);
            if (!owner.AttachmentKeys.Contains(attachment.Key))
                return new(CrmConversationIssue.UndeclaredAttachment, bindingPointer + "/attachment", null);
            // Repeating the same binding is harmless, since records compare by value; a second
            // binding with the same key but another revision is a conflict.
            if (!owner.Attachments.TryAdd(attachment.Key, attachment) && owner.Attachments[attachment.Key] != attachment)
                return new(CrmConversationIssue.ConflictingAttachment, bindingPointer + "/attachment/revision", null);
        }
        foreach (BoundMessage message in messages.Values)
        {
            // Bindings can only add declared keys, so equal counts mean every declared key is
            // bound and the message can be skipped.
            if (message.AttachmentKeys.Count == message.Attachments.Count) continue;
            ImmutableArray<string> declaredKeys = message.Evidence.AttachmentKeys;
            // Scanning the original evidence array reports the first missing key by its position
            // in the caller's input rather than in the deduplicated set.
            for (int index = 0; index < declaredKeys.Length; index++)
                if (!message.Attachments.ContainsKey(declaredKeys[index]))
                    return new(CrmConversationIssue.MissingAttachment, ItemPointer(message.Pointer + "/attachmentKeys", index), null);
        }
        return null;
    }

    /// <summary>
    /// Messages are ordered by channel key, thread id, then message id, and attachments by key, all
    /// ordinal, so output order does not depend on input or dictionary order.
    /// </summary>
    static ImmutableArray<CrmConversationMessage> ProjectMessages(List<BoundMessage> group) =>
        [.. group.OrderBy(static message => message.Reference.Thread.ChannelKey, StringComparer.Ordinal)
            .ThenBy(static message => message.Reference.Thread.ThreadId, StringComparer.Ordinal)
            .ThenBy(static message => message.Reference.MessageId, StringComparer.Ordinal)
            .Select(static message => new CrmConversationMessage(message.Reference, message.Evidence.ReplyTo,
                [.. message.Attachments.Values.OrderBy(static attachment => attachment.Key, StringComparer.Ordinal)]))];

    static bool IsValidThread(CrmConversationThreadReference thread) =>
        OpaqueQueryToken.IsValid(thread.ChannelKey) && OpaqueQueryToken.IsValid(thread.ThreadId);

    static bool IsValidMessageReference(CrmConversationMessageReference message) =>
        message.Thread is { } thread && IsValidThread(thread) && OpaqueQueryToken.IsValid(message.MessageId);

    /// <summary>
    /// Builds JSON-Pointer-style paths such as /threads/2, using invariant digits so pointers do
    /// not vary with the current culture.
    /// </summary>
    static string ItemPointer(string pointer, int index) => pointer + "/" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Pointer is taken from the first occurrence of the message, and AttachmentKeys is the
    /// deduplicated declared set used for duplicate and completeness checks.
    /// </summary>
    sealed record BoundMessage(CrmConversationMessageReference Reference, CrmConversationMessageEvidence Evidence,
        string Pointer, HashSet<string> AttachmentKeys)
    {
        /// <summary>
        /// Starts empty and is filled only by BindAttachments, keyed ordinally by attachment key.
        /// </summary>
        public Dictionary<string, CrmStatusAttachment> Attachments { get; } = new(StringComparer.Ordinal);
    }
}
