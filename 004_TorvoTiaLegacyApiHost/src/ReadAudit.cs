/*
 * Collects audit details for one read request as processing goes on, then builds an immutable
 * entry. Handlers find the instance through the ReadMetrics.Request feature with For and record
 * the database, adapter and publication through the Note methods. Complete produces the entry and
 * leaves out model details for denied and session_unavailable outcomes.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace TorvoTia.LegacyApi.Host;

internal sealed record ReadAuditEntry(
    DateTimeOffset Utc,
    string OperationId,
    string? DbId,
    int? ClassId,
    int? RecordId,
    string ApiVersion,
    int? DbVersion,
    string? AdapterVersion,
    string? ModelRevision,
    int? HttpStatus,
    string Outcome,
    string? ProblemCode,
    string? CorrelationId)
{
    /// <summary>
    /// Actor and app identities are not recorded, so these are always null.
    /// </summary>
    public string? ActorId => null;
    public string? AppId => null;
}

internal sealed class ReadAudit
{
    private const string ApiVersion = "1.0.0";
    private readonly string? correlationId;
    private string? database;
    private int? classId;
    private int? recordId;
    private int? dbVersion;
    private string? adapterVersion;
    private string? modelRevision;

    /// <summary>
    /// The correlation ID is read once, at construction.
    /// </summary>
    public ReadAudit(HttpContext context)
    {
        correlationId = ReadCorrelationId(context);
    }

    internal static ReadAudit? For(HttpContext? context)
        => context?.Features.Get<ReadMetrics.Request>()?.Audit;

    internal void NoteDatabase(string alias) => database = alias;
    internal void NoteAdapter(Contracts.LegacyDatabaseVersion version, string build)
    {
        dbVersion = (int)version;
        adapterVersion = SafeVersion(build);
    }

    /// <summary>
    /// Overwrites all three model fields, so a later call without a record ID clears one noted
    /// earlier.
    /// </summary>
    internal void NotePublication(int? publishedClassId, string? revision = null, int? publishedRecordId = null)
    {
        classId = publishedClassId;
        recordId = publishedRecordId;
        modelRevision = SafeVersion(revision);
    }

    internal ReadAuditEntry Complete(DateTimeOffset utc, string operationId, int? status, string outcome, string? code)
    {
        var omitModel = outcome is "denied" or "session_unavailable";
        return new ReadAuditEntry(
            utc,
            operationId,
            database,
            omitModel ? null : classId,
            omitModel ? null : recordId,
            ApiVersion,
            dbVersion,
            adapterVersion,
            omitModel ? null : modelRevision,
            status,
            outcome,
            code,
            correlationId);
    }

    /// <summary>
    /// Keeps a value of 1 to 128 characters made of ASCII letters, digits, '+', '-', '.' or '_';
    /// "1.2.3+b_7" is kept, while "1.2 beta" becomes null.
    /// </summary>
    private static string? SafeVersion(string? version)
        => version is { Length: > 0 and <= 128 } && version.All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '.' or '_')
            ? version
            : null;

    private static string? ReadCorrelationId(HttpContext context)
    {
        var traceId = ApiProblems.TraceId(context);
        // Accepts the trace ID only if it is 1 to 64 characters of letters, digits, '-' or ':',
        // and only when there is no current activity or it uses the W3C ID format.
        if (traceId is { Length: > 0 and <= 64 } && Activity.Current?.IdFormat is null or ActivityIdFormat.W3C
            && traceId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or ':'))
        {
            return traceId;
        }

        return null;
    }
}
