/*
 * Resolves read adapters for named databases over a native pipe and ties each one to the caller's
 * session. Each entry point finds the database's binding and, where it has a version gate, checks
 * that the binding's protocol version allows the operation. It then calls ResolveConnectionAsync,
 * which requires an authenticated caller and a valid session handle before it builds a
 * NativePipeConnection. Reply callbacks passed to ExchangeAsync check the descriptor and decode
 * the payload, and the internal read methods also recheck cancellation and session lifetime and
 * record adapter versions for auditing before returning the value with its session. The nested
 * NamedPipeAdapter keeps its first descriptor and rejects later replies whose descriptor differs
 * from it.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native
{
    /// <summary>
    /// With a null session source, no database counts as bound: HasBindings and IsBound report
    /// false, ResolveAsync returns null, and ResolveConnectionAsync refuses. The hostStopping token
    /// is linked into every session lookup and passed to each connection.
    /// </summary>
    internal sealed class NamedPipeAdapterProvider(NativeAdapterBindings bindings, INativeSessionSource? sessions, IHttpContextAccessor httpContext, CancellationToken hostStopping) : ILegasyAdapterProvider
    {
        public bool HasBindings => sessions is not null && bindings.Count > 0;

        public bool IsBound(string database) => sessions is not null && bindings.Find(database) is not null;

        /// <summary>
        /// Read-expiry aliases are exposed only when the session source can report session
        /// lifetimes; otherwise the result is empty.
        /// </summary>
        internal IEnumerable<string> RegistryAliases => sessions is INativeSessionLifetimeSource ? bindings.AliasesWithReadExpiry : [];

        /// <summary>
        /// Returns null instead of throwing when the database is unknown or no session source
        /// exists. The adapter keeps the binding's DbVersion so later replies can be checked
        /// against it.
        /// </summary>
        public async ValueTask<ILegasyAdapter?> ResolveAsync(string database, ClaimsPrincipal caller, CancellationToken cancellationToken)
        {
            var binding = bindings.Find(database);
            if (sessions is null || binding is null) return null;
            var connection = await ResolveConnectionAsync(binding, database, caller, cancellationToken);
            var descriptor = await connection.DescribeAsync(cancellationToken);
            return new NamedPipeAdapter(
                connection,
                descriptor,
                binding.DbVersion);
        }

        /// <summary>
        /// For an unknown database the lifted comparison of a null version gives false.
        /// </summary>
        internal bool SupportsCombinedRead(string database) => bindings.Find(database)?.ProtocolVersion >= NativePipeProtocol.CombinedReadVersion;

        internal async ValueTask<(RelatedRecord Record, NativeSessionReference Session)> ReadRelatedRecordAsync(
            string database,
            ClaimsPrincipal caller,
            int classId,
            int recordId,
            IReadOnlyList<int> linkAttributeIds,
            CancellationToken cancellationToken)
        {
            var binding = bindings.Find(database);
            // Unknown databases and bindings older than RelatedRecordVersion both report
            // Unsupported before any session lookup happens.
            if (binding is null || binding.ProtocolVersion < NativePipeProtocol.RelatedRecordVersion) throw new LegacyAdapterException(LegacyAdapterFailure.Unsupported);
            var connection = await ResolveConnectionAsync(binding, database, caller, cancellationToken);
            return await connection.ExchangeAsync("readRelatedRecord", classId, query: null, cancellationToken, reply =>
            {
                connection.VerifyDescriptor(reply.Descriptor);
                // A usable reply must report a record-read status and an effective metadata status
                // of Available or MetadataOnly; anything else is treated as a malformed response.
                if (!reply.Descriptor.ReadRecordStatus.HasValue
                    || reply.Descriptor.EffectiveMetadataStatus is not LegacyCapabilityStatus.Available and not LegacyCapabilityStatus.MetadataOnly)
                    throw NativeReadPayload.InvalidResponse();
                var relatedRecord = NativeReadPayload.ReadRelatedRecord(reply.Value);
                // Cancellation and lifetime are rechecked after decoding, so a reply that arrives
                // late or after the session ended is not returned.
                cancellationToken.ThrowIfCancellationRequested();
                connection.VerifyLifetime();
                NoteReadAdapter(reply.Descriptor);
                return (relatedRecord, connection.Session);
            }, recordId, linkAttributeIds);
        }

        internal async ValueTask<(ClassTree Tree, NativeSessionReference Session)> ReadClassTreeAsync(string database, ClaimsPrincipal caller, CancellationToken cancellationToken)
        {
            var binding = bindings.Find(database);
            if (binding is null || binding.ProtocolVersion < NativePipeProtocol.ClassTreeVersion) throw new LegacyAdapterException(LegacyAdapterFailure.Unsupported);
            var connection = await ResolveConnectionAsync(binding, database, caller, cancellationToken);
            return await connection.ExchangeAsync("readClassTree", classId: null, query: null, cancellationToken, reply =>
            {
                // Only the presence of a class-tree status is required here, and the reply
                // descriptor is not compared with an earlier one.
                if (!reply.Descriptor.ClassTreeStatus.HasValue) throw NativeReadPayload.InvalidResponse();
                var tree = NativeReadPayload.ReadClassTree(reply.Value);
                cancellationToken.ThrowIfCancellationRequested();
                connection.VerifyLifetime();
                NoteReadAdapter(reply.Descriptor);
                return (tree, connection.Session);
            });
        }

        internal async ValueTask<(LegacyCapabilityStatus Status, T? Value, NativeSessionReference Session)> ReadCombinedAsync<T>(
            string database, ClaimsPrincipal caller, int classId, QueryRequest? query, Func<JsonElement?, T?> decode,
            CancellationToken cancellationToken, int? recordId = null)
            where T : class
        {
            var binding = bindings.Find(database);
            var connection = await ResolveConnectionAsync(binding!, database, caller, cancellationToken);
            // recordId takes precedence over query. For example, recordId 5 with a non-null query
            // still sends "readRecord", and the query is used only by the feature checks below.
            var operation = recordId.HasValue ? "readRecord" : query is null ? "readClass" : "query";
            return await connection.ExchangeAsync(operation, classId, query, cancellationToken, reply =>
            {
                connection.VerifyDescriptor(reply.Descriptor);
                // Class reads are judged by the effective metadata status, while record and query
                // reads use the descriptor's main status.
                var status = operation == "readClass" ? reply.Descriptor.EffectiveMetadataStatus : reply.Descriptor.Status;
                T? value = null;
                if (status is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.MetadataOnly)
                {
                    // Every query feature the caller requested must come back with a matching
                    // status in the descriptor. A reply that omits one, for example Distinct
                    // requested but no QueryDistinctStatus, is rejected.
                    if ((recordId.HasValue && !reply.Descriptor.ReadRecordStatus.HasValue)
                        || ((query?.IncludeRecordIds ?? false) && !reply.Descriptor.QueryRecordIdsStatus.HasValue)
                        || (query?.GroupCountBy is not null && !reply.Descriptor.QueryGroupCountStatus.HasValue)
                        || (query?.GroupAggregates is not null && !reply.Descriptor.QueryGroupAggregatesStatus.HasValue)
                        || ((query?.Distinct ?? false) && !reply.Descriptor.QueryDistinctStatus.HasValue)
                        || ((query?.IncludeTotalCount ?? false) && !reply.Descriptor.QueryTotalCountStatus.HasValue)
                        || (query?.ReverseLink is not null && !reply.Descriptor.CanReadReverseLink()))
                        throw NativeReadPayload.InvalidResponse();
                    value = decode(reply.Value);
                    // Decoded class models are checked against the shape allowed by the binding's
                    // protocol version.
                    if (value is ClassModel fetchedClass) NativePipeProtocol.VerifyClassProjection(fetchedClass, binding!.ProtocolVersion);
                }
                else if (reply.Value.HasValue) throw NativeReadPayload.InvalidResponse();
                cancellationToken.ThrowIfCancellationRequested();
                connection.VerifyLifetime();
                NoteReadAdapter(reply.Descriptor);
                return (status, value, connection.Session);
            }, recordId);
        }

        /// <summary>
        /// Auditing is skipped when there is no current HTTP context or no read audit attached to
        /// it.
        /// </summary>
        private void NoteReadAdapter(AdapterDescriptor descriptor) => ReadAudit.For(httpContext.HttpContext)
            ?.NoteAdapter(descriptor.DbVersion, descriptor.AdapterVersion);

        /// <summary>
        /// Only native adapters have a session to bind, so results from other adapters pass through
        /// unchanged.
        /// </summary>
        internal static IResult BindDelivery(ILegasyAdapter adapter, IResult result) => adapter is NamedPipeAdapter native
            ? NativeSessionResult.Bind(native.Session, result)
            : result;

        internal static NativeSessionReference? DeliverySession(ILegasyAdapter adapter) => (adapter as NamedPipeAdapter)?.Session;

        internal static int? ReadProtocolVersion(ILegasyAdapter adapter) => (adapter as NamedPipeAdapter)?.ProtocolVersion;

        private async ValueTask<NativePipeConnection> ResolveConnectionAsync(NativeAdapterBindings.Binding binding, string database, ClaimsPrincipal caller, CancellationToken cancellationToken)
        {
            var target = sessions ?? throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
            cancellationToken.ThrowIfCancellationRequested();
            // At least one authenticated identity is required. An anonymous principal fails here
            // before any lookup.
            if (!caller.Identities.Any(identity => identity.IsAuthenticated)) throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
            // Linking the request token with hostStopping lets either one abort the lookup.
            using var lookup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, hostStopping);
            try
            {
                lookup.Token.ThrowIfCancellationRequested();
                NativeSessionReference? session = null;
                string? handle;
                if (target is INativeSessionLifetimeSource lifetimeSource)
                {
                    session = await lifetimeSource.FindSessionAsync(database, caller, lookup.Token);
                    // Lifetime-aware sources must return a session whose handle passes the
                    // worker-handle check.
                    if (session is null || !NativeSessionReference.IsWorkerHandle(session.Handle))
                        throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
                    handle = session.Handle;
                }
                else
                {
                    // Bindings at ReadExpiryVersion or above need a session lifetime, which a
                    // plain handle source cannot supply.
                    if (binding.ProtocolVersion >= NativePipeProtocol.ReadExpiryVersion)
                        throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
                    handle = await target.FindHandleAsync(database, caller, lookup.Token);
                }
                // Delayed or uncooperative lookups may finish after the token has
                // fired. Never publish their provider-owned value as a live session.
                lookup.Token.ThrowIfCancellationRequested();
                // Reaching this check at ReadExpiryVersion means the lifetime-source branch ran
                // and its session was non-null. The session must also expose an end token that can
                // actually fire.
                if (binding.ProtocolVersion >= NativePipeProtocol.ReadExpiryVersion
                    && !session!.SessionEndedToken.CanBeCanceled)
                    throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
                // Handles must be non-empty, no longer than MaxTokenLength and not just
                // whitespace.
                if (handle is null || handle.Length == 0 || handle.Length > NativePipeProtocol.MaxTokenLength
                    || string.IsNullOrWhiteSpace(handle))
                    throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
                // The trace id and the request's read metrics come from the current HTTP context.
                // The metrics feature may be absent.
                return new NativePipeConnection(
                    binding,
                    database,
                    handle,
                    ApiProblems.TraceId(httpContext.HttpContext), session, hostStopping,
                    httpContext.HttpContext?.Features.Get<ReadMetrics.Request>());
            }
            catch (OperationCanceledException) when (hostStopping.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new LegacyAdapterException(LegacyAdapterFailure.SessionExpired);
            }
        }

        /// <summary>
        /// Wraps one connection together with the descriptor captured when it was resolved. Every
        /// reply is compared against that descriptor.
        /// </summary>
        private sealed class NamedPipeAdapter(NativePipeConnection connection, AdapterDescriptor descriptor, LegacyDatabaseVersion? expectedDatabaseVersion) : ILegasyAdapter
        {
            internal NativeSessionReference Session => connection.Session;
            internal int ProtocolVersion => connection.ProtocolVersion;

            public AdapterDescriptor Descriptor
            {
                get
                {
                    // Every read of the descriptor first confirms that the session is still alive.
                    connection.VerifyLifetime();
                    return descriptor;
                }
            }

            public ValueTask<ClassModel> ReadClassAsync(int classId, CancellationToken cancellationToken) => connection.ExchangeAsync("readClass", classId, query: null, cancellationToken, reply =>
            {
                VerifyDescriptor(reply.Descriptor);
                var result = NativeReadPayload.ReadClass(reply.Value, classId);
                NativePipeProtocol.VerifyClassProjection(result, connection.ProtocolVersion);
                connection.VerifyLifetime();
                return result;
            });

            public ValueTask<QueryPage> QueryAsync(int classId, QueryRequest request, CancellationToken cancellationToken) => connection.ExchangeAsync("query", classId, request, cancellationToken, reply =>
            {
                VerifyDescriptor(reply.Descriptor);
                var result = NativeReadPayload.ReadQueryPage(reply.Value, request);
                connection.VerifyLifetime();
                return result;
            });

            public async ValueTask<LegacyRecord> ReadRecordAsync(int classId, int recordId, CancellationToken cancellationToken)
            {
                // The record-read capability is checked through the Descriptor property, which
                // also verifies the session lifetime before any exchange.
                if (!Descriptor.ReadRecordStatus.HasValue) throw new LegacyAdapterException(LegacyAdapterFailure.Unsupported);
                return await connection.ExchangeAsync("readRecord", classId, query: null, cancellationToken, reply =>
                {
                    VerifyDescriptor(reply.Descriptor);
                    var result = NativeReadPayload.ReadRecord(reply.Value, recordId);
                    connection.VerifyLifetime();
                    return result;
                }, recordId);
            }

            /// <summary>
            /// The checks run from most to least specific. A DbVersion that differs from both the
            /// expected and the initial version reports ProviderFailed. A changed contract,
            /// database or adapter version reports Unsupported. Any other inequality reports
            /// Conflict.
            /// </summary>
            private void VerifyDescriptor(AdapterDescriptor current)
            {
                if (expectedDatabaseVersion is { } expected && current.DbVersion != expected)
                    throw new LegacyAdapterException(LegacyAdapterFailure.ProviderFailed);
                if (current.ContractVersion != descriptor.ContractVersion || current.DbVersion != descriptor.DbVersion || !string.Equals(current.AdapterVersion, descriptor.AdapterVersion, StringComparison.Ordinal))
                    throw new LegacyAdapterException(LegacyAdapterFailure.Unsupported);
                if (current != descriptor) throw new LegacyAdapterException(LegacyAdapterFailure.Conflict);
            }
        }
    }
}
