/*
 * Immutable records describe a form session's model and form revision, a requested field access
 * with its list of attribute ids, and a diagnostic that points at a field issue with optional
 * opening and current types.
 */
namespace TorvoTia.LegacyApi.Contracts;
public sealed record PublishedFormSessionRevision(
    string ModelContext,
    string ModelRevision,
    string FormId,
    string FormRevision);

public sealed record PublishedSessionFieldIntent(
    PublishedSessionFieldAccess Access,
    System.Collections.Immutable.ImmutableArray<PublishedAttributeId> Fields)
{
    public const int MaxFields = 256;
}

public sealed record PublishedSessionFieldDiagnostic(
    PublishedSessionFieldIssue Issue,
    string Pointer,
    PublishedAttributeId? Attribute = null,
    LegacyFieldType? OpeningType = null,
    LegacyFieldType? CurrentType = null);
