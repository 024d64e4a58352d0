/*
 * Declares ten formula catalog issue codes, numbered implicitly 0 to 9 in declaration order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum FormulaCatalogIssue
{
    InvalidPublication,
    PublicationMismatch,
    InvalidModel,
    InvalidSelection,
    InvalidDeclaration,
    IncompleteDependencies,
    ItemNotPublished,
    AmbiguousItem,
    AttributeNotPublished,
    DependencyCycle
}
