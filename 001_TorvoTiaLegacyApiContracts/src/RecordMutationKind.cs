/*
 * Five members numbered by position, Create being 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RecordMutationKind
{
    Create,
    Delete,
    ModifyAll,
    Patch,
    Upsert
}
