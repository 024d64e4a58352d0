/*
 * Drives the job inspection command end to end. Two journals are built in memory through the
 * lifecycle's Apply calls. They are serialized to JSON files together with the heads the caller
 * pins, and passed to the command with an observation time. Each test reads the exit code, the
 * JSON on the output writer or the error text. Exit 0 carries per-job status, 1 a head that
 * differs from its journal, and 2 a time argument the command will not accept. All timing starts
 * from the fixed T0, so the observation instant alone decides between running and stalled.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.JobInspection;

namespace LegacyApi.JobInspection.Tests;

public sealed class JobInspectionTests : IDisposable
{
    /// <summary>
    /// Fixed UTC start; the running job's lease runs to T0 + 2h (11:00), so observing at 10:00
    /// gives running and observing at exactly 11:00 gives stalled.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private static readonly string Sha = new('a', 64);
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temporary directory, which
    /// Dispose removes recursively.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("job-inspection-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    // One job holds a live lease after one batch; the other ran all its rows and finished.
    private static JobReceiptJournal[] Journals()
    {
        var running = new JobReceiptLifecycle(Guid.Parse("11111111-1111-1111-1111-111111111111"), 10);
        Apply(running, 0, new JobAction.Enqueue(new("orders", "r1", Sha, 10)), T0);
        Apply(running, 1, new JobAction.Start(JobCheckpoint.Initial, T0.AddHours(2)), T0.AddMinutes(1));
        Apply(running, 2, Batch(2, 0, 4), T0.AddMinutes(2));

        var finished = new JobReceiptLifecycle(Guid.Parse("22222222-2222-2222-2222-222222222222"), 10);
        Apply(finished, 0, new JobAction.Enqueue(new("orders", "r1", Sha, 3)), T0);
        Apply(finished, 1, new JobAction.Start(JobCheckpoint.Initial, T0.AddHours(1)), T0.AddMinutes(1));
        Apply(finished, 2, Batch(2, 0, 3), T0.AddMinutes(2));
        // Finish reuses fence 2 from the batch and ends at checkpoint (3, "c3"), the same point
        // the batch reached, after all three enqueued rows.
        Apply(finished, 3, new JobAction.Finish(2, new(3, "c3")), T0.AddMinutes(3));
        return [running.Capture(), finished.Capture()];
    }

    /// <summary>
    /// The starting cursor is null only at row 0, otherwise "c" + from, and the row count is
    /// through - from. Batch(2, 0, 4) gives (0, null) to (4, "c4") with 4 rows, which the first
    /// test reads back as processedRows.
    /// </summary>
    private static JobAction.Advance Batch(long fence, long from, long through) =>
        new(fence, new(Guid.NewGuid(), new(from, from == 0 ? null : "c" + from),
            new(through, "c" + through), through - from, []));

    /// <summary>
    /// Targets the job's own id with key "k" + revision and fails the test unless the change is
    /// Applied; callers pass revisions 0, 1, 2, 3 in order.
    /// </summary>
    private static void Apply(JobReceiptLifecycle job, long revision, JobAction action, DateTimeOffset at) =>
        Assert.Equal(JobChangeStatus.Applied,
            job.Apply(new(job.Capture().Head.JobId, revision, "k" + revision, action), at).Status);

    private (int Exit, string Output, string Errors) Run(
        JobReceiptJournal[] journals, JobJournalHead[] heads, string observedAt)
    {
        // Both inputs go to fixed names in the test's directory, so a later Run in the same test
        // would overwrite them.
        var journalsPath = Path.Combine(directory, "journals.json");
        var headsPath = Path.Combine(directory, "expected-heads.json");
        File.WriteAllText(journalsPath, JsonSerializer.Serialize(journals));
        File.WriteAllText(headsPath, JsonSerializer.Serialize(heads));
        using var output = new StringWriter();
        using var errors = new StringWriter();
        var exit = JobInspectionCommand.Run([journalsPath, headsPath, observedAt], output, errors);
        return (exit, output.ToString(), errors.ToString());
    }

    [Fact]
    public void Inspect_reports_each_pinned_job_status_with_progress()
    {
        var journals = Journals();
        // Pinning each journal's own head lets the head check pass, so the status logic alone
        // decides the output.
        var (exit, output, _) = Run(journals, [.. journals.Select(journal => journal.Head)],
            "2026-12-01T10:00:00Z");

        Assert.Equal(0, exit);
        var jobs = JsonDocument.Parse(output).RootElement.GetProperty("jobs");
        Assert.Equal("running", jobs[0].GetProperty("status").GetString());
        Assert.Equal(4, jobs[0].GetProperty("lastProvenProgress").GetProperty("processedRows").GetInt64());
        Assert.Equal("completed", jobs[1].GetProperty("status").GetString());
        Assert.Equal("succeeded", jobs[1].GetProperty("recordedState").GetString());
    }

    [Fact]
    public void Lease_expired_at_the_observation_instant_is_stalled()
    {
        var journals = Journals();
        var (exit, output, _) = Run(journals, [.. journals.Select(journal => journal.Head)],
            "2026-12-01T11:00:00Z");

        Assert.Equal(0, exit);
        Assert.Equal("stalled",
            JsonDocument.Parse(output).RootElement.GetProperty("jobs")[0].GetProperty("status").GetString());
    }

    [Fact]
    public void A_journal_that_differs_from_its_pinned_head_exits_1()
    {
        var journals = Journals();
        var heads = journals.Select(journal => journal.Head).ToArray();
        // Only the second head's digest changes, and that one difference is expected to stop the
        // command with exit 1 and HEAD_MISMATCH.
        heads[1] = heads[1] with { Sha256 = new string('0', 64) };

        var (exit, _, errors) = Run(journals, heads, "2026-12-01T10:00:00Z");

        Assert.Equal(1, exit);
        Assert.StartsWith("HEAD_MISMATCH", errors);
    }

    [Theory]
    [InlineData("2026-12-01T10:00:00+02:00")]
    [InlineData("yesterday")]
    public void A_time_that_is_not_explicit_utc_prints_the_usage_and_exits_2(string observedAt)
    {
        // No journals or heads are needed; these time strings alone must give exit 2 and the usage
        // text: one carries a +02:00 offset, the other is not a time.
        var (exit, _, errors) = Run([], [], observedAt);

        Assert.Equal(2, exit);
        Assert.StartsWith("Usage: LegacyApi.JobInspection", errors);
    }
}
