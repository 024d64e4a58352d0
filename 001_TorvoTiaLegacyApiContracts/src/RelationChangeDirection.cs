/*
 * Reverse is declared first, so it is 0 and the default; Forward is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RelationChangeDirection
{
    Reverse,
    Forward
}
