/*
 * Exception whose message quotes a BulkExportDiagnostic's code and pointer and which keeps the
 * full diagnostic available to callers; its constructor is internal.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>Raised when a bulk export query is rejected.</summary>
public sealed class BulkExportQueryException : InvalidOperationException
{
    internal BulkExportQueryException(BulkExportDiagnostic diagnostic)
        : base($"Bulk export rejected ({diagnostic.Code}) at {diagnostic.Pointer}.")
    {
        Diagnostic = diagnostic;
    }

    public BulkExportDiagnostic Diagnostic { get; }
}
