/*
 * Keeps an in-process table of reader registrations keyed by random hex handles, and lends each
 * registration to at most one request at a time. Registering has two steps: Prepare validates and
 * builds the object outside the lock, and Admit inserts it under the gate lock. A shared timer
 * starts with the first admission, sweeps registrations past their expiry into a bounded,
 * time-limited list of retired read bindings, and pauses when the table empties. IsRetired checks
 * callers against those bindings, while disposing a Registration revokes it and waits for any
 * in-flight Lease to be released. SessionCursor separately seals continuation cursors with AES-GCM
 * under a per-instance random key, binding the class id and revision as associated data.
 */
using System.Security.Cryptography;
using System.Text;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

/// <summary>Direct in-process lease registry. Never authenticates artifact identity.</summary>
public sealed class NativeWorkerSessions : INativeWorkerSessions
{
    /// <summary>
    /// Caps the retired-binding table; when it is full, RememberRetirement evicts the oldest entry
    /// before adding a new one.
    /// </summary>
    internal const int RetiredRegistrationLimit = 1024;
    /// <summary>
    /// Retired bindings older than this, measured with the clock's timestamps, are pruned and no
    /// longer match in IsRetired.
    /// </summary>
    internal static readonly TimeSpan RetiredRegistrationLifetime = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Supplies wall-clock time for expiry checks, monotonic timestamps for retirement ageing, and
    /// the cleanup timer itself.
    /// </summary>
    private readonly TimeProvider clock;
    /// <summary>
    /// Guards the three collections below, the timer, and each Registration's Leased, Drained and
    /// ExpiredFromRegistry fields.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Registration> registrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a handle to its node in retirementOrder; the two are always changed together through
    /// RemoveRetirement so they stay in step.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<RetiredBinding>> retiredBindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept oldest-first because nodes are only appended with the current timestamp, so pruning and
    /// eviction both work from the head.
    /// </summary>
    private readonly LinkedList<RetiredBinding> retirementOrder = new();
    /// <summary>
    /// Created once on first admission and then only re-armed or paused, never replaced.
    /// </summary>
    private ITimer? cleanupTimer;

    /// <summary>Creates a registry using the supplied clock for expiry and replay decisions.</summary>
    /// <param name="timeProvider">The clock to use; when omitted, the system clock is used.</param>
    public NativeWorkerSessions(TimeProvider? timeProvider = null) => clock = timeProvider ?? TimeProvider.System;

    /// <summary>Registers one started reader as an unobserved lease.</summary>
    /// <param name="database">The canonical database alias.</param>
    /// <param name="session">The owner-bound native reader session.</param>
    /// <param name="ownerContext">The SynchronizationContext that owner-binds operations.
    /// Required for AOT safety: <see cref="SynchronizationContext.Current"/> is not preserved by NativeAOT.</param>
    /// <param name="expiresAt">The fixed lease expiry.</param>
    /// <returns>The registration used as xmin evidence and final disposer.</returns>
    public Registration RegisterNative(
        string database,
        INativeReadSession session,
        System.Threading.SynchronizationContext ownerContext,
        DateTimeOffset expiresAt) =>
        RegisterNative(database, session, ownerContext, expiresAt, null);

    internal Registration RegisterNative(
        string database,
        INativeReadSession session,
        System.Threading.SynchronizationContext ownerContext,
        DateTimeOffset expiresAt,
        NativeReadSessionAdapter.VersionBinding? versions)
    {
        // PrepareNative and Admit are also callable separately, so a registration can be built
        // before it is made visible to AcquireAsync.
        var registration = PrepareNative(database, session, ownerContext, expiresAt, versions);
        Admit(registration);
        return registration;
    }

    internal Registration PrepareNative(
        string database,
        INativeReadSession session,
        System.Threading.SynchronizationContext ownerContext,
        DateTimeOffset expiresAt,
        NativeReadSessionAdapter.VersionBinding? versions)
    {
        // Checked here to fail before building the adapter; Admit checks again under the lock
        // because time passes in between.
        ThrowIfExpired(expiresAt);
        return Prepare(
            database,
            new NativeReadSessionAdapter(session, ownerContext, versions, clock, expiresAt),
            expiresAt);
    }

    /// <summary>Registers a managed adapter lease for tests and non-native callers.</summary>
    /// <param name="database">The canonical database alias.</param>
    /// <param name="adapter">The adapter that owns the native session.</param>
    /// <param name="expiresAt">The fixed lease expiry.</param>
    /// <returns>The registration used as xmin evidence and final disposer.</returns>
    public Registration Register(string database, ILegasyAdapter adapter, DateTimeOffset expiresAt)
    {
        var registration = Prepare(database, adapter, expiresAt);
        Admit(registration);
        return registration;
    }

