using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>Nonsecret diagnostic retained from an HTTP response despite an undecodable body.</summary>
public class LegacyApiHttpException : HttpRequestException
{
    /// <summary>
    /// At most one of RetryAfterSeconds and RetryAfterDate is set. The raw RetryAfter is always
    /// kept, even when neither form parses.
    /// </summary>
    internal LegacyApiHttpException(
        HttpStatusCode status,
        string message,
        string? traceId,
        string? retryAfter
    )
        : base(message, null, status)
    {
        (TraceId, RetryAfter) = (traceId, retryAfter);
        // Only spaces and tabs are trimmed. Other whitespace stays in the value, so neither parse
        // below accepts it.
        var normalized = retryAfter?.Trim(' ', '\t');
        if (normalized is null)
        {
            // With no header, all Retry-After properties stay null.
            return;
        }
        // The digit check rejects signs and empty input. Digit strings above 9007199254740991 fall
        // through to the date branch, which also fails, so both parsed forms stay null.
        if (
            normalized.All(char.IsAsciiDigit)
            && long.TryParse(
                normalized,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var seconds
            )
            && seconds <= 9007199254740991L
        )
        {
            RetryAfterSeconds = seconds;
        }
        else if (
            DateTimeOffset.TryParseExact(
                normalized,
                "r",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var date
            )
            && date.ToString("r", CultureInfo.InvariantCulture) == normalized
        )
        {
            // The date is accepted only if it formats back to exactly the same "r" string, so any
            // non-canonical spelling is rejected.
            RetryAfterDate = date;
        }
    }

    public string? TraceId { get; }

    public string? RetryAfter { get; }

    public long? RetryAfterSeconds { get; }

    public DateTimeOffset? RetryAfterDate { get; }
}

/// <summary>Problem-details failure with raw stable code, request id, and structured fields.</summary>
public sealed class LegacyApiRequestException : LegacyApiHttpException
{
    internal LegacyApiRequestException(
        HttpStatusCode status,
        string code,
        string? traceId,
        bool retryable,
        FieldViolation[]? violations,
        string? retryAfter
    )
        : base(status, $"Legacy API request failed with HTTP {(int)status} ({code}).", traceId, retryAfter)
    {
        (Code, Retryable) = (code, retryable);
        // Callers always get a list, empty when no violations were supplied.
        Violations =
            violations is null
                ? []
                : Array.AsReadOnly(violations);
    }

    public string Code { get; }

    /// <summary>
    /// This hides the base property but returns the same value.
    /// </summary>
    public new string? TraceId => base.TraceId;

    public bool Retryable { get; }

    public IReadOnlyList<FieldViolation> Violations { get; }

    public string? Type { get; internal init; }

    public string? Title { get; internal init; }

    public string? Detail { get; internal init; }

    public string? Instance { get; internal init; }

    /// <summary>
    /// True only for <c>SNAPSHOT_EXPIRED</c>: the error class, not <see cref="Retryable"/>, is
    /// the authoritative signal that the declared query cannot resume and must be restarted.
    /// </summary>
    public bool RequiresFreshQuery => Code == "SNAPSHOT_EXPIRED";
}

/// <summary>A typed value attached to one active published form and write-session attribute.</summary>
public sealed record PublishedFormEditField(
    PublishedAttributeId Attribute,
    string Name,
    LegacyFieldType Type,
    LegacyValue Original,
    LegacyValue Proposed
);

/// <summary>A durable per-record form draft. It contains no credentials, lease, or physical class identity.</summary>
public sealed record PublishedFormEditDraft(
    PublishedFormSessionRevision Revision,
    string Database,
    FormBindingSlot Binding,
    int RecordId,
    long Generation,
    string SnapshotRevision,
    ImmutableDictionary<PublishedAttributeId, PublishedFormEditField> Changes,
    PublishedFormEditConflict? Conflict = null
);
