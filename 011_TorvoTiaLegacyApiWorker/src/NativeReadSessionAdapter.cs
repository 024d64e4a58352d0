/*
 * Wraps a native read session so that every native call runs on one owner thread, within a fixed
 * lifetime, and against the connection and descriptor seen when the adapter was built. Each read
 * method checks its request, then passes a delegate to OnOwnerAsync. OnOwnerAsync either runs the
 * delegate directly on the owner thread or posts it to the owner SynchronizationContext, racing it
 * against cancellation, retirement and expiry. Each run re-reads the session state before and
 * after the delegate and rejects a changed generation, identity or descriptor. Query pages are
 * validated, outgoing next cursors are wrapped by a per-adapter SessionCursor, and incoming
 * cursors are unwrapped by it. Retire, MarkExpired, a lost native session or the clock reaching
 * expiresAt each close the adapter for reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

internal sealed class NativeReadSessionAdapter : ILegasyAdapter
{
    // Keep the worst-case dead-worker transition conservative but bounded.
    private const int MaxExpiryWaitMilliseconds = 30_000;
    /// <summary>
    /// Shared request with IncludeRecordIds set, used by ReadRecordWithDescriptorAsync; the record
    /// id itself travels separately to QueryCoreAsync, so this instance is never changed per call.
    /// </summary>
    private static readonly TorvoTia.LegacyApi.Contracts.QueryRequest SingleRecordQuery =
        new(1) { IncludeRecordIds = true };
    private readonly INativeReadSession session;
    private readonly SynchronizationContext ownerContext;
    private readonly int ownerThread;
    private readonly NativeReadSessionState original;
    private readonly VersionBinding? versions;
    private readonly TimeProvider clock;
    private readonly DateTimeOffset expiresAt;
    /// <summary>
    /// One delegate instance for VerifyLifetime, created in the constructor and handed to every
    /// native session call so the session can check the lifetime while it works.
    /// </summary>
    private readonly Action verifyLifetime;
    /// <summary>
    /// Only read and written through Volatile, because MarkExpired can run on a thread other than
    /// the owner thread.
    /// </summary>
    private bool expired;
    /// <summary>
    /// Wraps native next cursors with the class id, snapshot revision and publication fingerprint
    /// before they reach callers, and unwraps them on the way back in.
    /// </summary>
    private readonly SessionCursor cursors = new();
    private readonly CancellationTokenSource retirement = new();

    internal sealed record VersionBinding(LegacyDatabaseVersion Database, string Adapter)
    {
        public void Verify(AdapterDescriptor actual)
        {
            // The database version is checked first, so a mismatch on both fields reports
            // ObservedDatabaseMismatch rather than ContractMismatch.
            if (actual.DbVersion != Database)
                throw new LegacyAdapterException(LegacyAdapterFailure.ObservedDatabaseMismatch);
            // Adapter versions must match exactly, using ordinal comparison with case significant.
            if (!string.Equals(actual.AdapterVersion, Adapter, StringComparison.Ordinal))
                throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
        }
    }

    /// <summary>
    /// Must be constructed on the thread that owns the session, because that thread's id becomes
    /// ownerThread and Invoke later refuses to run anywhere else.
    /// </summary>
    public NativeReadSessionAdapter(INativeReadSession session, SynchronizationContext ownerContext,
        VersionBinding? versions, TimeProvider clock, DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(ownerContext);
        this.session = session;
        this.ownerContext = ownerContext;
        this.versions = versions;
        // clock is not null-checked, but GetState below calls VerifyLifetime and so reads clock
        // and expiresAt. Every field it uses must therefore be assigned before that call.
        this.clock = clock;
        this.expiresAt = expiresAt;
        verifyLifetime = VerifyLifetime;
        ownerThread = Environment.CurrentManagedThreadId;
        // Runs directly rather than through OnOwnerAsync, with no expected generation. It throws
        // SnapshotExpired if expiresAt has already passed or the session returns no state.
        original = GetState();
        versions?.Verify(original.Descriptor);
    }

    /// <summary>
    /// Always the descriptor captured at construction; DescribeAsync returns the freshly verified
    /// one instead.
    /// </summary>
    public AdapterDescriptor Descriptor => original.Descriptor;
    internal bool UsesLiveCapabilities => session is NativeReadAbiSession { UsesLiveCapabilities: true };
    internal bool HasObservedAdmission => session is NativeReadAbiSession { RequiresProviderObserver: true };
    internal DateTimeOffset ExpiresAt => expiresAt;
    /// <summary>
    /// Both this and TargetFingerprint are null when the session is not a NativeReadAbiSession.
    /// </summary>
    internal uint? DatabaseRevision => (session as NativeReadAbiSession)?.DatabaseRevision;
    internal string? TargetFingerprint => (session as NativeReadAbiSession)?.TargetFingerprint;
    internal bool IsClosedForReads => Volatile.Read(ref expired) || retirement.IsCancellationRequested
        || session is NativeReadAbiSession { HasLostNativeSession: true };
    /// <summary>
    /// The comparison is strict: at exactly expiresAt the adapter is no longer active.
    /// </summary>
    internal bool IsActive => !IsClosedForReads && clock.GetUtcNow() < expiresAt;
    internal CancellationToken RetirementToken => retirement.Token;

    /// <summary>
    /// Only sets the flag. Calls already waiting for the owner thread are not woken, but their next
    /// VerifyLifetime fails.
    /// </summary>
    internal void MarkExpired() => Volatile.Write(ref expired, true);
    /// <summary>
    /// Cancelling the retirement token also fails every OnOwnerAsync call still waiting for the
    /// owner thread, through its withdrawal registration.
    /// </summary>
    internal void Retire() => retirement.Cancel();

    internal CancellationTokenSource? StartReplyExpiryTimer(TimeSpan exchangeTimeout)
    {
        // If expiry comes no later than the exchange timeout, a source is returned that cancels at
        // expiry, clamped to zero if already past. For example, 2 s left with a 5 s timeout gives
        // a 2 s source, while 10 s left gives null and the timeout rules.
        TimeSpan remaining = expiresAt - clock.GetUtcNow();
        return remaining <= exchangeTimeout
            ? new(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, clock) : null;
    }

    /// <summary>
    /// Runs the full session verification on the owner thread and returns the current descriptor,
    /// not the one cached at construction.
    /// </summary>
    public ValueTask<AdapterDescriptor> DescribeAsync(CancellationToken cancellationToken) =>
        OnOwnerAsync(descriptor => descriptor, cancellationToken);

    public async ValueTask<ClassModel> ReadClassAsync(int classId, CancellationToken cancellationToken) =>
        (await ReadClassWithDescriptorAsync(classId, cancellationToken).ConfigureAwait(false)).Class;

    /// <summary>
    /// Passes reportBlocked false, so a metadata status other than Available or EvaluatedQueryOnly
    /// throws UnknownObservedState instead of yielding a null class.
    /// </summary>
    internal async ValueTask<(AdapterDescriptor Descriptor, ClassModel Class)> ReadClassWithDescriptorAsync(
        int classId, CancellationToken cancellationToken)
    {
        (AdapterDescriptor descriptor, ClassModel? model) =
            await ReadClassCoreAsync(classId, false, cancellationToken).ConfigureAwait(false);
        return (descriptor, model);
    }

    /// <summary>
    /// Class reads gate on EffectiveMetadataStatus, whereas queries gate on descriptor.Status.
    /// </summary>
    private ValueTask<(AdapterDescriptor Descriptor, ClassModel? Class)> ReadClassCoreAsync(int classId,
        bool reportBlocked, CancellationToken cancellationToken) =>
        OnOwnerAsync(descriptor =>
        {
            ClassModel? model = CanRead(descriptor.EffectiveMetadataStatus, reportBlocked)
                ? session.ReadClass(classId, cancellationToken, verifyLifetime, original.ConnectionGeneration) : null;
            return (descriptor, model);
        }, cancellationToken);

    public async ValueTask<QueryPage?> QueryAsync(int classId, QueryRequest request,
        CancellationToken cancellationToken) =>
        (await QueryWithDescriptorAsync(classId, request, cancellationToken).ConfigureAwait(false)).Page;

    internal async ValueTask<(AdapterDescriptor Descriptor, QueryPage? Page)> QueryWithDescriptorAsync(
        int classId, QueryRequest request, CancellationToken cancellationToken,
        PublishedReadSupport readSupport = PublishedReadSupport.All) =>
        await QueryCoreAsync(classId, request, false, cancellationToken, readSupport).ConfigureAwait(false);

    /// <summary>
    /// Both branches pass reportBlocked true, so a blocked status yields a null value alongside the
    /// descriptor instead of throwing.
    /// </summary>
    internal async ValueTask<(AdapterDescriptor Descriptor, object? Value)> ReadCombinedAsync(
        int classId, QueryRequest? query, CancellationToken cancellationToken,
        PublishedReadSupport readSupport)
    {
        if (query is null)
        {
            (AdapterDescriptor descriptor, ClassModel? value) =
                await ReadClassCoreAsync(classId, true, cancellationToken).ConfigureAwait(false);
            return (descriptor, value);
        }

        (AdapterDescriptor current, QueryPage? page) = await QueryCoreAsync(
            classId, query, true, cancellationToken, readSupport).ConfigureAwait(false);
        return (current, page);
    }

    /// <summary>
    /// The public form passes reportBlocked false, so a blocked status throws; the internal
    /// overload defaults to reporting it as null.
    /// </summary>
    public async ValueTask<LegacyRecord?> ReadRecordAsync(int classId, int recordId, CancellationToken cancellationToken) =>
        (await ReadRecordWithDescriptorAsync(
            classId, recordId, cancellationToken, PublishedReadSupport.All, false).ConfigureAwait(false)).Record;

    internal async ValueTask<(AdapterDescriptor Descriptor, LegacyRecord? Record)> ReadRecordWithDescriptorAsync(
        int classId, int recordId, CancellationToken cancellationToken,
        PublishedReadSupport readSupport, bool reportBlocked = true)
    {
        // Zero is rejected before any work is done; other values, including negatives, go on to
        // the query.
        ArgumentOutOfRangeException.ThrowIfZero(recordId);
        (AdapterDescriptor descriptor, QueryPage? page) =
            await QueryCoreAsync(classId, SingleRecordQuery, reportBlocked, cancellationToken, readSupport, recordId)
            .ConfigureAwait(false);
        // A null page only arises when reportBlocked let a blocked status through.
        if (page is null) return (descriptor, null);
        if (page.Rows.Count == 0)
            throw new LegacyAdapterException(LegacyAdapterFailure.RecordNotFound);
        // QueryCoreAsync has already required that every row carries this record id and that there
        // is no next cursor, so the first row is the record.
        return (descriptor, new LegacyRecord(recordId, page.Rows[0].Values));
    }

    /// <summary>
    /// Needs a published ClassTreeStatus and an ABI session, otherwise ContractMismatch; no
    /// metadata status check is made here.
    /// </summary>
    internal ValueTask<(AdapterDescriptor, ClassTree)> ReadClassTreeAsync(CancellationToken cancellationToken) =>
        OnOwnerAsync(descriptor => (descriptor, (descriptor.ClassTreeStatus.HasValue &&
            session is NativeReadAbiSession abiSession ? abiSession : throw new LegacyAdapterException(
                LegacyAdapterFailure.ContractMismatch)
        ).ReadClassTree(cancellationToken, verifyLifetime, original.ConnectionGeneration)), cancellationToken);

    /// <summary>
    /// A blocked metadata status makes CanRead return false here, which falls through to
    /// ContractMismatch rather than a null result. The session must also be an ABI session that
    /// requires the provider observer.
    /// </summary>
    internal ValueTask<(AdapterDescriptor, RelatedRecord)> ReadRelatedRecordAsync(
        int classId, int recordId, IReadOnlyList<int> linkAttributeIds, CancellationToken cancellationToken) =>
        OnOwnerAsync(descriptor => (descriptor, (descriptor.ReadRecordStatus.HasValue &&
            CanRead(descriptor.EffectiveMetadataStatus, true) &&
            session is NativeReadAbiSession { RequiresProviderObserver: true }
            ? (NativeReadAbiSession)session
            : throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch)
        ).ReadRelatedRecord(classId, recordId, linkAttributeIds, cancellationToken, verifyLifetime,
            original.ConnectionGeneration)), cancellationToken);

    private async ValueTask<(AdapterDescriptor Descriptor, QueryPage? Page)> QueryCoreAsync(
        int classId, QueryRequest request, bool reportBlocked, CancellationToken cancellationToken,
        PublishedReadSupport readSupport, int? recordId = null)
    {
        // These checks run on the calling thread before any hop to the owner thread. Each rule
        // maps to its own failure: invalid query to UnsupportedRequest, group count options to
        // ObservedMetadataConflict, and ordering to BoundedRequestRejected.
        cancellationToken.ThrowIfCancellationRequested();
        VerifyLifetime();
        if (!NativeWorkerProtocol.IsQueryValid(request))
            throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedRequest);
        if (!request.HasValidGroupCountOptions())
            throw new LegacyAdapterException(LegacyAdapterFailure.ObservedMetadataConflict);
        if (!request.HasValidOrdering())
            throw new LegacyAdapterException(LegacyAdapterFailure.BoundedRequestRejected);
        (QueryRequest, byte[]?) prepared = default;
        // Non-reporting callers unwrap the cursor up front, so a bad cursor fails before the owner
        // hop. Reporting callers unwrap it inside the delegate, only after status and capability
        // checks pass, so a blocked status returns null without touching the cursor.
        if (!reportBlocked)
            prepared = UnwrapCallerCursor(classId, request);
        (AdapterDescriptor current, QueryRequest unwrappedRequest, NativePublishedPage? publication) =
            await OnOwnerAsync(descriptor => {
                // A blocked status returns the original request and no publication, which the
                // caller later turns into a null page.
                if (!CanRead(descriptor.Status, reportBlocked))
                    return (descriptor, request, null);
                if (!request.HasOrderingCapability(descriptor.QueryOrderingStatus,
                    descriptor.QueryGroupOrderingStatus))
                    throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
                // Each requested feature needs its descriptor status to be present. Since && binds
                // tighter than ||, the final clause reads "any of OrderBy, Where, record ids,
                // Distinct, total count or GroupCountBy requested, and the session is not an
                // observer-requiring ABI session". For example, a single-record read needs
                // QueryRecordIdsStatus, ReadRecordStatus and such a session.
                if (request.IncludeRecordIds && descriptor.QueryRecordIdsStatus is null ||
                    request.GroupCountBy is not null && descriptor.QueryGroupCountStatus is null ||
                    request.GroupAggregates is not null && descriptor.QueryGroupAggregatesStatus is null ||
                    request.Distinct && descriptor.QueryDistinctStatus is null ||
                    request.IncludeTotalCount && descriptor.QueryTotalCountStatus is null ||
                    recordId.HasValue && descriptor.ReadRecordStatus is null ||
                    request.ReverseLink is not null && !descriptor.CanReadReverseLink() ||
                    request.Where is not null && !request.Where.IsSupported(descriptor) ||
                        (request.OrderBy is not null || request.Where is not null ||
                        request.IncludeRecordIds || request.Distinct || request.IncludeTotalCount ||
                        request.GroupCountBy is not null) &&
                        session is not NativeReadAbiSession { RequiresProviderObserver: true })
                    throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
                (QueryRequest, byte[]?) effective = reportBlocked ? UnwrapCallerCursor(classId, request) : prepared;
                // Support flags are narrowed to what this descriptor publishes. For example, All
                // with no QueryNativeProjectionStatus becomes All without ResultShaping.
                PublishedReadSupport effectiveReadSupport = readSupport;
                if (descriptor.QueryTemporalComparisonStatus is null)
                    effectiveReadSupport &= ~PublishedReadSupport.NumericTemporalComparison;
                if (descriptor.QueryNativeProjectionStatus is null)
                    effectiveReadSupport &= ~PublishedReadSupport.ResultShaping;
                NativePublishedPage read = session.ReadPublishedPage(classId, effective.Item1, effective.Item2,
                    cancellationToken, verifyLifetime, original.ConnectionGeneration, effectiveReadSupport, recordId);
                // The unwrapped request, which carries the native cursor, is what the page is
                // later validated against.
                return (descriptor, effective.Item1, read);
            }, cancellationToken).ConfigureAwait(false);
        if (publication is null) return (current, null);
        // Validation and cursor wrapping run after the owner-thread work has returned, on
        // whichever thread resumed the await.
        QueryPage page = NativeWorkerProtocol.ValidatePage(unwrappedRequest, publication.Page);
        // A single-record read must fit in one page holding only that record. An empty page passes
        // here and becomes RecordNotFound in the caller.
        if (recordId is not null && (page.NextCursor is not null ||
            page.Rows.Any(row => row.Id != recordId)))
            throw NativeReadPayload.InvalidResponse();
        // The wrapped cursor binds the page's snapshot revision; on the next call, Unwrap is given
        // the request's SnapshotRevision for the same class id.
        if (page.NextCursor is not null)
            page = page with {
                NextCursor = cursors.Wrap(classId, page.SnapshotRevision, page.NextCursor,
                    publication.PublicationFingerprint) };
        // Rechecks the lifetime so a page finished after expiry or retirement is not returned.
        VerifyLifetime();
        return (current, page);
    }

    private (QueryRequest Request, byte[]? CallerCursor) UnwrapCallerCursor(
        int classId, QueryRequest request)
    {
        // Without a cursor the request passes through unchanged and there is no payload for the
        // native read.
        if (request.Cursor is null) return (request, null);
        (string nativeCursor, byte[] payload) = cursors.Unwrap(classId, request.SnapshotRevision, request.Cursor);
        return (request with { Cursor = nativeCursor }, payload);
    }

    /// <summary>
    /// Only Available and EvaluatedQueryOnly are readable. Otherwise a reporting caller gets false (a
    /// null result) and any other caller gets UnknownObservedState.
    /// </summary>
    private static bool CanRead(LegacyCapabilityStatus status, bool reportBlocked) =>
        status is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly ? true :
        reportBlocked ? false : throw new LegacyAdapterException(LegacyAdapterFailure.UnknownObservedState);

    private void VerifyLifetime()
    {
        // IsActive covers the expired flag, retirement, a lost native session and the clock
        // passing expiresAt; all of them report SnapshotExpired.
        if (!IsActive) throw new LegacyAdapterException(LegacyAdapterFailure.SnapshotExpired);
    }

    private NativeReadSessionState GetState(
        CancellationToken cancellationToken = default, uint? expectedGeneration = null)
    {
        VerifyLifetime();
        // The lifetime is checked both before and after the native call, so an expiry during the
        // call is not missed. A null state is also treated as expiry.
        NativeReadSessionState state = session.GetState(cancellationToken, verifyLifetime, expectedGeneration);
        VerifyLifetime();
        return state ?? throw new LegacyAdapterException(LegacyAdapterFailure.SnapshotExpired);
    }

    private AdapterDescriptor VerifySession(CancellationToken cancellationToken)
    {
        NativeReadSessionState state = GetState(cancellationToken, original.ConnectionGeneration);
        // The generation is both passed to the session and compared here, so a reconnected session
        // is reported as expired.
        if (state.ConnectionGeneration != original.ConnectionGeneration)
            throw new LegacyAdapterException(LegacyAdapterFailure.SnapshotExpired);
        versions?.Verify(state.Descriptor);
        AdapterDescriptor actual = state.Descriptor;
        // Contract, database and adapter versions must always match the original. Without live
        // capabilities the entire descriptor must also be equal; with them, other fields may
        // differ from the original.
        if (actual.ContractVersion != Descriptor.ContractVersion ||
            actual.DbVersion != Descriptor.DbVersion ||
            !string.Equals(actual.AdapterVersion, Descriptor.AdapterVersion, StringComparison.Ordinal) ||
            !UsesLiveCapabilities && actual != Descriptor)
            throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
        return actual;
    }

    private async ValueTask<T> OnOwnerAsync<T>(Func<AdapterDescriptor, T> operation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        VerifyLifetime();
        // Already on the owner thread, so the operation runs synchronously without posting.
        if (Environment.CurrentManagedThreadId == ownerThread) return Invoke();
        Activity? activity = Activity.Current;
        // The claimed flag lets exactly one of cancellation, retirement, expiry, a Post failure or
        // the posted work complete this source. RunContinuationsAsynchronously keeps the awaiting
        // code off the thread that completes it.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        int claimed = 0;
        using CancellationTokenRegistration registration = cancellationToken.Register(() => {
            if (Interlocked.Exchange(ref claimed, 1) == 0)
                completion.SetCanceled(cancellationToken);
        });
        using CancellationTokenRegistration withdrawal = retirement.Token.UnsafeRegister(_ => ExpireWaiting(), null);
        // Posting is skipped if the wait was already settled, for example by a token cancelled
        // while registering.
        try { if (Volatile.Read(ref claimed) == 0) ownerContext.Post(_ => {
            // If the wait was already settled, the posted callback returns without touching the
            // native session.
            if (Interlocked.Exchange(ref claimed, 1) != 0) return;
            Activity? previous = Activity.Current;
            // The caller's Activity is installed on the owner thread for the duration of the
            // operation and then restored, so the work is traced under the caller's activity.
            try { Activity.Current = activity; completion.SetResult(Invoke()); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            { completion.SetCanceled(cancellationToken); }
            catch (Exception exception) { completion.SetException(exception); }
            finally { Activity.Current = previous; }
        }, null); } catch (Exception exception) {
            // A Post that throws fails the wait with that exception, unless something else has
            // already settled it.
            if (Interlocked.Exchange(ref claimed, 1) == 0) completion.SetException(exception);
        }
        using CancellationTokenSource stopExpiryWatch = new();
        // Runs alongside the wait and fails it with SnapshotExpired if the lifetime ends before
        // the work is claimed.
        Task expiryWatch = ExpiryWatchAsync();
        T result;
        try { result = await completion.Task.ConfigureAwait(false); }
        finally { stopExpiryWatch.Cancel(); await expiryWatch.ConfigureAwait(false); }
        // The lifetime is checked again after the owner-thread work, so a result produced just
        // before expiry is still rejected.
        VerifyLifetime();
        return result;

        async Task ExpiryWatchAsync()
        {
            try
            {
                // Once anything claims the wait, the watch stops, so expiry never interrupts work
                // already running on the owner thread.
                while (Volatile.Read(ref claimed) == 0)
                {
                    TimeSpan remaining = expiresAt - clock.GetUtcNow();
                    if (remaining <= TimeSpan.Zero) { ExpireWaiting(); return; }
                    // Each delay is rounded up and capped at 30 s, then the clock is read again.
                    // For example, 45.2 s left waits 30,000 ms and loops, while 1.0004 ms left
                    // waits 2 ms.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(Math.Ceiling(
                        remaining.TotalMilliseconds), MaxExpiryWaitMilliseconds)), clock,
                        stopExpiryWatch.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stopExpiryWatch.IsCancellationRequested) { }
        }

        // Shared by retirement and the expiry watch; it only completes the wait if nothing else
        // has claimed it.
        void ExpireWaiting()
        {
            if (Interlocked.Exchange(ref claimed, 1) == 0)
                completion.SetException(new LegacyAdapterException(LegacyAdapterFailure.SnapshotExpired));
        }

        T Invoke()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A posted callback that does not run on the owner thread is refused with
            // ContractMismatch.
            if (Environment.CurrentManagedThreadId != ownerThread)
                throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
            // The session is verified on both sides of the operation, and the descriptor must not
            // change in between, otherwise UnknownObservedState. If the native session was lost,
            // Retire runs in the finally block, which also fails any other calls still waiting.
            try
            {
                AdapterDescriptor descriptor = VerifySession(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                T value = operation(descriptor);
                cancellationToken.ThrowIfCancellationRequested();
                if (VerifySession(cancellationToken) != descriptor)
                    throw new LegacyAdapterException(LegacyAdapterFailure.UnknownObservedState);
                cancellationToken.ThrowIfCancellationRequested();
                return value;
            }
            finally { if (session is NativeReadAbiSession { HasLostNativeSession: true }) Retire(); }
        }
    }
}
