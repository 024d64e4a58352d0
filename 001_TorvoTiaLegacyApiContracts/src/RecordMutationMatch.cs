/*
 * Three members numbered by position; Absent is 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RecordMutationMatch
{
    Absent,
    ExactRevision,
    ModelRevision
}
