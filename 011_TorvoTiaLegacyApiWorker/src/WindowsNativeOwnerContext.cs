using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TorvoTia.LegacyApi.Worker;

/// <summary>
/// Runs posted work on the thread that created it, the application's owner thread. On Windows a
/// message-only window wakes the application's own message loop, which runs the queue; elsewhere
/// the application drains the queue with Pump on that thread.
/// </summary>
public sealed partial class WindowsNativeOwnerContext : SynchronizationContext, IDisposable
{
    private const uint WakeMessage = 0x0400; // WM_USER
    [ThreadStatic] private static WindowsNativeOwnerContext? current;
    private static readonly ConcurrentDictionary<nint, WindowsNativeOwnerContext> windows = new();
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    private readonly nint window;

    public WindowsNativeOwnerContext()
    {
        if (OperatingSystem.IsWindows())
        {
            unsafe { window = CreateWindowExW(0, "STATIC", null, 0, 0, 0, 0, 0, -3 /* HWND_MESSAGE */, 0, 0, 0); }
            if (window == 0) throw new InvalidOperationException("The owner window could not be created.");
            unsafe { SetWindowLongPtrW(window, -4 /* GWLP_WNDPROC */, (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint>)&WindowProcedure); }
            windows[window] = this;
        }
        current = this;
    }

    /// <summary>The context created on this thread and not yet disposed, if any.</summary>
    public static WindowsNativeOwnerContext? ForCurrentThread => current;

    /// <summary>Throws InvalidOperationException once the context is disposed.</summary>
    public override void Post(SendOrPostCallback callback, object? state)
    {
        queue.Add((callback, state));
        if (OperatingSystem.IsWindows()) PostMessageW(window, WakeMessage, 0, 0);
    }

    /// <summary>Runs queued work on the calling owner thread until cancelled or disposed.</summary>
    public void Pump(CancellationToken cancellationToken)
    {
        try
        {
            foreach (var (callback, state) in queue.GetConsumingEnumerable(cancellationToken)) callback(state);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    private void RunQueued()
    {
        while (queue.TryTake(out var work)) work.Callback(work.State);
    }

    public void Dispose()
    {
        queue.CompleteAdding();
        if (OperatingSystem.IsWindows() && windows.TryRemove(window, out _)) DestroyWindow(window);
        if (current == this) current = null;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static nint WindowProcedure(nint window, uint message, nint wParam, nint lParam)
    {
        if (message == WakeMessage && windows.TryGetValue(window, out var context))
        {
            try { context.RunQueued(); } catch (Exception) { }
            return 0;
        }
        return DefWindowProcW(window, message, wParam, lParam);
    }

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CreateWindowExW(uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [LibraryImport("user32.dll")]
    private static partial nint SetWindowLongPtrW(nint window, int index, nint value);
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PostMessageW(nint window, uint message, nint wParam, nint lParam);
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyWindow(nint window);
    [LibraryImport("user32.dll")]
    private static partial nint DefWindowProcW(nint window, uint message, nint wParam, nint lParam);
}
