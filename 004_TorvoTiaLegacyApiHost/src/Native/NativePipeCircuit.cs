namespace TorvoTia.LegacyApi.Host.Native;

/// <summary>
/// Connect attempts to one binding's pipe. After a definite "listener missing" outcome, new
/// attempts fail at once as AdapterUnavailable until OpenInterval has passed; a connected attempt
/// closes the circuit again.
/// </summary>
internal sealed class NativePipeCircuit
{
    internal enum Outcome
    {
        Inconclusive,
        Connected,
        ListenerMissing
    }

    private static readonly TimeSpan OpenInterval = TimeSpan.FromSeconds(2);
    private readonly object gate = new();
    private long openUntil;

    internal long Enter()
    {
        lock (gate)
        {
            var now = Environment.TickCount64;
            if (now < openUntil)
                throw new TorvoTia.LegacyApi.Contracts.LegacyAdapterException(
                    TorvoTia.LegacyApi.Contracts.LegacyAdapterFailure.AdapterUnavailable);
            return now;
        }
    }

    internal void Complete(long attempt, Outcome outcome)
    {
        lock (gate)
        {
            if (outcome == Outcome.ListenerMissing)
                openUntil = Math.Max(openUntil, attempt + (long)OpenInterval.TotalMilliseconds);
            else if (outcome == Outcome.Connected)
                openUntil = 0;
        }
    }

    /// <summary>
    /// True when no listener exists for the pipe name, null when that cannot be told.
    /// </summary>
    internal static bool? IsListenerMissing(string pipeName)
    {
        try
        {
            // .NET serves a named pipe on Unix as a domain socket in the temp directory.
            return OperatingSystem.IsWindows()
                ? !Directory.GetFiles(@"\\.\pipe\").Contains(@"\\.\pipe\" + pipeName, StringComparer.OrdinalIgnoreCase)
                : !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
        }
        catch (IOException)
        {
            return null;
        }
    }
}
