/*
 * Declares thirteen master-detail issue codes, numbered implicitly from 0 to 12 in declaration
 * order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum MasterDetailIssue
{
    PublicationMissing,
    PublicationMismatch,
    FormNotPublished,
    InvalidModel,
    InvalidSelection,
    InvalidBinding,
    AmbiguousBinding,
    BindingNotPublished,
    ParentChainMismatch,
    DepthExceeded,
    RelationshipMetadataMissing,
    RelationshipNotPublished,
    RelationshipMismatch
}
