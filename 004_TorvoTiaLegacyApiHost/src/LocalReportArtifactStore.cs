/*
 * Stores report artifacts and preview page sets as single package files in a private directory,
 * naming each file after a SHA-256 digest of its run scope. Save and SavePreview validate their
 * input and serialize a JSON manifest. Each writes a 36-byte header, the manifest and the content
 * bytes into a uniquely named pending file, flushes it, and publishes it under the scope-derived
 * name without replacing an existing file. When a package for the scope already exists, or appears
 * during publishing, the stored manifest is compared with the candidate and a replay outcome is
 * returned instead of overwriting. Read, ListPreview and ReadPreviewPage validate their arguments
 * before the package lookup.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalReportArtifactStore : IDisposable
{
    private const int Version = 1;
    /// <summary>
    /// 4 bytes of little-endian manifest length plus a 32-byte SHA-256 digest of the manifest: 4 +
    /// 32 = 36.
    /// </summary>
    private const int HeaderLength = 36;
    /// <summary>
    /// 512 * 1024 = 524,288 bytes; a larger serialized artifact manifest is reported as
    /// InvalidContract before anything is written.
    /// </summary>
    private const int MaxManifestBytes = 512 * 1024;
    private readonly ReadAuditDirectory directory;
    private const int PreviewVersion = 1;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes; this caps the preview manifest and is also the length
    /// limit passed when checking dataset ids.
    /// </summary>
    private const int MaxPreviewManifestBytes = 8 * 1024 * 1024;

    public LocalReportArtifactStore(string privateDirectory)
    {
        // The opened directory belongs to this store until Dispose releases it.
        directory = ReadAuditDirectory.Open(privateDirectory);
    }

    internal ReportArtifactSaveOutcome Save(
        ReportArtifact artifact,
        DateTimeOffset retainUntilUtc,
        DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // A retention time with a nonzero offset, such as +02:00, yields Unavailable rather than
        // InvalidContract, and this check runs before the expiry test.
        if (retainUntilUtc.Offset != TimeSpan.Zero)
        {
            return ReportArtifactSaveOutcome.Unavailable;
        }

        // Equality counts as expired: a retention time equal to evaluatedAt returns Expired.
        if (retainUntilUtc <= evaluatedAt)
        {
            return ReportArtifactSaveOutcome.Expired;
        }

        // The snapshot must be UTC, non-default and not later than evaluatedAt. The content digest
        // is recomputed as lowercase hex and compared ordinally, so an uppercase Sha256 on the
        // artifact fails here.
        if (!IsValidScope(artifact.Scope)
            || !IsOutputToken(artifact.Engine)
            || !IsOutputToken(artifact.OutputFormat)
            || artifact.SnapshotAtUtc is not { } snapshotAtUtc
            || !IsSnapshotInstant(snapshotAtUtc)
            || snapshotAtUtc > evaluatedAt
            || artifact.Content.IsDefaultOrEmpty
            || Digest(artifact.Content.AsSpan()) != artifact.Sha256)
        {
            return ReportArtifactSaveOutcome.InvalidContract;
        }

        var package = PackageName(artifact.Scope);
        // A package already published for this scope ends the call with a replay comparison, so an
        // existing file is never rewritten.
        var existing = ReadPublished(package, artifact.Scope, null);
        if (existing is not null)
        {
            return ReplayOutcome(existing, artifact, retainUntilUtc);
        }

        var manifest = new Manifest(
            Version,
            artifact.Scope,
            artifact.Engine,
            artifact.OutputFormat,
            snapshotAtUtc,
            retainUntilUtc,
            artifact.Content.Length,
            artifact.Sha256);
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        if (manifestBytes.Length > MaxManifestBytes)
        {
            return ReportArtifactSaveOutcome.InvalidContract;
        }

        // Header layout: bytes 0–3 hold the manifest length, and bytes 4–35 hold the SHA-256 of
        // the manifest bytes.
        Span<byte> header = stackalloc byte[HeaderLength];
        BinaryPrimitives.WriteInt32LittleEndian(header, manifestBytes.Length);
        SHA256.HashData(manifestBytes, header[4..]);

        // A random pending name lets concurrent saves of the same scope each write their own file;
        // they contend only at the publish step.
        var pending = $"legacyapi-report-v1-{Guid.NewGuid():N}.pending";
        using var stream = directory.CreatePendingPackage(pending, FileShare.Read);
        // failed stays true on every exit except a successful publish. The finally block therefore
        // deletes the pending file after exceptions and after replay returns alike.
        var failed = true;
        try
        {
            stream.Write(header);
            stream.Write(manifestBytes);
            stream.Write(artifact.Content.AsSpan());
            // The bytes are flushed to disk before the package becomes visible under its final
            // name.
            stream.Flush(flushToDisk: true);
            try
            {
                ReadAuditDirectory.PublishPackage(stream.SafeFileHandle, package, replaceExisting: false);
            }
            catch (Win32Exception)
            {
                // A Win32Exception from publishing is treated as a possible lost race. If a
                // package now exists, its comparison decides the outcome; otherwise the original
                // exception is rethrown.
                var published = ReadPublished(package, artifact.Scope, null);
                if (published is null)
                {
                    throw;
                }

                return ReplayOutcome(published, artifact, retainUntilUtc);
            }

            failed = false;
            return ReportArtifactSaveOutcome.Saved;
        }
        finally
        {
            if (failed)
            {
                ReadAuditDirectory.Delete(stream.SafeFileHandle);
            }
        }
    }

    internal SavedReportArtifact? Read(ReportRunScope scope, DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Invalid scopes throw here, while a missing package comes back as null from the lookup.
        if (!IsValidScope(scope))
        {
            throw new ArgumentException("Invalid report run scope.", nameof(scope));
        }

        return ReadPublished(PackageName(scope), scope, evaluatedAt);
    }

    private static bool IsValidScope(ReportRunScope scope)
    {
        // Requires a non-empty run id, a present Revision and valid tokens for all five identity
        // strings; ScopeDigest depends on this check having passed.
        return scope.RunId != Guid.Empty && scope.Revision is { } revision
            && OpaqueQueryToken.IsValid(revision.ModelContext)
            && OpaqueQueryToken.IsValid(revision.ModelRevision)
            && OpaqueQueryToken.IsValid(revision.ReportId)
            && OpaqueQueryToken.IsValid(revision.ReportRevision)
            && OpaqueQueryToken.IsValid(scope.DataSnapshotRevision);
    }

    private static bool IsOutputToken(string? value)
    {
        // Output tokens must also contain no NUL character.
        return value is not null && OpaqueQueryToken.IsValid(value) && !value.Contains('\0');
    }

    private static bool IsSnapshotInstant(DateTimeOffset instant)
    {
        // default(DateTimeOffset) has a zero offset, so it has to be excluded explicitly.
        return instant.Offset == TimeSpan.Zero && instant != default;
    }

    private static string Digest(ReadOnlySpan<byte> bytes)
    {
        // Produces 64 lowercase hex characters, the form every digest comparison in this class
        // expects.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    private static string PackageName(ReportRunScope scope)
    {
        // The name depends only on the scope, so repeated saves of one scope target the same file,
        // and publishing without replacement detects duplicates.
        return $"legacyapi-report-v1-{ScopeDigest(scope)}.report";
    }

    private static string ScopeDigest(ReportRunScope scope)
    {
        var revision = scope.Revision!;
        // A JSON array keeps field boundaries, so tokens "ab","c" and "a","bc" produce different
        // digests, which plain concatenation would not.
        string[] identity =
        [
            scope.RunId.ToString("N"),
            revision.ModelContext,
            revision.ModelRevision,
            revision.ReportId,
            revision.ReportRevision,
            scope.DataSnapshotRevision
        ];
        return Digest(JsonSerializer.SerializeToUtf8Bytes(identity));
    }

    private static ReportArtifactSaveOutcome ReplayOutcome(
        SavedReportArtifact existing,
        ReportArtifact candidate,
        DateTimeOffset retainUntilUtc)
    {
        // Equivalence is decided by SavedReportArtifact.Matches, which receives the requested
        // retention time as well as the candidate.
        return existing.Matches(candidate, retainUntilUtc)
            ? ReportArtifactSaveOutcome.AlreadyStoredEquivalent
            : ReportArtifactSaveOutcome.MismatchedReplay;
    }

    public void Dispose()
    {
        directory.Dispose();
    }

    internal ReportPreviewSaveResult SavePreview(
        ReportRunPlan plan,
        ReportPreviewEvidence evidence,
        TimeProvider clock)
    {
        // The assembler returns either a manifest or a diagnostic. With no manifest, Expired and
        // Unavailable issues map to their outcomes, and anything else, including a missing
        // diagnostic, maps to InvalidContract.
        var assembly = ReportPreviewAssembler.Assemble(plan, evidence, clock);
        var manifest = assembly.Manifest;
        if (manifest is null)
        {
            return new ReportPreviewSaveResult(assembly.Diagnostic?.Issue switch
            {
                ReportPreviewIssue.Expired => ReportArtifactSaveOutcome.Expired,
                ReportPreviewIssue.Unavailable => ReportArtifactSaveOutcome.Unavailable,
                _ => ReportArtifactSaveOutcome.InvalidContract
            }, assembly.Diagnostic);
        }

        if (!IsValidScope(manifest.Scope) || !TryGetPreviewContentLength(manifest, out var contentLength))
        {
            return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.InvalidContract, null);
        }

        var filePayload = new PreviewFile(
            PreviewVersion,
            manifest.Scope,
            manifest.Format,
            manifest.RetainUntilUtc,
            manifest.Pages,
            manifest.Datasets);
        var filePayloadBytes = JsonSerializer.SerializeToUtf8Bytes(filePayload);
        if (filePayloadBytes.Length > MaxPreviewManifestBytes)
        {
            return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.InvalidContract, null);
        }

        var package = PreviewPackageName(manifest.Scope);
        // Page number 0 requests no page body, only the stored manifest for the replay comparison.
        var existing = ReadPreviewPackage(manifest.Scope, null, null, 0);
        if (existing is not null)
        {
            return PreviewReplayOutcome(existing.Manifest, manifest, clock);
        }

        Span<byte> header = stackalloc byte[HeaderLength];
        BinaryPrimitives.WriteInt32LittleEndian(header, filePayloadBytes.Length);
        SHA256.HashData(filePayloadBytes, header[4..]);

        var pending = $"legacyapi-preview-v1-{Guid.NewGuid():N}.pending";
        using var stream = directory.CreatePendingPackage(pending, FileShare.Read);
        var failed = true;
        try
        {
            stream.Write(header);
            stream.Write(filePayloadBytes);
            // Pages are written in ascending Number order. Each is checked against the manifest
            // entry at Number - 1, so page 3 is compared with Pages[2], which
            // TryGetPreviewContentLength has already required to be number 3.
            foreach (var page in evidence.Pages.OrderBy(page => page.Number))
            {
                var bytes = page.Content.ToArray();
                if (Digest(bytes) != manifest.Pages[page.Number - 1].Sha256)
                {
                    // Returning here leaves failed true, so the partly written pending file is
                    // deleted.
                    return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.InvalidContract, null);
                }

                stream.Write(bytes);
            }

            stream.Flush(flushToDisk: true);
            // Expiry is checked again after the write. If the retention time passed while the
            // pages were being written, nothing is published and the pending file is removed.
            if (clock.GetUtcNow() >= manifest.RetainUntilUtc)
            {
                return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.Expired, null);
            }

            try
            {
                ReadAuditDirectory.PublishPackage(stream.SafeFileHandle, package, replaceExisting: false);
            }
            catch (Win32Exception)
            {
                var published = ReadPreviewPackage(manifest.Scope, null, null, 0);
                if (published is null)
                {
                    throw;
                }

                return PreviewReplayOutcome(published.Manifest, manifest, clock);
            }

            failed = false;
            return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.Saved, null);
        }
        finally
        {
            if (failed)
            {
                ReadAuditDirectory.Delete(stream.SafeFileHandle);
            }
        }
    }

    internal ReportPreviewManifest? ListPreview(
        ReportRunScope scope,
        ReportPreviewFormat format,
        TimeProvider clock)
    {
        ValidatePreviewRead(scope, format, clock);
        // Page number 0 selects no page, so only the manifest is returned.
        return ReadPreviewPackage(scope, format, clock, 0)?.Manifest;
    }

    internal byte[]? ReadPreviewPage(
        ReportRunScope scope,
        ReportPreviewFormat format,
        int pageNumber,
        TimeProvider clock)
    {
        ValidatePreviewRead(scope, format, clock);
        return ReadPreviewPackage(scope, format, clock, pageNumber)?.Page;
    }

    /// <summary>
    /// Unlike a missing package, malformed arguments throw: null arguments, an invalid scope, or
    /// format tokens that fail IsOutputToken.
    /// </summary>
    private static void ValidatePreviewRead(
        ReportRunScope scope,
        ReportPreviewFormat format,
        TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(clock);
        if (!IsValidScope(scope))
        {
            throw new ArgumentException("Invalid report run scope.", nameof(scope));
        }

        if (!IsOutputToken(format.Engine) || !IsOutputToken(format.OutputFormat))
        {
            throw new ArgumentException("Invalid report preview format.", nameof(format));
        }
    }

    private static bool TryGetPreviewContentLength(
        ReportPreviewManifest preview,
        out long length)
    {
        length = 0;
        // The format, UTC and non-default retention, and initialized Pages and Datasets arrays are
        // all required before any element is inspected.
        if (preview.Format is not { } format
            || !IsOutputToken(format.Engine)
            || !IsOutputToken(format.OutputFormat)
            || preview.RetainUntilUtc.Offset != TimeSpan.Zero
            || preview.RetainUntilUtc == default
            || preview.Pages.IsDefault
            || preview.Datasets.IsDefault)
        {
            return false;
        }

        // Dataset ids must be unique under ordinal comparison. Each dataset must carry the
        // preview's scope, a non-zero ClassId and a 64-character lowercase hex filter fingerprint.
        var datasetIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dataset in preview.Datasets)
        {
            if (dataset is null
                || dataset.Scope != preview.Scope
                || dataset.ClassId == 0
                || !OpaqueQueryToken.IsValid(dataset.DatasetId, MaxPreviewManifestBytes)
                || !datasetIds.Add(dataset.DatasetId)
                || !IsPreviewDigest(dataset.AppliedFilterFingerprint))
            {
                return false;
            }
        }

        var pageIds = new HashSet<string>(StringComparer.Ordinal);
        // Pages must be numbered 1..n in array order, so numbers 1, 2, 4 fail at index 2. Ids must
        // be unique, and each length must lie between 1 and Array.MaxLength so a page fits one
        // array. Lengths are summed in a long so many large pages cannot overflow.
        for (var index = 0; index < preview.Pages.Length; index++)
        {
            var page = preview.Pages[index];
            if (page is null || page.Number != index + 1 || !IsOutputToken(page.Id)
                || !pageIds.Add(page.Id) || page.ByteLength < 1
                || page.ByteLength > Array.MaxLength || !IsPreviewDigest(page.Sha256))
            {
                return false;
            }

            length += page.ByteLength;
        }

        return true;
    }

    /// <summary>
    /// Reads page bodies in manifest order from the stream's current position and verifies every
    /// page's digest, so damage in any page fails the read even when another page was requested.
    /// Only the page whose Number equals pageNumber is kept; with pageNumber 0 none matches and
    /// null is returned.
    /// </summary>
    private static byte[]? VerifyPreviewPayload(
        Stream package,
        ImmutableArray<ReportPreviewPage> pages,
        int pageNumber)
    {
        byte[]? selected = null;
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> buffer = stackalloc byte[4096];
        Span<byte> actual = stackalloc byte[32];
        foreach (var page in pages)
        {
            // The cast relies on ByteLength being at most Array.MaxLength, which
            // TryGetPreviewContentLength enforces before a preview is saved.
            int remaining = (int)page.ByteLength;
            if (page.Number == pageNumber)
            {
                selected = new byte[remaining];
                package.ReadExactly(selected);
                SHA256.HashData(selected, actual);
            }
            else
            {
                while (remaining > 0)
                {
                    // A 10,000-byte page is read in chunks of 4096, 4096 and 1808 bytes.
                    var count = Math.Min(remaining, buffer.Length);
                    var chunk = buffer[..count];
                    package.ReadExactly(chunk);
                    incremental.AppendData(chunk);
                    remaining -= count;
                }

                // GetHashAndReset also clears the running hash so the next page starts fresh.
                incremental.GetHashAndReset(actual);
            }

            if (Convert.ToHexStringLower(actual) != page.Sha256)
            {
                throw new InvalidDataException("Invalid report preview page digest.");
            }
        }

        return selected;
    }

    private static bool IsPreviewDigest(string? hash)
    {
        // Accepts exactly 64 lowercase hex characters; an uppercase digit fails.
        return hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitLower);
    }

    private static string PreviewPackageName(ReportRunScope scope)
    {
        // The prefix and extension differ from report packages, so one scope can hold both an
        // artifact and a preview.
        return $"legacyapi-preview-v1-{ScopeDigest(scope)}.preview";
    }

    private static ReportPreviewSaveResult PreviewReplayOutcome(
        ReportPreviewManifest existing,
        ReportPreviewManifest candidate,
        TimeProvider clock)
    {
        var now = clock.GetUtcNow();
        // An expired candidate reports Expired even when an identical package is already stored.
        if (now >= candidate.RetainUntilUtc)
        {
            return new ReportPreviewSaveResult(ReportArtifactSaveOutcome.Expired, null);
        }

        // Scope is not compared because the file name already derives from it; the arrays are
        // compared element by element with SequenceEqual.
        var equivalent = existing.Format == candidate.Format
            && existing.RetainUntilUtc == candidate.RetainUntilUtc
            && existing.Pages.SequenceEqual(candidate.Pages)
            && existing.Datasets.SequenceEqual(candidate.Datasets);
        return new ReportPreviewSaveResult(
            equivalent ? ReportArtifactSaveOutcome.AlreadyStoredEquivalent : ReportArtifactSaveOutcome.MismatchedReplay,
            null);
    }

    /// <summary>
    /// Serialized as JSON into artifact packages; it stores content length and digest next to the
    /// identifying fields.
    /// </summary>
    private sealed record Manifest(
        int Version,
        ReportRunScope Scope,
        string Engine,
        string OutputFormat,
        DateTimeOffset SnapshotAtUtc,
        DateTimeOffset RetainUntilUtc,
        int ContentLength,
        string Sha256);

    /// <summary>
    /// Serialized as JSON ahead of the concatenated page bodies in a preview package.
    /// </summary>
    private sealed record PreviewFile(
        int Version,
        ReportRunScope Scope,
        ReportPreviewFormat Format,
        DateTimeOffset RetainUntilUtc,
        ImmutableArray<ReportPreviewPage> Pages,
        ImmutableArray<ReportPreviewDatasetEvidence> Datasets);

    /// <summary>
    /// Pairs a stored preview manifest with the bytes of the requested page.
    /// </summary>
    private sealed record PreviewPackage(ReportPreviewManifest Manifest, byte[] Page);
}
