using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

// The redeemed session a read request rides its native exchange on, together
// with the lifetime that exchange must not outlive. All "still valid" checks go
// through IsActive, so an expired reference is treated exactly like an
// invalidated one.
public sealed class NativeSessionReference
{
    // Longest single wait of the expiry loop.
    private static readonly TimeSpan MaxExpiryWait = TimeSpan.FromSeconds(30);

    private readonly TimeProvider clock;
    private readonly Admission admission;

    public NativeSessionReference(
        string handle, DateTimeOffset expiresAt, CancellationToken sessionEnded)
        : this(handle, expiresAt, sessionEnded, TimeProvider.System)
    {
    }

    internal NativeSessionReference(
        string handle, DateTimeOffset expiresAt, CancellationToken sessionEnded, TimeProvider clock)
        : this(handle, expiresAt, sessionEnded, clock, new Admission())
    {
    }

    private NativeSessionReference(
        string handle,
        DateTimeOffset expiresAt,
        CancellationToken sessionEnded,
        TimeProvider clock,
        Admission admission)
    {
        Handle = handle;
        ExpiresAt = expiresAt;
        SessionEndedToken = sessionEnded;
        this.clock = clock;
        this.admission = admission;
    }

    public string Handle { get; }
    public DateTimeOffset ExpiresAt { get; }

    // Cancelled once the authenticated session can no longer exist.
    public CancellationToken SessionEndedToken { get; }

    internal CancellationToken WithdrawalToken => admission.Withdrawal.Token;

    // Native registration handles use the full 64-character lowercase-hex form.
    internal static bool IsWorkerHandle(string? value) =>
        value is { Length: 64 } && value.All(static c =>
            char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    internal bool IsActive => IsActiveAt(clock.GetUtcNow());

    // Active while admission is open, the session has not ended and the
    // expiry still lies ahead of the given time.
    internal bool IsActiveAt(DateTimeOffset now) =>
        Volatile.Read(in admission.Closed) == 0
        && !SessionEndedToken.IsCancellationRequested
        && now < ExpiresAt;

    // Terminal and irreversible. Close under the host's publication gate and
    // before cancellation so an emission that observed an active reference
    // completes without binding, and a new one cannot start.
    internal void CloseAdmission() => Volatile.Write(ref admission.Closed, 1);

    // Cancels every exchange bound to this reference so that a response the
    // native adapter returns during logout does not bind to the ended session.
    internal void CancelExchanges() => admission.Withdrawal.Cancel();

    // The native adapter may shorten the verified session lifetime (a future
    // exchange can verify a shorter ExpiresAt) but never extend it.
    internal NativeSessionReference BoundBy(DateTimeOffset nativeExpiry) =>
        nativeExpiry >= ExpiresAt ? this : new NativeSessionReference(
            Handle, nativeExpiry, SessionEndedToken, clock, admission);

    internal void VerifyActive()
    {
        if (!IsActive)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.NativeFailure);
        }
    }

    // Returns null when the exchange timeout elapses before the session
    // expires: the timeout link alone then bounds the exchange.
    internal CancellationTokenSource? StartExpiryTimer(TimeSpan exchangeTimeout)
    {
        VerifyActive();
        // Time passes after VerifyActive, so a non-positive remainder is checked again here.
        var remaining = ExpiresAt - clock.GetUtcNow();
        if (remaining <= TimeSpan.Zero)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.NativeFailure);
        }
        // Example: 20 s remaining with a 60 s timeout returns a source that fires in 20 s. With 90
        // s remaining it returns null.
        return remaining <= exchangeTimeout ? new CancellationTokenSource(remaining, clock) : null;
    }

    internal async Task CancelAtExpiryAsync(
        CancellationTokenSource delivery, CancellationToken completed)
    {
        try
        {
            while (!completed.IsCancellationRequested)
            {
                // Each wait is capped at 30 s and recomputed from the clock. For example, 75 s
                // remaining waits 30, 30, then 15.
                var remaining = ExpiresAt - clock.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    // delivery is shared by all sessions of one result, so any single expiry
                    // cancels the whole write.
                    await delivery.CancelAsync();
                    return;
                }
                await Task.Delay(remaining <= MaxExpiryWait ? remaining : MaxExpiryWait,
                    clock, completed);
            }
        }
        catch (OperationCanceledException) when (completed.IsCancellationRequested)
        {
            // Exchange outcome settled: the expiry cap stands down at once.
        }
    }

    // Shared by every clone (BoundBy chain) of one registration and by its
    // native exchanges.
    private sealed class Admission
    {
        // Dispose withdrawal for this session alone; the session-ended
        // CancellationTokenSource is owned by its cookie session and never here.
        // Initialized unconditionally so concurrent exchange binding cannot race
        // its creation.
        public readonly CancellationTokenSource Withdrawal = new();

        // Terminal gate, Volatile.Read/Write with explicit happens-before.
        public int Closed;
    }
}
