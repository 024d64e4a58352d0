/*
 * Reads and writes saved-filter checkpoint files on local disk, guarding them with SHA-256 digests
 * of the whole file. Open normalizes the path, reads at most 8 MiB, checks the bytes against an
 * optional pinned digest and restores a catalog from them. CreateNew and Replace both go through
 * Save. Save captures the catalog's bytes and proves they restore before touching disk. It then
 * holds an exclusive sidecar lock while it checks that no file exists (create) or that the current
 * file still has the expected digest (replace), and publishes through a temporary file. I/O and
 * access errors come back as diagnostics, but an unacceptable path throws ArgumentException.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public static class SavedFilterCheckpointFile
{
    /// <summary>
    /// How long AcquireWriter retries a busy lock file, sleeping 25 ms between attempts, before
    /// Save reports WriterUnavailable.
    /// </summary>
    static readonly TimeSpan WriterWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Appended to the checkpoint path to name its lock file; LocalPath rejects checkpoint names
    /// ending with it, ignoring case.
    /// </summary>
    const string LockSuffix = ".saved-filter.lock";

    public static SavedFilterFileOpen Open(
        string path, SavedFilterPublication publication, string? expectedDigest = null)
    {
        // A malformed pin is rejected before any disk access.
        if (expectedDigest is not null && !ValidDigest(expectedDigest))
            return new(null, null, InvalidDigest());
        try
        {
            path = LocalPath(path);
            var (bytes, failure) = Read(path);
            if (failure is not null) return new(null, null, failure);
            // Uppercase hex from Digest; Matches ignores case, so a lowercase pin still matches.
            var observed = Digest(bytes!);
            if (expectedDigest is not null && !Matches(expectedDigest, observed))
                return new(null, null, new(
                    SavedFilterFileIssue.DigestMismatch,
                    "The file differs from the pinned checkpoint; select the expected file or investigate the change.",
                    ObservedDigest: observed));
            // The digest returned on success is the one Replace later compares against the file's
            // current bytes.
            var restore = SavedFilterCatalog.RestoreCheckpoint(publication, bytes);
            return restore.Catalog is { } catalog
                ? new(catalog, observed, null)
                : new(null, null, InvalidCheckpoint(restore.Diagnostic, observed));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { return new(null, null, IoFailure(error)); }
    }

    /// <summary>
    /// A null prior digest makes Save refuse when any ordinary file already exists at the path.
    /// </summary>
    public static SavedFilterFileSave CreateNew(
        string path, SavedFilterPublication publication, SavedFilterCatalog catalog)
        => Save(path, publication, catalog, null);

    public static SavedFilterFileSave Replace(
        string path, SavedFilterPublication publication,
        SavedFilterCatalog catalog, string expectedPriorDigest)
    {
        if (!ValidDigest(expectedPriorDigest)) return new(null, InvalidDigest());
        return Save(path, publication, catalog, expectedPriorDigest);
    }

    static SavedFilterFileSave Save(
        string path, SavedFilterPublication publication, SavedFilterCatalog catalog,
        string? expectedPriorDigest)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Round-trip proof: the captured bytes must restore under this publication, so Save never
        // writes bytes that RestoreCheckpoint rejects.
        var capture = catalog.CaptureCheckpoint();
        if (capture.Bytes is not { } bytes)
            return new(null, InvalidCheckpoint(capture.Diagnostic));
        var proof = SavedFilterCatalog.RestoreCheckpoint(publication, bytes);
        if (proof.Catalog is null)
            return new(null, InvalidCheckpoint(proof.Diagnostic));
        var produced = Digest(bytes);

        try
        {
            path = LocalPath(path);
            // The lock stays held until Save returns, covering both the state check and the
            // publish.
            using var writer = AcquireWriter(path + LockSuffix);
            if (writer is null)
                return new(null, new(
                    SavedFilterFileIssue.WriterUnavailable,
                    "Cannot acquire the checkpoint writer lock. Check local access and retry with the same expected digest."));

            if (expectedPriorDigest is null)
            {
                if (ExistsOrdinary(path))
                    return new(null, new(
                        SavedFilterFileIssue.AlreadyExists,
                        "Checkpoint already exists; reopen it before editing."));
            }
            else
            {
                // Replace needs an existing file; a missing one yields NotFound rather than
                // creating it.
                var (current, failure) = Read(path);
                if (failure is not null) return new(null, failure);
                var observed = Digest(current!);
                if (!Matches(expectedPriorDigest, observed))
                    return new(null, new(
                        SavedFilterFileIssue.StaleCheckpoint,
                        "A different checkpoint is current; reopen and review its history before making another edit.",
                        ObservedDigest: observed));
                // The current file must also restore, so a file that matches the pin but is
                // corrupt is reported, not overwritten.
                var prior = SavedFilterCatalog.RestoreCheckpoint(publication, current);
                if (prior.Catalog is null)
                    return new(null, InvalidCheckpoint(prior.Diagnostic, observed));
            }
            // With replace false, File.Move throws IOException if a file has appeared at the
            // target, and the catch below reports it as IoFailure.
            Publish(path, bytes, replace: expectedPriorDigest is not null);
            return new(produced, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { return new(null, IoFailure(error)); }
    }

    static (byte[]? Bytes, SavedFilterFileDiagnostic? Diagnostic) Read(string path)
    {
        // ExistsOrdinary throws IOException for a directory or reparse point, which propagates to
        // the caller's catch.
        if (!ExistsOrdinary(path))
            return (null, new(
                SavedFilterFileIssue.NotFound,
                "Checkpoint is missing; locate the original file or explicitly create a new one."));
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            long length = stream.Length;
            // Cap of 8 * 1024 * 1024 = 8,388,608 bytes; larger files fail as InvalidLength with no
            // observed digest.
            if (length > 8L * 1024 * 1024)
                return (null, InvalidCheckpoint(new(
                    SavedFilterCheckpointIssue.InvalidLength, null, null)));
            var bytes = new byte[(int)length];
            // Reads exactly the length seen at open, then requires end of stream, so a file that
            // shrank or grew during the read is rejected.
            if (stream.ReadAtLeast(bytes, bytes.Length, false) != bytes.Length ||
                stream.ReadByte() != -1)
                return (null, new(
                    SavedFilterFileIssue.InvalidCheckpoint,
                    "Checkpoint length changed while reading; reopen a stable file."));
            return (bytes, null);
        }
        catch (FileNotFoundException)
        {
            return (null, new(
                SavedFilterFileIssue.NotFound,
                "Checkpoint is missing; locate the original file or explicitly create a new one."));
        }
    }

    /// <summary>
    /// Returns an open, empty lock file opened with FileShare.None, or null after WriterWait of
    /// retries. The lock file is left on disk and reused.
    /// </summary>
    static FileStream? AcquireWriter(string path)
    {
        var watch = Stopwatch.StartNew();
        FileStream stream;
        while (true)
        {
            try
            {
                // Any IOException in this block, including a lock path that is a directory or
                // redirect, is retried until the timeout and then yields null.
                _ = ExistsOrdinary(path);
                stream = new(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException)
            {
                if (watch.Elapsed >= WriterWait) return null;
                Thread.Sleep(25);
            }
        }
        try
        {
            // A non-empty lock file is disposed and rethrown, so Save reports IoFailure instead of
            // WriterUnavailable.
            if (stream.Length != 0)
                throw new IOException("The reserved checkpoint lock file is not empty.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes to a randomly named temp file beside the target, flushes it to disk, then moves it
    /// over the target.
    /// </summary>
    static void Publish(string path, byte[] bytes, bool replace)
    {
        string temp = Path.Combine(
            Path.GetDirectoryName(path)!,
            ".saved-filter-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool cleanup = false;
        try
        {
            using (FileStream stream = new(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so the finally block deletes only a temp file
                // this call created.
                cleanup = true;
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, replace);
            // Once moved, the temp name no longer exists and must not be deleted.
            cleanup = false;
        }
        finally { if (cleanup) File.Delete(temp); }
    }

    /// <summary>
    /// Returns the full path after checks. The name may not be a lock name or end in a dot or
    /// space. On Windows the root must be a non-network drive like "C:\" (length 3), with no
    /// further colon in the path. Every ancestor must be a directory without a reparse point.
    /// </summary>
    static string LocalPath(string path)
    {
        path = Path.GetFullPath(path);
        var file = new FileInfo(path);
        var directory = file.Directory;
        if (directory is null || file.Name.EndsWith(
            LockSuffix, StringComparison.OrdinalIgnoreCase) ||
            file.Name.EndsWith('.') || file.Name.EndsWith(' '))
            throw new ArgumentException(
                "Supply an ordinary checkpoint filename, not a reserved lock path.", nameof(path));
        if (OperatingSystem.IsWindows())
        {
            var root = directory.Root.FullName;
            if (root.Length != 3 || root[1] != ':' ||
                path.AsSpan(root.Length).Contains(':') ||
                new DriveInfo(root).DriveType == DriveType.Network)
                throw new ArgumentException("Supply a local checkpoint file.", nameof(path));
        }
        // For C:\data\cp.bin this checks C:\data, then C:\; a missing ancestor throws an
        // IOException from GetAttributes.
        for (var current = directory; current is not null; current = current.Parent)
            if ((File.GetAttributes(current.FullName) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                FileAttributes.Directory)
                throw new ArgumentException(
                    "Supply an existing local directory without redirection.", nameof(path));
        // Throws if the target itself is a directory or redirect; a missing target is allowed
        // here.
        _ = ExistsOrdinary(path);
        return path;
    }

    /// <summary>
    /// True for an ordinary file, false only when GetAttributes reports FileNotFoundException;
    /// other failures propagate.
    /// </summary>
    static bool ExistsOrdinary(string path)
    {
        try
        {
            if ((File.GetAttributes(path) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Expected an ordinary file, not a directory or redirect.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
    }

    static string Digest(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// 64 hex characters encode the 32-byte SHA-256 value; either letter case passes.
    /// </summary>
    static bool ValidDigest(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    static bool Matches(string expected, string observed) => string.Equals(
        expected, observed, StringComparison.OrdinalIgnoreCase);
    static SavedFilterFileDiagnostic InvalidDigest() => new(
        SavedFilterFileIssue.InvalidDigest,
        "Supply the 64-character SHA-256 hex digest of the complete previously saved file.");
    static SavedFilterFileDiagnostic InvalidCheckpoint(
        SavedFilterCheckpointDiagnostic issue, string? observed = null) => new(
        SavedFilterFileIssue.InvalidCheckpoint,
        "Checkpoint rejected. Check its original publication and diagnostic; retain the file and recover a known-good copy if damaged.",
        issue, observed);
    static SavedFilterFileDiagnostic IoFailure(Exception error) => new(
        SavedFilterFileIssue.IoFailure,
        "Local checkpoint I/O failed: " + error.Message +
        " Reopen the file to establish its current state before retrying.");
}
