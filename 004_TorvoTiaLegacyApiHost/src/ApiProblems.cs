/*
 * Turns API failures into problem-details responses that carry a stable code, a retryable flag,
 * field violations and a trace id. Every public helper ends in Create, which also records the
 * problem on the request's metrics feature and marks the response no-store. HandleExceptionsAsync
 * is pipeline middleware that maps LegacyAdapterException failures, BadHttpRequestException
 * statuses and any other exception onto these results. ForHttpStatus also backs the host's
 * status-code pages.
 */
namespace TorvoTia.LegacyApi.Host;

using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorvoTia.LegacyApi.Contracts;

internal static class ApiProblems
{
    /// <summary>
    /// Uses the current Activity id when tracing is active and falls back to the per-request
    /// TraceIdentifier. It returns null when both are absent.
    /// </summary>
    internal static string TraceId(HttpContext context)
        => Activity.Current?.Id ?? context?.TraceIdentifier;

    public static IResult Create(
        HttpContext context,
        int status,
        string code,
        string title,
        bool retryable = false,
        string detail = null,
        IReadOnlyList<FieldViolation> violations = null)
    {
        // The problem is counted only when ReadMetrics has placed its Request feature on the
        // context. Counting happens when the result is created, before it is written, so a result
        // that is built but never executed is still counted.
        context.Features.Get<ReadMetrics.Request>()?.NoteProblem(status, code, retryable);
        // no-store keeps clients and intermediaries from caching error bodies.
        context.Response.Headers.CacheControl = "no-store";
        // The extensions become top-level members beside title and status. violations is always an
        // array, empty when none are given, so clients never receive null for it.
        ProblemHttpResult result = TypedResults.Problem(
            detail: detail,
            statusCode: status,
            title: title,
            extensions: new Dictionary<string, object>
            {
                ["traceId"] = TraceId(context),
                ["code"] = code,
                ["retryable"] = retryable,
                ["violations"] = violations ?? Array.Empty<FieldViolation>(),
            });
        // Type is filled with "about:blank" only when nothing has set it, so every problem carries
        // a type member.
        result.ProblemDetails.Type ??= "about:blank";
        return result;
    }

    public static IResult AdapterNotConfigured(HttpContext context)
        => Create(context, 503, "ADAPTER_NOT_CONFIGURED", "No Legasy adapter is configured for this operation.");

    internal static IResult ServiceDraining(HttpContext context)
    {
        // A 5-second Retry-After accompanies retryable: true, so clients know when to try again
        // during draining.
        context.Response.Headers.RetryAfter = "5";
        return Create(context, 503, "SERVICE_DRAINING", "The read service is temporarily draining.", retryable: true);
    }

    public static IResult IdentityNotEstablished(HttpContext context)
        => Create(context, 503, "IDENTITY_NOT_ESTABLISHED", "A verified identity and a Legacy session are required.");

    /// <summary>
    /// Because violations is a params collection, callers may list violations inline or pass none.
    /// ForAdapterFailure passes none and gets an empty array.
    /// </summary>
    public static IResult AdapterIncompatible(
        HttpContext context,
        params IReadOnlyList<FieldViolation> violations)
        => Create(context, 503, "ADAPTER_INCOMPATIBLE", "The Legasy adapter contract is incompatible.", violations: violations);

    /// <summary>
    /// An operation that the adapter's descriptor or protocol cannot serve for this request.
    /// </summary>
    public static IResult UnsupportedCapability(HttpContext context, string operation)
        => Create(context, 503, "UNSUPPORTED_CAPABILITY", "The Legasy adapter does not support this operation.",
            violations: [new FieldViolation("/operations/" + operation, "The current adapter cannot serve this operation.")]);

    /// <summary>
    /// Uses 502 and not 503 because the adapter did answer, but with something unusable.
    /// </summary>
    public static IResult InvalidAdapterResponse(HttpContext context)
        => Create(context, 502, "INVALID_ADAPTER_RESPONSE", "The Legasy adapter returned an invalid response.");

    public static IResult InvalidQueryProjection(
        HttpContext context,
        IReadOnlyList<FieldViolation> violations = null)
        => Create(context, 400, "INVALID_QUERY_PROJECTION", "Select distinct published fields by their exact names.", violations: violations);

    public static IResult InvalidQueryOrdering(
        HttpContext context,
        IReadOnlyList<FieldViolation> violations = null)
        => Create(context, 400, "INVALID_QUERY_ORDERING", "Order by distinct published fields using asc or desc.", violations: violations);

    public static IResult InvalidQueryFilter(
        HttpContext context,
        IReadOnlyList<FieldViolation> violations = null)
        => Create(context, 400, "INVALID_QUERY_FILTER", "Use supported conditions on published attributes. A relative day requires a date field, a recognized time zone and a whole-second UTC instant.", violations: violations);

    /// <summary>
    /// The incoming status is kept, and only 400 carries violations. For example, an unmatched
    /// route gives 404 ROUTE_NOT_FOUND, while a 401 or a 500 falls to the generic HTTP_ERROR.
    /// </summary>
    public static IResult ForHttpStatus(
        HttpContext context,
        int status,
        params IReadOnlyList<FieldViolation> violations)
        => status switch
        {
            400 => Create(context, status, "INVALID_REQUEST", "The request is invalid.", violations: violations),
            404 => Create(context, status, "ROUTE_NOT_FOUND", "The route was not found."),
            405 => Create(context, status, "METHOD_NOT_ALLOWED", "The HTTP method is not allowed for this route."),
            413 => Create(context, status, "REQUEST_TOO_LARGE", "The request body is too large."),
            415 => Create(context, status, "UNSUPPORTED_MEDIA_TYPE", "A JSON request body is required."),
            _ => Create(context, status, "HTTP_ERROR", "The request failed."),
        };

