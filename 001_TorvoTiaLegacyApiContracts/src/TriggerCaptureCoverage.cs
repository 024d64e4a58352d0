/*
 * Two members: Complete is 0 and the default, Partial is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerCaptureCoverage
{
    Complete,
    Partial
}
