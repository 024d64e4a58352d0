namespace TorvoTia.LegacyApi.Contracts;

/// <summary>DOCX与不含快照的operation级诊断。</summary>
public sealed record WordTextSubstitutionResult(byte[] Docx, WordTextDiagnostic Diagnostic);