    /// <summary>
    /// Only DatabaseUnavailable and AdapterUnavailable are marked retryable. Projection, ordering
    /// and filter failures reuse the 400 helpers with an empty violations list. Any failure value
    /// not listed becomes 500 INTERNAL_ERROR.
    /// </summary>
    private static IResult ForAdapterFailure(
        HttpContext context,
        LegacyAdapterFailure failure)
        => failure switch
        {
            LegacyAdapterFailure.AccessDenied =>
                Create(context, 403, "ACCESS_DENIED", "Legacy denied access."),
            LegacyAdapterFailure.ClassNotFound =>
                Create(context, 404, "CLASS_NOT_FOUND", "The class was not found."),
            LegacyAdapterFailure.RecordNotFound =>
                Create(context, 404, "RECORD_NOT_FOUND", "The record was not found."),
            LegacyAdapterFailure.InvalidCursor =>
                Create(context, 400, "INVALID_CURSOR", "The cursor is invalid for this query."),
            LegacyAdapterFailure.InvalidProjection =>
                InvalidQueryProjection(context),
            LegacyAdapterFailure.InvalidOrdering =>
                InvalidQueryOrdering(context),
            LegacyAdapterFailure.InvalidFilter =>
                InvalidQueryFilter(context),
            LegacyAdapterFailure.ModelRevisionMismatch =>
                Create(
                    context,
                    409,
                    "MODEL_REVISION_MISMATCH",
                    "The caller-visible model revision has changed. Obtain the current publication and revalidate the query."),
            LegacyAdapterFailure.SnapshotExpired =>
                SnapshotExpired(context),
            LegacyAdapterFailure.DatabaseUnavailable =>
                Create(context, 503, "DATABASE_UNAVAILABLE", "The database is temporarily unavailable.", retryable: true),
            LegacyAdapterFailure.DatabaseVersionUnsupported =>
                Create(context, 503, "DB_VERSION_UNSUPPORTED", "The database version is unsupported."),
            LegacyAdapterFailure.IdentityNotEstablished =>
                IdentityNotEstablished(context),
            LegacyAdapterFailure.AdapterUnavailable =>
                Create(context, 503, "ADAPTER_UNAVAILABLE", "The Legasy adapter is temporarily unavailable.", retryable: true),
            LegacyAdapterFailure.AdapterIncompatible =>
                AdapterIncompatible(context),
            LegacyAdapterFailure.InvalidAdapterResponse =>
                InvalidAdapterResponse(context),
            _ => Create(context, 500, "INTERNAL_ERROR", "An unexpected error occurred."),
        };

    /// <summary>
    /// With odata, the detail text points at $skiptoken; otherwise it names cursor and
    /// snapshotRevision. ForAdapterFailure always uses the non-OData text.
    /// </summary>
    internal static IResult SnapshotExpired(HttpContext context, bool odata = false)
        => Create(
            context,
            410,
            "SNAPSHOT_EXPIRED",
            "The query snapshot is no longer available.",
            detail: odata
                ? "Start a fresh Records request without $skiptoken to obtain a new snapshot."
                : "Start a fresh query without cursor or snapshotRevision to obtain a new snapshot.");

    public static async Task HandleExceptionsAsync(
        HttpContext context,
        RequestDelegate next)
    {
        // Exceptions are converted only while the response has not started and the client has not
        // aborted the request. In every other case the exception propagates unchanged.
        try
        {
            await next(context);
        }
        catch (Exception exception) when (!context.Response.HasStarted &&
                                          !context.RequestAborted.IsCancellationRequested)
        {
            // Clearing discards the status, headers and buffered body left by the failed handler,
            // so only the problem result's own headers are sent.
            context.Response.Clear();
            // Adapter failures map through ForAdapterFailure, BadHttpRequestException keeps its
            // status code, and anything else becomes a logged 500.
            IResult result;
            if (exception is LegacyAdapterException failure)
            {
                result = ForAdapterFailure(context, failure.Failure);
                // Retry-After is copied only for AdapterUnavailable with a positive value,
                // formatted invariantly, so a value of 30 becomes "30".
                if (failure.Failure == LegacyAdapterFailure.AdapterUnavailable &&
                    failure.RetryAfterSeconds is { } retryAfter &&
                    retryAfter > 0)
                    context.Response.Headers.RetryAfter = retryAfter.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (exception is BadHttpRequestException bad)
                result = ForHttpStatus(context, bad.StatusCode);
            else
            {
                // Only the trace id and the exception type name are logged, not the message. The
                // client's 500 body carries the same trace id, so the two can be correlated.
                context.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("LegacyApi")
                    .LogError("Unhandled request failure {TraceId} ({ExceptionType})", TraceId(context), exception.GetType().Name);
                result = Create(context, 500, "INTERNAL_ERROR", "An unexpected error occurred.");
            }

            // The problem is written here because the endpoint that would have produced a result
            // threw instead.
            await result.ExecuteAsync(context);
        }
    }
}
