/*
 * Serves one local exchange: it reads a single request framed by a 4-byte little-endian length,
 * checks it against protocol version floors and client-supplied fences, leases a session and
 * dispatches the read, then writes one framed JSON reply. RunAsync owns a linked cancellation
 * source shared by the 30-second bound, the caller's token and a disconnect watcher, and every
 * later step observes it. DispatchAsync returns a DispatchResult whose null reply means the
 * connection ends with nothing written. WriteReplyAsync encodes the whole reply into a capped
 * buffer before sending the prefix. If the session retires or its reply timer fires during
 * encoding, it substitutes a session-unavailable reply.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Encodings.Web;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

// One framed request on one local connection, whose lifetime is the
// exchange's alone; descriptor negotiation gates every read.
public sealed class NativeReadExchange(INativeWorkerSessions sessions)
{
    /// <summary>
    /// Pins the exchange to one database name, which DispatchAsync compares before it asks for a
    /// lease; the public constructor leaves the pin null and accepts any database.
    /// </summary>
    internal NativeReadExchange(INativeWorkerSessions sessions, string database) : this(sessions) =>
        this.database = database;
    /// <summary>
    /// Null means the exchange places no database restriction.
    /// </summary>
    readonly string? database;

    /// <summary>
    /// Steps run in a fixed order: prefix, payload, parse, start the watcher, dispatch, then write.
    /// A bad size or an unparsable payload returns with no bytes written. IOException and
    /// self-caused cancellation are absorbed, but cancellation of the caller's token still
    /// surfaces.
    /// </summary>
    public async Task RunAsync(Stream connection, CancellationToken cancellationToken)
    {
        // Linking lets the caller's token, the timeout and the disconnect watcher all cancel the
        // same token that every read, dispatch and write below observes.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A slow or idle client would otherwise pin the exclusive listen
        // loop, so one exchange — prefix through reply — is bounded.
        lifetime.CancelAfter(ExchangeTimeout);
        var token = lifetime.Token;
        // The same four bytes are reused later as the reply's length prefix.
        var prefix = new byte[4];
        // Starts completed so that the finally block can await it even when the exchange ends
        // before the watcher starts.
        Task disconnect = Task.CompletedTask;
        try
        {
            // ReadExactlyAsync throws EndOfStreamException on a short stream, which is an
            // IOException and so lands in the catch below.
            await connection.ReadExactlyAsync(prefix, token);
            // For example, prefix bytes 00 01 00 00 give 256, and bytes 00 00 01 00 give 65,536.
            var size = BinaryPrimitives.ReadInt32LittleEndian(prefix);
            // 65,536 is exactly the limit and is accepted, while 65,537 or any zero or negative
            // length is refused before the payload buffer is allocated.
            if (size <= 0 || size > RequestLimit)
            {
                // No reply is sent for a bad length; the connection simply ends.
                return;
            }
            var payload = new byte[size];
            await connection.ReadExactlyAsync(payload, token);
            // A payload that does not parse into a request also ends the exchange without a reply.
            if (NativeWorkerProtocol.ParseRequest(payload) is not { } request)
            {
                return;
            }
            // Starting the watcher only after the full request is read keeps it from consuming
            // request bytes; from here on, any further byte or end of stream from the peer cancels
            // the lifetime.
            disconnect = WatchForDisconnectAsync(connection, lifetime);
            DispatchResult dispatch;
            using (var activity = NativeReadDiagnostics.StartExchange(request))
            {
                dispatch = await DispatchAsync(request, activity, token);
                // The tag records the reply's failure code, "no-reply" for a default dispatch, or
                // "success" when the reply carries no failure.
                activity?.SetTag("legacy.dispatch_result", dispatch.Reply?.Failure ?? (dispatch.Reply is null ? "no-reply" : "success"));
            }
            // A null reply writes nothing; a false result means a partial frame was sent, so the
            // code skips waiting on the watcher.
            if (dispatch.Reply is { } reply
                && await WriteReplyAsync(connection, prefix, request, reply, dispatch.Session, token))
            {
                // Keeps the connection open after a complete reply until the peer closes or sends
                // a byte, or until the timeout or caller cancels the lifetime.
                await disconnect;
            }
        }
        // A transport failure still closes through the finally below. A dead
        // client is simply gone; a slow one times out above rather than
        // holding the listen loop.
        catch (IOException)
        {
            // The transport error is swallowed unless the caller's own token was cancelled, in
            // which case it is turned into an OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Cancelling stops the watcher's pending read, and the await then keeps that read from
            // outliving the exchange.
            await lifetime.CancelAsync();
            await disconnect;
        }
    }

    /// <summary>
    /// One bound covers the whole exchange and is reused as the reply-expiry timer's duration.
    /// </summary>
    static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Requests are capped at 65,536 bytes.
    /// </summary>
    const int RequestLimit = 64 * 1024;
    /// <summary>
    /// Encoded replies are capped at 4,194,304 bytes.
    /// </summary>
    const int ReplyLimit = 4 * 1024 * 1024;

    // A reply is encoded before its prefix, so the frame never leaves a
    // short payload behind an overlong length. An over-count aborts
    // promptly with no bytes written.
    sealed class ReplyBuffer : MemoryStream
    {
        /// <summary>
        /// For writes arriving through this overload, the cap is checked before anything is
        /// appended. For example, with 4,194,000 bytes held, a 400-byte chunk exceeds the remaining
        /// 304 and throws.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (buffer.Length > ReplyLimit - Length)
            {
                throw new ReplyTooLargeException();
            }
            // The chunk is appended synchronously to the in-memory buffer.
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }
    }
    /// <summary>
    /// A private type, so the catch in BufferReplyAsync reacts only to this buffer's overflow.
    /// </summary>
    sealed class ReplyTooLargeException : Exception;

    // The worker's protocol options with the relaxed escaper, so ordinary
    // strings stay raw.
    static readonly JsonSerializerOptions ReplyJson = new(NativeWorkerProtocol.Json)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Returns true once a whole frame is written and false only when session cancellation struck
    /// during the frame write itself. Without a session, it encodes and writes under the exchange
    /// token alone.
    /// </summary>
    static async ValueTask<bool> WriteReplyAsync(
        Stream connection, byte[] prefix, NativeWorkerProtocol.Request request,
        NativeWorkerProtocol.Reply reply, NativeReadSessionAdapter? session,
        CancellationToken token)
    {
        // The buffer is emptied and reused if a substitute reply is needed.
        using var buffer = new ReplyBuffer();
        // A timeout bounds this encode; it is shared with transport below,
        // not replaced.
        if (session is not null)
        {
            // The timer may be absent, in which case the link below omits its token.
            using var expiry = session.StartReplyExpiryTimer(ExchangeTimeout);
            using var link = expiry is null
                ? CancellationTokenSource.CreateLinkedTokenSource(token, session.RetirementToken)
                : CancellationTokenSource.CreateLinkedTokenSource(token, session.RetirementToken, expiry.Token);
            // Separates cancellation during encoding, which can be recovered with a substitute
            // reply, from cancellation during transport, which cannot.
            var writingFrame = false;
            try
            {
                // A retirement racing the body finish must win, not a
                // snapshot the read returned a moment earlier.
                if (session.IsActive)
                {
                    // An inactive session skips encoding entirely, and the next check then falls
                    // through to the substitute.
                    await BufferReplyAsync(buffer, request, reply, link.Token);
                }
                // Reply expiry or retirement during encoding substitutes a
                // session-unavailable reply without taking the connection
                // loop down with it.
                if (session.IsActive && !link.IsCancellationRequested)
                {
                    // Set just before the prefix is written, so any cancellation caught afterwards
                    // means bytes may already be on the wire.
                    writingFrame = true;
                    await WriteFrameAsync(connection, prefix, buffer, link.Token);
                    return true;
                }
            }
            catch (OperationCanceledException) when (link.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // Only session retirement or reply expiry reaches here; cancellation of the
                // exchange token itself propagates to RunAsync.
                if (writingFrame)
                {
                    // A partial frame is terminal.
                    return false;
                }
            }
            // Drops any partly encoded original reply before the substitute is encoded.
            buffer.SetLength(0);
            // The fence may advance only if the session is no longer active; an expiry timer
            // firing on a still-active session gives false.
            reply = NativeWorkerProtocol.Reply.SessionUnavailable(
                request,
                replyCanAdvanceFence: !session.IsActive);
        }
        // Reached with no session, or with the substitute; only the exchange token applies, so
        // retirement cannot cancel the substitute.
        await BufferReplyAsync(buffer, request, reply, token);
        await WriteFrameAsync(connection, prefix, buffer, token);
        return true;
    }
    /// <summary>
    /// Encodes a reply into the capped buffer. An oversize reply is replaced by an
    /// INVALID_ADAPTER_RESPONSE error reply.
    /// </summary>
    static async ValueTask BufferReplyAsync(
        ReplyBuffer buffer, NativeWorkerProtocol.Request request,
        NativeWorkerProtocol.Reply reply, CancellationToken token)
    {
        try
        {
            await JsonSerializer.SerializeAsync(buffer, reply, ReplyJson, token);
        }
        catch (ReplyTooLargeException)
        {
            // A cancellation that won the race is preserved. Otherwise the
            // attempt is cleared and the generic error takes its place.
            token.ThrowIfCancellationRequested();
            // Clears the bytes of the over-limit attempt so that the error reply starts at offset
            // zero.
            buffer.SetLength(0);
            await JsonSerializer.SerializeAsync(
                buffer,
                NativeWorkerProtocol.Reply.Error(request, "INVALID_ADAPTER_RESPONSE"),
                ReplyJson,
                token);
        }
    }
    /// <summary>
    /// Sends the prefix and then the body. For example, a 1,024-byte body gets prefix bytes 00 04
    /// 00 00.
    /// </summary>
    static async ValueTask WriteFrameAsync(
        Stream connection, byte[] prefix, ReplyBuffer buffer, CancellationToken token)
    {
        BinaryPrimitives.WriteInt32LittleEndian(prefix, checked((int)buffer.Length));
        // These checks are made before each write. A cancellation seen between the two writes
        // leaves only the prefix sent, which is the partial-frame case WriteReplyAsync reports as
        // false.
        token.ThrowIfCancellationRequested();
        await connection.WriteAsync(prefix, token);
        token.ThrowIfCancellationRequested();
        // GetBuffer exposes the whole backing array, which can be longer than the data, so the
        // slice is limited to Length.
        await connection.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), token);
        await connection.FlushAsync(token);
    }

    /// <summary>
    /// A null Reply means the exchange ends silently; Session lets WriteReplyAsync watch for
    /// retirement while it encodes.
    /// </summary>
    readonly record struct DispatchResult(NativeWorkerProtocol.Reply? Reply, NativeReadSessionAdapter? Session = null);
    /// <summary>
    /// Checks run in this order: operation version floors, request shape, query feature floors,
    /// filter and projection validity, fence parsing, the database pin, the lease, fence
    /// comparison, then the read. Malformed shapes and fences yield no reply, while unsupported
    /// features yield ADAPTER_INCOMPATIBLE.
    /// </summary>
    async ValueTask<DispatchResult> DispatchAsync(
        NativeWorkerProtocol.Request request, Activity? activity, CancellationToken token)
    {
        if (!NativeWorkerProtocol.SupportsVersion(request.ProtocolVersion))
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        var version = request.ProtocolVersion;
        if (request.Operation == "readClassTree" && version < NativeWorkerProtocol.ClassTreeVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Operation == "readRecord"
            && version < NativeWorkerProtocol.ReadRecordVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Operation == "readRelatedRecord"
            && version < NativeWorkerProtocol.RelatedRecordVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        // Link attribute ids belong only to readRelatedRecord; on any other operation, the request
        // is dropped without a reply.
        if (request.Operation != "readRelatedRecord"
            && request.LinkAttributeIds is not null)
        {
            return default;
        }
        // Shape rules: describe and readClassTree carry no class, query or record id. readClass
        // needs a nonzero class. readRecord also needs a nonzero record, and readRelatedRecord
        // adds a valid link path. query needs a nonzero class, no record and a valid query.
        var valid = request.Operation switch
        {
            "describe"
                or "readClassTree"
                when request.ClassId is null && request.Query is null
                    && request.RecordId is null => true,
            "readClass" when request.ClassId is not null
                && request.ClassId is not 0 && request.Query is null && request.RecordId is null => true,
            "readRecord" when request.ClassId is not null
                && request.ClassId is not 0 && request.Query is null
                && request.RecordId is not null and not 0 => true,
            "readRelatedRecord" when request.ClassId is not null
                && request.ClassId is not 0 && request.Query is null
                && request.RecordId is not null and not 0
                && RelatedRecord.IsValidPath(request.LinkAttributeIds!) => true,
            "query" when request.ClassId is not null
                && request.ClassId is not 0 && request.RecordId is null
                && NativeWorkerProtocol.IsQueryValid(request.Query) => true,
            _ => false
        };
        if (!valid)
        {
            return default;
        }
        // Only query operations carry a Query past the shape check, and each feature present is
        // tested against its own minimum version.
        if (request.Query?.ModelRevision is not null && version < NativeWorkerProtocol.QueryModelRevisionVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.IncludeRecordIds is true && version < NativeWorkerProtocol.QueryRecordIdsVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.GroupCountBy is not null
            && version < NativeWorkerProtocol.QueryGroupCountVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.GroupAggregates is not null
            && version < NativeWorkerProtocol.QueryGroupAggregatesVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.UsesGroupOrdering is true
            && version < NativeWorkerProtocol.QueryGroupOrderingVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.Distinct is true
            && version < NativeWorkerProtocol.QueryDistinctVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.IncludeTotalCount is true
            && version < NativeWorkerProtocol.QueryTotalCountVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        if (request.Query?.ReverseLink is not null
            && version < NativeWorkerProtocol.ReverseLinkVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        // A reverse link combined with a filter needs a further floor beyond the plain
        // reverse-link one.
        if (request.Query?.ReverseLink is not null
            && request.Query.Where is not null
            && version < NativeWorkerProtocol.FilteredReverseLinkVersion)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
        }
        // A null Query yields null rather than false, so requests without a query skip these
        // validity checks.
        if (request.Query?.HasValidFilter() is false)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "INVALID_QUERY_FILTER"));
        }
        if (request.Query?.HasValidGroupCountOptions() is false)
        {
            return new(NativeWorkerProtocol.Reply.Error(request, "INVALID_QUERY_PROJECTION"));
        }
        if (request.Query?.Fields is { } requestedFields)
        {
            if (version < NativeWorkerProtocol.QueryProjectionVersion)
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
            }
            if (!QueryProjection.IsValid(requestedFields))
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "INVALID_QUERY_PROJECTION"));
            }
        }
        if (request.Query?.OrderBy is not null)
        {
            if (version < NativeWorkerProtocol.QueryOrderingVersion)
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
            }
            if (!request.Query.HasValidOrdering())
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "INVALID_QUERY_ORDERING"));
            }
        }
        if (request.Query?.Where is { } requestedFilter)
        {
            // Filters are refused before any lease, revision check, or reader
            // gate, and each accepted operator has its own version floor.
            var minimumFilterVersion = requestedFilter.Op switch
            {
                _ when requestedFilter.UsesRelativeDay => NativeWorkerProtocol.QueryRelativeDayVersion,
                _ when requestedFilter.UsesReferenceEquality => NativeWorkerProtocol.QueryReferenceEqualityVersion,
                _ when requestedFilter.UsesRange => NativeWorkerProtocol.QueryRangeVersion,
                _ when requestedFilter.UsesEquality => NativeWorkerProtocol.QueryEqualityVersion,
                "and" or "or" or "not" => NativeWorkerProtocol.QueryConditionTreeVersion,
                "isNull" or "isNotNull" => NativeWorkerProtocol.QueryNullFilterVersion,
                "contains" => NativeWorkerProtocol.QueryContainsVersion,
                _ => NativeWorkerProtocol.QueryStartsWithVersion,
            };
            if (version < minimumFilterVersion)
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
            }
        }
        // Observed-session and target fencing are version-gated; a
        // present-but-unverifiable token always fails closed.
        var requiresObservedSession = version >= NativeWorkerProtocol.ObservedSessionVersion;
        var expectsTarget = version >= NativeWorkerProtocol.PinnedTargetVersion;
        var isDescribe = request.Operation == "describe";
        // Describe is fenced only from its own pinned version; every other operation is fenced
        // whenever the relevant floor is met.
        var checksFences = !isDescribe || version >= NativeWorkerProtocol.PinnedDescribeVersion;
        uint? expectedRevision = null;
        // When fenced, the revision must be a JSON number that fits an unsigned 32-bit value and
        // passes the revision check. For example, 4294967296 fails TryGetUInt32, and the request
        // is dropped.
        if (version >= NativeWorkerProtocol.PinnedRevisionVersion && checksFences)
        {
            if (request.ExpectedDbRevision.ValueKind != JsonValueKind.Number
                || !request.ExpectedDbRevision.TryGetUInt32(out var revision)
                || !NativeReadAbiSession.IsDatabaseRevision(revision))
            {
                return default;
            }
            expectedRevision = revision;
        }
        else if (request.ExpectedDbRevision.ValueKind is not JsonValueKind.Undefined)
        {
            return default;
        }
        string? expectedTarget = null;
        if (expectsTarget && checksFences)
        {
            // A null result covers both an absent and a malformed fingerprint.
            expectedTarget = NativeReadPayload.ReadTargetFingerprint(request.ExpectedTargetFingerprint);
            if (expectedTarget is null)
            {
                return default;
            }
        }
        else if (request.ExpectedTargetFingerprint.ValueKind is not JsonValueKind.Undefined)
        {
            return default;
        }
        string? expectedAdapter = null;
        if (version >= NativeWorkerProtocol.PinnedAdapterVersion && checksFences)
        {
            // The expected adapter version must be a non-empty string with no surrounding
            // whitespace, so " 1.2" is refused.
            expectedAdapter = ReadExpectedAdapterVersion(request.ExpectedAdapterVersion);
            if (expectedAdapter is null)
            {
                return default;
            }
        }
        else if (request.ExpectedAdapterVersion.ValueKind is not JsonValueKind.Undefined)
        {
            return default;
        }
        // This tag rides the activity the exchange already opened.
        activity?.SetTag("legacy.operation", request.Operation);
        // The gate's own metadata half: a lease names its database, and a
        // slot never opens for a database the client did not ask for.
        if (database is not null
            && !string.Equals(database, request.Database, StringComparison.Ordinal))
        {
            return new(NativeWorkerProtocol.Reply.SessionUnavailable(request, replyCanAdvanceFence: false));
        }
        NativeReadSessionAdapter? pinnedSession = null;
        try
        {
            // Cancellation is checked on both sides of the acquire. The lease is disposed when the
            // try block exits, before the reply is encoded.
            token.ThrowIfCancellationRequested();
            await using var lease = await sessions.AcquireAsync(
                request.Database, request.SessionHandle, token);
            token.ThrowIfCancellationRequested();
            if (lease is null)
            {
                // A missing lease goes through Unavailable, which may let the client advance its
                // fence.
                return new(Unavailable());
            }
            if (!string.Equals(lease.Database, request.Database, StringComparison.Ordinal))
            {
                // Defensive: a lease must name the requested database.
                return new(NativeWorkerProtocol.Reply.SessionUnavailable(request, replyCanAdvanceFence: false));
            }
            var adapter = lease.Adapter;
            var native = adapter as NativeReadSessionAdapter;
            uint? revision = null;
            // From this floor, an adapter without a native revision is incompatible, and a
            // revision that differs from the pinned one gives DB_VERSION_UNSUPPORTED.
            if (version >= NativeWorkerProtocol.ExactRevisionVersion)
            {
                revision = native?.DatabaseRevision;
                if (revision is null)
                {
                    return new(NativeWorkerProtocol.Reply.Error(
                        request, "ADAPTER_INCOMPATIBLE"));
                }
                if (expectedRevision is { } expected && expected != revision)
                {
                    return new(NativeWorkerProtocol.Reply.Error(
                        request, "DB_VERSION_UNSUPPORTED"));
                }
            }
            string? targetFingerprint = null;
            if (expectsTarget)
            {
                // A target mismatch yields a session-unavailable reply that never advances the
                // fence, unlike the revision mismatch above.
                targetFingerprint = native?.TargetFingerprint;
                if (targetFingerprint is null)
                {
                    return new(NativeWorkerProtocol.Reply.Error(
                        request, "ADAPTER_INCOMPATIBLE"));
                }
                if (expectedTarget is not null
                    && !string.Equals(expectedTarget, targetFingerprint, StringComparison.Ordinal))
                {
                    return new(NativeWorkerProtocol.Reply.SessionUnavailable(request, replyCanAdvanceFence: false));
                }
            }
            if (expectedAdapter is not null && !string.Equals(expectedAdapter, adapter.Descriptor.AdapterVersion, StringComparison.Ordinal))
            {
                return new(NativeWorkerProtocol.Reply.Error(request, "ADAPTER_INCOMPATIBLE"));
            }
            if (requiresObservedSession)
            {
                if (native is null || !native.HasObservedAdmission)
                {
                    return new(NativeWorkerProtocol.Reply.Error(
                        request, "ADAPTER_INCOMPATIBLE"));
                }
            }
            // pinnedSession is read only by Unavailable; replies carry the native session whatever
            // the version.
            if (version >= NativeWorkerProtocol.RetirementVersion)
            {
                pinnedSession = native;
            }
            // The first arm whose floor the version meets wins, so the arms run from the newest
            // floor down; for example, a version at the reference-values floor but below reverse
            // links gets temporal fields, comparisons and reference values.
            var readSupport = version switch
            {
                >= NativeWorkerProtocol.NativeProjectionVersion =>
                    PublishedReadSupport.All,
                >= NativeWorkerProtocol.ReverseLinkVersion =>
                    PublishedReadSupport.TemporalFields
                    | PublishedReadSupport.TemporalComparisons
                    | PublishedReadSupport.ReferenceValues
                    | PublishedReadSupport.ReverseLinks,
                >= NativeWorkerProtocol.ReferenceValuesVersion =>
                    PublishedReadSupport.TemporalFields
                    | PublishedReadSupport.TemporalComparisons
                    | PublishedReadSupport.ReferenceValues,
                >= NativeWorkerProtocol.TemporalComparisonVersion =>
                    PublishedReadSupport.Temporal,
                >= NativeWorkerProtocol.TemporalFieldsVersion =>
                    PublishedReadSupport.TemporalFields,
                _ => PublishedReadSupport.None
            };
            // The class-tree, record and related-record paths call the native session directly and
            // skip the descriptor checks below, and the descriptor it returns owns the reply.
            if (request.Operation == "readClassTree")
            {
                var (owner, tree) = await native!.ReadClassTreeAsync(token);
                return Successful(owner, tree);
            }
            if (request.Operation == "readRecord")
            {
                var (recordOwner, record) = await native!.ReadRecordWithDescriptorAsync(
                    request.ClassId!.Value,
                    request.RecordId!.Value,
                    token,
                    readSupport,
                    true);
                return Successful(recordOwner, record);
            }
            if (request.Operation == "readRelatedRecord")
            {
                var (relatedOwner, related) = await native!.ReadRelatedRecordAsync(
                    request.ClassId!.Value,
                    request.RecordId!.Value,
                    request.LinkAttributeIds!,
                    token);
                return Successful(relatedOwner, related);
            }
            // From this floor, readClass and query both go through the combined read, with
            // readClass passing its null Query.
            if (version >= NativeWorkerProtocol.CombinedReadVersion && !isDescribe)
            {
                var (combinedOwner, combined) = await native!.ReadCombinedAsync(
                    request.ClassId!.Value,
                    request.Query,
                    token,
                    readSupport);
                return Successful(combinedOwner, combined);
            }
            // With live capabilities, readClass has its own call, and every other non-describe
            // operation reaching the bare block below is a query.
            if (native?.UsesLiveCapabilities is true && !isDescribe)
            {
                if (request.Operation == "readClass")
                {
                    var (owner, model) = await native.ReadClassWithDescriptorAsync(
                        request.ClassId!.Value, token);
                    return Successful(owner, model);
                }
                {
                    var (owner, page) = await native.QueryWithDescriptorAsync(
                        request.ClassId!.Value, request.Query, token, readSupport);
                    return Successful(owner, page);
                }
            }
            // Describe fetches a fresh descriptor; other operations use the adapter's current one.
            var descriptor = isDescribe
                ? await adapter.DescribeAsync(token)
                : adapter.Descriptor;
            if (descriptor.ContractVersion != ILegasyAdapter.CurrentContractVersion
                || string.IsNullOrWhiteSpace(descriptor.AdapterVersion)
                || !descriptor.HasValidCapabilities())
            {
                return new(NativeWorkerProtocol.Reply.Error(
                    request, "ADAPTER_INCOMPATIBLE"));
            }
            // A database version outside the enum's defined values is reported as unsupported
            // rather than served.
            if (!Enum.IsDefined(descriptor.DbVersion))
            {
                return new(NativeWorkerProtocol.Reply.Error(
                    request, "DB_VERSION_UNSUPPORTED"));
            }
            if (isDescribe)
            {
                // Describe replies carry the registration expiry only from its own version floor.
                var expiresAt = version < NativeWorkerProtocol.RegistrationExpiryVersion
                    ? (long?)null
                    : native!.ExpiresAt.ToUnixTimeSeconds();
                return new(NativeWorkerProtocol.Reply.Success(
                    request,
                    descriptor,
                    value: null,
                    revision: revision,
                    targetFingerprint: targetFingerprint,
                    registrationExpiresAt: expiresAt), native);
            }
            // readClass depends on metadata status alone, while queries need the overall status.
            // Both Available and EvaluatedQueryOnly serve data.
            if (!IsUsableForData(descriptor))
            {
                return new(NativeWorkerProtocol.Reply.Error(
                    request, "DATABASE_UNAVAILABLE"));
            }
            // Generic adapter path; a null result from either call ends the exchange with no
            // reply.
            var value = request.Operation == "readClass"
                ? (object?)await adapter.ReadClassAsync(
                    request.ClassId!.Value, token)
                : await adapter.QueryAsync(
                    request.ClassId!.Value, request.Query, token);
            return value is not null ? Successful(descriptor, value) : default;

            // Builds every success reply. A ClassModel's field types are first verified against
            // the published read support, and an expiry is added from its floor. The native
            // session is attached so WriteReplyAsync can watch for retirement.
            DispatchResult Successful(AdapterDescriptor owner, object? value)
            {
                if (value is ClassModel model)
                {
                    NativePublishedPage.VerifyFieldTypes(model, readSupport);
                }
                var expiresAt = version < NativeWorkerProtocol.ReadExpiryVersion
                    ? (long?)null
                    : native!.ExpiresAt.ToUnixTimeSeconds();
                return new(NativeWorkerProtocol.Reply.Success(request, owner, value, revision, targetFingerprint, expiresAt), native);
            }
        }
        catch (LegacyAdapterException exception)
        {
            // Session loss maps to Unavailable, a failure with a known code maps to that code, and
            // any other failure ends with no reply.
            if (exception.Failure is LegacyAdapterFailure.SessionUnavailable)
            {
                return new(Unavailable());
            }
            if (NativeWorkerProtocol.FailureCode(exception.Failure) is { } code)
            {
                return new(NativeWorkerProtocol.Reply.Error(request, code));
            }
            return default;
        }

        // The fence may advance only from the retirement floor. It then advances if the pinned
        // session is inactive, or if the concrete session registry reports this handle retired
        // under the same fences; before a lease, only the registry test applies.
        NativeWorkerProtocol.Reply Unavailable() =>
            NativeWorkerProtocol.Reply.SessionUnavailable(
                request,
                replyCanAdvanceFence: version >= NativeWorkerProtocol.RetirementVersion
                    && (pinnedSession is { IsActive: false }
                        || sessions is NativeWorkerSessions workerSessions
                        && workerSessions.IsRetired(
                            request.Database,
                            request.SessionHandle,
                            expectedRevision,
                            expectedTarget,
                            expectedAdapter,
                            requiresObservedSession)));

        // readClass needs only metadata to be usable, while queries look at the overall status;
        // either usable status passes.
        bool IsUsableForData(AdapterDescriptor descriptor)
        {
            var status = request.Operation == "readClass"
                ? descriptor.EffectiveMetadataStatus
                : descriptor.Status;
            return status is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly;
        }
    }

    /// <summary>
    /// Returns the trimmed, non-empty string or null; null makes the caller drop the request.
    /// </summary>
    static string? ReadExpectedAdapterVersion(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.String)
        {
            return null;
        }
        try
        {
            return value.GetString() is { Length: > 0 } text
                && text == text.Trim()
                ? text
                : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one byte, and a byte or end of stream (which does not throw here) both count as the
    /// peer acting, so the lifetime is cancelled. A cancellation the exchange made itself returns
    /// quietly, and any other exception surfaces where RunAsync awaits this task.
    /// </summary>
    static async Task WatchForDisconnectAsync(Stream connection, CancellationTokenSource lifetime)
    {
        try
        {
            await connection.ReadAtLeastAsync(new byte[1], 1, throwOnEndOfStream: false, lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (IOException)
        {
            // The peer disappeared; this counts as a disconnect.
        }
        // Cancelling here aborts any dispatch or write still running on the shared token.
        await lifetime.CancelAsync();
    }
}
