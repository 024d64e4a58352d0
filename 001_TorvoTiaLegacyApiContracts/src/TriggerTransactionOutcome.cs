/*
 * Three members; Committed, not Unknown, is 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerTransactionOutcome
{
    Committed,
    RolledBack,
    Unknown
}
