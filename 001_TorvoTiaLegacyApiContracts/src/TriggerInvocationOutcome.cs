/*
 * Two members: Completed is 0 and the default, Failed is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerInvocationOutcome
{
    Completed,
    Failed
}
