/*
 * Keeps an append-only chain of exchange mapping revisions behind a lock, with the last entry as
 * the current tip. Open checks the first revision token, binds the mapping against both
 * publications and starts the chain with no base revision. Preview then checks a proposed revision
 * against a base revision and the current publications, and can bind a replacement mapping.
 * Publish accepts only a preview built by the same history. It appends that preview only when the
 * base is still the tip. Repeating an identical publication replays it rather than failing.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One immutable mapping definition in an explicit revision chain.</summary>
public sealed record ExchangeMappingRevision(string Revision, string? BaseRevision, ExchangeMapping Mapping);

/// <summary>Result of opening current mapping definitions without pinning endpoints yet.</summary>
public sealed record ExchangeMappingOpen(ExchangeMappingHistory? History, ExchangeProjectionDiagnostic? Diagnostic);

/// <summary>Endpoint-state dependency assessed without choosing a replacement.</summary>
public sealed record ExchangeMappingMigrationCheck(string Pointer, string? ChoiceReason)
{
    /// <summary>
    /// A check needs a choice whenever it carries a reason, whatever the reason's text.
    /// </summary>
    public bool RequiresChoice => ChoiceReason is not null;
}

/// <summary>Publication interpretation outcome; idempotent only for an identical exact definition.</summary>
public sealed record ExchangeMappingPublication(ExchangeMappingRevision? Definition, bool Replayed, ExchangeProjectionDiagnostic? Diagnostic);

public sealed class ExchangeMappingHistory
{
    /// <summary>
    /// Ordered chain, never empty after construction, whose last element is the tip. Each publish
    /// swaps in a new immutable list, so snapshots handed out earlier stay unchanged.
    /// </summary>
    private ImmutableList<ExchangeMappingRevision> history;
    private readonly object gate = new();
    /// <summary>
    /// Lookup by exact ordinal revision token; keeps each revision's binding, which Preview needs
    /// for its base.
    /// </summary>
    private readonly Dictionary<string, (ExchangeMappingRevision Info, ExchangeFieldProjection.BoundMapping Binding)> revisions = new(StringComparer.Ordinal);

    private ExchangeMappingHistory(string revision, ExchangeFieldProjection.BoundMapping binding)
    {
        var info = new ExchangeMappingRevision(revision, null, binding.Definition);
        revisions.Add(revision, (info, binding));
        history = [info];
    }

    public static ExchangeMappingOpen Open(string revision, SavedFilterPublication source, SavedFilterPublication destination, ExchangeMapping mapping)
    {
        if (!OpaqueQueryToken.IsValid(revision)) return new(null, new("INVALID_MAPPING_REVISION", "/revision"));
        var (binding, diagnostic) = ExchangeFieldProjection.BindMapping(source, destination, mapping);
        return binding is null ? new(null, diagnostic) : new(new(revision, binding), null);
    }

    public ExchangeMappingRevision Current
    {
        // Safe to index from the end because the constructor always seeds one revision.
        get { lock (gate) return history[^1]; }
    }

    public ExchangeMappingRevision? Find(string revision)
    {
        if (!OpaqueQueryToken.IsValid(revision)) return null;
        lock (gate) return revisions.TryGetValue(revision, out var value) ? value.Info : null;
    }

    public ImmutableList<ExchangeMappingRevision> ReadHistory()
    {
        // Returns the list itself; it is immutable, so callers cannot change the chain through it.
        lock (gate) return history;
    }

    public MigrationPreview Preview(string baseRevision, string revision, SavedFilterPublication source, SavedFilterPublication destination, ExchangeMapping? replacement = null)
    {
        MigrationPreview Reject(string code, string pointer) =>
            new(this, baseRevision, revision, null, null, [], null, new(code, pointer));
        // A revision cannot be its own base; the == here is an ordinal string comparison.
        if (!OpaqueQueryToken.IsValid(baseRevision) || !OpaqueQueryToken.IsValid(revision) || baseRevision == revision) return Reject("INVALID_MAPPING_REVISION", "/revision");
        ExchangeFieldProjection.BoundMapping? from;
        // Only the binding is read under the lock; the remaining checks run outside it on that
        // snapshot.
        lock (gate) from = revisions.TryGetValue(baseRevision, out var found) ? found.Binding : null;
        if (from is null) return Reject("MAPPING_REVISION_NOT_FOUND", "/baseRevision");
        var sourcePin = ExchangeFieldProjection.PublicationPin(source);
        if (sourcePin is null) return Reject("INVALID_PUBLICATION", "/source");
        var destinationPin = ExchangeFieldProjection.PublicationPin(destination);
        if (destinationPin is null) return Reject("INVALID_PUBLICATION", "/destination");
        // The pinned publications must keep the model contexts that the base mapping was bound to.
        if (sourcePin.ModelContext != from.Definition.Source.ModelContext) return Reject("PUBLICATION_CONTEXT_MISMATCH", "/source");
        if (destinationPin.ModelContext != from.Definition.Destination.ModelContext) return Reject("PUBLICATION_CONTEXT_MISMATCH", "/destination");
        var (indexes, indexDiagnostic) = ExchangeFieldProjection.IndexPublications(source, destination);
        // When indexing fails, the preview still reports the pins but carries no checks and no
        // replacement.
        if (indexes is null) return new(this, baseRevision, revision, sourcePin, destinationPin, [], null, indexDiagnostic);
        var checks = ExchangeMappingMigration.Assess(from, indexes);
        // A preview with no replacement only reports checks; publishing it yields
        // EXPLICIT_MAPPING_REQUIRED.
        if (replacement is null) return new(this, baseRevision, revision, sourcePin, destinationPin, checks, null, null);
        if (replacement.Source != sourcePin || replacement.Destination != destinationPin)
            return new(this, baseRevision, revision, sourcePin, destinationPin, checks, null, new("PUBLICATION_MISMATCH", replacement.Source != sourcePin ? "/source" : "/destination"));
        var (binding, diagnostic) = ExchangeFieldProjection.BindMapping(indexes, replacement);
        // Binding may fail; the preview then carries a null replacement and the diagnostic that
        // Publish will return.
        return new(this, baseRevision, revision, sourcePin, destinationPin, checks, binding, diagnostic);
    }

    public ExchangeMappingPublication Publish(MigrationPreview preview)
    {
        // The reference check rejects previews made by another history instance, even one with
        // equal revisions.
        if (preview?.Owner is not ExchangeMappingHistory owner || !ReferenceEquals(owner, this)) return new(null, false, new("INVALID_MIGRATION_PREVIEW", "/preview"));
        var binding = preview.Replacement;
        if (binding is null) return new(null, false, preview.Diagnostic ?? new("EXPLICIT_MAPPING_REQUIRED", "/mapping"));
        lock (gate)
        {
            if (revisions.TryGetValue(preview.Revision, out var existing))
            {
                var info = existing.Info;
                // Example: publishing the same preview twice returns the stored revision with
                // Replayed true the second time. Any other base or mapping under that token is a
                // conflict.
                return info.BaseRevision == preview.BaseRevision && SameMapping(info.Mapping, binding.Definition)
                    ? new(info, true, null)
                    : new(null, false, new("MAPPING_REVISION_CONFLICT", "/revision"));
            }
            // Example: with the tip at r2, a preview based on r1 is stale and must be previewed
            // again from r2.
            if (history[^1].Revision != preview.BaseRevision) return new(null, false, new("STALE_MAPPING_REVISION", "/baseRevision"));
            var next = new ExchangeMappingRevision(preview.Revision, preview.BaseRevision, binding.Definition);
            // The new list is built before either collection changes, and both updates happen
            // inside the lock, so readers never see one without the other.
            var nextHistory = history.Add(next);
            revisions.Add(next.Revision, (next, binding));
            history = nextHistory;
            return new(next, false, null);
        }
    }

    /// <summary>
    /// Lines are compared by position, so identical lines in a different order count as a different
    /// mapping.
    /// </summary>
    private static bool SameMapping(ExchangeMapping left, ExchangeMapping right) =>
        left.Source == right.Source &&
        left.Destination == right.Destination &&
        SameObject(left.Header, right.Header) &&
        left.Lines.Length == right.Lines.Length &&
        Enumerable.Range(0, left.Lines.Length).All(i =>
        {
            var lhs = left.Lines[i];
            var rhs = right.Lines[i];
            return lhs.SourceParentAttributeId == rhs.SourceParentAttributeId &&
                lhs.DestinationParentAttributeId == rhs.DestinationParentAttributeId &&
                SameObject(lhs.Row, rhs.Row);
        });

    /// <summary>
    /// Field lists are compared in order using their own element equality.
    /// </summary>
    private static bool SameObject(ExchangeObjectMapping left, ExchangeObjectMapping right) =>
        left.SourceClassId == right.SourceClassId &&
        left.DestinationClassId == right.DestinationClassId &&
        left.SourceKey == right.SourceKey &&
        left.DestinationKey == right.DestinationKey &&
        left.Fields.SequenceEqual(right.Fields);

    /// <summary>Immutable proposal that holds the source and destination pins it was checked against.</summary>
    public sealed class MigrationPreview
    {
        /// <summary>
        /// The constructor is internal, so callers obtain previews only through Preview.
        /// </summary>
        internal MigrationPreview(
            ExchangeMappingHistory owner,
            string baseRevision,
            string revision,
            ExchangePublicationPin? source,
            ExchangePublicationPin? destination,
            ImmutableArray<ExchangeMappingMigrationCheck> checks,
            ExchangeFieldProjection.BoundMapping? replacement,
            ExchangeProjectionDiagnostic? diagnostic)
        {
            Owner = owner;
            BaseRevision = baseRevision;
            Revision = revision;
            Source = source;
            Destination = destination;
            Checks = checks;
            Replacement = replacement;
            Diagnostic = diagnostic;
        }

        internal ExchangeMappingHistory Owner { get; }
        internal ExchangeFieldProjection.BoundMapping? Replacement { get; }
        public string BaseRevision { get; }
        public string Revision { get; }
        public ExchangePublicationPin? Source { get; }
        public ExchangePublicationPin? Destination { get; }
        public ImmutableArray<ExchangeMappingMigrationCheck> Checks { get; }
        /// <summary>
        /// Null whenever no replacement was supplied or binding it failed.
        /// </summary>
        public ExchangeMapping? ProposedMapping => Replacement?.Definition;
        public ExchangeProjectionDiagnostic? Diagnostic { get; }
    }
}
