using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

// The public publisher handle: callers see only this service and the
// reservation it returns, never the source's reservation type.
public sealed class VerifiedNativeSessionPublisher
{
    private readonly NativeAdapterBindings bindings;
    private readonly INativeSessionSource source;
    private readonly IHttpContextAccessor httpContext;
    private readonly CancellationToken hostStopping;

    internal VerifiedNativeSessionPublisher(
        NativeAdapterBindings bindings,
        INativeSessionSource source,
        IHttpContextAccessor httpContext,
        CancellationToken hostStopping)
    {
        this.bindings = bindings;
        this.source = source;
        this.httpContext = httpContext;
        this.hostStopping = hostStopping;
    }

    // Registers a worker's handle for a host-owned session after the adapter
    // verifies it. sessionEnded is the session's own end: it cancels the
    // identity-verification connection and bounds delivery whether or not the
    // session is signed out through this host.
    public ValueTask<IDisposable> PublishAsync(
        string database, string sessionKey, string handle, DateTimeOffset expiresAt,
        CancellationToken sessionEnded, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        cancellationToken.ThrowIfCancellationRequested();
        // Cheap rejections happen before any binding lookup or connection.
        if (hostStopping.IsCancellationRequested)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.Unavailable);
        }
        // The host registers its NativeSessionHandoff source; an alternative
        // registration cannot expose its concrete reservation type to the
        // internal verified path.
        if (source is not NativeSessionHandoff handoff)
        {
            throw new InvalidOperationException(
                "Verified publication requires the host's NativeSessionHandoff source.");
        }
        // An unknown alias is a configuration error, while a binding without a target fingerprint
        // reports NotConfigured.
        var binding = bindings.Find(database) ?? throw new InvalidOperationException(
            "Verified publication requires a configured native binding for the database alias.");
        if (binding.TargetFingerprint is null)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.NotConfigured);
        }
        // Protocol 11 and later require a cancellable session lifetime. Reject
        // an uncancellable lifetime here, before a connection subscribes to it.
        if (binding.ProtocolVersion >= NativePipeProtocol.ReadExpiryVersion && !sessionEnded.CanBeCanceled)
        {
            throw new ArgumentException(
                "The native binding requires a cancellable session lifetime.",
                nameof(sessionEnded));
        }
        // hostStopping goes to the registration connection, so host shutdown cancels verification.
        return handoff.PublishVerifiedAsync(binding, database, sessionKey, handle,
            expiresAt, sessionEnded, ApiProblems.TraceId(httpContext.HttpContext),
            cancellationToken, hostStopping);
    }
}
