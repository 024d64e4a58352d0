/*
 * Eight alphabetically ordered members numbered by position, ConflictingContracts being 0 and the
 * default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedOperationContractIssue
{
    ConflictingContracts,
    Expired,
    InvalidInterval,
    InvalidSchema,
    NotYetEffective,
    OverlapNotEstablished,
    PublicationScopeMismatch,
    RevisionNotPublished
}
