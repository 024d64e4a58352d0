// STAND-IN for the native legacy database application, which loads the Worker (011) in-process.
// That application can't be had here. This program plays its part and no more: it calls the
// Worker's exports as the application does (OpenV6, RegisterV2 with its own exchange callback,
// Retire/Stop on exit), pumps its owner thread, and answers each exchange operation from a JSON
// data file (stubs/LegacyApplication/sample-data.json shows the form). It prints the session handle.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvoTia.LegacyApi.Worker;

namespace TorvoTia.LegacyApi.Stubs;

internal static unsafe class LegacyApplication
{
    private static LegacyData data = null!;
    private static byte[] reply = [];
    private static GCHandle replyHandle;

    private static int Main(string[] args)
    {
        if (args is not [var path])
        {
            Console.Error.WriteLine("Usage: LegacyApplication <data.json>");
            return 2;
        }
        data = new LegacyData(JsonNode.Parse(File.ReadAllText(path))!.AsObject());
        var root = data.Root;
        ulong worker;
        int status;
        fixed (byte* database = Encoding.ASCII.GetBytes((string)root["database"]!))
        fixed (byte* pipe = Encoding.ASCII.GetBytes((string)root["pipeName"]!))
        fixed (byte* adapter = Encoding.UTF8.GetBytes((string)root["descriptor"]!["adapterVersion"]!))
        fixed (byte* server = Encoding.UTF8.GetBytes((string)root["server"]!))
        fixed (byte* catalog = Encoding.UTF8.GetBytes((string)root["catalog"]!))
        {
            delegate* unmanaged[Cdecl]<uint, byte*, uint, byte*, uint, uint, byte*, uint, byte*, uint, byte*, uint, ulong*, int> open = &NativeReadWorkerAbi.OpenV6;
            status = open(6, database, (uint)((string)root["database"]!).Length, pipe, (uint)((string)root["pipeName"]!).Length,
                (uint)root["databaseRevision"]!, adapter, (uint)Encoding.UTF8.GetByteCount((string)root["descriptor"]!["adapterVersion"]!),
                server, (uint)Encoding.UTF8.GetByteCount((string)root["server"]!), catalog, (uint)Encoding.UTF8.GetByteCount((string)root["catalog"]!), &worker);
        }
        if (status != 0) { Console.Error.WriteLine($"OpenV6 failed: {status}"); return 1; }
        var handle = new byte[64];
        delegate* unmanaged[Cdecl]<ulong, uint, nint, nint, long, byte*, uint, nint, nint, int> register = &NativeReadWorkerAbi.RegisterV2;
        var expires = DateTimeOffset.UtcNow.AddMinutes((double?)root["sessionMinutes"] ?? 480).ToUnixTimeSeconds();
        fixed (byte* buffer = handle)
            status = register(worker, 6, 1, (nint)(delegate* unmanaged[Cdecl]<nint, uint, int, byte*, uint, byte**, uint*, uint*, int>)&Exchange,
                expires, buffer, 64, 1, (nint)(delegate* unmanaged[Cdecl]<nint, nint, int>)&AttachObserver);
        if (status != 0) { Console.Error.WriteLine($"RegisterV2 failed: {status}"); return 1; }
        Console.WriteLine(Encoding.ASCII.GetString(handle));
        Console.Out.Flush();

        var stop = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Cancel(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
        var owner = WindowsNativeOwnerContext.ForCurrentThread!;
        owner.Pump(stop.Token);

        delegate* unmanaged[Cdecl]<ulong, byte*, uint, int> retire = &NativeReadWorkerAbi.RetireV1;
        delegate* unmanaged[Cdecl]<ulong, int> stopWorker = &NativeReadWorkerAbi.StopV1;
        fixed (byte* buffer = handle)
            while (retire(worker, buffer, 64) == 1) PumpBriefly(owner);
        while (stopWorker(worker) == 1) PumpBriefly(owner);
        return 0;
    }

    private static void PumpBriefly(WindowsNativeOwnerContext owner)
    {
        using var brief = new CancellationTokenSource(50);
        owner.Pump(brief.Token);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int AttachObserver(nint observerContext, nint sessionContext) => 0;

    /// <summary>
    /// The exchange callback: operation 1 Describe, 2 ReadClass, 3 Query, 4 InspectTarget,
    /// 5 ReadClassTree; status 2 answers a class id the data file lacks. The reply stays valid until the next call. Generation is always 1: this
    /// application never reconnects.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Exchange(nint context, uint operation, int classId, byte* request, uint requestLength,
        byte** replyBytes, uint* replyLength, uint* generation)
    {
        try
        {
            var body = new ReadOnlySpan<byte>(request, (int)requestLength).ToArray();
            JsonNode? answer = operation switch
            {
                1 => data.Root["descriptor"]!.DeepClone(),
                2 => data.ReadClass(classId),
                3 => data.Query(classId, JsonNode.Parse(body)!.AsObject()),
                4 => new JsonArray((string)data.Root["server"]!, (string)data.Root["catalog"]!, (uint)data.Root["databaseRevision"]!),
                5 => data.Root["classTree"]!.DeepClone(),
                _ => null
            };
            if (answer is null) return 1;
            if (replyHandle.IsAllocated) replyHandle.Free();
            reply = Encoding.UTF8.GetBytes(answer.ToJsonString());
            replyHandle = GCHandle.Alloc(reply, GCHandleType.Pinned);
            *replyBytes = (byte*)replyHandle.AddrOfPinnedObject();
            *replyLength = (uint)reply.Length;
            *generation = 1;
            return 0;
        }
        catch (KeyNotFoundException)
        {
            return 2;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"exchange {operation} failed: {error.Message}");
            return 1;
        }
    }
}
