using System.Buffers;
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Typed handles for the final dependencies of run admission.</summary>
public sealed record ReportRunRevision(
    string ModelContext,
    string ModelRevision,
    string ReportId,
    string ReportRevision);
