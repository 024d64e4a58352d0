/*
 * Holds a release's major transition and an optional publication scope.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedModelReleasePolicy(
    PublishedModelMajorTransition MajorTransition)
{
    public string? PublicationScope { get; init; }
}
