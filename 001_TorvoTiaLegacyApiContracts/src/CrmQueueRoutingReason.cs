using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Outcome of routing to a CRM queue: Proposed, or the reason no assignee was proposed.
/// </summary>
public enum CrmQueueRoutingReason
{
    Proposed,
    NoMatchingRule,
    AmbiguousRule,
    QueueNotSupplied,
    QueueAtCapacity,
    NoListedQueueMember,
    MembersAtCapacity,
    AmbiguousAssignee
}