    private Registration Prepare(string database, ILegasyAdapter adapter, DateTimeOffset expiresAt)
    {
        // An invalid alias fails before a handle is generated or anything is registered.
        if (!NativeWorkerProtocol.IsDatabaseAlias(database))
            throw new ArgumentException("A valid database alias is required.", nameof(database));
        ArgumentNullException.ThrowIfNull(adapter);
        // 32 random bytes give a 64-character lowercase hex handle.
        var handle = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // Allocation and handle generation stay outside the admission lock.
        return new(this, handle, database, adapter, expiresAt);
    }

    /// <summary>
    /// Under the lock, checks run in this order: closed native adapter, then expiry, then reuse of
    /// a swept or recently retired handle; a duplicate live handle makes Dictionary.Add throw.
    /// </summary>
    internal void Admit(Registration registration)
    {
        lock (gate)
        {
            if (registration.Adapter is NativeReadSessionAdapter native && native.IsClosedForReads)
                throw new LegacyAdapterException(LegacyAdapterFailure.AdapterUnavailable);
            ThrowIfExpired(registration.ExpiresAt);
            if (registration.ExpiredFromRegistry || retiredBindings.ContainsKey(registration.Handle))
                throw new InvalidOperationException("The registration handle is already in use.");
            // Moving from an empty table to one entry is what starts or re-arms the sweep.
            if (registrations.Count == 0) StartCleanupLocked();
            registrations.Add(registration.Handle, registration);
        }
    }

    private void StartCleanupLocked()
    {
        if (cleanupTimer is not null)
        {
            cleanupTimer.Change(CleanupInterval, CleanupInterval);
            return;
        }

        // Keep it tied to the native library and not to whichever worker admitted the first stream.
        var restoreFlow = !ExecutionContext.IsFlowSuppressed();
        var flow = restoreFlow ? ExecutionContext.SuppressFlow() : default;
        try
        {
            cleanupTimer = clock.CreateTimer(
                static state =>
                {
                    // The timer holds only a weak reference, so it does not keep the registry
                    // alive; once the registry is collected, each tick does nothing.
                    if (((WeakReference<NativeWorkerSessions>)state!).TryGetTarget(out var sessions))
                        sessions.ReclaimExpiredRegistrations();
                },
                new WeakReference<NativeWorkerSessions>(this),
                CleanupInterval,
                CleanupInterval);
        }
        finally
        {
            if (restoreFlow) flow.Dispose();
        }
    }

    /// <summary>
    /// Each expired entry is flagged, its native adapter marked expired, and it is removed, with
    /// its binding recorded as retired, all in one locked pass.
    /// </summary>
    private void ReclaimExpiredRegistrations()
    {
        lock (gate)
        {
            var now = clock.GetUtcNow();
            foreach (var registration in registrations.Values)
            {
                if (registration.ExpiresAt > now) continue;
                // Lets a later DisposeAsync still invalidate and retire this object after it has
                // left the table, and makes Admit reject it.
                registration.ExpiredFromRegistry = true;
                if (registration.Adapter is NativeReadSessionAdapter native)
                    native.MarkExpired();
                RemoveRegistration(registration);
                RememberRetirement(registration);
            }
        }
    }

