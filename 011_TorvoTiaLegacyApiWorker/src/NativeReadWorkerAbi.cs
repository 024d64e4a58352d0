/*
 * Exports C-callable entry points that let native code open read workers on named pipes, register
 * per-session handles, invalidate or retire them, and stop workers. Open checks its versioned
 * arguments, builds a Worker whose pipe listener starts at once, and files it under a
 * thread-static Owner, so later calls on that thread find the worker by its numeric id. Retire and
 * Stop never block: they return Pending until the async dispose or shutdown finishes, and a repeat
 * call checks again. Workers opened at the guarded ABI version are also kept in a process-wide
 * map, so InvalidateV2 can reach them from any thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

[SupportedOSPlatform("windows")]
public static partial class NativeReadWorkerAbi
{
    /// <summary>
    /// In bytes, this is both the exact length of a registration handle and the upper limit for a
    /// database name.
    /// </summary>
    private const int HandleLength = 64;
    /// <summary>
    /// These are the numeric codes returned across the native boundary. Open, Invalidate, Retire
    /// and Stop catch exceptions and map them to InvalidArgument or Unavailable, so no exception
    /// escapes into native code.
    /// </summary>
    private enum Result { Ok = 0, Pending = 1, InvalidArgument = 2, Incompatible = 3, UnknownWorker = 4, Busy = 5, SessionRejected = 6, UnsupportedDatabase = 7, Unavailable = 8 }
    /// <summary>
    /// Shared by all threads and advanced with Interlocked.Increment, so ids are unique across the
    /// process and start at 1. A 0 in *workerId after Open therefore means no worker was opened.
    /// </summary>
    private static long nextWorkerId;
    /// <summary>
    /// Each native thread has its own Owner. Calls other than InvalidateV2 look workers up here, so
    /// they must come from the thread that opened the worker or they get UnknownWorker.
    /// </summary>
    [ThreadStatic] private static Owner? currentOwner;
    private sealed class Owner : IDisposable
    {
        /// <summary>
        /// Both initializers read the calling thread's existing context. If the thread has none, a
        /// new context is created and this owner disposes it; otherwise the context is left to
        /// whoever created it.
        /// </summary>
        private readonly bool ownsDispatcher = WindowsNativeOwnerContext.ForCurrentThread is null;
        public WindowsNativeOwnerContext Dispatcher { get; } = WindowsNativeOwnerContext.ForCurrentThread ?? new();
        /// <summary>
        /// While this is true, Open and Find return Busy for this thread.
        /// </summary>
        public bool Registering { get; set; }
        public Dictionary<ulong, Worker> Workers { get; } = [];
        public void Dispose() { if (ownsDispatcher) Dispatcher.Dispose(); }
    }

    private sealed class Worker
    {
        /// <summary>
        /// Property initializers run before this body, so Sessions already exists when the pipe
        /// receives it. The listener starts immediately and runs until Stopping is cancelled.
        /// </summary>
        public Worker(string pipeName, string database, NativeReadSessionAdapter.VersionBinding versions, NativeReadAbiSession.NativeTarget? target, uint? requiredReadAbiVersion)
        {
            Database = database;
            Versions = versions;
            Target = target;
            RequiredReadAbiVersion = requiredReadAbiVersion;
            var pipe = new WindowsNativeReadPipe(pipeName, database, Sessions);
            Stopping = new();
            Listener = pipe.RunAsync(Stopping.Token);
        }
        public NativeWorkerSessions Sessions { get; } = new(null);
        public string Database { get; }
        public NativeReadSessionAdapter.VersionBinding Versions { get; }
        public NativeReadAbiSession.NativeTarget? Target { get; }
        public uint? RequiredReadAbiVersion { get; }
        public CancellationTokenSource Stopping { get; }
        public Task Listener { get; }
        public Task? Shutdown { get; set; }
        /// <summary>
        /// Keyed by the 64-byte handle decoded as Latin-1 and compared ordinally. The dictionary is
        /// concurrent because InvalidateV2 can reach it from a thread other than the owner's.
        /// </summary>
        public ConcurrentDictionary<string, NativeWorkerSessions.Registration> Registrations { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Disposes every registration, cancels the listener and waits for the listener task, all
        /// at once. The combined task faults if any part faults, and StopV1 reads that exception.
        /// </summary>
        public Task StopAsync()
        {
            var wait = new List<Task>(Registrations.Count + 2);
            foreach (var registration in Registrations.Values) wait.Add(registration.DisposeAsync().AsTask());
            wait.Add(Stopping.CancelAsync());
            wait.Add(Listener);
            return Task.WhenAll(wait);
        }
    }
    /// <summary>
    /// Each OpenVn fixes the expected version n and passes zero or null for fields that version
    /// lacks. Open returns Incompatible if the version argument is not n.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV1(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, ulong* workerId) => Open(version, 1, database, databaseLength, pipeName, pipeNameLength, 0, null, 0, null, 0, null, 0, workerId);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV2(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseMajor, byte* adapterVersion, uint adapterVersionLength, ulong* workerId) => Open(version, 2, database, databaseLength, pipeName, pipeNameLength, databaseMajor, adapterVersion, adapterVersionLength, null, 0, null, 0, workerId);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV3(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseMajor, byte* adapterVersion, uint adapterVersionLength, byte* server, uint serverLength, byte* catalog, uint catalogLength, ulong* workerId) => Open(version, 3, database, databaseLength, pipeName, pipeNameLength, databaseMajor, adapterVersion, adapterVersionLength, server, serverLength, catalog, catalogLength, workerId);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV4(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseRevision, byte* adapterVersion, uint adapterVersionLength, byte* server, uint serverLength, byte* catalog, uint catalogLength, ulong* workerId) => Open(version, 4, database, databaseLength, pipeName, pipeNameLength, databaseRevision, adapterVersion, adapterVersionLength, server, serverLength, catalog, catalogLength, workerId);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV5(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseRevision, byte* adapterVersion, uint adapterVersionLength, byte* server, uint serverLength, byte* catalog, uint catalogLength, ulong* workerId) => Open(version, 5, database, databaseLength, pipeName, pipeNameLength, databaseRevision, adapterVersion, adapterVersionLength, server, serverLength, catalog, catalogLength, workerId);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int OpenV6(uint version, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseRevision, byte* adapterVersion, uint adapterVersionLength, byte* server, uint serverLength, byte* catalog, uint catalogLength, ulong* workerId) => Open(version, 6, database, databaseLength, pipeName, pipeNameLength, databaseRevision, adapterVersion, adapterVersionLength, server, serverLength, catalog, catalogLength, workerId);
    private static unsafe int Open(uint version, uint expectedVersion, byte* database, uint databaseLength, byte* pipeName, uint pipeNameLength, uint databaseVersion, byte* adapterVersion, uint adapterVersionLength, byte* server, uint serverLength, byte* catalog, uint catalogLength, ulong* workerId)
    {
        // Only the null check comes before *workerId is cleared, so every later failure leaves 0
        // there.
        if (workerId is null) return (int)Result.InvalidArgument;
        *workerId = 0;
        if (version != expectedVersion) return (int)Result.Incompatible;
        try
        {
            // The database name is a local name of at most 64 bytes. The pipe name may be up to
            // 128 bytes.
            var db = ReadName(database, databaseLength, HandleLength);
            var pipe = ReadName(pipeName, pipeNameLength, 128);
            if (db is null || pipe is null) return (int)Result.InvalidArgument;
            uint? databaseRevision = null;
            // From version 4 on, databaseVersion is a full revision. It is checked as a revision
            // and carried into the target.
            if (expectedVersion >= 4)
            {
                if (!NativeReadAbiSession.IsDatabaseRevision(databaseVersion)) return (int)Result.UnsupportedDatabase;
                databaseRevision = databaseVersion;
            }
            NativeReadSessionAdapter.VersionBinding? versions = null;
            if (expectedVersion >= 2)
            {
                // A revision is reduced to its major by integer division; for example, revision
                // 12003 gives major 12. Before version 4 the value is already a major. The major
                // must be a defined LegacyDatabaseVersion member.
                var databaseMajor = databaseRevision is null ? databaseVersion : databaseVersion / 1000;
                if (!Enum.IsDefined((LegacyDatabaseVersion)(int)databaseMajor)) return (int)Result.UnsupportedDatabase;
                // The adapter version must be 1 byte to 4 MiB of strict UTF-8 with no leading or
                // trailing whitespace. Invalid UTF-8 throws DecoderFallbackException, which is an
                // ArgumentException, so the catch below turns it into InvalidArgument.
                if (adapterVersion is null || adapterVersionLength is 0 or > 4 * 1024 * 1024) return (int)Result.InvalidArgument;
                var adapter = StrictUtf8.GetString(new ReadOnlySpan<byte>(adapterVersion, checked((int)adapterVersionLength)));
                if (string.IsNullOrWhiteSpace(adapter) || adapter.Trim() != adapter) return (int)Result.InvalidArgument;
                versions = new((LegacyDatabaseVersion)(int)databaseMajor, adapter);
            }
            NativeReadAbiSession.NativeTarget? target = null;
            if (expectedVersion >= 3)
            {
                var targetServer = ReadTargetName(server, serverLength);
                var targetCatalog = ReadTargetName(catalog, catalogLength);
                if (targetServer is null || targetCatalog is null) return (int)Result.InvalidArgument;
                target = new(targetServer, targetCatalog, databaseRevision);
            }
            var owner = currentOwner;
            // A thread that is in the middle of a registration cannot open another worker.
            // Otherwise the thread's existing owner is reused, or a fresh one is made but not yet
            // stored.
            if (owner?.Registering == true) return (int)Result.Busy;
            owner ??= new();
            // The finally disposes an owner that still has no workers, such as a freshly made
            // owner whose worker could not start.
            try
            {
                // RequiredReadAbiVersion is the ABI version itself from version 3 up, and null
                // below it.
                var worker = new Worker(pipe, db, versions!, target, expectedVersion >= 3 ? expectedVersion : null);
                // A listener that has already finished failed during startup. Its exception is
                // read so it is not left unobserved, and the worker is dropped with Unavailable.
                if (worker.Listener.IsCompleted) { _ = worker.Listener.Exception; worker.Stopping.Dispose(); return (int)Result.Unavailable; }
                var id = (ulong)Interlocked.Increment(ref nextWorkerId);
                owner.Workers.Add(id, worker);
                if (worker.RequiredReadAbiVersion == NativeReadAbiSession.GuardedAbi) guardedWorkers[id] = worker;
                // The owner becomes the thread's current one only after a worker is added, so a
                // failed first Open leaves the thread without an owner.
                currentOwner = owner;
                *workerId = id;
                return (int)Result.Ok;
            }
            finally { if (owner.Workers.Count == 0) owner.Dispose(); }
        }
        catch (ArgumentException) { return (int)Result.InvalidArgument; }
        catch (Exception) { return (int)Result.Unavailable; }
    }
    /// <summary>
    /// Both versions forward to Register. Only V2 passes an observer context and an attach
    /// callback, and sets the flag saying they are present.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int RegisterV1(ulong workerId, uint readAbiVersion, nint context, nint exchange, long expiresAtUnixSeconds, byte* handle, uint handleCapacity) => Register(workerId, readAbiVersion, context, exchange, expiresAtUnixSeconds, handle, handleCapacity, false, 0, 0);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe int RegisterV2(ulong workerId, uint readAbiVersion, nint context, nint exchange, long expiresAtUnixSeconds, byte* handle, uint handleCapacity, nint observerContext, nint attachObserver) => Register(workerId, readAbiVersion, context, exchange, expiresAtUnixSeconds, handle, handleCapacity, true, observerContext, attachObserver);

    /// <summary>
    /// Resolves the worker through the calling thread's owner, so this works only on the thread
    /// that opened the worker.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int InvalidateV1(ulong workerId, byte* handle, uint handleLength)
    {
        try
        {
            if (currentOwner?.Workers.TryGetValue(workerId, out var worker) != true) return (int)Result.UnknownWorker;
            return (int)Invalidate(worker, handle, handleLength);
        }
        catch (Exception) { return (int)Result.Unavailable; }
    }
    /// <summary>
    /// Looks the worker up in the process-wide guarded map, so any thread may call this. It finds
    /// only workers opened at the guarded ABI version.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int InvalidateV2(ulong workerId, byte* handle, uint handleLength)
    {
        try
        {
            return guardedWorkers.TryGetValue(workerId, out var worker) ? (int)Invalidate(worker, handle, handleLength) : (int)Result.UnknownWorker;
        }
        catch (Exception) { return (int)Result.Unavailable; }
    }
    /// <summary>
    /// The handle must be exactly 64 bytes and match a live registration. An unknown handle returns
    /// InvalidArgument, not UnknownWorker. The registration stays in the map after it is
    /// invalidated.
    /// </summary>
    private static unsafe Result Invalidate(Worker worker, byte* handle, uint handleLength)
    {
        if (handle is null || handleLength != HandleLength) return Result.InvalidArgument;
        var name = ReadName(handle, handleLength, HandleLength);
        if (name is null || !worker.Registrations.TryGetValue(name, out var registration)) return Result.InvalidArgument;
        registration.InvalidateNative();
        return Result.Ok;
    }
    /// <summary>
    /// Retiring is polled. Each call starts DisposeAsync, and the handle is removed only once the
    /// dispose has completed successfully. A pending or faulted dispose returns Pending and leaves
    /// the entry in place.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static unsafe int RetireV1(ulong workerId, byte* handle, uint handleLength)
    {
        try
        {
            var find = Find(workerId, out var owner, out var worker);
            if (find != Result.Ok) return (int)find;
            if (handle is null || handleLength != HandleLength) return (int)Result.InvalidArgument;
            var name = ReadName(handle, handleLength, HandleLength);
            if (name is null || !worker!.Registrations.TryGetValue(name, out var registration)) return (int)Result.InvalidArgument;
            var dispose = registration.DisposeAsync();
            if (!dispose.IsCompletedSuccessfully) return (int)Result.Pending;
            worker.Registrations.TryRemove(name, out _);
            return (int)Result.Ok;
        }
        catch (Exception) { return (int)Result.Unavailable; }
    }
    /// <summary>
    /// Shutdown is created once and stored, so repeated calls poll the same StopAsync task and
    /// return Pending until it completes. Any shutdown exception is read and then ignored, and the
    /// worker is removed from the guarded map and from its owner.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])] public static int StopV1(ulong workerId)
    {
        try
        {
            var find = Find(workerId, out var owner, out var worker);
            if (find != Result.Ok) return (int)find;
            worker!.Shutdown ??= worker.StopAsync();
            if (!worker.Shutdown.IsCompleted) return (int)Result.Pending;
            _ = worker.Shutdown.Exception;
            // Counted before the removal below, so 1 means this is the owner's last worker and its
            // dispatcher is released.
            if (owner!.Workers.Count == 1) owner.Dispose();
            if (worker.RequiredReadAbiVersion == NativeReadAbiSession.GuardedAbi) guardedWorkers.TryRemove(workerId, out _);
            worker.Stopping.Dispose();
            worker.Registrations.Clear();
            owner.Workers.Remove(workerId);
            // Once the owner is empty, the thread's slot is cleared, so the next Open on this
            // thread builds a fresh owner.
            if (owner.Workers.Count == 0) currentOwner = null;
            return (int)Result.Ok;
        }
        catch (Exception) { return (int)Result.Unavailable; }
    }
    /// <summary>
    /// Searches only the calling thread's owner. A known worker is still refused with Busy while
    /// that thread is registering.
    /// </summary>
    private static Result Find(ulong id, out Owner? owner, out Worker? worker)
    {
        owner = currentOwner;
        worker = null;
        if (owner is null || !owner.Workers.TryGetValue(id, out worker)) return Result.UnknownWorker;
        return owner.Registering ? Result.Busy : Result.Ok;
    }
    /// <summary>
    /// Holds only workers whose RequiredReadAbiVersion equals GuardedAbi. Open adds them and StopV1
    /// removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, Worker> guardedWorkers = [];
    /// <summary>
    /// Emits no byte order mark, and throwOnInvalidBytes is true, so malformed input raises an
    /// exception instead of producing replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Latin-1 maps each byte to one char, so the string length equals the byte length and the
    /// limit applies to both. The text must also pass IsLocalName.
    /// </summary>
    private static unsafe string? ReadName(byte* bytes, uint length, int maximumLength)
    {
        if (bytes is null || length == 0 || length > maximumLength) return null;
        var value = Encoding.Latin1.GetString(new ReadOnlySpan<byte>(bytes, checked((int)length)));
        return NativeWorkerProtocol.IsLocalName(value, maximumLength) ? value : null;
    }
    /// <summary>
    /// Target names allow up to 1024 bytes of strict UTF-8. Invalid bytes throw and reach Open's
    /// ArgumentException handler, and valid text must still pass IsTargetName.
    /// </summary>
    private static unsafe string? ReadTargetName(byte* bytes, uint length)
    {
        if (bytes is null || length is 0 or > 1024) return null;
        var value = StrictUtf8.GetString(new ReadOnlySpan<byte>(bytes, checked((int)length)));
        return NativeReadPayload.IsTargetName(value) ? value : null;
    }
}
