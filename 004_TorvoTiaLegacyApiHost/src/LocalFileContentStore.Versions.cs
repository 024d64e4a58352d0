/*
 * Keeps a linear chain of versions for each logical file, where each version names a verified
 * content receipt. PublishVersion appends to a chain using the expected predecessor as an
 * optimistic check. It treats an exact repeat of an existing version as a no-op. It saves the
 * whole history as a sealed checkpoint before updating memory and raising the content's version
 * reference count. Reads resolve either the latest version or a named one, then read through the
 * content entry. At load, LoadVersionHistory validates each chain. RestoreVersionReferences must
 * then run after content entries exist, so that it can rebuild their counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalFileContentStore
{
    /// <summary>
    /// Versions are stored in publish order. The first version has a null predecessor, and each
    /// later one names the version before it.
    /// </summary>
    private sealed record VersionHistory(
        int Format,
        Guid LogicalFileId,
        FileContentScope Scope,
        FileContentVersion[] Versions);

    internal FileContentVersion PublishVersion(
        FileContentScope scope,
        Guid logicalFileId,
        Guid versionId,
        Guid? expectedPredecessorId,
        VerifiedFileContent content)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!IsValidScope(scope))
                throw new FileContentException(FileContentFailure.InvalidMetadata);
            // A null predecessor means "first version", whereas Guid.Empty is rejected outright.
            if (logicalFileId == Guid.Empty || versionId == Guid.Empty
                || expectedPredecessorId == Guid.Empty)
                throw new FileContentException(FileContentFailure.InvalidVersion);
            if (content == null || content.FileId == Guid.Empty)
                throw new FileContentException(FileContentFailure.InvalidContentIdentity);
            histories.TryGetValue(logicalFileId, out VersionHistory? current);
            // A history that belongs to another scope is reported exactly like a missing one.
            if (current != null && current.Scope != scope)
                throw new FileContentException(FileContentFailure.UnknownFile);
            if (current != null)
            {
                // A retry of an already-published version id returns the stored version only if
                // its predecessor and content are equal to the request. This check comes before
                // the head check, because after a successful publish the head is that version
                // itself.
                FileContentVersion? existing = FindVersion(current, versionId);
                if (existing != null)
                {
                    if (existing.PredecessorId != expectedPredecessorId
                        || existing.Content != content)
                    {
                        throw new FileContentException(FileContentFailure.VersionConflict);
                    }
                    return existing;
                }
            }
            // The expected predecessor must be the current head. For example, if the head is V2,
            // publishing with expected V1 is a VersionConflict. A new chain must pass null.
            if (current == null && expectedPredecessorId != null
                || current is not null && current.Versions[^1].VersionId
                != expectedPredecessorId)
            {
                throw new FileContentException(FileContentFailure.VersionConflict);
            }
            if ((current == null ? histories.Count >= MaximumLogicalFiles
                : current.Versions.Length >= MaximumVersionsPerFile))
            {
                throw new FileContentException(FileContentFailure.CapacityExceeded);
            }

            Entry entry = FindVerified(scope, content.FileId);
            // The caller's receipt must equal the stored one in id, length, hash and media type.
            if (entry.Receipt != content)
                throw new FileContentException(FileContentFailure.InvalidContentIdentity);
            RequireRetained(entry, clock.GetUtcNow());
            var version = new FileContentVersion(versionId, expectedPredecessorId, entry.Receipt);
            FileContentVersion[] versions = current is null
                ? [version]
                : [.. current.Versions, version];
            var history = new VersionHistory(HistoryFormat, logicalFileId, scope, versions);
            string name = logicalFileId.ToString("N") + HistorySuffix;
            // An existing history file is replaced; a new one must not already exist.
            try { SaveSealedCheckpoint(name, history, current != null); }
            catch (Exception error) when (IsStorageError(error))
            {
                throw new FileContentException(FileContentFailure.StorageFailure, error);
            }
            histories[logicalFileId] = history;
            // The raised count keeps the content's ReferenceCount above zero, so IsEligible can
            // never make it removable.
            entry.VersionReferenceCount++;
            return version;
        }
    }

    internal IReadOnlyList<FileContentVersion> ListVersions(FileContentScope scope, Guid logicalFileId)
    {
        lock (gate)
        {
            // The array is copied, so callers cannot alter the stored history.
            return FindHistory(scope, logicalFileId).Versions.ToArray();
        }
    }

    internal FileContentVersion GetVersion(
        FileContentScope scope,
        Guid logicalFileId,
        Guid? versionId = null)
    {
        lock (gate)
        {
            return ResolveVersion(scope, logicalFileId, versionId);
        }
    }

    internal byte[] ReadVersionRange(
        FileContentScope scope,
        Guid logicalFileId,
        long offset,
        int count,
        Guid? versionId = null)
    {
        lock (gate)
        {
            FileContentVersion version = ResolveVersion(scope, logicalFileId, versionId);
            // A version whose content entry is missing or no longer matches is reported as a
            // storage failure.
            if (!entries.TryGetValue(version.Content.FileId, out Entry? entry)
                || !MatchesPublishedContent(entry, scope, version.Content))
            {
                throw new FileContentException(
                    FileContentFailure.StorageFailure);
            }
            RequireContentAvailable(entry);
            return ReadVerifiedRange(entry, offset, count);
        }
    }

    private VersionHistory FindHistory(FileContentScope scope, Guid logicalFileId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!histories.TryGetValue(logicalFileId, out VersionHistory? history)
            || history.Scope != scope)
            throw new FileContentException(FileContentFailure.UnknownFile);
        return history;
    }

    private FileContentVersion ResolveVersion(
        FileContentScope scope,
        Guid logicalFileId,
        Guid? versionId)
    {
        VersionHistory history = FindHistory(scope, logicalFileId);
        // When no version id is given, the latest version is returned.
        if (versionId is not { } selected)
            return history.Versions[^1];
        return FindVersion(history, selected)
            ?? throw new FileContentException(FileContentFailure.UnknownVersion);
    }

    private static FileContentVersion? FindVersion(VersionHistory history, Guid versionId) =>
        Array.Find(history.Versions, version => version.VersionId == versionId);

    private static bool MatchesPublishedContent(
        Entry entry,
        FileContentScope scope,
        VerifiedFileContent content) =>
        entry.State.Verified
        && entry.State.Scope == scope
        && entry.Receipt == content;

    private void LoadVersionHistory(string name, Guid id)
    {
        // The logical-file limit is checked before each history is read.
        if (histories.Count >= MaximumLogicalFiles)
            throw new InvalidDataException("File version catalog exceeds the logical file limit.");
        VersionHistory? history = ReadSealedCheckpoint<VersionHistory>(name);
        if (history?.Format != HistoryFormat
            || history.LogicalFileId != id
            || id == Guid.Empty
            || history.Scope is not { } scope
            || !IsValidScope(scope)
            || history.Versions is not { Length: > 0 and <= MaximumVersionsPerFile })
        {
            throw new InvalidDataException("Invalid file version history.");
        }
        // Ids must be unique, and each predecessor must equal the previous version's id, so the
        // list forms a single chain.
        var seen = new HashSet<Guid>();
        Guid? predecessor = null;
        foreach (FileContentVersion version in history.Versions)
        {
            if (version == null || version.VersionId == Guid.Empty
                || !seen.Add(version.VersionId)
                || version.PredecessorId != predecessor
                || version.Content is not { } content
                || content.FileId == Guid.Empty
                || content.Length is < 0 or > MaximumFileBytes
                || !IsDigest(version.Content.Sha256)
                || !IsMediaType(version.Content.MediaType))
            {
                throw new InvalidDataException("Invalid file version in history.");
            }
            predecessor = version.VersionId;
        }
        histories.Add(id, history);
    }

    /// <summary>
    /// Histories pointing at content that was not loaded are skipped. A version whose content
    /// exists but differs fails the whole load.
    /// </summary>
    private void RestoreVersionReferences()
    {
        foreach (VersionHistory history in histories.Values)
        {
            foreach (FileContentVersion version in history.Versions)
            {
                if (!entries.TryGetValue(version.Content.FileId, out Entry? entry))
                    continue;
                if (!MatchesPublishedContent(entry, history.Scope, version.Content))
                    throw new InvalidDataException(
                        "Published file version does not match the content checkpoint.");
                entry.VersionReferenceCount++;
            }
        }
    }
}
