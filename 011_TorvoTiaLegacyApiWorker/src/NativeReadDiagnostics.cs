/*
 * Starts a server tracing activity for one worker request exchange, parented on the request's
 * trace id when it parses, and tags it with the trace and request ids.
 */
using System.Diagnostics;
using System.Linq;

namespace TorvoTia.LegacyApi.Worker;

internal static class NativeReadDiagnostics
{
    internal static readonly ActivitySource Source = new("TorvoTia.LegacyApi.Worker");

    internal static Activity? StartExchange(NativeWorkerProtocol.Request request)
    {
        // With no listener this returns null, so no validation or parsing is done.
        if (!Source.HasListeners())
        {
            return null;
        }

        var traceId = request.TraceId;
        // Only ids of 1 to 1024 ASCII letters, digits or the listed separators are kept; anything
        // else becomes null.
        if (traceId is not { Length: > 0 and <= 1024 }
            || !traceId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or ':' or '.' or '#' or '|'))
        {
            traceId = null;
        }

        // The parse result is ignored; on failure the parent context stays default, so the
        // activity starts as a new root.
        _ = ActivityContext.TryParse(traceId, null, isRemote: true, out var parentContext);
        var activity = Source.StartActivity("legacy.read.exchange", ActivityKind.Server, parentContext);
        activity?.SetTag("legacy.trace_id", traceId);
        activity?.SetTag("legacy.request_id", request.RequestId);
        return activity;
    }
}
