/*
 * Restores a saved-filter catalog from checkpoint bytes, and turns serializer paths into JSON
 * Pointers. The bytes are a fixed header, CheckpointVersion followed by a SHA-256 digest of the
 * body, and then a JSON body. RestoreCheckpoint checks the length, header and digest, then the
 * publication and the body's scope. It rebuilds each filter history by importing every revision
 * through SavedFilterTransfer against one model index. Finally it captures the rebuilt catalog
 * again and requires the result to equal the input byte for byte; every failure returns a
 * checkpoint issue, with a pointer into the body where one applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed partial class SavedFilterCatalog
{
    private sealed partial class FilterHistory
    {
        /// <summary>
        /// A null version list holds the current version alone; otherwise the list must hold it.
        /// </summary>
        public FilterHistory(FilterVersion current, IEnumerable<FilterVersion>? versions)
        {
            // With a null list the history holds current alone. Versions are keyed by filter
            // revision, and RestoreCheckpoint rejects repeated revisions before it builds a
            // history.
            foreach (var version in versions ?? [current])
                Versions.Add(version.Definition.Revision.FilterRevision, version);
            // Current is not checked against the list here; RestoreCheckpoint picks it from the
            // same list it passes in.
            Current = current;
        }
    }

    /// <summary>
    /// Reopens bytes written by CaptureCheckpoint against the publication they were captured
    /// for. Every revision is imported again through the transfer format, and the restored
    /// catalog must capture back to the same bytes, so only a byte-identical copy is returned.
    /// </summary>
    public static SavedFilterCheckpointRestore RestoreCheckpoint(
        SavedFilterPublication publication,
        byte[] bytes)
    {
        // A null array is reported as InvalidLength, the same as one too short to hold the header
        // or longer than MaxCheckpointBytes.
        if (bytes is null || bytes.Length < HeaderSize || bytes.Length > MaxCheckpointBytes)
            return Reject(SavedFilterCheckpointIssue.InvalidLength);
        if (!bytes.AsSpan(0, CheckpointVersion.Length).SequenceEqual(CheckpointVersion))
            return Reject(SavedFilterCheckpointIssue.InvalidHeader);
        // The digest covers only the body, from HeaderSize onward, and sits between the version
        // and the body. A 32-byte SHA-256 hash can match only if HeaderSize equals
        // CheckpointVersion.Length plus 32.
        if (!SHA256.HashData(bytes.AsSpan(HeaderSize)).AsSpan()
                .SequenceEqual(bytes.AsSpan(CheckpointVersion.Length, HeaderSize - CheckpointVersion.Length)))
            return Reject(SavedFilterCheckpointIssue.DigestMismatch);
        // PublicationIdentity yields a (context, revision) pair or nothing. A publication without
        // one, or with an invalid database alias, is refused before the body is parsed.
        if (PublicationIdentity(publication) is not var (context, revision) ||
            (publication.Database is { } alias && !LegacyDatabaseAlias.IsValid(alias)))
            return Reject(SavedFilterCheckpointIssue.InvalidPublication);

        CheckpointDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<CheckpointDocument>(
                bytes.AsSpan(HeaderSize), CheckpointJson);
        }
        catch (JsonException error)
        {
            // The serializer's $-style path becomes a JSON Pointer through ToPointer, for example
            // /filters/0.
            return Reject(SavedFilterCheckpointIssue.InvalidJson, ToPointer(error.Path));
        }
        // A null body, or one without a filters array, is rejected at /filters.
        if (document?.Filters is not { } histories)
            return Reject(SavedFilterCheckpointIssue.InvalidDocument, "/filters");
        // The checkpoint only reopens in the scope it was captured in.
        if (!string.Equals(document.Database, publication.Database, StringComparison.Ordinal))
            return Reject(SavedFilterCheckpointIssue.InvalidPublication, "/database");
        // Like the database check, these comparisons are ordinal: a null database on both sides
        // matches, but a difference in case does not.
        if (!string.Equals(document.ModelContext, context, StringComparison.Ordinal))
            return Reject(SavedFilterCheckpointIssue.InvalidPublication, "/modelContext");
        if (!string.Equals(document.ModelRevision, revision, StringComparison.Ordinal))
            return Reject(SavedFilterCheckpointIssue.InvalidPublication, "/modelRevision");
        // Both the number of histories and the total of revisions across them are capped. The sum
        // uses long so many large arrays cannot overflow int, and a null history or revision list
        // counts as zero here and is rejected later.
        if (histories.Length > MaxCheckpointRevisions ||
            histories.Sum(history => (long)(history?.Revisions?.Length ?? 0)) > MaxCheckpointRevisions)
            return Reject(SavedFilterCheckpointIssue.LimitExceeded);

        // The model is indexed once and reused for every revision import; a model that cannot be
        // indexed is an invalid publication.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            publication.Model, PublishedModelEvidenceSource.CapturedSavedFilter, []);
        if (index is null)
            return Reject(SavedFilterCheckpointIssue.InvalidPublication);
        // The catalog takes its scope from the publication, which the document has just been shown
        // to match.
        var catalog = new SavedFilterCatalog(context, revision, publication.Database);
        for (var i = 0; i < histories.Length; i++)
        {
            var pointer = "/filters/" + i;
            var history = histories[i];
            // A history needs a filter id, a current revision and at least one revision; a filter
            // id already seen earlier in the document is rejected at this history's pointer.
            if (history is not { FilterId: { } filterId, CurrentRevision: { } current, Revisions: { Length: > 0 } revisions } ||
                catalog.filters.ContainsKey(filterId))
                return Reject(SavedFilterCheckpointIssue.InvalidDocument, pointer);
            var versions = new List<FilterVersion>(revisions.Length);
            for (var j = 0; j < revisions.Length; j++)
            {
                var revisionPointer = pointer + "/revisions/" + j;
                // Each revision must carry its identity, belong to this filter and not repeat a
                // revision number already read in this history.
                if (revisions[j]?.Revision is not { } identity ||
                    !string.Equals(identity.FilterId, filterId, StringComparison.Ordinal) ||
                    versions.Any(version => version.Definition.Revision.FilterRevision == identity.FilterRevision))
                    return Reject(SavedFilterCheckpointIssue.InvalidDocument, revisionPointer);
                // Revisions go through the same import path as transferred documents, so every
                // rule of that format applies; a failure keeps the import's own diagnostic
                // alongside the revision pointer.
                var import = SavedFilterTransfer.ImportDocument(publication, revisions[j], index);
                if (import.Filter is not { } filter)
                    return Reject(SavedFilterCheckpointIssue.InvalidFilter, revisionPointer, import.Diagnostic);
                // The stored definition pairs the import's revision with the imported filter's
                // class id and original condition.
                versions.Add(new(new(import.Revision!, filter.ClassId, filter.OriginalCondition!), filter));
            }
            // Revision numbers are unique by this point, so SingleOrDefault finds at most one
            // match; none means currentRevision names a revision missing from the list.
            if (versions.SingleOrDefault(version =>
                    version.Definition.Revision.FilterRevision == current) is not { } currentVersion)
                return Reject(SavedFilterCheckpointIssue.InvalidDocument, pointer + "/currentRevision");
            catalog.filters.Add(filterId, new(currentVersion, versions));
        }
        // Order, spacing and every value must be what CaptureCheckpoint writes for this catalog.
        var copy = catalog.CaptureCheckpoint();
        // Any difference, such as reordered members, extra whitespace or any value the rebuilt
        // catalog writes differently, changes the bytes and rejects the checkpoint; the pointer
        // comes from the capture's own diagnostic, if it has one.
        if (copy.Bytes is null || !copy.Bytes.AsSpan().SequenceEqual(bytes))
            return Reject(SavedFilterCheckpointIssue.InvalidDocument, copy.Diagnostic?.Pointer);
        return new(catalog, null);
    }

    /// <summary>
    /// Turns a serializer path such as $.filters[0].revisions[1] into /filters/0/revisions/1.
    /// </summary>
    private static string? ToPointer(string? path)
    {
        // Without a path the rejection carries no pointer.
        if (path is null)
            return null;
        var pointer = new StringBuilder();
        // Splitting on dots and brackets leaves empty pieces: $.filters[0].revisions[1] splits
        // into '', filters, 0, '', revisions, 1, '', and the empty ones are dropped. Quotes around
        // bracketed names are trimmed. Then ~ becomes ~0 before / becomes ~1, which is the order
        // pointer escaping needs so that an inserted ~1 is not escaped again.
        foreach (var part in path.TrimStart('$').Split('.', '[', ']'))
            if (part.Length > 0)
                pointer.Append('/').Append(part.Trim('\'').Replace("~", "~0").Replace("/", "~1"));
        return pointer.ToString();
    }
}
