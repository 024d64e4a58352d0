/*
 * Reports one form issue, optionally located by form, component, subject, class or attribute.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedFormDiagnostic(
    PublishedFormIssue Issue,
    string? FormId = null,
    string? ComponentId = null,
    string? Subject = null,
    int? ClassId = null,
    int? AttributeId = null);
