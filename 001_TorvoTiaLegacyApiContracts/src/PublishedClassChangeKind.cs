/*
 * Declares three published class change kinds: Added is 0, Removed is 1 and Renamed is 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedClassChangeKind
{
    Added,
    Removed,
    Renamed
}
