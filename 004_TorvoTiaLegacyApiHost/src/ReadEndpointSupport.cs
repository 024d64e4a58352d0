/*
 * Measures and audits named read endpoints, gates read endpoints behind a drain switch, and writes
 * their responses. ReadMetrics.MeasureAsync wraps the pipeline and publishes a per-request Request
 * as an HttpContext feature, so downstream code can note problem codes and time adapter exchanges.
 * It then derives an outcome tag, a response status and a failure code for the metrics and the
 * audit record. ReadServiceDrain counts admitted reads under one lock: once a drain begins it
 * refuses new reads, and the drain task completes when the count reaches zero.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Counts logical read operations and bounded-resource exchanges without application
/// or provider names.
/// </summary>
internal sealed class ReadMetrics
{
    internal const string MeterName = "TorvoTia.LegacyApi.Read";

    private readonly Counter<long> requests;
    private readonly Histogram<double> requestDuration;
    private readonly Counter<long> exchanges;
    private readonly Histogram<double> exchangeDuration;
    private readonly IReadAuditSink auditSink;

    public ReadMetrics(IMeterFactory factory, IReadAuditSink auditSink)
    {
        this.auditSink = auditSink;
        Meter meter = factory.Create(MeterName);
        requests = meter.CreateCounter<long>(
            "legacyapi.read.requests", "{request}");
        requestDuration = meter.CreateHistogram<double>(
            "legacyapi.read.request.duration", "s");
        exchanges = meter.CreateCounter<long>(
            "legacyapi.read.adapter.exchanges", "{exchange}");
        exchangeDuration = meter.CreateHistogram<double>(
            "legacyapi.read.adapter.exchange.duration", "s");
    }

    internal async Task MeasureAsync(HttpContext context, RequestDelegate next)
    {
        string? operation = context.GetEndpoint()?.Metadata
            .GetMetadata<Microsoft.AspNetCore.Routing.IEndpointNameMetadata>()?.EndpointName;
        // Only endpoints carrying a name are measured; unnamed ones pass straight through with no
        // Request feature set, so downstream lookups of it find none.
        if (operation is null)
        {
            await next(context);
            return;
        }

        var request = new Request(this, operation, new ReadAudit(context));
        // Published before next runs so handlers can call NoteProblem and RecordExchange on this
        // same instance; the finally block clears it again.
        context.Features.Set(request);
        long started = Stopwatch.GetTimestamp();
        CancellationToken aborted = context.RequestAborted;
        bool completed = false;
        try
        {
            await next(context);
            completed = true;
        }
        catch (OperationCanceledException)
        {
            // A cancellation exception escaping the pipeline marks the request canceled even when
            // neither abort token was signalled.
            request.DeliveryAborted = true;
            throw;
        }
        finally
        {
            int status = context.Response.StatusCode;
            bool canceled = request.DeliveryAborted || aborted.IsCancellationRequested
                || context.RequestAborted.IsCancellationRequested;
            // Cancellation outranks everything, and any other exception gives "error" whatever the
            // status; otherwise the status decides, e.g. an unnoted 404 gives "rejected".
            string outcome = canceled
                ? "canceled"
                : completed ? request.HttpOutcome(status) : "error";
            context.Features.Set<Request?>(null);
            Record(requests, requestDuration, started, new TagList
            {
                { "operation.id", operation },
                { "outcome", outcome }
            });
            // The status is reported only if headers were already sent or the pipeline finished
            // uncanceled; an exception before the response started leaves it null.
            int? responseStatus = context.Response.HasStarted || (completed && !canceled) ? status : null;
            // A noted problem code counts only when its status matches, e.g. NoteProblem(503, ...)
            // followed by a 500 response gives "HTTP_ERROR"; a status under 400 with no matching
            // problem gives null.
            string? failureCode = canceled
                ? "REQUEST_CANCELED"
                : completed
                ? request.ProblemCode(status) ?? (status >= 400 ? "HTTP_ERROR" : null)
                : "RESPONSE_DELIVERY_FAILED";
            // Audit write failures are swallowed here so they cannot replace the request's own
            // exception or result.
            try
            {
                auditSink.TryWrite(request.Audit.Complete(
                    DateTimeOffset.UtcNow, operation, responseStatus, outcome, failureCode));
            }
            catch (Exception)
            {
            }
        }
    }

    private static void Record(
        Counter<long> count, Histogram<double> duration, long started, TagList tags)
    {
        // Elapsed time is read once for both instruments; each call is isolated so an exception
        // from the counter does not skip the histogram.
        double seconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
        try { count.Add(1, in tags); } catch (Exception) { }
        try { duration.Record(seconds, in tags); } catch (Exception) { }
    }

    /// <summary>
    /// Maps an adapter failure to the exchange outcome tag; any value not listed falls to "error".
    /// </summary>
    internal static string ExchangeFailure(LegacyAdapterFailure failure) => failure switch
    {
        LegacyAdapterFailure.AccessDenied => "denied",
        LegacyAdapterFailure.RemoteUnavailable => "temporarily_unavailable",
        LegacyAdapterFailure.TransportUnavailable => "transport_unavailable",
        LegacyAdapterFailure.IncompatibleTransport
        or LegacyAdapterFailure.IncompatibleVersion => "incompatible",
        LegacyAdapterFailure.SessionUnavailable => "session_unavailable",
        LegacyAdapterFailure.InvalidResponse => "invalid_response",
        LegacyAdapterFailure
        .UnsupportedParameter
        or LegacyAdapterFailure
        .InvalidRequest
        or LegacyAdapterFailure
        .TooManyGetItems
        or LegacyAdapterFailure
        .RemoteThrottled
        or LegacyAdapterFailure
        .RowLimitExceeded
        or LegacyAdapterFailure
        .RequestedCountTooLarge
        or LegacyAdapterFailure
        .IncompatibleTargetSchema
        or LegacyAdapterFailure.ParameterConflict => "rejected",
        _ => "error",
    };

    internal sealed class Request
    {
        private readonly ReadMetrics metrics;
        private readonly string operation;
        /// <summary>
        /// Holds only the last noted problem, since a later NoteProblem overwrites it; it applies
        /// only while the final status equals problemStatus.
        /// </summary>
        private int problemStatus;
        private string? problemCode;
        private string? problemOutcome;

        public Request(ReadMetrics metrics, string operation, ReadAudit audit)
        {
            this.metrics = metrics;
            this.operation = operation;
            Audit = audit;
        }

        internal ReadAudit Audit { get; }

        internal bool DeliveryAborted { get; set; }

        internal void NoteProblem(int status, string code, bool retryable)
        {
            problemStatus = status;
            problemCode = code;
            // Codes not listed leave problemOutcome null, so HttpOutcome falls back to the status
            // ranges; DATABASE_UNAVAILABLE alone depends on retryable.
            problemOutcome = code switch
            {
                "ACCESS_DENIED" => "denied",
                "ADAPTER_INCOMPATIBLE"
                or "DB_VERSION_UNSUPPORTED" => "incompatible",
                "ADAPTER_UNAVAILABLE"
                or "SERVICE_DRAINING" => "temporarily_unavailable",
                "DATABASE_UNAVAILABLE" => retryable ? "temporarily_unavailable" : "unavailable",
                "ADAPTER_NOT_CONFIGURED"
                or "READINESS_NOT_ESTABLISHED" => "unavailable",
                "IDENTITY_NOT_ESTABLISHED" => "session_unavailable",
                "MIGRATION_REQUIRED" => "migration_required",
                "INVALID_ADAPTER_RESPONSE" => "invalid_response",
                _ => null,
            };
        }

        internal string? ProblemCode(int status)
        {
            return status == problemStatus ? problemCode : null;
        }

        internal string HttpOutcome(int status)
        {
            // Example: NoteProblem(503, "DATABASE_UNAVAILABLE", false) followed by status 503
            // gives "unavailable". An unnoted 503 also gives "unavailable", an unnoted 502 gives
            // "error", and any 3xx counts as "success".
            return status == problemStatus
                && problemOutcome is { } precise
                ? precise
                : status is >= 200 and < 400 ? "success"
                : status is 401 or 403 ? "denied"
                : status is >= 400 and < 500 ? "rejected"
                : status == 503 ? "unavailable" : "error";
        }

        /// <summary>
        /// started must be a Stopwatch timestamp taken when the exchange began; the tags add the
        /// adapter operation to the request's operation id.
        /// </summary>
        internal void RecordExchange(string exchange, string outcome, long started)
        {
            Record(metrics.exchanges, metrics.exchangeDuration, started, new TagList
            {
                { "operation.id", operation },
                { "adapter.operation", exchange },
                { "outcome", outcome }
            });
        }
    }
}

/// <summary>
/// Admission gate for read endpoints: it counts reads while no drain is pending, and the task from
/// BeginDrain completes once that count falls to zero.
/// </summary>
public sealed class ReadServiceDrain
{
    private readonly object gate = new();
    private int activeReads;
    private TaskCompletionSource? drain;

    public Task BeginDrain()
    {
        lock (gate)
        {
            // Repeated BeginDrain calls share one task; asynchronous continuations keep awaiters
            // from running inside the lock when the last read completes it.
            drain ??= new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (activeReads == 0) drain.TrySetResult();
            return drain.Task;
        }
    }

    public bool TryResume()
    {
        lock (gate)
        {
            // Resume is refused while reads admitted before the drain are still running; with no
            // drain pending it simply succeeds.
            if (drain is not null && activeReads != 0) return false;
            drain = null;
            return true;
        }
    }

    /// <summary>
    /// Shared marker instance; only endpoints whose metadata contains a ReadEndpoint are counted
    /// and can be refused.
    /// </summary>
    internal static ReadEndpoint Admission { get; } = new();

    internal sealed class ReadEndpoint;

    internal async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (context.GetEndpoint()?.Metadata.GetMetadata<ReadEndpoint>() is null)
        {
            await next(context);
            return;
        }
        // A refused read gets the draining problem response and never increments the count, so it
        // must skip the decrement below.
        if (!TryAdmit())
        {
            await ApiProblems.ServiceDraining(context).ExecuteAsync(context);
            return;
        }
        try
        {
            await next(context);
        }
        finally
        {
            lock (gate)
            {
                // The decrement runs under the same lock as TryAdmit and BeginDrain, so the last
                // read to finish during a drain completes the drain task.
                if (--activeReads == 0) drain?.TrySetResult();
            }
        }
    }

    private bool TryAdmit()
    {
        lock (gate)
        {
            if (drain is not null) return false;
            activeReads++;
            return true;
        }
    }
}

/// <summary>
/// The optional Trace ID is accepted only when it is a single non-empty bounded HTTP field value.
/// </summary>
internal sealed class ReadResponse(
    Func<HttpContext, CancellationToken, Task> write) : IResult
{
    internal static ReadResponse Json<T>(T value) => new((context, token) =>
    {
        context.Response.StatusCode = StatusCodes.Status200OK;
        return context.Response.WriteAsJsonAsync(value, token);
    });

    /// <summary>
    /// Unlike Json, this leaves the status code as it was already set on the response.
    /// </summary>
    internal static ReadResponse JsonPayload(byte[] payload) => new((context, token) =>
    {
        context.Response.ContentType = "application/json";
        context.Response.ContentLength = payload.Length;
        return context.Response.Body.WriteAsync(payload, token).AsTask();
    });

    internal static ReadResponse ODataPayload(byte[] payload, string contentType) => new((context, token) =>
    {
        context.Response.Headers["OData-Version"] = "4.0";
        context.Response.ContentType = contentType;
        context.Response.ContentLength = payload.Length;
        return context.Response.Body.WriteAsync(payload, token).AsTask();
    });

    internal static ReadResponse NotModified() => new((context, _) =>
    {
        context.Response.StatusCode = StatusCodes.Status304NotModified;
        return Task.CompletedTask;
    });

    internal Task WriteAsync(HttpContext context, CancellationToken cancellationToken)
    {
        string? traceId = ApiProblems.TraceId(context);
        // The header is added before the write delegate runs, because response headers can no
        // longer change once the body has started.
        if (traceId is { Length: > 0 and <= 1024 } && traceId.All(c => c is >= '!' and <= '~'))
            context.Response.Headers["X-Trace-Id"] = traceId;
        return write(context, cancellationToken);
    }

    public Task ExecuteAsync(HttpContext context) =>
        WriteAsync(context, context.RequestAborted);
}
