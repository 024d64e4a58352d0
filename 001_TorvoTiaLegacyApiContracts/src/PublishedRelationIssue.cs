/*
 * Three members numbered by position; MetadataMissing is 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedRelationIssue
{
    MetadataMissing,
    Mismatch,
    NotPublished
}
