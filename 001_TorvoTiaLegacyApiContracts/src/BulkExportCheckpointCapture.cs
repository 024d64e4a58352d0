/*
 * Immutable record pairing a job journal head with captured checkpoint bytes and an optional
 * diagnostic.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record BulkExportCheckpointCapture(JobJournalHead Head, byte[] Bytes, BulkExportDiagnostic? Diagnostic = null);
