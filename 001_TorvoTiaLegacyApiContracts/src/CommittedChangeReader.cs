/*
 * Keeps an immutable replica of one published class's exchange rows and moves it forward one
 * committed page at a time. Open checks a complete snapshot against the publication and builds the
 * first reader, with its view at the scope's start position. Apply checks that a page starts at
 * the current view position, folds its changes into rows and deletion markers, and returns a new
 * reader that keeps the page under its from-position. Kept pages form a chain from the start
 * position, each page's ToPosition being the next key; ReadWindow and RetainedPages walk this
 * chain. Restore rebuilds a reader from saved rows, markers and page history, checking positions
 * and deletions along the way.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Immutable view over retained committed page boundaries and the current exchange row set. Retained pages are
/// returned in bounded windows.
/// </summary>
public sealed class CommittedChangeReader
{
    /// <summary>
    /// Cap on changes per page, checked by both Apply and Restore.
    /// </summary>
    public const int MaxPageChanges = 500;
    /// <summary>
    /// Upper bound for maxPages in ReadWindow.
    /// </summary>
    public const int MaxWindowPages = 64;

    /// <summary>
    /// Scope field names mapped to their published definitions; CopyValues accepts only cells named
    /// here.
    /// </summary>
    private readonly ImmutableDictionary<string, ClassField> fields;
    /// <summary>
    /// Kept pages keyed by FromPosition, ordinal; following ToPosition from Scope.StartPosition
    /// walks the chain up to View.Position.
    /// </summary>
    private readonly ImmutableDictionary<string, CommittedChangePage> pages;
    /// <summary>
    /// Every position reached so far, including change boundaries inside pages; TryAdvancePosition
    /// adds to it, so a position can never be reached twice and the chain cannot loop.
    /// </summary>
    private readonly ImmutableHashSet<string> positions;

    private CommittedChangeReader(
        CommittedChangeScope scope,
        ImmutableDictionary<string, ClassField> fields,
        ImmutableDictionary<string, CommittedChangePage> pages,
        ImmutableHashSet<string> positions,
        CommittedChangeView view)
    {
        Scope = scope;
        this.fields = fields;
        this.pages = pages;
        this.positions = positions;
        View = view;
    }

    public CommittedChangeScope Scope { get; }
    public CommittedChangeView View { get; }

    public CommittedChangeWindowResult ReadWindow(
        CommittedChangeScope scope,
        string fromPosition,
        int maxPages)
    {
        if (!MatchesScope(scope, Scope)) return new(null, new("CHANGE_SCOPE_MISMATCH", "/window/scope"));
        if (maxPages < 1 || maxPages > MaxWindowPages) {
            return new(null, new("INVALID_CHANGE_WINDOW_LIMIT", "/window/maxPages"));
        }
        if (fromPosition is null || !OpaqueQueryToken.IsValid(fromPosition)) {
            return new(null, new("INVALID_CHANGE_POSITION", "/window/fromPosition"));
        }
        // Only the current view position or the start of a kept page can begin a window; a known
        // position that is neither lies between changes inside one page.
        if (fromPosition != View.Position && !pages.ContainsKey(fromPosition)) {
            var code = positions.Contains(fromPosition)
                ? "CHANGE_POSITION_INSIDE_PAGE" : "CHANGE_POSITION_NOT_RETAINED";
            return new(null, new(code, "/window/fromPosition"));
        }

        var windowPages = ImmutableArray.CreateBuilder<CommittedChangePage>();
        var cursor = fromPosition;
        // Stops after maxPages pages or at a position with no kept page, which is View.Position.
        // With pages A→B and B→C and the view at C, a window of 1 from A returns [A→B] and ends at
        // B, while a window of 64 returns both pages and ends at C.
        while (windowPages.Count < maxPages && pages.TryGetValue(cursor, out var page)) {
            windowPages.Add(page);
            cursor = page.ToPosition;
        }
        // The flag is true only when the window reached the current view; starting at
        // View.Position gives an empty window with the flag set.
        return new(new(
            Scope, fromPosition, cursor, cursor == View.Position, windowPages.ToImmutable()), null);
    }

    /// <summary>
    /// Builds the reader for the exact stable snapshot. Every record must carry the complete negotiated scope;
    /// absent cells, projection drift or a parent revision mismatch are invalid rather than inferable.
    /// </summary>
    public static CommittedChangeReadResult Open(
        SavedFilterPublication? publication,
        CommittedChangeSnapshot? snapshot)
    {
        // The pattern requires a nonzero ClassId and a non-null Publication, and binds both the
        // scope and its parent publication.
        if (snapshot?.Scope is not { ClassId: not 0, Publication: { } parent } scope ||
            !OpaqueQueryToken.IsValid(parent.ModelContext) ||
            !OpaqueQueryToken.IsValid(parent.ModelRevision) ||
            !OpaqueQueryToken.IsValid(scope.StartPosition) ||
            !OpaqueQueryToken.IsValid(scope.SnapshotRevision) ||
            scope.Fields.IsDefault ||
            !QueryProjection.IsValid(scope.Fields)) {
            return new(null, new("INVALID_CHANGE_SCOPE", "/snapshot/scope"));
        }
        if (publication?.Model is not { Classes: { } classes } model ||
            publication.ModelContext != parent.ModelContext ||
            model.ModelRevision != parent.ModelRevision) {
            return new(null, new("CHANGE_PUBLICATION_MISMATCH", "/snapshot/scope/publication"));
        }
        if (!snapshot.IsComplete || snapshot.Records.IsDefault) {
            return new(null, new("INCOMPLETE_CHANGE_SNAPSHOT", "/snapshot/records"));
        }
        // Take(2) is enough to tell a unique match from a duplicate; the list pattern accepts
        // exactly one non-null class.
        var published = classes.Where(item => item?.Id == scope.ClassId).Take(2).ToArray();
        if (published is not [{ } current] ||
            current.ModelRevision != parent.ModelRevision ||
            !NativeReadPayload.IsValidClass(current, scope.ClassId)) {
            return new(null, new("INVALID_CHANGE_PUBLICATION", "/publication"));
        }
        var publishedFields = current.Fields.ToDictionary(
            field => field.Name, StringComparer.Ordinal);
        var exchangeFields = ImmutableDictionary.CreateBuilder<string, ClassField>(StringComparer.Ordinal);
        foreach (var name in scope.Fields) {
            if (!publishedFields.TryGetValue(name, out var field)) {
                return new(null, new("UNPUBLISHED_CHANGE_FIELD", "/snapshot/scope/fields"));
            }
            exchangeFields.Add(name, field);
        }
        var immutableFields = exchangeFields.ToImmutable();

        // Rows are sorted by record id.
        var rows = ImmutableSortedDictionary.CreateBuilder<int, LegacyRecord>();
        for (var index = 0; index < snapshot.Records.Length; index++) {
            var record = snapshot.Records[index];
            // Each record needs a nonzero id and a unique id, and must have a cell for every scope
            // field and nothing else; it is stored with the checked copy of its cells.
            if (record is null || record.Id == 0 ||
                CopyValues(record.Values, immutableFields) is not { } values ||
                values.Count != immutableFields.Count ||
                !rows.TryAdd(
                    record.Id,
                    record with {
                    Values = values })) {
                return new(null, new(
                    "INVALID_CHANGE_SNAPSHOT_RECORD", $"/snapshot/records/{index}"));
            }
        }
        // A fresh reader has no pages, knows only the start position, and has no deletion markers.
        return new(new(
            scope, immutableFields,
            ImmutableDictionary<string, CommittedChangePage>.Empty.
                WithComparers(StringComparer.Ordinal),
            ImmutableHashSet.Create(StringComparer.Ordinal, scope.StartPosition),
            new(scope.StartPosition, rows.ToImmutable(), ImmutableSortedDictionary<int, string>.Empty)), null);
    }

    /// <summary>
    /// Applies a complete immutable page exactly at the current view position. The reader never mutates and
    /// rejects rather than inventing a row.
    /// </summary>
    public CommittedChangeReadResult Apply(CommittedChangePage? page)
    {
        // Reject keeps this reader, so a refused page leaves the caller's state as it was.
        if (page is null || !MatchesScope(page.Scope, Scope)) {
            return Reject("CHANGE_SCOPE_MISMATCH", "/page/scope");
        }
        if (!page.IsComplete ||
            page.Changes.IsDefault ||
            page.Changes.Length > MaxPageChanges) {
            return Reject("INVALID_CHANGE_PAGE", "/page/changes");
        }
        if (!HasValidPagePositions(page.FromPosition, page.ToPosition)) {
            return Reject("INVALID_CHANGE_POSITION", "/page");
        }
        // A page already kept under the same FromPosition is a replay: if it is identical, this
        // reader is returned unchanged with the replay flag set. Otherwise it conflicts. This
        // check comes before the view-position check, so sending an older page again is accepted.
        if (pages.TryGetValue(page.FromPosition, out var retained)) {
            return MatchesReplay(retained, page)
                ? new(this, null, true)
                : Reject("CHANGE_REPLAY_CONFLICT", "/page");
        }
        if (page.FromPosition != View.Position) {
            return Reject("CHANGE_POSITION_MISMATCH", "/page/fromPosition");
        }

        // Changes go into builders copied from the current state; on rejection the builders are
        // dropped and this reader stays the same.
        var nextPositions = positions.ToBuilder();
        var nextRows = View.Records.ToBuilder();
        var nextDeletions = View.Deletions.ToBuilder();
        var normalized = ImmutableArray.CreateBuilder<CommittedRecordChange>(page.Changes.Length);
        var cursor = page.FromPosition;
        for (var index = 0; index < page.Changes.Length; index++) {
            var pointer = $"/page/changes/{index}";
            var change = page.Changes[index];
            if (change is not { Record.Id: not 0 } ||
                !Enum.IsDefined(change.Kind) ||
                CopyValues(change.Record.Values, fields) is not { } recordValues) {
                return Reject("INVALID_COMMITTED_CHANGE", pointer);
            }
            // Each change must start where the previous one ended, the first at page.FromPosition,
            // and must reach a position not seen before.
            if (!TryAdvancePosition(cursor, change.FromPosition, change.ToPosition, nextPositions)) {
                return Reject("CHANGE_POSITION_MISMATCH", pointer);
            }

            // A deletion carries no cells and must remove an existing row; its marker records the
            // position the deletion reached.
            if (change.Kind == CommittedRecordChangeKind.Delete) {
                if (recordValues.Count != 0 || !nextRows.Remove(change.Record.Id)) {
                    return Reject("INVALID_COMMITTED_DELETION", pointer);
                }
                nextDeletions[change.Record.Id] = change.ToPosition;
            } else if (nextRows.TryGetValue(change.Record.Id, out var previous)) {
                if (recordValues.Count != 0) {
                    nextRows[change.Record.Id] = new LegacyRecord(change.Record.Id,
                        previous.Values.ToImmutableDictionary(StringComparer.Ordinal).SetItems(recordValues));
                }
            } else {
                if (recordValues.Count != fields.Count) {
                    return Reject("INCOMPLETE_COMMITTED_RECORD", pointer);
                }
                nextRows.Add(change.Record.Id, change.Record with { Values = recordValues });
                nextDeletions.Remove(change.Record.Id);
            }
            normalized.Add(change with { Record = change.Record with { Values = recordValues } });
            cursor = change.ToPosition;
        }
        // An empty page only needs its ToPosition to be new. For a non-empty page, the last
        // change's ToPosition, which has already been recorded, must equal the page's ToPosition.
        if (normalized.Count == 0 ? !nextPositions.Add(page.ToPosition) : cursor != page.ToPosition) {
            return Reject("CHANGE_POSITION_MISMATCH", "/page/toPosition");
        }

        // The kept page stores the checked cell copies, which MatchesReplay later compares
        // against.
        var nextPages = pages.Add(page.FromPosition,
            page with { Changes = normalized.MoveToImmutable() });
        return new(new(
            Scope, fields, nextPages, nextPositions.ToImmutable(),
            new(page.ToPosition, nextRows.ToImmutable(), nextDeletions.ToImmutable())), null);
    }

    /// <summary>
    /// Fields must match element by element in order, and a default array on either side never
    /// matches.
    /// </summary>
    internal static bool MatchesScope(CommittedChangeScope supplied, CommittedChangeScope expected) => supplied
        is { } &&
        supplied.Publication == expected.Publication &&
        supplied.ClassId == expected.ClassId &&
        supplied.SnapshotRevision == expected.SnapshotRevision &&
        supplied.StartPosition == expected.StartPosition &&
        !supplied.Fields.IsDefault &&
        !expected.Fields.IsDefault &&
        supplied.Fields.AsSpan().SequenceEqual(expected.Fields.AsSpan());

    /// <summary>
    /// Lazily walks the kept chain from the start position until no page follows, which is the view
    /// position.
    /// </summary>
    internal IEnumerable<RetainedChangePage> RetainedPages()
    {
        var cursor = Scope.StartPosition;
        while (pages.TryGetValue(cursor, out var page)) {
            yield return new(page.FromPosition, page.ToPosition, page.Changes);
            cursor = page.ToPosition;
        }
    }

    /// <summary>
    /// Rows come straight from the saved records through Open; the history is replayed only to
    /// rebuild pages and positions and to check the deletion markers.
    /// </summary>
    internal static CommittedChangeReadResult Restore(
        SavedFilterPublication? publication,
        CommittedChangeScope? scope,
        string position,
        ImmutableArray<LegacyRecord> records,
        ImmutableSortedDictionary<int, string> deletions,
        ImmutableArray<RetainedChangePage> history)
    {
        var baseResult = Open(publication, new(scope!, true, records));
        if (baseResult.Reader is not { } reader) return baseResult;

        var pages = reader.pages.ToBuilder();
        var replicaPositions = reader.positions.ToBuilder();
        // Ids deleted by the history and not inserted again later, mapped to the position of their
        // deletion.
        var expectedDeletions = new Dictionary<int, string>();
        var cursor = scope!.StartPosition;
        if (history.IsDefault) return InvalidHistory();
        foreach (var page in history) {
            if (page is null || page.FromPosition != cursor ||
                !HasValidPagePositions(page.FromPosition, page.ToPosition) ||
                page.Changes.IsDefault ||
                page.Changes.Length > MaxPageChanges) {
                return InvalidHistory();
            }
            var normalized = ImmutableArray.CreateBuilder<CommittedRecordChange>(page.Changes.Length);
            var at = cursor;
            foreach (var change in page.Changes) {
                if (change is not { Record.Id: not 0 } ||
                    !Enum.IsDefined(change.Kind) ||
                    CopyValues(change.Record.Values, reader.fields) is not { } values ||
                    !TryAdvancePosition(at, change.FromPosition, change.ToPosition, replicaPositions)) {
                    return InvalidHistory();
                }
                if (change.Kind == CommittedRecordChangeKind.Delete) {
                    // Without the rows as they stood at the time, a deletion is refused only when
                    // it carries cells or the id is already waiting as deleted.
                    if (values.Count != 0 || !expectedDeletions.TryAdd(change.Record.Id, change.ToPosition)) {
                        return InvalidHistory();
                    }
                } else if (expectedDeletions.Remove(change.Record.Id) &&
                    values.Count != reader.fields.Count) {
                    return InvalidHistory();
                }
                normalized.Add(change with { Record = change.Record with { Values = values } });
                at = change.ToPosition;
            }
            if (normalized.Count == 0 ? !replicaPositions.Add(page.ToPosition) : at != page.ToPosition) {
                return InvalidHistory();
            }
            pages.Add(
                page.FromPosition,
                new(
                    scope!, page.FromPosition, page.ToPosition, true, normalized.MoveToImmutable()));
            cursor = page.ToPosition;
        }

        var rows = reader.View.Records;
        // The history must end at the saved position, and the saved markers must match the
        // expected deletions exactly, with no marked id still present among the rows.
        if (cursor != position ||
            expectedDeletions.Count != deletions.Count ||
            deletions.Any(marker => rows.ContainsKey(marker.Key) ||
                !expectedDeletions.TryGetValue(marker.Key, out var expected) ||
                expected != marker.Value)) {
            return InvalidHistory();
        }
        return new(new(
            scope!, reader.fields, pages.ToImmutable(), replicaPositions.ToImmutable(),
            new(position, rows, deletions)), null);
    }

    private static CommittedChangeReadResult InvalidHistory() => new(
        null, new("INVALID_CHANGE_REPLICA", "/replica"));

    /// <summary>
    /// The supplied cells go through CopyValues, so they are checked the same way as on Apply.
    /// Changes are then compared in order against the kept page by kind, positions, id and cells.
    /// </summary>
    private bool MatchesReplay(CommittedChangePage previous, CommittedChangePage supplied)
    {
        if (previous.ToPosition != supplied.ToPosition || previous.Changes.Length != supplied.Changes.Length)
            return false;
        for (var index = 0; index < previous.Changes.Length; index++) {
            var expected = previous.Changes[index];
            var actual = supplied.Changes[index];
            if (actual is not { Record: { } record } ||
                actual.Kind != expected.Kind ||
                actual.FromPosition != expected.FromPosition ||
                actual.ToPosition != expected.ToPosition ||
                record.Id != expected.Record.Id ||
                CopyValues(record.Values, fields) is not { } values ||
                !SameValues(values, expected.Record.Values)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A page must move to a different position, and both ends must be valid tokens.
    /// </summary>
    internal static bool HasValidPagePositions(string? from, string? to) =>
        from != to && OpaqueQueryToken.IsValid(from) && OpaqueQueryToken.IsValid(to);

    /// <summary>
    /// The add runs only after the other checks pass; it returns false for a position already in
    /// the set.
    /// </summary>
    internal static bool TryAdvancePosition(string current, string from, string to, ISet<string> positions)
        => from == current && OpaqueQueryToken.IsValid(to) && positions.Add(to);

    /// <summary>
    /// Compares without regard to order: the counts must be equal, and every left key must exist on
    /// the right with an equal value.
    /// </summary>
    internal static bool SameValues(
        IReadOnlyDictionary<string, LegacyValue> left, IReadOnlyDictionary<string, LegacyValue> right) =>
        left.Count == right.Count && left.All(
            cell => right.TryGetValue(cell.Key, out var actual) && actual.Equals(cell.Value));

    /// <summary>
    /// Returns null if the input is null, has more cells than there are fields, or has a cell that
    /// is null-named, unknown, duplicated or does not match its field. An empty input gives an
    /// empty dictionary, which deletions require.
    /// </summary>
    internal static ImmutableDictionary<string, LegacyValue>? CopyValues(
        IReadOnlyDictionary<string, LegacyValue>? supplied,
        ImmutableDictionary<string, ClassField> fields)
    {
        if (supplied is null || supplied.Count > fields.Count) return null;
        var builder = ImmutableDictionary.CreateBuilder<string, LegacyValue>(StringComparer.Ordinal);
        foreach (var (name, value) in supplied) {
            if (name is null || !fields.TryGetValue(name, out var field) ||
                !ExchangeFieldProjection.MatchesField(field, value) ||
                !builder.TryAdd(name, value)) return null;
        }
        return builder.ToImmutable();
    }

    private CommittedChangeReadResult Reject(string code, string pointer) => new(
        this, new(code, pointer));
}
