/*
 * Two members: PreservePrototype is 0 and the default, RemovePrototype is 1.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum WordTableRowEmptyPolicy
{
    PreservePrototype,
    RemovePrototype
}
