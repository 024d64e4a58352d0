/*
 * Declares three form menu resolution issue codes: InvalidSelection is 0, TargetNotFound is 1 and
 * AmbiguousTarget is 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedFormMenuResolutionIssue
{
    InvalidSelection,
    TargetNotFound,
    AmbiguousTarget
}
