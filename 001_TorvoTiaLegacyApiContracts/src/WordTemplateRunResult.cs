/*
 * Bundles one template run's DOCX bytes, diagnostic, source, descriptor and actual template
 * SHA-256.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>单个DOCX模板的独立生成结果。</summary>
public sealed record WordTemplateRunResult(
    DocumentTemplateSource Source,
    DocumentTemplateDescriptor Template,
    string ActualTemplateSha256,
    byte[] Docx,
    WordTextDiagnostic Diagnostic)
{
    /// <summary>
    /// Starts empty rather than default, so it can be enumerated when unset.
    /// </summary>
    public ImmutableArray<WordSubstitutionWarning> Warnings { get; init; } = ImmutableArray<WordSubstitutionWarning>.Empty;
}
