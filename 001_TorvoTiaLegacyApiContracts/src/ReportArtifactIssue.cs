/*
 * Six members numbered by position, MissingContent being 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ReportArtifactIssue
{
    MissingContent,
    MissingOutput,
    OutputContentMismatch,
    OutputFailed,
    ScopeMismatch,
    UnboundOutput
}
