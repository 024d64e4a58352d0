/*
 * Three members in declared order: ContentControl is 0 and the default, Bookmark 1, MergeField 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum WordTextTarget
{
    ContentControl,
    Bookmark,
    MergeField
}
