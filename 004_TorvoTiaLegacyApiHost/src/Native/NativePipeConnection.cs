/*
 * Runs one request/reply exchange with a native adapter over a local named pipe for each call.
 * Before anything is sent, it checks that the bound protocol version supports every feature the
 * request uses. Each exchange connects a fresh pipe through the binding's circuit, writes the
 * request, reads the matching reply and passes it to a caller-supplied reader whose result is
 * returned. The caller's token, host shutdown, session withdrawal or end, a session expiry timer
 * and a 30-second deadline are linked into one token, and an unexplained cancellation surfaces as
 * AdapterWithdrawn. When metrics are supplied, each exchange that reached the connect step records
 * its operation, outcome and start timestamp.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

/// <summary>
/// Keeps no pipe between calls: every exchange opens its own pipe and disposes it, so an instance
/// holds only the captured constructor arguments.
/// </summary>
internal sealed class NativePipeConnection(
    NativeAdapterBindings.Binding binding,
    string database,
    string sessionHandle,
    string traceId,
    NativeSessionReference? session,
    CancellationToken hostStopping,
    ReadMetrics.Request? metrics = null)
{
    internal NativeSessionReference? Session => session;
    internal int ProtocolVersion => binding.ProtocolVersion;
    /// <summary>
    /// Runs before an exchange, after connect and after the reply; a missing session skips the
    /// session check, and a stopping host fails as AdapterUnavailable.
    /// </summary>
    public void VerifyLifetime()
    {
        session?.VerifyActive();
        if (hostStopping.IsCancellationRequested) throw new LegacyAdapterException(LegacyAdapterFailure.AdapterUnavailable);
    }

    // Bounds a connect attempt so a half-dead peer backlog cannot wedge
    // callers. The connected pipe never has a read or write timeout set.
    private const int ConnectTimeoutMilliseconds = 2000;

    // Bounds one complete request/reply exchange: after connect, neither the
    // single-thread adapter's wedged uninterruptible call (pipe request that
    // never writes) nor its wedged read holds a native-call slot forever.
    private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(30);

    public async ValueTask<AdapterDescriptor> DescribeAsync(CancellationToken cancellationToken)
        => (await DescribeRegistrationAsync(cancellationToken)).Descriptor;

    /// <summary>
    /// Describe sends no class id or query, so none of the feature gates in ExchangeAsync can
    /// reject it; ReadDescription validates the reply.
    /// </summary>
    public ValueTask<NativePipeProtocol.Reply> DescribeRegistrationAsync(
        CancellationToken cancellationToken) => ExchangeAsync(
            "describe",
            null,
            null,
            cancellationToken,
            ReadDescription);

    private NativePipeProtocol.Reply ReadDescription(NativePipeProtocol.Reply reply)
    {
        // A describe reply must not carry a value payload; one that does counts as an invalid
        // response.
        if (reply.Value.HasValue) throw NativeReadPayload.InvalidResponse();
        VerifyDescriptor(reply.Descriptor);
        VerifyLifetime();
        return reply;
    }

    /// <summary>
    /// A version left unset in the binding skips its check; the adapter version is compared
    /// ordinally, so differing case fails.
    /// </summary>
    internal void VerifyDescriptor(AdapterDescriptor descriptor)
    {
        // The configured versions must match exactly.
        if (binding.DbVersion is { } expected && descriptor.DbVersion != expected)
            throw new LegacyAdapterException(LegacyAdapterFailure.DatabaseVersionMismatch);
        if (binding.AdapterVersion is { } expectedVersion &&
            !string.Equals(descriptor.AdapterVersion, expectedVersion, StringComparison.Ordinal))
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
    }

    public async ValueTask<T> ExchangeAsync<T>(
        string operation, int? classId, QueryRequest? query,
        CancellationToken cancellationToken,
        Func<NativePipeProtocol.Reply, T> read,
        int? recordId = null,
        IReadOnlyList<int>? linkAttributeIds = null)
    {
        // These checks run before the circuit is entered, so a cancelled call or ended session
        // never touches the pipe.
        cancellationToken.ThrowIfCancellationRequested();
        VerifyLifetime();
        var version = binding.ProtocolVersion;
        // Record-scoped exchanges need protocol v34.
        if (recordId is not null && version < NativePipeProtocol.ReadRecordVersion)
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
        // Each query feature needs its own minimum protocol version, and using one against an
        // older binding fails before anything is written; since && binds tighter than ||, the
        // unparenthesized reverse-link clauses still group as pairs.
        if ((query?.ModelRevision is not null &&
                 version < NativePipeProtocol.QueryModelRevisionVersion) ||
             (query?.IncludeRecordIds == true &&
                 version < NativePipeProtocol.QueryRecordIdsVersion) ||
             (query?.GroupCountBy is not null &&
                 version < NativePipeProtocol.QueryGroupCountVersion) ||
             (query?.GroupAggregates is not null &&
                 version < NativePipeProtocol.QueryGroupAggregatesVersion) ||
             (query?.UsesGroupOrdering == true &&
                 version < NativePipeProtocol.QueryGroupOrderingVersion) ||
             (query?.Distinct == true &&
                 version < NativePipeProtocol.QueryDistinctVersion) ||
             (query?.IncludeTotalCount == true &&
                 version < NativePipeProtocol.QueryTotalCountVersion) ||
             query?.ReverseLink is not null &&
                 version < NativePipeProtocol.ReverseLinkVersion ||
            query is not null && query.ReverseLink is not null && query.Where is not null &&
                version < NativePipeProtocol.FilteredReverseLinkVersion)
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
        if (query?.Fields is not null && version < NativePipeProtocol.QueryProjectionVersion)
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
        if (query?.OrderBy is not null && version < NativePipeProtocol.QueryOrderingVersion)
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
        // The first matching arm picks the threshold, so usage flags win over the op name: an
        // "and" predicate that UsesRange needs QueryRangeVersion, and any unlisted op falls back
        // to QueryStartsWithVersion.
        if (query?.Where is { } predicate &&
            version < predicate.Op switch
            {
                _ when predicate.UsesRelativeDay => NativePipeProtocol.QueryRelativeDayVersion,
                _ when predicate.UsesReferenceEquality => NativePipeProtocol.QueryReferenceEqualityVersion,
                _ when predicate.UsesRange => NativePipeProtocol.QueryRangeVersion,
                _ when predicate.UsesEquality => NativePipeProtocol.QueryEqualityVersion,
                "and" or "or" or "not" => NativePipeProtocol.QueryConditionTreeVersion,
                "isNull" or "isNotNull" => NativePipeProtocol.QueryNullFilterVersion,
                "contains" => NativePipeProtocol.QueryContainsVersion,
                _ => NativePipeProtocol.QueryStartsWithVersion,
            })
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIntegrityInvalid);
        // The expiry timer runs for the same span as the deadline; its token is linked below, and
        // VerifyExchange checks it to report expiry as withdrawal.
        var expiry = session?.StartExpiryTimer(ExchangeTimeout);
        try
        {
            // A missing session or timer contributes a default token, which is never cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                hostStopping, session?.WithdrawalToken ?? default, session?.SessionEndedToken ?? default,
                expiry?.Token ?? default);
        // The deadline covers connect, write and read together, not each step separately.
        deadline.CancelAfter(ExchangeTimeout);
        var token = deadline.Token;
        // Each exchange gets a new id, and the reply must echo it.
        var requestId = Guid.NewGuid().ToString("N");
        var expectedRevision = binding.DbRevision;
        var targetFingerprint = binding.TargetFingerprint;
        // From PinnedDescribeVersion on, describe also carries the expected revision and the
        // request carries the adapter version.
        var identityAware = version >= NativePipeProtocol.PinnedDescribeVersion;
        // Only the native exchanges that assert the caller's snapshot carry the
        // revision precondition below v6; describe is fresh by construction.
        var message = NativePipeProtocol.WriteRequest(version, requestId, traceId, operation,
            database, sessionHandle, classId, query,
            operation != "describe" || identityAware ? expectedRevision : null,
            targetFingerprint, identityAware ? binding.AdapterVersion : null, recordId,
            linkAttributeIds);
        // Stays null until ConnectPipeAsync runs with metrics, so an exchange that fails before
        // connecting records nothing.
        long? started = null;
        // Failures that are neither adapter exceptions nor cancellations, such as a header
        // mismatch, are recorded as "error".
        var outcome = "error";
        try
        {
            var reply = await ExchangeReplyAsync();
            var value = read(reply);
            // readClass is judged by the effective metadata status and other operations by the
            // descriptor status; any other status counts as success.
            outcome = (operation == "readClass"
                    ? reply.Descriptor.EffectiveMetadataStatus
                    : reply.Descriptor.Status) switch
                {
                    LegacyCapabilityStatus.Unavailable => "unavailable",
                    LegacyCapabilityStatus.MigrationRequired => "migration_required",
                    _ => "success",
                };
            return value;
        }
        catch (LegacyAdapterException failure)
        {
            outcome = ReadMetrics.ExchangeFailure(failure.Failure);
            throw;
        }
        catch (OperationCanceledException)
        {
            // VerifyExchange first attributes the cancellation to the caller, the session lifetime
            // or expiry; only a cancellation none of them explains becomes AdapterWithdrawn, for
            // example the 30-second deadline.
            outcome = "canceled";
            VerifyExchange();
            outcome = ReadMetrics.ExchangeFailure(LegacyAdapterFailure.AdapterWithdrawn);
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterWithdrawn);
        }
        finally
        {
            // In the recorded metric, caller cancellation and host shutdown override whatever
            // outcome the exchange reached.
            if (metrics is not null && started is not null)
                metrics.RecordExchange(operation,
                    cancellationToken.IsCancellationRequested ? "canceled" :
                        hostStopping.IsCancellationRequested ? "stopped" : outcome,
                    started.Value);
        }

        async ValueTask<NativePipeProtocol.Reply> ExchangeReplyAsync()
        {
            var pipe = await ConnectPipeAsync();
            // The pipe is disposed when the exchange finishes, whether the write, the read or the
            // header check fails.
            await using var guard = pipe.ConfigureAwait(false);
            await pipe.WriteAsync(message, token);
            // Passes the same revision rule the request used, so describe is held to a revision
            // only when identity-aware.
            var reply = await NativePipeProtocol.ReadReplyAsync(pipe, requestId, database, version,
                operation != "describe" || identityAware ? expectedRevision : null, targetFingerprint,
                operation == "describe", token);
            // A version or id mismatch throws FormatException, which is recorded as "error" and
            // not converted to an adapter failure.
            if (reply.ProtocolVersion != version || reply.RequestId != requestId)
                throw new FormatException("negotiated reply header mismatch");
            // A session that ended or expired during the read fails here, and no result is
            // returned.
            VerifyExchange();
            return reply;
        }

        async ValueTask<NamedPipeClientStream> ConnectPipeAsync()
        {
            // Every Enter is paired with the Complete in the finally block, which reports
            // Inconclusive unless connect succeeded or the listener was definitely missing.
            var connectAttempt = binding.Circuit.Enter();
            NativePipeCircuit.Outcome connectResult = NativePipeCircuit.Outcome.Inconclusive;
            NamedPipeClientStream? pipe = null;
            try
            {
                // Timing starts before the pipe is created, so connect time is included.
                if (metrics is not null) started = Stopwatch.GetTimestamp();
                pipe = new(".", binding.PipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                    System.Security.Principal.TokenImpersonationLevel.Identification);
                await pipe.ConnectAsync(ConnectTimeoutMilliseconds, token);
                // If the session ended during connect, these checks throw; the outcome stays
                // Inconclusive and the pipe is disposed.
                VerifyExchange();
                token.ThrowIfCancellationRequested();
                connectResult = NativePipeCircuit.Outcome.Connected;
                return pipe;
            }
            catch (TimeoutException)
            {
                // Cancellation is checked before classifying, so a timeout that coincides with
                // cancellation is reported as cancellation; only a definite true marks
                // ListenerMissing.
                var missing = NativePipeCircuit.IsListenerMissing(binding.PipeName);
                VerifyExchange();
                token.ThrowIfCancellationRequested();
                if (missing == true) connectResult = NativePipeCircuit.Outcome.ListenerMissing;
                throw;
            }
            finally
            {
                binding.Circuit.Complete(connectAttempt, connectResult);
                // A pipe that connected is returned, and its caller disposes it; every other pipe
                // is disposed here.
                if (connectResult != NativePipeCircuit.Outcome.Connected) pipe?.Dispose();
            }
        }
        }
        finally
        {
            // The expiry timer is disposed after the exchange and its metrics, on success and
            // failure alike.
            expiry?.Dispose();
        }

        // Caller cancellation is rethrown as-is so it stays an OperationCanceledException, while
        // an expired timer is reported as AdapterWithdrawn.
        void VerifyExchange()
        {
            cancellationToken.ThrowIfCancellationRequested();
            VerifyLifetime();
            if (expiry?.IsCancellationRequested == true)
                throw new LegacyAdapterException(LegacyAdapterFailure.AdapterWithdrawn);
        }
    }
}
