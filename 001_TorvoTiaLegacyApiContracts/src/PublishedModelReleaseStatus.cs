/*
 * Three members numbered by position; Blocked is 0, so a default value reads as Blocked.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedModelReleaseStatus
{
    Blocked,
    CompatibleRelease,
    MajorVersionTransition
}
