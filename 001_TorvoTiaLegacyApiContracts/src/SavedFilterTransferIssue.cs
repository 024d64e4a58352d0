/*
 * Eight alphabetically ordered members numbered by position; BindingsMismatch is 0 and the
 * default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum SavedFilterTransferIssue
{
    BindingsMismatch,
    InvalidBinding,
    InvalidDefinition,
    InvalidJson,
    InvalidPublication,
    ModelContextMismatch,
    ModelRevisionMismatch,
    UnsupportedSchemaVersion
}
