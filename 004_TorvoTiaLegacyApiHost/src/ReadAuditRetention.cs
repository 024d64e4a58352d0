/*
 * Buffers read audit entries in a bounded queue and writes them to segment storage from a single
 * background loop. Callers hand entries to TryWrite. The loop gathers them into a batch, which is
 * written when it reaches the segment batch size or when the 30-second timer ticks. Every 20th
 * tick the loop also expires old segments. Stopping the service completes the queue, so the loop
 * writes whatever remains and returns, while success, failure and expiration counters are updated
 * with interlocked operations and read volatilely from other threads.
 */
using System.ComponentModel;
using System.Threading.Channels;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class ReadAuditRetention(ReadAuditRetentionOptions options, TimeProvider clock, ILogger<ReadAuditRetention> logger) : BackgroundService
{
    internal static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);
    internal const int Capacity = 1024;
    /// <summary>
    /// With the 30-second flush interval, expiration runs about every ten minutes after the startup
    /// sweep.
    /// </summary>
    private const int TicksBetweenSweeps = 20;

    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal ReadAuditSegments Segments { get; } = new(options, clock);
    internal ReadAuditQueue Queue { get; } = new(Capacity);
    internal long BatchesSucceeded => Volatile.Read(ref batchesSucceeded);
    internal long BatchesFailed => Volatile.Read(ref batchesFailed);
    internal long ExpirationFailures => Volatile.Read(ref expirationFailures);
    private long batchesSucceeded;
    private long batchesFailed;
    private long expirationFailures;

    internal void TryWrite(ReadAuditEntry entry) => Queue.TryWrite(entry);

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await base.StartAsync(cancellationToken);
        // Returns once ExecuteAsync has finished its setup. If ExecuteAsync ends first, for
        // example by throwing, awaiting ExecuteTask rethrows that failure to the host. Cancelling
        // the start token makes WaitAsync throw instead.
        await Task.WhenAny(started.Task, ExecuteTask).WaitAsync(cancellationToken);
        if (!started.Task.IsCompleted) await ExecuteTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Completing the queue on stop is what ends the loop, since WaitToReadAsync yields false
        // once the completed queue is empty.
        using var registration = stoppingToken.Register(Queue.Complete);
        started.SetResult();
        using var timer = new PeriodicTimer(FlushInterval, clock);
        Task<bool> tick = timer.WaitForNextTickAsync().AsTask();
        var batch = new List<ReadAuditEntry>(ReadAuditSegments.BatchSize);
        var ticksSinceSweep = 0;
        // One sweep runs at startup, before any entries are read.
        if (!stoppingToken.IsCancellationRequested) Sweep(stoppingToken);
        Task<bool> submissions = Queue.Reader.WaitToReadAsync().AsTask();

        while (true)
        {
            await Task.WhenAny(tick, submissions);
            if (tick.IsCompleted)
            {
                // Awaiting observes a faulted tick; its boolean result is not used.
                await tick;
                Flush(batch);
                ReportDrops();
                if (++ticksSinceSweep == TicksBetweenSweeps)
                {
                    ticksSinceSweep = 0;
                    if (!stoppingToken.IsCancellationRequested) Sweep(stoppingToken);
                }
                tick = timer.WaitForNextTickAsync().AsTask();
            }

            // A tick and pending data can both be ready in one pass, so submissions is checked
            // after the tick branch rather than in an else.
            if (!submissions.IsCompleted) continue;
            if (await submissions)
            {
                // Takes at most one batch. Any entries left stay queued, and the next
                // WaitToReadAsync completes again straight away.
                while (batch.Count < ReadAuditSegments.BatchSize && Queue.Reader.TryRead(out var entry))
                    batch.Add(entry);
                if (batch.Count == ReadAuditSegments.BatchSize)
                {
                    Flush(batch);
                    ReportDrops();
                }
                submissions = Queue.Reader.WaitToReadAsync().AsTask();
            }
            else { Flush(batch); ReportDrops(); return; } // queue completed and drained
        }
    }

    private void Flush(List<ReadAuditEntry> batch)
    {
        // Timer ticks often find an empty batch, and then nothing is written or counted.
        if (batch.Count == 0) return;
        // Only storage exceptions are caught. Any other exception still clears the batch, then
        // escapes Flush and ends ExecuteAsync.
        try
        {
            Segments.Write(batch);
            Interlocked.Increment(ref batchesSucceeded);
        }
        // A failed batch is dropped (not retried).
        catch (Exception error) when (IsStorageFailure(error))
        {
            Interlocked.Increment(ref batchesFailed);
            Queue.Drop(batch.Count);
            try { LogWriteFailed(logger, batch.Count); } catch (Exception) { }
        }
        finally { batch.Clear(); }
    }

    private void Sweep(CancellationToken stoppingToken)
    {
        try
        {
            // Expire reports its failures as a count, which is logged only when nonzero.
            var failures = Segments.Expire(stoppingToken);
            if (failures != 0) LogExpirationFailures(failures);
        }
        // A storage failure here would otherwise end the writer loop — count it too.
        catch (Exception error) when (IsStorageFailure(error)) { LogExpirationFailures(1); }
    }

    private void LogExpirationFailures(int count)
    {
        // The counter rises by one per call whatever count is, so it counts failed sweeps rather
        // than individual failures.
        Interlocked.Increment(ref expirationFailures);
        try { LogExpirationFailed(logger, count); } catch (Exception) { }
    }

    private void ReportDrops()
    {
        var count = Queue.TakeDropReport();
        if (count == 0) return;
        try { LogDropped(logger, count); }
        // The count must survive a logger failure or it is lost for good.
        catch (Exception) { Queue.RestoreDropReport(count); }
    }

    /// <summary>
    /// Decides which exceptions Flush and Sweep absorb; all others propagate out of the writer
    /// loop.
    /// </summary>
    internal static bool IsStorageFailure(Exception error) => error is IOException
        or UnauthorizedAccessException or Win32Exception or NotSupportedException;

    [LoggerMessage(EventId = 1, EventName = "ReadAuditStorageWriteFailed", Level = LogLevel.Warning,
        Message = "Read audit storage could not persist a batch of {Count} entries")]
    private static partial void LogWriteFailed(ILogger logger, int count);

    [LoggerMessage(EventId = 2, EventName = "ReadAuditExpirationFailed", Level = LogLevel.Warning,
        Message = "Read audit storage encountered {Count} expiration failures")]
    private static partial void LogExpirationFailed(ILogger logger, int count);

    [LoggerMessage(EventId = 3, EventName = "ReadAuditStorageDropped", Level = LogLevel.Warning,
        Message = "Read audit storage dropped {Count} entries")]
    private static partial void LogDropped(ILogger logger, long count);
}
