/*
 * Three members; Clear is 0, so a default value reads as Clear.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum WordTextEmptyPolicy
{
    Clear,
    PreserveTemplate,
    UseFallback
}
