/*
 * Describes one lead-conversion issue at a pointer string; the role, record reference and
 * attribute id are optional and default to null.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionDiagnostic(
    CrmLeadConversionIssue Issue,
    string Pointer,
    CrmConversionRole? Role = null,
    CrmConversionRecordRef? Record = null,
    int? AttributeId = null);
