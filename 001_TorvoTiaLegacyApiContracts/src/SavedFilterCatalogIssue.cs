/*
 * Fifteen alphabetically ordered members numbered by position; BrokenFilter is 0 and the default,
 * and inserting a member renumbers the later ones.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum SavedFilterCatalogIssue
{
    BrokenFilter,
    ClassMismatch,
    DatabaseConflict,
    DatabaseMismatch,
    DuplicateFilterId,
    DuplicateFilterRevision,
    FilterNotFound,
    FilterRevisionNotFound,
    InvalidBinding,
    InvalidDefinition,
    InvalidPublication,
    ModelContextMismatch,
    ModelRevisionMismatch,
    RevisionNotFound,
    StaleFilterRevision
}
