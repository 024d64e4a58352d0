/*
 * Single member Value, numbered 0, so it is also the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedFormulaKind
{
    Value
}
