/*
 * Two members with default numbering: Invoice is 0 and the default, Payment is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ErpPostingDocumentRole
{
    Invoice,
    Payment
}
