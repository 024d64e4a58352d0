using System.Text;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

public static partial class NativeReadWorkerAbi
{
    /// <summary>
    /// Registers one application session on the calling owner thread and writes its 64-character
    /// handle. A worker opened through V3 or later takes only the read ABI of its own version;
    /// V1 and V2 workers take ABI 1 to CurrentAbiVersion. With an observer (RegisterV2), the
    /// application's attachObserver(observerContext, context) must answer 0 before the session
    /// is read.
    /// </summary>
    private static unsafe int Register(ulong workerId, uint readAbiVersion, nint context, nint exchange, long expiresAtUnixSeconds,
        byte* handle, uint handleCapacity, bool observed, nint observerContext, nint attachObserver)
    {
        try
        {
            var find = Find(workerId, out var owner, out var worker);
            if (find != Result.Ok) return (int)find;
            if (handle is null || handleCapacity < HandleLength || context == 0 || exchange == 0 || observed && attachObserver == 0)
                return (int)Result.InvalidArgument;
            if (!NativeReadAbiSession.Supports(readAbiVersion) || (worker!.RequiredReadAbiVersion is { } required
                    ? readAbiVersion != required : readAbiVersion > NativeReadAbiSession.CurrentAbiVersion))
                return (int)Result.Incompatible;
            owner!.Registering = true;
            try
            {
                if (observed && ((delegate* unmanaged[Cdecl]<nint, nint, int>)attachObserver)(observerContext, context) != 0)
                    return (int)Result.SessionRejected;
                var session = new NativeReadAbiSession(readAbiVersion, context, exchange, worker.Target, observed);
                var registration = worker.Sessions.RegisterNative(worker.Database, session, owner.Dispatcher,
                    DateTimeOffset.FromUnixTimeSeconds(expiresAtUnixSeconds), worker.Versions);
                worker.Registrations[registration.Handle] = registration;
                Encoding.ASCII.GetBytes(registration.Handle, new Span<byte>(handle, HandleLength));
                return (int)Result.Ok;
            }
            finally { owner.Registering = false; }
        }
        catch (ArgumentException) { return (int)Result.InvalidArgument; }
        catch (LegacyAdapterException) { return (int)Result.SessionRejected; }
        catch (Exception) { return (int)Result.Unavailable; }
    }
}
