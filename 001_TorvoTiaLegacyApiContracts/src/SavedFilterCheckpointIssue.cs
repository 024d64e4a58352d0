/*
 * Codes returned by SavedFilterCatalog.RestoreCheckpoint; not alphabetical, and InvalidLength is
 * 0.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum SavedFilterCheckpointIssue
{
    InvalidLength,
    InvalidPublication,
    LimitExceeded,
    InvalidHeader,
    DigestMismatch,
    InvalidJson,
    InvalidDocument,
    InvalidFilter
}
