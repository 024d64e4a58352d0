/*
 * Immutable records describe service queues and a routing policy. Rules carry a rank, field-value
 * criteria, a target queue key and ranked assignee preferences. Queue snapshots and routing
 * policies each tie their contents to a scope and a revision string.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmServiceQueue(string QueueKey, int? AvailableSlots, ImmutableArray<CrmQueueMember> Members);

public sealed record CrmServiceQueueSnapshot(CrmQueueScope Scope, string Revision, ImmutableArray<CrmServiceQueue> Queues);

/// <summary>
/// TieBreakOrder is nullable, so a rank may hold only a priority.
/// </summary>
public readonly record struct CrmRoutingRank(int Priority, int? TieBreakOrder);

public sealed record CrmRoutingCriterion(string Field, LegacyValue Value);

public sealed record CrmAssigneePreference(string AssigneeKey, CrmRoutingRank Rank);

public sealed record CrmQueueRoutingRule(
    string RuleKey,
    CrmRoutingRank Rank,
    ImmutableArray<CrmRoutingCriterion> Criteria,
    string QueueKey,
    ImmutableArray<CrmAssigneePreference> Assignees);

public sealed record CrmQueueRoutingPolicy(CrmQueueScope Scope, string Revision, ImmutableArray<CrmQueueRoutingRule> Rules);
