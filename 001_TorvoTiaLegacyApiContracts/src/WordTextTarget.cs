namespace TorvoTia.LegacyApi.Contracts;

public enum WordTextTarget
{
    Bookmark,
    ContentControl,
    MergeField
}
