/*
 * Two members: Undone is 0 and the default, Retained is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerRollbackEffect
{
    Undone,
    Retained
}
