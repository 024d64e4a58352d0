namespace TorvoTia.LegacyApi.Contracts;
/// <summary>A normalized one-call capture; failures and rollbacks are evidence with an explicit outcome.</summary>
public sealed record TriggerInvocationEvidence(
    TriggerCallReference Call,
    TriggerCallReference Parent,
    string EventId,
    TriggerEventPhase Phase,
    long Order,
    TriggerInvocationOutcome Outcome,
    TriggerRollbackEvidence? Rollback = null);
