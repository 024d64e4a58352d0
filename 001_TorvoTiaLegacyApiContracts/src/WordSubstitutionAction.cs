/*
 * Three members: Cleared is 0 and the default, then FallbackApplied and Preserved.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum WordSubstitutionAction
{
    Cleared,
    FallbackApplied,
    Preserved
}
