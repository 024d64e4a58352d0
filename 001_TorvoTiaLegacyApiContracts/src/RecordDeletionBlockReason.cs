/*
 * Two members: RequiredReference is 0 and the default, Restrict is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RecordDeletionBlockReason
{
    RequiredReference,
    Restrict
}
