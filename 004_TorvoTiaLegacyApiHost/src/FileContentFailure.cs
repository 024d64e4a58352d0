/*
 * Lists the failure kinds a file content operation can report, from metadata and chunk checks to
 * version conflicts.
 */
namespace TorvoTia.LegacyApi.Host;

internal enum FileContentFailure
{
    /// <summary>
    /// Values count up from zero in declaration order, so inserting or reordering members changes
    /// their numbers.
    /// </summary>
    InvalidMetadata,
    CapacityExceeded,
    UnknownFile,
    InvalidChunk,
    OutOfOrder,
    ConflictingChunk,
    Incomplete,
    LengthMismatch,
    HashMismatch,
    StorageFailure,
    NotVerified,
    Expired,
    InvalidRange,
    InvalidReference,
    InvalidVersion,
    UnknownVersion,
    VersionConflict,
    InvalidContentIdentity,
}
