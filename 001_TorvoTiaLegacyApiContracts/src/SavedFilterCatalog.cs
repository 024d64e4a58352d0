using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed partial class SavedFilterCatalog
{
    // Checkpoints use <= caps and self-delimiting frames. If Save succeeds but
    // Load rejects trailing, oversized, or unframed bytes, restart restores the
    // file's empty collection shape and permanently orphans accepted filter
    // tokens. Do not relax the envelope contract independently.
    public const int MaxCheckpointBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The cap applies both to the number of filters and to the total number of revisions across
    /// all filters.
    /// </summary>
    public const int MaxCheckpointRevisions = 4096;
    /// <summary>
    /// 36 bytes is the 4-byte "SFC1" tag followed by the 32-byte SHA-256 digest of everything after
    /// the header.
    /// </summary>
    private const int HeaderSize = 36;
    /// <summary>
    /// No BOM is written, and invalid UTF-16 throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Copies the transfer format and adds a nesting limit of 24 for checkpoint documents.
    /// </summary>
    private static readonly JsonSerializerOptions CheckpointJson = new(SavedFilterTransfer.JsonFormat)
    {
        MaxDepth = 24
    };
    private sealed record FilterVersion(
        PublishedSavedFilter Definition,
        SavedFilter Filter);
    private sealed partial class FilterHistory
    {
        public Dictionary<string, FilterVersion> Versions { get; } = [];
        public FilterVersion Current { get; set; } = null!;
    }
    private readonly Dictionary<string, FilterHistory> filters =
        new(StringComparer.Ordinal);
    private readonly string modelContext;
    private readonly string modelRevision;
    private readonly object gate = new();

    private sealed record CheckpointDocument(
        string Database,
        string ModelContext,
        string ModelRevision,
        HistoryDocument[] Filters);
    private sealed record HistoryDocument(
        string FilterId,
        string CurrentRevision,
        SavedFilterTransfer.Document[] Revisions);
    // Stream through a capped buffer so one byte past the cap is an outcome
    // before the whole document is materialized.
    private sealed class CheckpointLimitException : Exception;
    /// <summary>
    /// Both Write overloads are checked, so a serializer using either path hits the same cap.
    /// </summary>
    private sealed class CheckpointBuffer : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckLength(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckLength(buffer.Length);
            base.Write(buffer);
        }

        private void CheckLength(int count)
        {
            // Subtracting from the cap avoids overflow in Position + count. Position includes the
            // reserved header, so the whole file is capped. At Position 8,388,600 a 9-byte write
            // throws, while an 8-byte write is allowed and ends exactly at MaxCheckpointBytes.
            if (count > MaxCheckpointBytes - Position)
                throw new CheckpointLimitException();
        }
    }

    private SavedFilterCatalog(
        string modelContext,
        string modelRevision,
        string database)
    {
        this.modelContext = modelContext;
        this.modelRevision = modelRevision;
        Database = database;
    }

    internal string Database { get; }

    public static SavedFilterCatalogLoad Load(
        SavedFilterPublication publication,
        IReadOnlyList<PublishedSavedFilter> definitions)
    {
        // A null publication database is allowed and leaves the catalog unbound to any database.
        if (PublicationIdentity(publication) is not var (context, revision) ||
            (publication.Database is { } database &&
                !LegacyDatabaseAlias.IsValid(database)))
            return new(null, new(
                SavedFilterCatalogIssue.InvalidPublication, null));
        // Catalog load consumes exactly the same publication snapshot Definition
        // captured; it never asks the adapter for another collection.
        if (definitions is null)
            return new(null, new(
                SavedFilterCatalogIssue.InvalidDefinition, null));
        var catalog = new SavedFilterCatalog(
            context,
            revision,
            publication.Database);
        // The first bad definition aborts the whole load, so a partial catalog is never returned.
        foreach (var definition in definitions)
        {
            var revisionIdentity = definition?.Revision;
            if (revisionIdentity is null || !HasFilterIdentity(revisionIdentity))
                return new(null, new(
                    SavedFilterCatalogIssue.InvalidDefinition, null));
            if (catalog.CheckScope(
                    revisionIdentity.ModelContext,
                    revisionIdentity.ModelRevision) is { } scope)
                return new(null, new(scope, null));
            // Filter ids are compared ordinally, matching the dictionary comparer.
            if (catalog.filters.ContainsKey(revisionIdentity.FilterId))
                // A catalog is a deterministic map from filter version to
                // complete query. Silently keeping either duplicate hides a
                // broken producer behind an arbitrary opaque token.
                return new(null, new(
                    SavedFilterCatalogIssue.DuplicateFilterId, null));
            // Every source of truth is re-canonicalized against this snapshot;
            // a stale derived JSON column never becomes an authority.
            var (captured, diagnostic) = CaptureDefinition(
                publication,
                revisionIdentity,
                definition!.ClassId,
                definition.Condition);
            if (captured is null)
                return new(null, diagnostic);
            catalog.filters.Add(
                revisionIdentity.FilterId,
                new(captured, null));
        }
        return new(catalog, null);
    }

    public PublishedSavedFilter? Find(SavedFilterRevision revision) =>
        FindVersion(revision).Version?.Definition;

    // A filter image is useful only while one live model still contains every
    // table, column, and alias it names. Pairing the freshness check with image
    // retrieval makes "reuse Find's result" the API rather than called
    // convention; catalog methods receive the full publication, never a
    // model-only snapshot.
    public SavedFilterReuse FindForReuse(
        SavedFilterPublication publication,
        SavedFilterRevision revision) => FindForReuse(publication, revision, null);

    // Service reuse also carries the class resolution it already did. Comparing
    // it first makes a well-formed token from another root a deterministic
    // class mismatch instead of a broken drifted filter image.
    internal SavedFilterReuse FindForReuse(
        SavedFilterPublication publication,
        SavedFilterRevision revision,
        int? classId)
    {
        if (PublicationIdentity(publication) is not var (context, _))
            return new(null, new(
                SavedFilterCatalogIssue.InvalidPublication, null));
        // Only the context and database must match here. A later model revision is allowed, and
        // Validate decides whether the frozen image still fits it. A catalog with a null Database
        // accepts any publication database.
        if (!string.Equals(
                context,
                modelContext,
                StringComparison.Ordinal) ||
            (Database is { } database &&
                !string.Equals(
                    database,
                    publication.Database,
                    StringComparison.Ordinal)))
            return new(null, new(
                SavedFilterCatalogIssue.ModelContextMismatch, null));
        // A null version always comes with a non-null issue, so the cast below is safe.
        var (version, issue) = FindVersion(revision);
        if (version is null)
            return new(null, new((SavedFilterCatalogIssue)
                issue!, null));
        // A null classId skips the class comparison.
        if (classId is { } owner && owner != version.Definition.ClassId)
            return new(null, new(
                SavedFilterCatalogIssue.ClassMismatch, null));
        var validation = version.Filter.Validate(publication);
        if (validation.BlockingIssue is SavedFilterIssue.InvalidPublishedModel)
            return new(null, new(
                SavedFilterCatalogIssue.InvalidPublication, null, validation));
        if (!validation.CanReuse)
            return new(null, new(
                // "No prepared Filter" means this frozen token is unusable here.
                // It is not advice to adapt or resave it from current schema
                // because either copied bit could turn a missing or table-scoped
                // field into a current-model field.
                SavedFilterCatalogIssue.BrokenFilter, null, validation));
        // The class check is repeated against the live publication, which can differ from the one
        // used at capture.
        if (!NativeReadPayload.IsValidClass(publication.Model.Classes
                .Single(entry => entry.Id == version.Definition.ClassId),
            version.Definition.ClassId))
            return new(null, new(
                SavedFilterCatalogIssue.InvalidPublication, null));
        return new(validation, null);
    }

    // A per-frame filter selection is intentionally live rather than frozen for
    // the lifetime of a saved view.
    // Absent is an ordinary baseline selection, and a valid-looking identity
    // that no longer names anything is deliberately transparent.
    public PublishedSavedFilter? FindCurrent(string? filterId)
    {
        if (filterId is null || !filters.TryGetValue(filterId, out var history))
            return null;
        lock (gate)
        {
            return history.Current.Definition;
        }
    }

    public SavedFilterReplacement Replace(
        SavedFilterPublication publication,
        SavedFilterRevision expected,
        string replacementRevision,
        QueryCondition condition)
    {
        if (PublicationIdentity(publication) is not var (context, modelRevision))
            return new(null, new(
                SavedFilterCatalogIssue.InvalidPublication, null));
        if (Database is { } database &&
            !string.Equals(
                database,
                publication.Database,
                StringComparison.Ordinal))
            return new(null, new(
                SavedFilterCatalogIssue.ModelContextMismatch, null));
        // Replace requires the publication's model revision to equal the catalog's. Reuse below
        // does not.
        if (CheckScope(context, modelRevision) is { } currentScope)
            return new(null, new(currentScope, null));
        if (expected is null ||
            !HasFilterIdentity(expected) ||
            !OpaqueQueryToken.IsValid(replacementRevision))
            return new(null, new(
                SavedFilterCatalogIssue.InvalidDefinition, null));
        // Both the publication and the expected token must be in this catalog's context and model
        // revision.
        if (CheckScope(
                expected.ModelContext,
                expected.ModelRevision) is { } expectedScope)
            return new(null, new(expectedScope, null));
        if (!filters.TryGetValue(expected.FilterId, out var history))
            return new(null, new(
                SavedFilterCatalogIssue.FilterNotFound, null));

        // The read and precheck form a CAS, not a locked transaction: the lock
        // must not guard dictionary reads used by every frame and must not
        // surround the non-reentrant capture. The final lock renews the
        // revision check.
        PublishedSavedFilter current;
        lock (gate)
        {
            current = history.Current.Definition;
            // Record equality compares the whole revision identity, not only the revision token.
            if (current.Revision != expected)
                // The chosen filter advanced.
                return new(null, new(
                    SavedFilterCatalogIssue.StaleFilterRevision,
                    current.Revision));
            if (history.Versions.ContainsKey(replacementRevision))
                return new(null, new(
                    SavedFilterCatalogIssue.DuplicateFilterRevision, null));
        }
        // The filter id and model scope come from expected, which was already checked against this
        // catalog. Only the revision token changes.
        var replacement = expected with
        {
            FilterRevision = replacementRevision
        };
        // The class id is taken from the current version, so a replacement cannot move a filter to
        // another class.
        var (captured, diagnostic) = CaptureDefinition(
            publication,
            replacement,
            current.ClassId,
            condition);
        if (captured is null)
            return new(null, diagnostic);
        lock (gate)
        {
            // Last stale check before advancing the root. Capture intentionally
            // ran outside this lock, while the catalog lock is also read by
            // every filtered frame and discovery path.
            if (history.Current.Definition.Revision != expected)
                return new(null, new(
                    SavedFilterCatalogIssue.StaleFilterRevision,
                    history.Current.Definition.Revision));
            // Versions and Current change together here, so an unchanged Current means no other
            // replacement in this method committed after the precheck.
            history.Versions.Add(replacement.FilterRevision, captured);
            history.Current = captured;
        }
        return new(captured.Definition, null);
    }

    /// <summary>
    /// Checks run in a fixed order: malformed identity, then scope, then unknown filter id, then
    /// unknown revision.
    /// </summary>
    private (FilterVersion? Version, SavedFilterCatalogIssue? Error) FindVersion(
        SavedFilterRevision revision)
    {
        if (revision is null || !HasFilterIdentity(revision))
            return (null, SavedFilterCatalogIssue.InvalidDefinition);
        if (CheckScope(
                revision.ModelContext,
                revision.ModelRevision) is { } scope)
            return (null, scope);
        if (!filters.TryGetValue(revision.FilterId, out var history))
            return (null, SavedFilterCatalogIssue.FilterNotFound);
        lock (gate)
        {
            return history.Versions.TryGetValue(
                    revision.FilterRevision,
                    out var version)
                ? (version, null)
                // Do not synthesize from another revision: an opaque reference
                // names one immutable selection, and "deleted filter" and
                // "never existed" both belong to ordinary historical discovery.
                : (null, SavedFilterCatalogIssue.FilterRevisionNotFound);
        }
    }

    /// <summary>
    /// Requiring non-null Classes here lets later lookups into publication.Model.Classes proceed
    /// without a null check.
    /// </summary>
    private static (string Context, string Revision)? PublicationIdentity(
        SavedFilterPublication publication) =>
        publication is
        {
            ModelContext: { } context,
            Model: { ModelRevision: { } revision, Classes: { } },
        } &&
        OpaqueQueryToken.IsValid(context) &&
        OpaqueQueryToken.IsValid(revision)
            ? (context, revision)
            : null;

    /// <summary>
    /// A context mismatch is reported before a revision mismatch.
    /// </summary>
    private SavedFilterCatalogIssue? CheckScope(
        string context,
        string revision)
    {
        if (!string.Equals(context, modelContext, StringComparison.Ordinal))
            return SavedFilterCatalogIssue.ModelContextMismatch;
        return string.Equals(
            revision,
            modelRevision,
            StringComparison.Ordinal)
            ? null
            : SavedFilterCatalogIssue.ModelRevisionMismatch;
    }

    private static bool HasFilterIdentity(
        SavedFilterRevision revision) =>
        OpaqueQueryToken.IsValid(revision.FilterId) &&
        OpaqueQueryToken.IsValid(revision.FilterRevision);

    /// <summary>
    /// A single failure shape is shared by Load and Replace, so both reject the same definitions.
    /// </summary>
    private static (FilterVersion? Version, SavedFilterCatalogDiagnostic? Error)
        CaptureDefinition(
            SavedFilterPublication publication,
            SavedFilterRevision revision,
            int classId,
            QueryCondition condition)
    {
        // A capture without a Filter becomes InvalidBinding and carries the capture's validation.
        var capture = SavedFilter.Capture(
            publication,
            classId,
            condition);
        if (capture.Filter is null)
            return (null, new(
                SavedFilterCatalogIssue.InvalidBinding,
                null,
                capture.Validation));
        // Slots include start/count/search metadata, so they cannot answer
        // whether a complete relation owns P. Make every class empty-result
        // decision once, here where the complete validated condition exists.
        if (!NativeReadPayload.IsValidClass(publication.Model.Classes
                .Single(entry => entry.Id == classId),
            classId))
            return (null, new(
                SavedFilterCatalogIssue.InvalidPublication, null));
        // The derived image is stored untouched. If it is unusable, Load
        // aborts rather than keeping an unusable token.
        return (new(
                new(revision, classId, capture.Filter.OriginalCondition),
                capture.Filter),
            null);
    }

    /// <summary>
    /// The tag is the first 4 of the 36 header bytes.
    /// </summary>
    private static ReadOnlySpan<byte> CheckpointVersion => "SFC1"u8; // fixed 36-byte envelope

    public SavedFilterCheckpointCapture CaptureCheckpoint()
    {
        (string Id, string Current, FilterVersion[] Versions)[] snapshot;
        // The filter count is checked before the summed revision count. The sum is taken as long,
        // so adding many counts cannot overflow int.
        lock (gate)
        {
            // Count every immutable request before building documents or
            // transfer diagnostics from any sibling. LINQ hides that stage order.
            if (filters.Count > MaxCheckpointRevisions ||
                filters.Values.Sum(history => (long)history.Versions.Count) >
                    MaxCheckpointRevisions)
                return new(null, new(
                    SavedFilterCheckpointIssue.LimitExceeded,
                    null,
                    null));
            // The version arrays are copied under the lock so that document construction and
            // serialization run without holding it.
            snapshot = [.. filters.Select(pair => (
                pair.Key,
                // Sibling revisions are immutable. Carry only the current
                // selection over un-held document construction.
                pair.Value.Current.Definition.Revision.FilterRevision,
                // Key order is chosen later by an ordinal sort. Keep this
                // snapshot independent of dictionary order.
                pair.Value.Versions.Values.ToArray()))];
        }
        // Ordinal sorting of filter ids and revisions makes the JSON, and so the digest,
        // independent of dictionary order.
        var documents = snapshot
            .OrderBy(history => history.Id, StringComparer.Ordinal)
            .Select(history => new HistoryDocument(
                history.Id,
                history.Current,
                [.. history.Versions
                    .OrderBy(version => version.Definition.Revision.FilterRevision,
                        StringComparer.Ordinal)
                    .Select(version => SavedFilterTransfer.CreateDocument(
                        version.Definition.Revision,
                        version.Filter))]))
            .ToArray();

        // A fixed front header lets the restart path reject the commonest
        // partial write before decoding: the document itself has no
        // self-certifying envelope.
        using var buffer = new CheckpointBuffer();
        // Reserve the fixed header bytes; the JSON object starts right after
        // them and the header is filled in once serialization succeeded.
        buffer.Position = HeaderSize;
        try
        {
            // Field names are bounded against the space left after the header
            // before any document is serialized.
            var nameBudget = MaxCheckpointBytes - HeaderSize;
            // The default budget is 8 * 1024 * 1024 - 36 = 8,388,572 bytes, shared by every
            // binding name in every revision.
            foreach (var field in documents
                .SelectMany(history => history.Revisions)
                .SelectMany(revision => revision.Bindings))
            {
                // A UTF-16 char never encodes to fewer than one UTF-8 byte. A name with more chars
                // than the budget already exceeds it, so it is rejected without being encoded.
                if (field.Name.Length > nameBudget)
                    return new(null, new(
                        SavedFilterCheckpointIssue.LimitExceeded,
                        null,
                        null));
                // StrictUtf8 throws EncoderFallbackException on an unpaired surrogate. That
                // exception is mapped below to InvalidPublication.
                nameBudget -= StrictUtf8.GetByteCount(field.Name);
                if (nameBudget < 0)
                    return new(null, new(
                        SavedFilterCheckpointIssue.LimitExceeded,
                        null,
                        null));
            }
            JsonSerializer.Serialize(
                buffer,
                new CheckpointDocument(
                    Database,
                    modelContext,
                    modelRevision,
                    documents),
                CheckpointJson);
        }
        // Catch only the limit and encoding outcomes: user cancellation and
        // implementation defects must not degrade to a released checkpoint.
        catch (CheckpointLimitException)
        {
            return new(null, new(
                SavedFilterCheckpointIssue.LimitExceeded,
                null,
                null));
        }
        catch (EncoderFallbackException)
        {
            return new(null, new(
                SavedFilterCheckpointIssue.InvalidPublication, null, null));
        }
        // GetBuffer exposes the whole backing array, which can be longer than the written data, so
        // it is sliced to Length.
        var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        // The header is written in place only after serialization has finished, so the 36 reserved
        // bytes are filled exactly once.
        CheckpointVersion.CopyTo(bytes);
        // The digest covers only the JSON after the header and is written into bytes 4 to 36,
        // right after the tag.
        SHA256.HashData(
            bytes[HeaderSize..],
            bytes[CheckpointVersion.Length..HeaderSize]);
        // ToArray copies the same backing bytes, so it includes the header just written into the
        // span.
        return new(buffer.ToArray(), null);
    }

    /// <summary>
    /// A failed restore always carries a null catalog.
    /// </summary>
    private static SavedFilterCheckpointRestore Reject(
        SavedFilterCheckpointIssue issue,
        string? pointer = null,
        SavedFilterTransferDiagnostic? transfer = null) =>
        new(null, new(issue, pointer, transfer));
}
