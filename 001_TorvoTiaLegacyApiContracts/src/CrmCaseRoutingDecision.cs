/*
 * Immutable record of one case's proposed queue and assignee, with its rule key, reason and tied
 * keys.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmCaseRoutingDecision(
    int CaseId,
    string RuleKey,
    string ProposedQueueKey,
    string ProposedAssigneeKey,
    CrmQueueRoutingReason Reason,
    ImmutableArray<string> TiedKeys);
