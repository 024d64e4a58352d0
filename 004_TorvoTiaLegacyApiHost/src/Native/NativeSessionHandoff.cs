using System.Security.Claims;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

// Host-owned publication and lookup for redeemed native sessions.
public sealed class NativeSessionHandoff(
    Func<ClaimsPrincipal, string> resolveSessionKey,
    TimeProvider? timeProvider = null) : INativeSessionLifetimeSource, INativeSessionSource
{
    /// <summary>
    /// The cleanup timer ticks every 30 s only while at least one reservation exists. RemoveLocked
    /// pauses it when the maps empty, and ReserveLocked resumes it on the next reservation.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(30);
    private readonly Func<ClaimsPrincipal, string> resolveSessionKey = resolveSessionKey
        ?? throw new ArgumentNullException(nameof(resolveSessionKey));
    private readonly object gate = new();
    /// <summary>
    /// byScope and byHandle are kept in step: a publication is in both maps or in neither. This
    /// allows one reservation per (database, session key) and one scope per handle.
    /// </summary>
    private readonly Dictionary<(string Database, string SessionKey), Publication> byScope = [];
    private readonly Dictionary<string, Publication> byHandle = new(StringComparer.Ordinal);
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private ITimer? cleanupTimer;

    // Reserve a handle and terminal signal before opening its bridge to
    // ASP.NET session cancellation. Dispose on logout withdraws the grant and
    // interrupts admitted exchanges.
    public IDisposable Publish(
        string database,
        string sessionKey,
        string handle,
        DateTimeOffset expiresAt)
        => Publish(database, sessionKey, handle, expiresAt, default);

    // CancellationToken is ASP.NET's final cookie-session end signal. The
    // publication observes that CancellationTokenSource, not token creation.
    public IDisposable Publish(
        string database,
        string sessionKey,
        string handle,
        DateTimeOffset expiresAt,
        CancellationToken sessionEnded)
    {
        // Arguments are validated before the lock, so invalid input throws without touching either
        // map.
        var publication = CreatePublication(database, sessionKey, handle, expiresAt, sessionEnded);
        lock (gate)
        {
            // Throws on an expired, ended or duplicate reservation. IsPublished is set under the
            // same lock, so a lookup never sees a reserved entry as published.
            ReserveLocked(publication);
            publication.IsPublished = true;
        }
        return publication;
    }

    public bool Withdraw(string database, string sessionKey, string handle)
    {
        NativeSessionReference? withdrawn;
        lock (gate)
        {
            // The handle must match, so a caller holding an older handle for this scope cannot
            // withdraw the current publication.
            if (!byScope.TryGetValue((database, sessionKey), out var publication) ||
                !string.Equals(publication.Reference.Handle, handle, StringComparison.Ordinal))
            {
                return false;
            }
            withdrawn = publication.Reference;
            RemoveLocked(publication);
        }
        // Cancel runs registered callbacks on the calling thread, so it stays outside gate.
        withdrawn.CancelExchanges();
        return true;
    }

    // Internal to the host assembly: tests with InternalsVisibleTo may exercise
    // this without widening the package's public API baseline.
    internal async ValueTask<IDisposable> PublishVerifiedAsync(
        NativeAdapterBindings.Binding binding,
        string database,
        string sessionKey,
        string handle,
        DateTimeOffset expiresAt,
        CancellationToken sessionEnded,
        string? traceId,
        CancellationToken cancellationToken,
        CancellationToken hostStopping)
    {
        // Reserving before the connection opens makes a concurrent Publish for the same scope or
        // handle fail while verification runs.
        var publication = CreatePublication(database, sessionKey, handle, expiresAt, sessionEnded);
        lock (gate)
        {
            // Reserved (not yet published) while the connection stays open.
            ReserveLocked(publication, cancellationToken);
        }
        try
        {
            // This registration connection is an exchange itself: the publication's
            // withdrawal token cancels it on logout, and hostStopping cancels it on
            // host shutdown.
            var connection = new NativePipeConnection(
                binding, database, handle, traceId, publication.Reference, hostStopping);
            // Awaited outside gate; the publication may be withdrawn or expire meanwhile, so it is
            // checked again below.
            var observed = await connection.DescribeRegistrationAsync(cancellationToken);
            lock (gate)
            {
                // Reject if the publication was withdrawn (then removed) while the
                // connection was open: a handle must not authorize a session that
                // has already ended.
                if (byScope.GetValueOrDefault(publication.Scope) != publication)
                {
                    throw new LegacyAdapterException(LegacyAdapterFailure.NativeFailure);
                }

                if (observed.RegistrationExpiresAt is { } nativeExpiry)
                {
                    // Shorten-only: the native expiry never extends the publication.
                    publication.Reference = publication.Reference.BoundBy(nativeExpiry);
                }
                // Admission is part of verification: expiry and canceled terminal
                // state are checked before the session becomes visible as verified.
                CheckAdmissionLifetime(publication.Reference, cancellationToken);
                connection.VerifyLifetime();
                publication.IsPublished = true;
            }
            return publication;
        }
        catch
        {
            // Disposal removes the reservation (a no-op if it is already gone) and cancels its
            // exchanges, so a failed verification leaves nothing reserved.
            publication.Dispose();
            throw;
        }
    }

    private Publication CreatePublication(
        string database,
        string sessionKey,
        string handle,
        DateTimeOffset expiresAt,
        CancellationToken sessionEnded)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (!ReadEndpoints.IsDatabaseAlias(database))
        {
            throw new ArgumentException(
                "A valid database alias is required.", nameof(database));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        if (!NativeSessionReference.IsWorkerHandle(handle))
        {
            throw new ArgumentException(
                "A native worker registration handle is required.", nameof(handle));
        }
        return new Publication(
            this, (database, sessionKey), handle, expiresAt, sessionEnded);
    }

    private void ReserveLocked(
        Publication publication, CancellationToken cancellationToken = default)
    {
        CheckAdmissionLifetime(publication.Reference, cancellationToken);
        var scope = publication.Scope;
        var handle = publication.Reference.Handle;
        // KeepIfActive evicts a stale entry in passing, so an expired reservation never blocks a
        // new one. Only a live entry for the scope, or for the handle under any scope, throws.
        if (KeepIfActive(byScope.GetValueOrDefault(scope)) is not null ||
            KeepIfActive(byHandle.GetValueOrDefault(handle)) is not null)
        {
            throw new InvalidOperationException(
                "The login scope or native handle is already being verified or published.");
        }
        if (byScope.Count == 0)
        {
            StartCleanupLocked();
        }
        byScope.Add(scope, publication);
        byHandle.Add(handle, publication);
    }

    private void StartCleanupLocked()
    {
        if (cleanupTimer is { } timer)
        {
            timer.Change(CleanupInterval, CleanupInterval);
            return;
        }
        // Suppressing flow keeps the timer callback from capturing the creating request's
        // ExecutionContext.
        using (ExecutionContext.SuppressFlow())
        {
            // The timer outlives whichever request created its scope, so
            // rooting that AsyncLocal context would pin HttpContext storage.
            cleanupTimer = clock.CreateTimer(static state =>
            {
                // The timer holds only a weak reference, so it does not keep the handoff alive;
                // after collection a tick does nothing.
                if (((WeakReference<NativeSessionHandoff>)state!).TryGetTarget(out var handoff))
                {
                    handoff.ReclaimInactivePublications();
                }
            }, new WeakReference<NativeSessionHandoff>(this), CleanupInterval, CleanupInterval);
        }
    }

    private void ReclaimInactivePublications()
    {
        lock (gate)
        {
            var now = clock.GetUtcNow();
            // Dictionary.Remove during enumeration does not invalidate the enumerator on .NET Core
            // 3.0 and later, so RemoveLocked can run inside this loop.
            foreach (var publication in byScope.Values)
            {
                // Expired, ended or closed publications are dropped and their
                // admission stays closed.
                if (!publication.Reference.IsActiveAt(now))
                {
                    RemoveLocked(publication);
                }
            }
        }
    }

    private void CheckAdmissionLifetime(
        NativeSessionReference reference, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An expiry equal to now already counts as expired, matching IsActiveAt's now < ExpiresAt.
        if (reference.ExpiresAt <= clock.GetUtcNow())
        {
            throw new ArgumentOutOfRangeException(
                "expiresAt", "The native session publication has expired.");
        }
        // An ended cookie session surfaces as OperationCanceledException rather than an argument
        // error.
        reference.SessionEndedToken.ThrowIfCancellationRequested();
    }

    public ValueTask<string?> FindHandleAsync(
        string database,
        ClaimsPrincipal caller,
        CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(FindSession(database, caller, cancellationToken)?.Handle);
    }

    public ValueTask<NativeSessionReference?> FindSessionAsync(
        string database,
        ClaimsPrincipal caller,
        CancellationToken cancellationToken)
    {
        return new ValueTask<NativeSessionReference?>(
            FindSession(database, caller, cancellationToken));
    }

    private NativeSessionReference? FindSession(
        string database,
        ClaimsPrincipal caller,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string sessionKey;
        // Anonymous callers return null without calling resolveSessionKey.
        if (caller.Identities.Any(static identity => identity.IsAuthenticated))
        {
            var resolved = resolveSessionKey(caller);
            if (resolved is not { } keyToken || string.IsNullOrWhiteSpace(keyToken))
            {
                return null;
            }
            sessionKey = keyToken;
        }
        else
        {
            return null;
        }
        lock (gate)
        {
            // Checked again after waiting for gate.
            cancellationToken.ThrowIfCancellationRequested();
            var publication = KeepIfActive(byScope.GetValueOrDefault((database, sessionKey)));
            // A reservation still being verified is not yet published, so it yields null.
            return publication?.IsPublished == true ? publication.Reference : null;
        }
    }

    /// <summary>
    /// Must run under gate, because it may remove the entry from both maps.
    /// </summary>
    private Publication? KeepIfActive(Publication? publication)
    {
        if (publication is null || publication.Reference.IsActive)
        {
            return publication;
        }
        RemoveLocked(publication);
        return null;
    }

    private void RemoveLocked(Publication publication)
    {
        // The identity check makes removal idempotent: a publication already reclaimed or replaced
        // leaves the current entry untouched.
        if (byScope.GetValueOrDefault(publication.Scope) != publication)
        {
            return;
        }
        // Terminal: a handle that reached native authentication and bound a
        // request's context must be unusable once its session ends. Close
        // admission first so anything already created — including a request
        // currently authenticating — cannot emit and bind a native sidecar.
        publication.Reference.CloseAdmission();
        byScope.Remove(publication.Scope);
        byHandle.Remove(publication.Reference.Handle);
        if (byScope.Count == 0)
        {
            cleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    // One owned reservation. Dispose withdraws it and cancels its exchanges;
    // the removal is a no-op against a reservation that expiry reclaimed earlier.
    private sealed class Publication(
        NativeSessionHandoff owner,
        (string Database, string SessionKey) scope,
        string handle,
        DateTimeOffset expiresAt,
        CancellationToken sessionEnded) : IDisposable
    {
        public (string Database, string SessionKey) Scope { get; } = scope;
        /// <summary>
        /// Settable only so that BoundBy can shorten the expiry. Every clone shares one Admission,
        /// so closing any of them closes all.
        /// </summary>
        public NativeSessionReference Reference { get; set; } = new(
            handle, expiresAt, sessionEnded, owner.clock);
        public bool IsPublished { get; set; }

        public void Dispose()
        {
            lock (owner.gate)
            {
                owner.RemoveLocked(this);
            }
            Reference.CancelExchanges();
        }
    }
}
