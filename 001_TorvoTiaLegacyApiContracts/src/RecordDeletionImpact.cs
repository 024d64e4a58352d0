/*
 * Works out what deleting one relation-change record would do. Evaluate first runs a fixed series
 * of gates over the request, the pinned publication, the model and the snapshot, and each failing
 * gate returns a report with a single issue. It then loads declarations and observations into
 * lookup tables, gathering every evidence issue before deciding whether to stop. A breadth-first
 * walk follows incoming links from the root, sorting each observed source into restrict blockers,
 * detachments or cascaded records. Local functions share the queue, the parent map, the counters
 * and the diagnostics, and Close builds the result from whatever has been gathered so far.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Evaluates the exact consequences of deleting one captured enriched relation-change record.</summary>
public static class RecordDeletionImpact
{
    /// <summary>
    /// Upper bound for the caller's maxVisitedRecords, and the default when none is given. The root
    /// plus the cascaded records never exceed the chosen value.
    /// </summary>
    public const int MaxVisitedRecords = 1024;
    /// <summary>
    /// Counts every incoming link checked during the whole walk, not per target. Exceeding it ends
    /// the walk early with a partial report.
    /// </summary>
    public const int MaxLinkChecks = 16_384;
    public const int MaxObservations = 4096;
    /// <summary>
    /// Limits the sum of Sources lengths across all observations.
    /// </summary>
    public const int MaxObservedReferences = 16_384;
    public const int MaxDeclarations = 4096;
    /// <summary>
    /// Compared against the running item count in WithinModelLimit.
    /// </summary>
    public const int MaxModelItems = 16_384;

    /// <summary>
    /// Checks the publication, the model and the snapshot against the expected pin, walks the incoming links
    /// from the supplied root, then returns restrict blockers, detach references or the cascade closure.
    /// Invalid, stale or conflicting evidence is rejected.
    /// </summary>
    public static RecordDeletionImpactReport Evaluate(SavedFilterPublication? publication,
        RecordDeletionSnapshotPin? expected, RelationChangeRecord? root, RecordDeletionSnapshot? snapshot,
        int maxVisitedRecords = MaxVisitedRecords)
    {
        // Null-conditional access lets a missing pin or scope fall into InvalidRequest instead of
        // throwing.
        RelationChangeScope? scope = expected?.Scope;
        ExchangePublicationPin? pinned = scope?.Publication;
        // maxVisitedRecords must lie in 1..MaxVisitedRecords, and the root must have non-zero
        // class and record ids.
        if (pinned is null || scope!.AdapterContractVersion <= 0 || !OpaqueQueryToken.IsValid(pinned.ModelContext)
            || !OpaqueQueryToken.IsValid(pinned.ModelRevision) || !OpaqueQueryToken.IsValid(scope.AdapterVersion)
            || !Enum.IsDefined(scope.DbVersion) || !OpaqueQueryToken.IsValid(expected!.SnapshotRevision)
            || !IsRecord(root) || maxVisitedRecords is < 1 or > MaxVisitedRecords)
            return Reject(RecordDeletionIssue.InvalidRequest);
        if (root.Publication != expected!.Scope!.Publication)
            return Reject(RecordDeletionIssue.ScopeMismatch);
        // The publication's model context and model revision must both equal the pinned ones.
        PublishedModelRevision? model = publication?.Model;
        if (publication is null || model is null || publication.ModelContext != expected.Scope.Publication!.ModelContext
            || model.ModelRevision != expected.Scope.Publication.ModelRevision)
            return Reject(RecordDeletionIssue.PublicationMismatch);
        RecordDeletionSnapshotPin? current = snapshot?.Pin;
        // A missing snapshot, a foreign scope and an older revision each get a distinct issue,
        // checked in that order.
        if (current is null) return Reject(RecordDeletionIssue.SnapshotMissing);
        if (current.Scope != expected.Scope) return Reject(RecordDeletionIssue.ScopeMismatch);
        if (current.SnapshotRevision != expected.SnapshotRevision) return Reject(RecordDeletionIssue.StaleSnapshot);
        // Default immutable arrays throw on Length or enumeration, so they are rejected before any
        // counting.
        if (snapshot!.Observations.IsDefault || snapshot.Declarations.IsDefault)
            return Reject(RecordDeletionIssue.InvalidSnapshotEvidence);
        // Each row's source count is summed as long? so the total cannot overflow int. Null rows
        // and default Sources count as zero here and are caught later as invalid evidence.
        if (snapshot.Observations.Length > MaxObservations || snapshot.Declarations.Length > MaxDeclarations
            || snapshot.Observations.Sum(static row => (long?)(row?.Sources.IsDefault == false ? row.Sources.Length : 0)) is > MaxObservedReferences || !WithinModelLimit(model))
            return Reject(RecordDeletionIssue.InputLimitExceeded);
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(model, PublishedModelEvidenceSource.CurrentModel, []);
        if (index is null) return Reject(RecordDeletionIssue.InvalidModel);
        if (!index.Classes.ContainsKey(root.ClassId)) return Reject(RecordDeletionIssue.RootNotPublished);

        // Declarations are keyed by link, observations by (target, link), and sourceLinks records
        // each (source, link) pair already seen. A repeated key becomes
        // ConflictingSnapshotEvidence.
        var declarations = new Dictionary<RelationChangeLink, RelationChangeDeclaration>();
        var observations = new Dictionary<(RelationChangeRecord Target, RelationChangeLink Link), RecordDeletionObservation>();
        var sourceLinks = new HashSet<(RelationChangeRecord Source, RelationChangeLink Link)>();
        var evidenceIssues = new HashSet<RecordDeletionIssue>();
        // The else-if chain gives each declaration at most one issue. The first declaration for a
        // link is kept, and later ones are reported as conflicts.
        foreach (RelationChangeDeclaration declaration in snapshot.Declarations)
        {
            if (declaration is null || !IsLink(declaration.Link)) evidenceIssues.Add(RecordDeletionIssue.InvalidSnapshotEvidence);
            else if (declaration.Scope != expected.Scope) evidenceIssues.Add(RecordDeletionIssue.ScopeMismatch);
            else if (!declarations.TryAdd(declaration.Link, declaration)) evidenceIssues.Add(RecordDeletionIssue.ConflictingSnapshotEvidence);
        }
        foreach (RecordDeletionObservation observation in snapshot.Observations)
        {
            // The target's class must equal the link's target class, and Sources must not be
            // default.
            if (observation is null || !IsLink(observation.Link) || !IsRecord(observation.Target, observation.Link.TargetClassId) || observation.Sources.IsDefault)
                evidenceIssues.Add(RecordDeletionIssue.InvalidSnapshotEvidence);
            else
            {
                // This check and the ones after it are not chained with else, so one observation
                // can add several different issues.
                if (!index.Classes.ContainsKey(observation.Link.Reference.ClassId) || !index.Classes.ContainsKey(observation.Target.ClassId)) evidenceIssues.Add(RecordDeletionIssue.InvalidSnapshotEvidence);
                RecordDeletionSnapshotPin? cut = observation.Snapshot;
                if (cut is null || cut.Scope != expected.Scope || observation.Target.Publication != expected.Scope!.Publication) evidenceIssues.Add(RecordDeletionIssue.ScopeMismatch);
                else if (cut.SnapshotRevision != expected.SnapshotRevision) evidenceIssues.Add(RecordDeletionIssue.StaleSnapshot);
                if (!observations.TryAdd((observation.Target, observation.Link), observation)) evidenceIssues.Add(RecordDeletionIssue.ConflictingSnapshotEvidence);
                // Each source must belong to the link's referencing class. A source may appear
                // under a given link only once across all observations.
                foreach (RelationChangeRecord source in observation.Sources)
                {
                    if (!IsRecord(source, observation.Link.Reference.ClassId)) evidenceIssues.Add(RecordDeletionIssue.InvalidSnapshotEvidence);
                    else if (source.Publication != expected.Scope.Publication) evidenceIssues.Add(RecordDeletionIssue.ScopeMismatch);
                    else if (!sourceLinks.Add((source, observation.Link))) evidenceIssues.Add(RecordDeletionIssue.ConflictingSnapshotEvidence);
                }
            }
        }
        // Evidence issues come out sorted so the report is deterministic, and no walk happens
        // while any evidence issue exists.
        if (evidenceIssues.Count != 0)
            return new(null, null, ImmutableArray<RecordDeletionBlocker>.Empty, ImmutableArray<RecordDeletionReference>.Empty,
                ImmutableArray<RecordDeletionCascade>.Empty, [.. evidenceIssues.Order().Select(static issue => new RecordDeletionDiagnostic(issue))]);

        // Precompute candidate reverse edges once; each queued target is then a dictionary lookup plus its bounded recheck.
        ILookup<int, RelationChangeLink> candidatesByTarget = index.Classes.Values.SelectMany(static source =>
            (source.References ?? []).Where(static reference => reference is not null).Select(reference =>
                new RelationChangeLink(new PublishedAttributeId(source.Id, reference.AttributeId), reference.TargetClassId)))
            .ToLookup(static link => link.TargetClassId);
        // Caches the checked incoming links per target class, so later records of the same class
        // skip metadata resolution.
        var incomingByTarget = new Dictionary<int, IncomingLink[]>();
        var validClasses = new Dictionary<int, bool>();
        var pending = new Queue<RelationChangeRecord>();
        var blockers = new List<RecordDeletionBlocker>();
        var detachments = new List<RecordDeletionReference>();
        // Maps each cascaded record to the references that reached it. Its Count doubles as the
        // visited count, and the root is never a key.
        var parents = new Dictionary<RelationChangeRecord, List<RecordDeletionReference>>();
        var diagnostics = new List<RecordDeletionDiagnostic>();
        bool recordLimitReached = false;
        int checks = 0;
        pending.Enqueue(root);

        bool IsValidClass(ClassModel candidate)
        {
            if (!validClasses.TryGetValue(candidate.Id, out bool valid))
            {
                valid = NativeReadPayload.IsValidClass(candidate, candidate.Id);
                validClasses.Add(candidate.Id, valid);
            }
            return valid;
        }
        // The link gets a null Field when its source class is unpublished, when Resolve reports a
        // problem (a non-null result), or when the source class is invalid. CheckLink then reports
        // it as UnresolvedPublishedLink.
        IncomingLink CheckedLink(ClassModel target, RelationChangeLink link)
        {
            if (!index.Classes.TryGetValue(link.Reference.ClassId, out ClassModel? source) || PublishedRelationMetadata.Resolve(index, source, target, link.Reference.AttributeId, true, out ClassField? field) is not null || !IsValidClass(source))
                return new(link, null, false);
            // A declared one-attribute unique constraint proves that a reverse-walk hit can never be a collection.
            bool atMostOne = source.UniqueConstraints?.Any(constraint => constraint.AttributeIds is [int uniqueAttributeId] && uniqueAttributeId == link.Reference.AttributeId) == true;
            return new(link, field, atMostOne);
        }
        // Breadth-first: the root is dequeued first, then cascaded records in the order they were
        // first reached.
        while (pending.TryDequeue(out RelationChangeRecord? target))
        {
            // The indexer cannot miss here, because the root's class and every source's class were
            // confirmed published before the walk.
            ClassModel targetClass = index.Classes[target!.ClassId];
            // Class-level problems add a diagnostic for this record only, and the walk continues
            // with the rest of the queue.
            if (targetClass.ReverseReferences is null)
                diagnostics.Add(new(RecordDeletionIssue.MissingReverseMetadata, target));
            else if (!IsValidClass(targetClass))
                diagnostics.Add(new(RecordDeletionIssue.InvalidModel, target));
            else
            {
                if (!incomingByTarget.TryGetValue(target.ClassId, out IncomingLink[]? incomingLinks))
                {
                    // Declared reverse references are merged with links derived from forward
                    // references. Union drops duplicates by link equality, and ordering by source
                    // class and then attribute fixes the check order.
                    incomingLinks = [.. targetClass.ReverseReferences.Select(reverse =>
                        new RelationChangeLink(new(reverse.SourceClassId, reverse.AttributeId), target.ClassId)).Union(candidatesByTarget[target.ClassId])
                        .OrderBy(static link => link.Reference.ClassId).ThenBy(static link => link.Reference.AttributeId).Select(link => CheckedLink(targetClass, link))];
                    incomingByTarget.Add(target.ClassId, incomingLinks);
                }
                foreach (IncomingLink item in incomingLinks)
                {
                    RelationChangeLink link = item.Link;
                    // The counter is pre-incremented, so the 16,385th check stops the walk. Close
                    // still returns the blockers, detachments and cascades gathered so far.
                    if (++checks > MaxLinkChecks)
                    {
                        diagnostics.Add(new(RecordDeletionIssue.LinkCheckLimitExceeded, target, link));
                        return Close();
                    }
                    RecordDeletionIssue? failure = CheckLink(target, item, out RecordDeletionObservation? observation, out RelationDeletePolicy policy);
                    if (failure is not null) { diagnostics.Add(new(failure.Value, target, link)); continue; }
                    RecordDeletionObservation evidence = observation!;
                    // An incomplete observation is still applied, but it is flagged so the result
                    // is known to be partial.
                    if (!evidence.IsComplete) diagnostics.Add(new(RecordDeletionIssue.IncompleteObservation, target, link));
                    // Sources are ordered by RecordId so the report order does not depend on
                    // snapshot order.
                    foreach (RelationChangeRecord source in evidence.Sources.OrderBy(static source => source.RecordId))
                    {
                        var reference = new RecordDeletionReference(source, link, target);
                        switch (policy)
                        {
                            case RelationDeletePolicy.Restrict: blockers.Add(new(reference, RecordDeletionBlockReason.Restrict)); break;
                            // An Unlink reference that cannot be set to null is reported as a
                            // RequiredReference blocker instead of a detachment.
                            case RelationDeletePolicy.Unlink: if (item.Field!.Nullable) detachments.Add(reference); else blockers.Add(new(reference, RecordDeletionBlockReason.RequiredReference)); break;
                            // A reference back to the root is skipped so the root is never queued
                            // again. Other repeat visits are absorbed by the parents map.
                            case RelationDeletePolicy.Cascade: if (!EqualityComparer<RelationChangeRecord>.Default.Equals(source, root)) EnqueueCascade(reference); break;
                        }
                    }
                }
            }
        }
        return Close();

        // The checks run in a fixed order (resolved field, observation, cardinality, declaration,
        // revision, policy), and only the first failure is returned.
        RecordDeletionIssue? CheckLink(RelationChangeRecord target, IncomingLink item, out RecordDeletionObservation? row, out RelationDeletePolicy policy)
        {
            row = null; policy = RelationDeletePolicy.Unknown;
            if (item.Field is null)
                return RecordDeletionIssue.UnresolvedPublishedLink;
            if (!observations.TryGetValue((target, item.Link), out row))
                return RecordDeletionIssue.ObservationMissing;
            // A declared unique source constraint proves that one observed row cannot be a multivalued collection.
            if (item.AtMostOne && row.Sources.Length > 1) return RecordDeletionIssue.CardinalityExceeded;
            if (!declarations.TryGetValue(item.Link, out RelationChangeDeclaration? declaration)) return RecordDeletionIssue.DeclarationMissing;
            // The observation must name a valid declaration revision equal to the declaration's
            // current one, so evidence taken under an older declaration is rejected.
            if (!OpaqueQueryToken.IsValid(row.DeclarationRevision) || declaration.Revision != row.DeclarationRevision) return RecordDeletionIssue.StaleDeclaration;
            policy = declaration.DeletePolicy;
            return policy is RelationDeletePolicy.Restrict or RelationDeletePolicy.Unlink or RelationDeletePolicy.Cascade
                ? null : RecordDeletionIssue.UnknownDeletePolicy;
        }
        // A record is queued only the first time it is reached. Later references to it are just
        // added to its list, so each record is expanded once.
        void EnqueueCascade(RecordDeletionReference reference)
        {
            if (!parents.TryGetValue(reference.Source, out var references))
            {
                // For example, with maxVisitedRecords = 3 the parents map stops at two records,
                // which makes three with the root. With 1, no cascade is ever added.
                if (parents.Count + 1 == maxVisitedRecords)
                {
                    // Only the first refusal is reported, and later refusals stay silent.
                    if (!recordLimitReached) diagnostics.Add(new(RecordDeletionIssue.RecordLimitExceeded, reference.Target, reference.Link));
                    recordLimitReached = true;
                    return;
                }
                parents.Add(reference.Source, references = []);
                pending.Enqueue(reference.Source);
            }
            references.Add(reference);
        }
        // Cascades are ordered by ClassId and then RecordId, while blockers and detachments keep
        // the order of the walk.
        RecordDeletionImpactReport Close() => new(expected, root,
            [.. blockers],
            [.. detachments],
            [.. parents.OrderBy(static pair => pair.Key.ClassId).ThenBy(static pair => pair.Key.RecordId).Select(static pair => new RecordDeletionCascade(pair.Key, [.. pair.Value]))],
            [.. diagnostics]);
    }

    /// <summary>
    /// Zero ids mark an unusable record. When classId is given, the record's class must also match
    /// it.
    /// </summary>
    private static bool IsRecord([NotNullWhen(true)] RelationChangeRecord? record, int? classId = null)
        => record is not null && record.ClassId != 0 && record.RecordId != 0 && (classId is null || record.ClassId == classId);
    private sealed record IncomingLink(RelationChangeLink Link, ClassField? Field, bool AtMostOne);

    /// <summary>
    /// A link is usable only when its source class, attribute and target class are all non-zero.
    /// </summary>
    private static bool IsLink(RelationChangeLink link)
        => link.Reference.ClassId != 0 && link.Reference.AttributeId != 0 && link.TargetClassId != 0;

    /// <summary>
    /// Bounds the model's size before indexing. The count covers classes, fields, references,
    /// reverse references, constraints and constraint attribute ids, kept in a long and checked
    /// after each addition so oversized input exits early.
    /// </summary>
    private static bool WithinModelLimit(PublishedModelRevision model)
    {
        IReadOnlyList<ClassModel>? classes = model.Classes;
        // A null class list passes this limit and is left for IndexModel to judge.
        if (classes is null) return true;
        // Count every published model item before the model is indexed.
        long items = classes.Count;
        if (items > MaxModelItems) return false;
        foreach (ClassModel candidate in classes)
        {
            // Null classes add nothing to the count.
            if (candidate is null) continue;
            items += (candidate.Fields?.Count ?? 0) + (candidate.References?.Count ?? 0) + (candidate.ReverseReferences?.Count ?? 0) + (candidate.UniqueConstraints?.Count ?? 0);
            if (items > MaxModelItems) return false;
            foreach (ClassUniqueConstraint? constraint in candidate.UniqueConstraints ?? [])
            {
                items += constraint?.AttributeIds?.Count ?? 0;
                if (items > MaxModelItems) return false;
            }
        }
        return true;
    }
    // A rejected report carries no scope, root or removal set.
    private static RecordDeletionImpactReport Reject(RecordDeletionIssue issue) => new(null, null, ImmutableArray<RecordDeletionBlocker>.Empty,
        ImmutableArray<RecordDeletionReference>.Empty, ImmutableArray<RecordDeletionCascade>.Empty, [new(issue)]);
}
