/*
 * Buffers audit entries in a bounded single-reader channel without ever blocking the writer,
 * counting each entry as accepted or dropped. A lifetime drop total feeds metrics, while a
 * separate pending count lets a consumer take the drops since its last report and add them back
 * with RestoreDropReport. All counters are changed with interlocked operations, so writers on
 * several threads can call these methods at the same time.
 */
using System.Threading.Channels;

namespace TorvoTia.LegacyApi.Host;

/// <summary>Bounded, fail-open queue shared by the read-audit destinations.</summary>
internal sealed class ReadAuditQueue
{
    private readonly Channel<ReadAuditEntry> pending;
    private long accepted;
    private long dropped;
    private long unreportedDrops;

    /// <summary>
    /// With FullMode Wait, TryWrite returns false on a full channel instead of evicting older
    /// entries, so the newest entry is the one lost.
    /// </summary>
    public ReadAuditQueue(int capacity) => pending = Channel.CreateBounded<ReadAuditEntry>(
        new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            AllowSynchronousContinuations = false
        });

    internal ChannelReader<ReadAuditEntry> Reader => pending.Reader;
    internal long Depth => Reader.Count;
    internal long Accepted => Volatile.Read(ref accepted);
    internal long Dropped => Volatile.Read(ref dropped);

    internal void TryWrite(ReadAuditEntry entry)
    {
        // Also returns false once Complete has been called, so late writes count as drops.
        if (pending.Writer.TryWrite(entry))
            Interlocked.Increment(ref accepted);
        else
            Drop();
    }

    internal void Complete() => pending.Writer.TryComplete();

    /// <summary>
    /// The count parameter lets a caller record several lost entries at once, for example a whole
    /// failed batch.
    /// </summary>
    internal void Drop(int count = 1)
    {
        Interlocked.Add(ref dropped, count);
        Interlocked.Add(ref unreportedDrops, count);
    }

    /// <summary>
    /// The swap to zero is atomic, so a concurrent Drop lands in either this report or the next
    /// one.
    /// </summary>
    internal long TakeDropReport() => Interlocked.Exchange(ref unreportedDrops, 0);
    internal void RestoreDropReport(long count) =>
        Interlocked.Add(ref unreportedDrops, count);
}