    private void RemoveRegistration(Registration registration)
    {
        registrations.Remove(registration.Handle);
        // The timer is known to exist here because any admitted registration started it; an empty
        // table pauses it instead of disposing it.
        if (registrations.Count == 0)
            cleanupTimer!.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void ThrowIfExpired(DateTimeOffset expiresAt)
    {
        // An expiry equal to now already counts as expired.
        if (expiresAt <= clock.GetUtcNow())
            throw new ArgumentOutOfRangeException(nameof(expiresAt), "The session has already expired.");
    }

    /// <summary>Acquires a non-observing lease for one read request.</summary>
    /// <param name="database">The canonical database alias the caller expects.</param>
    /// <param name="sessionHandle">The session handle to look up, or <c>null</c> to decline.</param>
    /// <param name="cancellationToken">A token observed before the lease is taken; the lease lifetime is
    /// governed by the returned object's <c>DisposeAsync</c>, not by this token.</param>
    /// <returns>The lease, or <c>null</c> when the handle is unknown, wrong-database, or expired.</returns>
    public ValueTask<INativeWorkerSessionLease?> AcquireAsync(
        string database,
        string? sessionHandle,
        CancellationToken cancellationToken)
    {
        lock (gate)
        {
            // Checked inside the lock, so a cancelled token throws before any lease is taken.
            cancellationToken.ThrowIfCancellationRequested();
            if (sessionHandle is null ||
                !registrations.TryGetValue(sessionHandle, out var registration) ||
                !string.Equals(registration.Database, database, StringComparison.Ordinal) ||
                registration.ExpiresAt <= clock.GetUtcNow() ||
                registration.Adapter is NativeReadSessionAdapter { IsClosedForReads: true })
            {
                return ValueTask.FromResult<INativeWorkerSessionLease?>(null);
            }
            // A second acquire while a lease is outstanding fails loudly, whereas the unknown or
            // expired cases above only return null.
            if (registration.Leased)
                // One native session preserves its transactional identity; it is not a pool.
                throw new LegacyAdapterException(LegacyAdapterFailure.WorkerBusy);
            var lease = new Lease(this, registration);
            // Set under the same lock as the check above, so two concurrent acquires cannot both
            // see Leased as false.
            registration.Leased = true;
            return ValueTask.FromResult<INativeWorkerSessionLease?>(lease);
        }
    }

    /// <summary>
    /// Returns true only when a binding for the handle matches every argument. A live registration
    /// contributes a binding only if it is native and no longer active; otherwise the retirement
    /// table is consulted.
    /// </summary>
    internal bool IsRetired(
        string database,
        string sessionHandle,
        uint? revision,
        string? targetFingerprint,
        string adapterVersion,
        bool requiresObservedSession)
    {
        lock (gate)
        {
            ReadBinding? current;
            if (registrations.TryGetValue(sessionHandle, out var registration))
            {
                var native = registration.Adapter as NativeReadSessionAdapter;
                current = native is not null && !native.IsActive
                    ? GetReadBinding(registration)
                    : null;
            }
            else
            {
                // Pruning first keeps a retirement older than 30 seconds from matching.
                PruneRetirements(clock.GetTimestamp());
                current = retiredBindings.TryGetValue(sessionHandle, out var retirement)
                    ? retirement.Value.Binding
                    : null;
            }
            // Because the binding's revision is non-nullable, a null revision argument never
            // matches; a null fingerprint never matches either, since GetReadBinding only builds
            // bindings with a fingerprint.
            return current is { } binding
                && string.Equals(binding.Database, database, StringComparison.Ordinal)
                && revision == binding.Revision
                && string.Equals(binding.TargetFingerprint, targetFingerprint, StringComparison.Ordinal)
                && string.Equals(binding.AdapterVersion, adapterVersion, StringComparison.Ordinal)
                && (!requiresObservedSession || binding.Observed);
        }
    }

    /// <summary>
    /// Revokes only if the object was swept or is still the entry stored for its handle; the
    /// reference check keeps a stale Registration from revoking a successor that reuses the handle.
    /// </summary>
    private ValueTask RevokeAsync(Registration registration)
    {
        lock (gate)
        {
            if (registration.ExpiredFromRegistry ||
                ReferenceEquals(registrations.GetValueOrDefault(registration.Handle), registration))
            {
                // Cleanup may remove an expired idle lease and let the same handle open a successor.
                registration.InvalidateNative();
                if (!registration.ExpiredFromRegistry) RemoveRegistration(registration);
                // Clearing the flag means a second DisposeAsync finds neither the flag nor a table
                // entry and skips revocation, though it still waits on any outstanding lease.
                registration.ExpiredFromRegistry = false;
                RememberRetirement(registration);
            }
            if (!registration.Leased) return ValueTask.CompletedTask;
            // One completion source is shared by every dispose call; continuations run
            // asynchronously, so awaiters do not resume inline while Release holds the lock.
            registration.Drained ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            return new(registration.Drained.Task);
        }
    }

    private void RememberRetirement(Registration registration)
    {
        // Registrations without a native adapter carrying both a revision and a fingerprint leave
        // nothing to remember.
        if (GetReadBinding(registration) is not { } binding) return;
        var now = clock.GetTimestamp();
        PruneRetirements(now);
        // Re-retiring a handle replaces its entry, which moves it to the tail with a fresh
        // timestamp.
        if (retiredBindings.TryGetValue(registration.Handle, out var existing))
            RemoveRetirement(existing);
        // Pruning runs first and every add is guarded by this check, so the table never grows past
        // the limit.
        if (retiredBindings.Count == RetiredRegistrationLimit)
            RemoveRetirement(retirementOrder.First!);
        retiredBindings.Add(
            registration.Handle,
            retirementOrder.AddLast(new RetiredBinding(registration.Handle, now, binding)));
    }

    private void PruneRetirements(long now)
    {
        // Stops at the first entry still younger than the lifetime, since every later entry is
        // younger still.
        while (retirementOrder.First is { } oldest &&
               clock.GetElapsedTime(oldest.Value.Timestamp, now) >= RetiredRegistrationLifetime)
        {
            RemoveRetirement(oldest);
        }
    }

    private void RemoveRetirement(LinkedListNode<RetiredBinding> retirement)
    {
        retirementOrder.Remove(retirement);
        retiredBindings.Remove(retirement.Value.Handle);
    }

    private static ReadBinding? GetReadBinding(Registration registration)
    {
        // Returns null unless the native adapter has both a database revision and a target
        // fingerprint.
        if (registration.Adapter is not NativeReadSessionAdapter { DatabaseRevision: { } revision, TargetFingerprint: { } fingerprint } native)
            return null;
        return new ReadBinding(
            registration.Database,
            revision,
            fingerprint,
            native.Descriptor.AdapterVersion,
            native.HasObservedAdmission);
    }

    private void Release(Registration registration)
    {
        lock (gate)
        {
            // Completing Drained releases any DisposeAsync that is waiting for this request to
            // finish.
            registration.Leased = false;
            registration.Drained?.SetResult();
        }
    }

    /// <summary>
    /// A snapshot of the values IsRetired compares, taken when a registration is checked or
    /// retired.
    /// </summary>
    private readonly record struct ReadBinding(
        string Database,
        uint Revision,
        string TargetFingerprint,
        string AdapterVersion,
        bool Observed);

    /// <summary>
    /// The timestamp comes from the clock's GetTimestamp and is used only to age the entry for
    /// pruning.
    /// </summary>
    private readonly record struct RetiredBinding(string Handle, long Timestamp, ReadBinding Binding);

    /// <summary>One registered reader lease. <see cref="DisposeAsync"/> revokes the lease and, when
    /// a request is still in flight, waits for that request to drain.</summary>
    public sealed class Registration : IAsyncDisposable
    {
        private readonly NativeWorkerSessions owner;

        internal Registration(
            NativeWorkerSessions owner,
            string handle,
            string database,
            ILegasyAdapter adapter,
            DateTimeOffset expiresAt)
        {
            this.owner = owner;
            Handle = handle;
            Database = database;
            Adapter = adapter;
            ExpiresAt = expiresAt;
        }

        /// <summary>Gets the random, unpredictable lease handle returned to the Core.</summary>
        public string Handle { get; }
        internal string Database { get; }
        internal ILegasyAdapter Adapter { get; }
        internal DateTimeOffset ExpiresAt { get; }
        internal bool ExpiredFromRegistry { get; set; }
        internal bool Leased { get; set; }
        /// <summary>
        /// Created lazily by RevokeAsync only when it finds the registration still leased.
        /// </summary>
        internal TaskCompletionSource? Drained { get; set; }

        /// <summary>
        /// Adapters that are not NativeReadSessionAdapter are left untouched.
        /// </summary>
        internal void InvalidateNative()
        {
            if (Adapter is NativeReadSessionAdapter native)
                native.Retire();
        }

        /// <summary>
        /// Revocation and waiting for the drain both go through the owning registry, under its
        /// lock.
        /// </summary>
        public ValueTask DisposeAsync() => owner.RevokeAsync(this);
    }

    /// <summary>One in-flight request's worth of registration access: reads <see cref="Database"/>
    /// and the bound adapter, and releases the lease when disposed.</summary>
    private sealed class Lease : INativeWorkerSessionLease
    {
        private Registration? registration;
        /// <summary>
        /// Nulled on the first dispose, which makes release a one-time action; the registration
        /// reference is kept, so Database and Adapter stay readable.
        /// </summary>
        private NativeWorkerSessions? owner;
        public Lease(NativeWorkerSessions owner, Registration registration) =>
            (this.registration, this.owner) = (registration, owner);

        /// <inheritdoc/>
        public string Database => registration!.Database;

        /// <inheritdoc/>
        public ILegasyAdapter Adapter => registration!.Adapter;

        public ValueTask DisposeAsync()
        {
            // The atomic exchange ensures only one caller releases, even if several dispose
            // concurrently; the rest return at once.
            if (Interlocked.Exchange(ref owner, null) is { } sessions)
                sessions.Release(registration!);
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>Authenticates public continuation state. The key never leaves the Worker process.</summary>
internal sealed class SessionCursor
{
    /// <summary>The largest accepted cursor string, retained for direct callers of the cursor API.</summary>
    public const int MaxTokenLength = 4096;
    /// <summary>
    /// AES-GCM's standard 12-byte nonce.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The sealed layout is nonce, then tag, then ciphertext, so each blob is 28 bytes longer than
    /// its plaintext.
    /// </summary>
    private const int Overhead = NonceSize + TagSize;
    private const int PublicationFingerprintSize = 32;
    /// <summary>
    /// 28 overhead bytes, 32 fingerprint bytes and 3012 cursor bytes total 3072, which
    /// Base64-encodes to exactly 4096 characters, matching MaxTokenLength.
    /// </summary>
    private const int MaxCursorBytes = 3012;
    /// <summary>
    /// Writes no byte-order mark and throws on invalid data, such as an unpaired surrogate, instead
    /// of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A new key per instance, so cursors from another instance or an earlier process fail to
    /// authenticate.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public string Wrap(int classId, string revision, string cursor, byte[] publicationFingerprint)
    {
        // The character count is a cheap first bound, since every char encodes to at least one
        // UTF-8 byte.
        if (string.IsNullOrWhiteSpace(cursor) || cursor.Length > MaxCursorBytes)
            throw new LegacyAdapterException(LegacyAdapterFailure.CursorUnsupported);
        try
        {
            var cursorByteCount = Utf8.GetByteCount(cursor);
            if (cursorByteCount > MaxCursorBytes)
                throw new LegacyAdapterException(LegacyAdapterFailure.CursorUnsupported);
            var plain = new byte[PublicationFingerprintSize + cursorByteCount];
            // The fingerprint fills the first 32 plaintext bytes, followed by the cursor's UTF-8
            // bytes.
            publicationFingerprint.CopyTo(plain, 0);
            Utf8.GetBytes(cursor, plain.AsSpan(PublicationFingerprintSize));
            var bytes = new byte[Overhead + plain.Length];
            var nonce = bytes.AsSpan(0, NonceSize);
            // A fresh random nonce per call, so wrapping the same cursor twice gives different
            // tokens.
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            // Scope is authenticated but not encrypted, so a token wrapped for one class id or
            // revision fails to decrypt under another.
            aes.Encrypt(nonce, plain, bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize), Scope(classId, revision));
            return Convert.ToBase64String(bytes);
        }
        catch (EncoderFallbackException)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.CursorUnsupported);
        }
    }

    public (string Cursor, byte[] PublicationFingerprint) Unwrap(int classId, string revision, string cursor)
    {
        // Avoid a heap Base64 byte array; only the authenticated cursor text becomes a string.
        Span<byte> bytes = stackalloc byte[Overhead + PublicationFingerprintSize + MaxCursorBytes];
        // Decoding fails when the input is not Base64 or decodes past the 3072-byte buffer; the
        // length check requires at least one cursor byte, as Wrap does.
        if (!Convert.TryFromBase64String(cursor, bytes, out var count) || count <= Overhead + PublicationFingerprintSize)
            throw new LegacyAdapterException(LegacyAdapterFailure.CursorInvalid);
        // For the largest token, 3072 decoded bytes give 3044 plaintext bytes: 32 for the
        // fingerprint and 3012 for the cursor.
        var plain = new byte[count - Overhead];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // A tampered token, a different key or a different scope fails tag verification and
            // raises a CryptographicException, reported as CursorInvalid.
            aes.Decrypt(
                bytes[..NonceSize],
                bytes.Slice(Overhead, count - Overhead),
                bytes.Slice(NonceSize, TagSize),
                plain,
                Scope(classId, revision));
            return (
                Utf8.GetString(plain.AsSpan(PublicationFingerprintSize)),
                plain[..PublicationFingerprintSize]);
        }
        catch (CryptographicException)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.CursorInvalid);
        }
    }

    /// <summary>
    /// Builds 4 little-endian bytes of classId followed by the revision's raw UTF-16 code units;
    /// for example, classId 7 with revision "r1" yields 8 bytes.
    /// </summary>
    private static byte[] Scope(int classId, string revision)
    {
        var revisionSpan = System.Runtime.InteropServices.MemoryMarshal.AsBytes(revision.AsSpan());
        var scope = new byte[sizeof(int) + revisionSpan.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(scope, classId);
        revisionSpan.CopyTo(scope.AsSpan(sizeof(int)));
        return scope;
    }
}
