/*
 * Three members numbered by position: Read is 0, Save 1, View 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedSessionFieldAccess
{
    Read,
    Save,
    View
}
