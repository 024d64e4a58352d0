/*
 * Two members in declared order: Transaction is 0 and the default, PostCommit is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerEventPhase
{
    Transaction,
    PostCommit
}
