/*
 * Result records that each pair an optional catalog, template or run plan with a diagnostic, which
 * carries an issue and pointer plus optional subject, capability, filter and relationship context.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DocumentTemplateCatalogLoad(
    DocumentTemplateCatalog? Catalog,
    DocumentTemplateDiagnostic Diagnostic);

public sealed record DocumentTemplateLookup(
    DocumentTemplateDescriptor? Template,
    DocumentTemplateDiagnostic Diagnostic);

public sealed record DocumentTemplatePreparation(
    DocumentTemplateRunPlan? Plan,
    DocumentTemplateDiagnostic Diagnostic);

public sealed record DocumentTemplateDiagnostic(
    DocumentTemplateIssue Issue,
    string Pointer,
    string? Subject = null,
    LegacyCapabilityStatus? CapabilityStatus = null,
    SavedFilterValidation? FilterValidation = null)
{
    /// <summary>
    /// Relationship is left out of serialized JSON whenever it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MasterDetailDiagnostic? Relationship { get; init; }
}
