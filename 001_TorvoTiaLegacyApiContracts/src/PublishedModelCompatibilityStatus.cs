/*
 * Three members numbered by position: Breaking is 0 and the default, Indeterminate is 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedModelCompatibilityStatus
{
    Breaking,
    Compatible,
    Indeterminate
}
