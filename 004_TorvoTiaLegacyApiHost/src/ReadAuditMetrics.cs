/*
 * Publishes read-audit health as observable instruments on one meter, so each value is read from
 * the queues and retention counters only when a metrics collection runs. Queue depth, accepted and
 * dropped counts produce one measurement per destination, tagged "logging" and, when a retention
 * object is supplied, also "retention". Retention adds batch outcome and expiration failure
 * counters only when it is present. Every tag value is a fixed string literal.
 */
using System.Diagnostics.Metrics;

namespace TorvoTia.LegacyApi.Host;

/// <summary>Read-audit outcome metrics; labels remain bounded by construction.</summary>
internal sealed class ReadAuditMetrics
{
    internal const string MeterName = "TorvoTia.LegacyApi.ReadAudit";

    public ReadAuditMetrics(IMeterFactory factory, ReadAuditLog logging,
        ReadAuditRetention? retention = null)
    {
        var meter = factory.Create(MeterName);
        // A gauge because depth rises and falls; it reports the channel's current item count at
        // collection time.
        meter.CreateObservableGauge("legacyapi.read.audit.queue.depth",
            () => Report(queue => queue.Depth), "{entry}");
        // Observable counters report the running totals held by the queue, not increments, so the
        // values passed in must only grow.
        meter.CreateObservableCounter("legacyapi.read.audit.entries.accepted",
            () => Report(queue => queue.Accepted), "{entry}");
        meter.CreateObservableCounter("legacyapi.read.audit.entries.dropped",
            () => Report(queue => queue.Dropped), "{entry}");
        if (retention is not null)
        {
            // One instrument yields two measurements split by an "outcome" tag rather than using
            // two instrument names.
            meter.CreateObservableCounter("legacyapi.read.audit.storage.batches",
                () => new Measurement<long>[]
                {
                    new(retention.BatchesSucceeded,
                        new KeyValuePair<string, object?>("outcome", "success")),
                    new(retention.BatchesFailed,
                        new KeyValuePair<string, object?>("outcome", "failure"))
                }, "{batch}");
            meter.CreateObservableCounter("legacyapi.read.audit.storage.expiration.failures",
                () => retention.ExpirationFailures, "{failure}");
        }

        // An iterator, so it runs again on every collection and samples each queue at that moment;
        // one selector serves all three queue instruments.
        IEnumerable<Measurement<long>> Report(Func<ReadAuditQueue, long> value)
        {
            yield return new(value(logging.Queue),
                new KeyValuePair<string, object?>("destination", "logging"));
            if (retention is not null)
                yield return new(value(retention.Queue),
                    new KeyValuePair<string, object?>("destination", "retention"));
        }
    }
}
