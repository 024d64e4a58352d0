/*
 * Five members numbered by position; Cascade, not Unknown, is 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RelationDeletePolicy
{
    Cascade,
    Require,
    Restrict,
    Unknown,
    Unlink
}
