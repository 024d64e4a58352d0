/*
 * Turns a generated XLSX result into a hashed report artifact and keeps at most one saved artifact
 * per run scope, each with a retention deadline. Capture checks the output in a fixed order. It
 * yields an artifact only when the output carries an identity for the plan's scope and the SHA-256
 * recomputed from the bytes matches the reported one. ReportArtifactStore then saves artifacts
 * first-writer-wins, reports a repeat save of identical data as already saved, and hides or
 * removes entries once the evaluation time reaches their deadline.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportArtifactDiagnostic(
    ReportArtifactIssue Issue,
    ReportDatasetXlsxDiagnostic? OutputDiagnostic = null);

public sealed record ReportArtifactCapture(
    ReportArtifact? Artifact,
    ReportArtifactDiagnostic? Diagnostic);

public sealed class ReportArtifact
{
    internal ReportArtifact(
        ReportRunScope scope,
        string engine,
        string outputFormat,
        DateTimeOffset? snapshotAtUtc,
        ImmutableArray<byte> content)
    {
        Scope = scope;
        Engine = engine;
        OutputFormat = outputFormat;
        SnapshotAtUtc = snapshotAtUtc;
        Content = content;
        // The hash is fixed here from the stored bytes, so Capture and Matches compare against the
        // actual content rather than a digest supplied by the caller.
        Sha256 = ComputeSha256(Content.AsSpan());
    }

    public ReportRunScope Scope { get; }
    public string Engine { get; }
    public string OutputFormat { get; }
    public DateTimeOffset? SnapshotAtUtc { get; }
    public ImmutableArray<byte> Content { get; }
    public string Sha256 { get; }

    public static ReportArtifactCapture Capture(
        ReportRunPlan plan,
        ReportDatasetXlsxResult? output)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (output is null)
            return new(null, new(ReportArtifactIssue.MissingOutput));
        if (output.Diagnostic is not null)
            return new(null, new(ReportArtifactIssue.OutputFailed, output.Diagnostic));
        if (output.Xlsx is not { Length: > 0 } content)
            return new(null, new(ReportArtifactIssue.MissingContent));
        // Output without a generated identity cannot be tied to a scope or checked against a hash,
        // so it is rejected before any artifact is built.
        if (output.GeneratedIdentity is not var (scope, snapshotAtUtc, sha256))
            return new(null, new(ReportArtifactIssue.UnboundOutput));
        if (scope != plan.Scope)
            return new(null, new(ReportArtifactIssue.ScopeMismatch));

        var artifact = new ReportArtifact(
            plan.Scope,
            plan.Output.Engine,
            plan.Output.OutputFormat,
            snapshotAtUtc,
            ImmutableArray.Create(content));
        // The artifact is returned only when the recomputed lowercase hex digest equals the digest
        // the generator reported; otherwise the bytes are discarded and a mismatch diagnostic is
        // returned instead.
        return artifact.Sha256 == sha256
            ? new(artifact, null)
            : new(null, new(ReportArtifactIssue.OutputContentMismatch));
    }

    internal static string ComputeSha256(ReadOnlySpan<byte> content)
        => Convert.ToHexStringLower(SHA256.HashData(content));
}

public sealed class SavedReportArtifact
{
    internal SavedReportArtifact(
        ReportArtifact artifact,
        DateTimeOffset retainUntilUtc)
    {
        Artifact = artifact;
        RetainUntilUtc = retainUntilUtc;
    }

    public ReportArtifact Artifact { get; }
    public DateTimeOffset RetainUntilUtc { get; }

    /// <summary>
    /// Two saves match only when the deadline, every metadata field, the hash and the content byte
    /// for byte all agree; Save uses this to tell a repeated save from a conflicting one.
    /// </summary>
    internal bool Matches(
        ReportArtifact candidate,
        DateTimeOffset retainUntilUtc)
        => RetainUntilUtc == retainUntilUtc
            && Artifact.Scope == candidate.Scope
            && Artifact.Engine == candidate.Engine
            && Artifact.OutputFormat == candidate.OutputFormat
            && Artifact.SnapshotAtUtc == candidate.SnapshotAtUtc
            && Artifact.Sha256 == candidate.Sha256
            && Artifact.Content.AsSpan().SequenceEqual(candidate.Content.AsSpan());
}

public sealed class ReportArtifactStore
{
    private readonly ConcurrentDictionary<ReportRunScope, SavedReportArtifact>
        _artifacts = new();

    public ReportArtifactSaveOutcome Save(
        ReportArtifact artifact,
        DateTimeOffset retainUntilUtc,
        DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // A deadline with any non-zero offset, such as +02:00, is refused even when it denotes a
        // future instant.
        if (retainUntilUtc.Offset != TimeSpan.Zero)
            return ReportArtifactSaveOutcome.InvalidRetentionDeadline;
        // A deadline equal to evaluatedAt already counts as expired, which matches Read hiding an
        // entry from that instant on.
        if (retainUntilUtc <= evaluatedAt)
            return ReportArtifactSaveOutcome.Expired;

        var saved = new SavedReportArtifact(artifact, retainUntilUtc);
        // GetOrAdd keeps the first value stored for the scope, and the reference check tells
        // whether this call's instance won. An expired entry that has not yet been removed still
        // occupies its scope and is compared against here.
        var winner = _artifacts.GetOrAdd(artifact.Scope, saved);
        if (ReferenceEquals(winner, saved))
            return ReportArtifactSaveOutcome.Saved;
        return winner.Matches(artifact, retainUntilUtc)
            ? ReportArtifactSaveOutcome.AlreadySaved
            : ReportArtifactSaveOutcome.Conflict;
    }

    public SavedReportArtifact? Read(
        ReportRunScope scope,
        DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Expired entries are hidden but left in place; only RemoveExpired deletes them.
        return _artifacts.TryGetValue(scope, out var saved)
            && evaluatedAt < saved.RetainUntilUtc
            ? saved
            : null;
    }

    public int RemoveExpired(DateTimeOffset evaluatedAt)
    {
        var removed = 0;
        foreach (var entry in _artifacts)
        {
            if (entry.Value.RetainUntilUtc <= evaluatedAt
                && _artifacts.TryRemove(entry))
                removed++;
        }
        return removed;
    }
}
