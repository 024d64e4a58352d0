/*
 * Pairs an edit draft with a required, non-nullable diagnostic.
 */
namespace TorvoTia.LegacyApi.Sdk;

public sealed record PublishedFormEditUpdate(
    PublishedFormEditDraft Draft,
    PublishedFormEditDiagnostic Diagnostic);
