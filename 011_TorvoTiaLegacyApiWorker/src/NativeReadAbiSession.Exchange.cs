using System.Runtime.InteropServices;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

public sealed partial class NativeReadAbiSession
{
    /// <summary>The largest reply accepted from the application, 4 MiB.</summary>
    private const uint ReplyLimit = 4 * 1024 * 1024;
    /// <summary>The application's answer for a class id it does not have.</summary>
    private const int ClassNotFoundStatus = 2;

    /// <param name="ownsContext">True when the worker attached the application's provider observer
    /// to this context at registration, which the observed read paths require.</param>
    internal unsafe NativeReadAbiSession(uint abiVersion, nint context, nint exchange, NativeTarget? expectedTarget, bool ownsContext)
    {
        if (!Supports(abiVersion)) throw new ArgumentOutOfRangeException(nameof(abiVersion));
        if (context == 0) throw new ArgumentException("A native context is required.", nameof(context));
        if (exchange == 0) throw new ArgumentException("A native exchange is required.", nameof(exchange));
        this.abiVersion = abiVersion;
        this.context = context;
        this.exchange = (delegate* unmanaged[Cdecl]<nint, uint, int, byte*, uint, byte**, uint*, uint*, int>)exchange;
        this.expectedTarget = expectedTarget;
        RequiresProviderObserver = ownsContext;
        TargetFingerprint = expectedTarget is null ? null : NativeReadPayload.TargetFingerprint(expectedTarget.Server, expectedTarget.Catalog);
    }

    /// <summary>
    /// Calls the application's exchange on the owner thread, one call at a time. The reply buffer
    /// stays the application's and is copied before the call returns to managed code. From the
    /// guarded ABI on, the context is a GuardedCall whose CanContinue reports cancellation and
    /// lifetime to the application while it works. Status 0 is success, 2 an unknown class and
    /// ProviderSessionLostStatus a lost provider session; any other status is a native failure.
    /// </summary>
    private unsafe JsonElement Invoke(
        Operation operation,
        int classId,
        ReadOnlySpan<byte> request,
        CancellationToken cancellationToken,
        out uint generation,
        Action? verifyLifetime,
        uint? expectedGeneration)
    {
        if (Environment.CurrentManagedThreadId != ownerThread || invokingExchange)
            throw new LegacyAdapterException(LegacyAdapterFailure.ContractMismatch);
        if (HasLostNativeSession) throw new LegacyAdapterException(LegacyAdapterFailure.SessionUnavailable);
        cancellationToken.ThrowIfCancellationRequested();
        verifyLifetime?.Invoke();
        var guard = new ExchangeGuard(cancellationToken, verifyLifetime);
        var guardHandle = GCHandle.Alloc(guard);
        byte* reply = null;
        uint replyLength = 0, observed = 0;
        int status;
        invokingExchange = true;
        try
        {
            var call = new GuardedCall
            {
                SessionContext = context,
                GuardContext = GCHandle.ToIntPtr(guardHandle),
                CanContinue = &CanContinue
            };
            fixed (byte* bytes = request)
            {
                status = exchange(abiVersion >= GuardedAbi ? (nint)(&call) : context, (uint)operation, classId,
                    bytes, (uint)request.Length, &reply, &replyLength, &observed);
            }
        }
        finally
        {
            invokingExchange = false;
            guardHandle.Free();
        }
        generation = observed;
        if (guard.Stopped)
        {
            cancellationToken.ThrowIfCancellationRequested();
            verifyLifetime?.Invoke();
        }
        if (status == ProviderSessionLostStatus)
        {
            Volatile.Write(ref nativeSessionLost, true);
            throw new LegacyAdapterException(LegacyAdapterFailure.SessionUnavailable);
        }
        if (status != 0)
            throw new LegacyAdapterException(status == ClassNotFoundStatus ? LegacyAdapterFailure.ClassNotFound : LegacyAdapterFailure.NativeFailure);
        if (expectedGeneration is { } expected && expected != observed)
            throw new LegacyAdapterException(LegacyAdapterFailure.SessionExpired);
        if (reply is null || replyLength is 0 or > ReplyLimit) throw NativeReadPayload.InvalidResponse();
        JsonElement value;
        try
        {
            using var document = JsonDocument.Parse(new ReadOnlySpan<byte>(reply, (int)replyLength).ToArray());
            value = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        verifyLifetime?.Invoke();
        return value;
    }
}
