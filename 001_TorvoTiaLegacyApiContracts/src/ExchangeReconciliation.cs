/*
 * Reconciles records captured from both sides of a published field mapping, either as a two-way
 * comparison (Compare) or as a three-way conflict review against a baseline (ReviewConflicts).
 * Both entry points validate their tokens and bind the mapping through ExchangeFieldProjection.
 * Each snapshot then becomes a sorted dictionary of documents keyed by mapped key values, with
 * line rows held in one dictionary per line binding in mapping order. FindDifferences walks the
 * sorted union of keys from both sides and records missing, additional and differing records. A
 * failed check returns a null report with one diagnostic carrying a code and a pointer path; the
 * key comparer is the only shared state.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace TorvoTia.LegacyApi.Contracts;

public static class ExchangeReconciliation
{
    /// <summary>
    /// One comparer orders document keys, line keys and key unions, so a dictionary built from one
    /// snapshot can be searched with keys taken from another, as the baseline lookup does.
    /// </summary>
    private static readonly IComparer<ImmutableArray<LegacyValue>> KeyOrder = Comparer<ImmutableArray<LegacyValue>>.Create(CompareKeys);

    /// <summary>
    /// Local and external are diffed the way Compare diffs source and destination. Each differing
    /// value is then checked against the baseline, which is read with the local side's field names,
    /// to decide whether both sides moved away from it. Validation stops at the first failing step.
    /// </summary>
    public static ExchangeConflictResult ReviewConflicts(
        string? runId,
        ExchangeConflictProfile? profile,
        ExchangeOwnershipPolicy? policy,
        SavedFilterPublication? localPublication,
        SavedFilterPublication? externalPublication,
        ExchangeMappingRevision? revision,
        ExchangeReconciliationSnapshot? baseline,
        ExchangeReconciliationSnapshot? local,
        ExchangeReconciliationSnapshot? external)
    {
        if (!OpaqueQueryToken.IsValid(runId))
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_RUN_ID", "/runId"));
        }
        if (profile is null
            || !OpaqueQueryToken.IsValid(profile.ProfileId)
            || !OpaqueQueryToken.IsValid(profile.ProfileRevision)
            || !OpaqueQueryToken.IsValid(profile.MappingRevision))
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_CONFLICT_PROFILE", "/profile"));
        }
        // The profile must name the supplied mapping revision, and its local and external
        // publications must be the mapping's source and destination, so "local" means the source
        // side throughout.
        if (revision?.Mapping is not { } mapping
            || revision.Revision != profile.MappingRevision
            || mapping.Source != profile.Local
            || mapping.Destination != profile.External)
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "CONFLICT_MAPPING_MISMATCH", "/profile"));
        }
        // A default (uninitialized) declarations array is rejected but an empty one passes; with
        // no declarations every conflict classifies as OwnershipUnknown.
        if (policy?.Declarations is not { IsDefault: false } || !OpaqueQueryToken.IsValid(policy.PolicyRevision))
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_OWNERSHIP_POLICY", "/policy"));
        }
        if (policy.Profile != profile)
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "OWNERSHIP_PROFILE_MISMATCH", "/policy/profile"));
        }
        // BindMapping errors keep their own code and pointer and are reported as
        // IncompatibleInput.
        var (bound, boundError) = ExchangeFieldProjection.BindMapping(localPublication, externalPublication, mapping);
        if (bound is null)
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, boundError!.Code, boundError.Pointer));
        }
        // The baseline is read with fromSource true, so it must be pinned to the local publication
        // and its values come out in the same field order as the local snapshot, which lets
        // binding.Position index into it later.
        var (baselineDocuments, baselineError) = ReadSnapshot(baseline, bound, fromSource: true, "/baselineSnapshot");
        if (baselineDocuments is null)
        {
            return new(null, baselineError);
        }
        var (localDocuments, localError) = ReadSnapshot(local, bound, fromSource: true, "/localSnapshot");
        if (localDocuments is null)
        {
            return new(null, localError);
        }
        var (externalDocuments, externalError) = ReadSnapshot(external, bound, fromSource: false, "/externalSnapshot");
        if (externalDocuments is null)
        {
            return new(null, externalError);
        }

        // fields maps each (line scope, source attribute, destination attribute) triple to its
        // value position and local field, with a null scope for the header. lineIndexes turns a
        // line scope back into the index of its line binding, which is also the index into
        // CapturedDocument.Lines.
        var fields = new Dictionary<ExchangeConflictFieldAddress, ConflictFieldBinding>();
        var lineIndexes = new Dictionary<ExchangeReconciliationLineScope, int>();
        IndexConflictFields(bound.Header, null, fields);
        for (var index = 0; index < bound.Lines.Length; index++)
        {
            var line = bound.Lines[index];
            var scope = new ExchangeReconciliationLineScope(line.SourceParent, line.DestinationParent);
            lineIndexes.Add(scope, index);
            IndexConflictFields(line.Row, scope, fields);
        }
        // Fields that have no declaration stay absent here and classify as OwnershipUnknown.
        var owners = new Dictionary<ExchangeConflictFieldAddress, ExchangeFieldOwner?>();
        foreach (var declaration in policy.Declarations)
        {
            // One declaration that is null or names an unmapped field fails the whole review, not
            // just that field.
            if (declaration is null || !fields.ContainsKey(declaration.Field))
            {
                return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "OWNERSHIP_FIELD_NOT_MAPPED", "/policy/declarations"));
            }
            // A field declared more than once is stored as null, which ClassifyConflict reports as
            // OwnershipAmbiguous even if the repeated owners agree.
            if (!owners.TryAdd(declaration.Field, declaration.Owner))
            {
                owners[declaration.Field] = null;
            }
        }

        var conflicts = ImmutableArray.CreateBuilder<ExchangeFieldConflict>();
        var administrative = ImmutableArray.CreateBuilder<ExchangeDifference>();
        // Missing and additional records are not value conflicts; they pass through unchanged as
        // administrative differences.
        foreach (var difference in FindDifferences(bound, localDocuments, externalDocuments))
        {
            if (difference.Kind != ExchangeDifferenceKind.DifferingValues)
            {
                administrative.Add(difference);
                continue;
            }
            // The baseline dictionary is keyed by raw key values, so the described key is reduced
            // back to its values. A document or line absent from the baseline gives a null record,
            // and every value difference in it becomes a conflict.
            var baselineDocument = baselineDocuments.GetValueOrDefault(KeyValues(difference.DocumentKey));
            var baselineRecord = difference.LineScope is null
                ? baselineDocument?.Header
                : baselineDocument?.Lines[lineIndexes[difference.LineScope]].GetValueOrDefault(KeyValues(difference.LineKey!));
            foreach (var valueDifference in difference.Values)
            {
                var address = new ExchangeConflictFieldAddress(difference.LineScope, valueDifference.Field.Source, valueDifference.Field.Destination);
                var binding = fields[address];
                // The baseline record was projected with the same binding as the local record, so
                // the field's Position selects the matching value.
                var baselineValue = baselineRecord is null ? null : (LegacyValue?)baselineRecord.Values[binding.Position];
                // A differing value is a conflict when there is no baseline value or both sides
                // differ from it; if the baseline equals one side, only the other side changed and
                // the value is skipped. Example: baseline 5, local 5, external 7 is skipped;
                // baseline 5, local 6, external 7 is a conflict.
                if (baselineValue is null || (!Nullable.Equals(baselineValue, valueDifference.SourceValue) && !Nullable.Equals(baselineValue, valueDifference.DestinationValue)))
                {
                    // A DifferingValues entry has both records, each with a value for every field,
                    // so both sides' values are set here.
                    var externalValue = valueDifference.DestinationValue!.Value;
                    var (owner, disposition) = ClassifyConflict(owners, address, binding, baselineValue, externalValue);
                    conflicts.Add(new ExchangeFieldConflict(
                        difference.DocumentKey,
                        difference.LineScope,
                        difference.LineKey,
                        baselineRecord?.Id,
                        difference.SourceRecordId!.Value,
                        difference.DestinationRecordId!.Value,
                        valueDifference.Field,
                        baselineValue,
                        valueDifference.SourceValue!.Value,
                        externalValue,
                        owner,
                        disposition));
                }
            }
        }

        // ReadSnapshot succeeded for all three snapshots above, so they and their pins are
        // present.
        var result = new ExchangeConflictReport(
            runId!,
            profile,
            policy.PolicyRevision,
            baseline!.Pin,
            local!.Pin,
            external!.Pin,
            conflicts.ToImmutable(),
            administrative.ToImmutable());
        return new(result, null);
    }

    /// <summary>
    /// Keeps the key parts' values in order, giving the same array shape ReadKey produced when the
    /// snapshot was indexed.
    /// </summary>
    private static ImmutableArray<LegacyValue> KeyValues(ExchangeReconciliationKey key) =>
        key.Parts.Select(static part => part.Value).ToArray().ToImmutableArray();

    /// <summary>
    /// Registers each mapped field of one bound object under its address. A field is flagged as
    /// shared when its source attribute feeds more than one mapped field of the same object: two
    /// destination fields both mapped from source attribute 12 are both flagged, and
    /// ClassifyConflict reports either as AmbiguousLocalTarget when it is externally owned.
    /// </summary>
    private static void IndexConflictFields(
        ExchangeFieldProjection.BoundObject binding,
        ExchangeReconciliationLineScope? scope,
        IDictionary<ExchangeConflictFieldAddress, ConflictFieldBinding> fields)
    {
        var sharedLocalFields = binding.Fields.GroupBy(static field => field.SourceId)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToHashSet();
        for (var position = 0; position < binding.Fields.Length; position++)
        {
            var field = binding.Fields[position];
            fields.Add(
                new ExchangeConflictFieldAddress(
                    scope,
                    new PublishedAttributeId(binding.Mapping.SourceClassId, field.SourceId),
                    new PublishedAttributeId(binding.Mapping.DestinationClassId, field.DestinationId)),
                new ConflictFieldBinding(position, field.From, sharedLocalFields.Contains(field.SourceId)));
        }
    }

    /// <summary>
    /// Checks run in a fixed order: unknown owner, then ambiguous owner, then missing baseline,
    /// then the owner-specific disposition. A field with duplicate declarations and no baseline is
    /// therefore reported as OwnershipAmbiguous, not BaselineMissing.
    /// </summary>
    private static (ExchangeFieldOwner? Owner, ExchangeConflictDisposition Disposition) ClassifyConflict(
        IReadOnlyDictionary<ExchangeConflictFieldAddress, ExchangeFieldOwner?> owners,
        ExchangeConflictFieldAddress address,
        ConflictFieldBinding binding,
        LegacyValue? baseline,
        LegacyValue external)
    {
        // No declaration, a numeric value that is not a defined enum member, or the explicit
        // Unknown member all count as unknown ownership.
        if (!owners.TryGetValue(address, out var owner)
            || (owner is { } declared && !Enum.IsDefined(declared))
            || owner is ExchangeFieldOwner.Unknown)
        {
            return (null, ExchangeConflictDisposition.OwnershipUnknown);
        }
        // A null stored owner, as set for duplicate declarations, is ambiguous.
        if (owner is not { } value)
        {
            return (null, ExchangeConflictDisposition.OwnershipAmbiguous);
        }
        // Without a baseline value the owner is still returned, but no value is proposed.
        if (baseline is null)
        {
            return (owner, ExchangeConflictDisposition.BaselineMissing);
        }
        // Locally owned fields propose the local value. Externally owned fields propose the
        // external value only when their source attribute is not shared and the external value
        // passes the local field's check; any other defined owner gives SharedOwnership.
        var disposition = value switch
        {
            ExchangeFieldOwner.Local => ExchangeConflictDisposition.ReviewProposedLocalValue,
            ExchangeFieldOwner.External when binding.HasSharedLocalTarget => ExchangeConflictDisposition.AmbiguousLocalTarget,
            ExchangeFieldOwner.External when !ExchangeFieldProjection.MatchesField(binding.LocalField, external) => ExchangeConflictDisposition.ValueOutsideLocalDomain,
            ExchangeFieldOwner.External => ExchangeConflictDisposition.ReviewProposedExternalValue,
            _ => ExchangeConflictDisposition.SharedOwnership
        };
        return (owner, disposition);
    }

    /// <summary>
    /// Position indexes CapturedRecord.Values for this object; LocalField is the source-side (From)
    /// field, against which external values are tested.
    /// </summary>
    private sealed record ConflictFieldBinding(
        int Position,
        ClassField LocalField,
        bool HasSharedLocalTarget);

    /// <summary>
    /// Two-way comparison of a source and a destination snapshot under one mapping revision,
    /// returning summary counts and the ordered differences.
    /// </summary>
    public static ExchangeReconciliationResult Compare(
        string? runId,
        SavedFilterPublication? sourcePublication,
        SavedFilterPublication? destinationPublication,
        ExchangeMappingRevision? revision,
        ExchangeReconciliationSnapshot? source,
        ExchangeReconciliationSnapshot? destination)
    {
        if (!OpaqueQueryToken.IsValid(runId))
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_RUN_ID", "/runId"));
        }
        if (revision is null || !OpaqueQueryToken.IsValid(revision.Revision))
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_MAPPING_REVISION", "/mappingRevision"));
        }
        var (bound, boundError) = ExchangeFieldProjection.BindMapping(sourcePublication, destinationPublication, revision.Mapping);
        if (bound is null)
        {
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, boundError!.Code, boundError.Pointer));
        }
        var (sourceDocuments, sourceError) = ReadSnapshot(source, bound, fromSource: true, "/sourceSnapshot");
        if (sourceDocuments is null)
        {
            return new(null, sourceError);
        }
        var (destinationDocuments, destinationError) = ReadSnapshot(destination, bound, fromSource: false, "/destinationSnapshot");
        if (destinationDocuments is null)
        {
            return new(null, destinationError);
        }
        var differences = FindDifferences(bound, sourceDocuments, destinationDocuments);
        // Header and line records are counted apart by whether the line scope is null. Value
        // differences are summed only for DifferingValues entries, since missing and additional
        // entries list every field with one side null.
        var summary = new ExchangeReconciliationSummary(
            differences.Count(static entry => entry.LineScope is null && entry.Kind == ExchangeDifferenceKind.MissingAtDestination),
            differences.Count(static entry => entry.LineScope is null && entry.Kind == ExchangeDifferenceKind.AdditionalAtDestination),
            differences.Count(static entry => entry.LineScope is not null && entry.Kind == ExchangeDifferenceKind.MissingAtDestination),
            differences.Count(static entry => entry.LineScope is not null && entry.Kind == ExchangeDifferenceKind.AdditionalAtDestination),
            differences.Where(static entry => entry.Kind == ExchangeDifferenceKind.DifferingValues)
                .Sum(static entry => (long)entry.Values!.Length));

        var report = new ExchangeReconciliationReport(runId!, revision.Revision, source!.Pin, destination!.Pin, summary, differences);
        return new(report, null);
    }

    /// <summary>
    /// Differences come out ordered by document key; within a document the header comes first, then
    /// lines grouped by line binding in mapping order and sorted by line key within each group.
    /// </summary>
    private static ImmutableArray<ExchangeDifference> FindDifferences(
        ExchangeFieldProjection.BoundMapping mapping,
        SortedDictionary<ImmutableArray<LegacyValue>, CapturedDocument> sourceDocuments,
        SortedDictionary<ImmutableArray<LegacyValue>, CapturedDocument> destinationDocuments)
    {
        var headerFields = DescribeFields(mapping.Header);
        var lineFields = mapping.Lines.Select(static line => DescribeFields(line.Row)).ToArray();
        var differences = ImmutableArray.CreateBuilder<ExchangeDifference>();
        // A key present on one side only still gets a header entry and an entry for each of its
        // lines, because the absent side contributes null dictionaries.
        foreach (var key in OrderedKeys(sourceDocuments, destinationDocuments))
        {
            sourceDocuments.TryGetValue(key, out var sourceDocument);
            destinationDocuments.TryGetValue(key, out var destinationDocument);
            // The document key is described with destination field metadata whichever side
            // supplied it.
            var documentKey = DescribeKey(mapping.Header, headerFields, key);
            AddDifference(differences, documentKey, null, null, headerFields, sourceDocument?.Header, destinationDocument?.Header);
            for (var lineIndex = 0; lineIndex < mapping.Lines.Length; lineIndex++)
            {
                var sourceLines = sourceDocument is null ? null : sourceDocument.Lines[lineIndex];
                var destinationLines = destinationDocument is null ? null : destinationDocument.Lines[lineIndex];
                var line = mapping.Lines[lineIndex];
                var scope = new ExchangeReconciliationLineScope(line.SourceParent, line.DestinationParent);
                foreach (var lineKey in OrderedKeys(sourceLines, destinationLines))
                {
                    var describedLineKey = DescribeKey(line.Row, lineFields[lineIndex], lineKey);
                    AddDifference(
                        differences,
                        documentKey,
                        scope,
                        describedLineKey,
                        lineFields[lineIndex],
                        sourceLines?.GetValueOrDefault(lineKey),
                        destinationLines?.GetValueOrDefault(lineKey));
                }
            }
        }
        return differences.ToImmutable();
    }

    /// <summary>
    /// Validates one snapshot and indexes its documents by header key values. fromSource chooses
    /// which side of the mapping (publication, class, parent attributes and field names) the
    /// snapshot must match, and the first problem returns a null dictionary with a pointer that
    /// includes the document index.
    /// </summary>
    private static (SortedDictionary<ImmutableArray<LegacyValue>, CapturedDocument>? Documents, ExchangeReconciliationDiagnostic? Error) ReadSnapshot(
        ExchangeReconciliationSnapshot? snapshot,
        ExchangeFieldProjection.BoundMapping mapping,
        bool fromSource,
        string path)
    {
        if (snapshot is null)
        {
            return (null, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_SNAPSHOT", path));
        }
        var expectedPublication = fromSource ? mapping.Definition.Source : mapping.Definition.Destination;
        if (snapshot.Pin is null || snapshot.Pin.Publication != expectedPublication)
        {
            return (null, new(ExchangeReconciliationIssue.IncompatibleInput, "SNAPSHOT_PUBLICATION_MISMATCH", path + "/pin/publication"));
        }
        if (!OpaqueQueryToken.IsValid(snapshot.Pin.SnapshotRevision))
        {
            return (null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_SNAPSHOT_REVISION", path + "/pin/snapshotRevision"));
        }
        // A snapshot flagged incomplete is rejected, so records left out of a partial capture are
        // never reported as missing at the other side.
        if (!snapshot.IsComplete || snapshot.Documents.IsDefault)
        {
            return (null, new(ExchangeReconciliationIssue.IncompleteInput, "INCOMPLETE_SNAPSHOT", path));
        }
        var expectedScopes = mapping.Lines.Select(line => fromSource ? line.SourceParent : line.DestinationParent).ToHashSet();
        var expectedClass = fromSource ? mapping.Header.Mapping.SourceClassId : mapping.Header.Mapping.DestinationClassId;
        var documents = new SortedDictionary<ImmutableArray<LegacyValue>, CapturedDocument>(KeyOrder);
        var seenDocumentIds = new HashSet<int>();
        for (var index = 0; index < snapshot.Documents.Length; index++)
        {
            var document = snapshot.Documents[index];
            var documentPath = $"{path}/documents/{index}";
            if (document is null || document.Publication != expectedPublication || document.ClassId != expectedClass)
            {
                return (null, new(ExchangeReconciliationIssue.IncompatibleInput, "DOCUMENT_SCOPE_MISMATCH", documentPath));
            }
            var (header, headerError) = ReadRecord(mapping.Header, document.Header, fromSource, documentPath + "/header");
            if (header is null)
            {
                return (null, headerError);
            }
            var key = ReadKey(mapping.Header, header);
            // Documents must be unique both by mapped key and by header record id; either
            // duplicate makes the identity ambiguous and stops the read.
            if (documents.ContainsKey(key) || !seenDocumentIds.Add(header.Id))
            {
                return (null, new(ExchangeReconciliationIssue.AmbiguousIdentity, "AMBIGUOUS_DOCUMENT_IDENTITY", documentPath + "/header"));
            }
            // Line rows are read only after the header, because their parent field must equal the
            // header record's id.
            var (lines, linesError) = ReadLines(document, mapping.Lines, expectedScopes, fromSource, documentPath + "/lines");
            if (lines.IsDefault)
            {
                return (null, linesError);
            }
            documents.Add(key, new CapturedDocument(header, lines));
        }
        return (documents, null);
    }

    /// <summary>
    /// Reads a document's line scopes into one dictionary per line binding, in binding order, so
    /// result index i matches mapping.Lines[i] and FindDifferences can index both sides by the same
    /// number.
    /// </summary>
    private static (ImmutableArray<SortedDictionary<ImmutableArray<LegacyValue>, CapturedRecord>> Lines, ExchangeReconciliationDiagnostic? Error) ReadLines(
        ExchangeSourceDocument document,
        ImmutableArray<ExchangeFieldProjection.BoundLines> bindings,
        ISet<PublishedAttributeId> scopes,
        bool fromSource,
        string path)
    {
        if (document.Lines.IsDefault)
        {
            return (default, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_DOCUMENT_LINES", path));
        }
        // Scopes are looked up by parent attribute; each scope's array position is kept so row
        // error paths point back into the input.
        var rowsByParent = new Dictionary<PublishedAttributeId, (ImmutableArray<LegacyRecord> Rows, int Index)>();
        for (var scopeIndex = 0; scopeIndex < document.Lines.Length; scopeIndex++)
        {
            var scope = document.Lines[scopeIndex];
            if (scope is null || scope.Rows.IsDefault)
            {
                return (default, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_LINE_ROWS", $"{path}/{scopeIndex}"));
            }
            if (!scopes.Contains(scope.ParentAttribute))
            {
                return (default, new(ExchangeReconciliationIssue.IncompatibleInput, "LINE_SCOPE_MISMATCH", $"{path}/{scopeIndex}/parentAttribute"));
            }
            if (!rowsByParent.TryAdd(scope.ParentAttribute, (scope.Rows, scopeIndex)))
            {
                return (default, new(ExchangeReconciliationIssue.AmbiguousIdentity, "AMBIGUOUS_LINE_SCOPE", $"{path}/{scopeIndex}/parentAttribute"));
            }
        }
        // Every scope here is from the expected set and none repeats, so a count below the number
        // of bindings means an expected line scope is absent from the document.
        if (rowsByParent.Count != bindings.Length)
        {
            return (default, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_DOCUMENT_LINES", path));
        }

        var result = ImmutableArray.CreateBuilder<SortedDictionary<ImmutableArray<LegacyValue>, CapturedRecord>>(bindings.Length);
        foreach (var binding in bindings)
        {
            var (rows, scopeIndex) = rowsByParent[fromSource ? binding.SourceParent : binding.DestinationParent];
            var parentField = fromSource ? binding.SourceParentField : binding.DestinationParentField;
            var records = new SortedDictionary<ImmutableArray<LegacyValue>, CapturedRecord>(KeyOrder);
            var seenRecordIds = new HashSet<int>();
            for (var index = 0; index < rows.Length; index++)
            {
                var rowPath = $"{path}/{scopeIndex}/rows/{index}";
                // Each row must carry the parent field holding the header record's id, which ties
                // it to this document.
                var (record, rowError) = ReadRecord(binding.Row, rows[index], fromSource, rowPath, parentField, document.Header.Id);
                if (record is null)
                {
                    return (default, rowError);
                }
                // Within one line binding, rows must be unique by line key and by record id.
                if (!records.TryAdd(ReadKey(binding.Row, record), record) || !seenRecordIds.Add(record.Id))
                {
                    return (default, new(ExchangeReconciliationIssue.AmbiguousIdentity, "AMBIGUOUS_LINE_IDENTITY", rowPath));
                }
            }
            result.Add(records);
        }
        return (result.MoveToImmutable(), null);
    }

    /// <summary>
    /// Projects one record onto the binding's fields for the chosen side, checking the parent link
    /// first when parentField is given. Values are returned in binding.Fields order on both sides,
    /// which AddDifference and the baseline lookup rely on when indexing by position.
    /// </summary>
    private static (CapturedRecord? Record, ExchangeReconciliationDiagnostic? Error) ReadRecord(
        ExchangeFieldProjection.BoundObject binding,
        LegacyRecord? record,
        bool fromSource,
        string path,
        string? parentField = null,
        int parentId = default)
    {
        if (record is null || record.Values is null)
        {
            return (null, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_RECORD_VALUES", path));
        }
        var (values, error) = ExchangeFieldProjection.ReadRecordValues(record, path);
        if (values is null)
        {
            // Only AMBIGUOUS_RECORD_FIELD is raised to AmbiguousIdentity; any other value-reading
            // error counts as incomplete input, keeping its original code and pointer.
            return (null, new(error!.Code == "AMBIGUOUS_RECORD_FIELD" ? ExchangeReconciliationIssue.AmbiguousIdentity : ExchangeReconciliationIssue.IncompleteInput, error.Code, error.Pointer));
        }
        if (parentField is not null)
        {
            var parentPath = FieldPath(path, parentField);
            if (!values.TryGetValue(parentField, out var parentValue))
            {
                return (null, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_FIELD_VALUE", parentPath));
            }
            // A parent value that is not an integer also fails here, because a null integer never
            // equals parentId.
            if (parentValue.GetInteger() != parentId)
            {
                return (null, new(ExchangeReconciliationIssue.IncompatibleInput, "LINE_PARENT_MISMATCH", parentPath));
            }
        }
        var projected = ImmutableArray.CreateBuilder<LegacyValue>(binding.Fields.Length);
        foreach (var field in binding.Fields)
        {
            var classField = fromSource ? field.From : field.To;
            if (!values.TryGetValue(classField.Name, out var value))
            {
                return (null, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_FIELD_VALUE", FieldPath(path, classField.Name)));
            }
            // A value that is present but rejected by MatchesField for this field fails the whole
            // record.
            if (!ExchangeFieldProjection.MatchesField(classField, value))
            {
                return (null, new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_FIELD_VALUE", FieldPath(path, classField.Name)));
            }
            projected.Add(value);
        }
        return (new CapturedRecord(record.Id, projected.MoveToImmutable()), null);
    }

    /// <summary>
    /// Builds a JSON Pointer to a named value, escaping "~" before "/" so the "~1" made for slashes
    /// is not escaped again; for example "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string FieldPath(string recordPath, string name) =>
        recordPath + "/values/" + name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// Key values are taken in KeyPositions order, so keys from the same binding all have the same
    /// length.
    /// </summary>
    private static ImmutableArray<LegacyValue> ReadKey(
        ExchangeFieldProjection.BoundObject binding,
        CapturedRecord record) =>
        binding.KeyPositions.Select(position => record.Values[position]).ToArray().ToImmutableArray();

    /// <summary>
    /// Compares keys element by element, the first unequal element deciding. The left element's
    /// kind picks the comparison: integers numerically, booleans with false first, anything else by
    /// ordinal string. Example: [3, "b"] against [3, "a"] ties on 3, then "b" sorts after "a",
    /// giving a positive result.
    /// </summary>
    private static int CompareKeys(ImmutableArray<LegacyValue> left, ImmutableArray<LegacyValue> right)
    {
        for (var index = 0; index < left.Length; index++)
        {
            var comparison = left[index] switch
            {
                { } value when value.GetInteger() is { } integer => integer.CompareTo(right[index].GetInteger()!.Value),
                { } value when value.GetBoolean() is { } boolean => boolean.CompareTo(right[index].GetBoolean()!.Value),
                _ => StringComparer.Ordinal.Compare(left[index].GetString(), right[index].GetString())
            };
            if (comparison is not 0)
            {
                return comparison;
            }
        }
        return 0;
    }

    /// <summary>
    /// Merges both sides' keys into one sorted set, dropping duplicates; a null side adds nothing,
    /// so a document missing on one side still yields the other side's line keys.
    /// </summary>
    private static IEnumerable<ImmutableArray<LegacyValue>> OrderedKeys<T>(
        SortedDictionary<ImmutableArray<LegacyValue>, T>? source,
        SortedDictionary<ImmutableArray<LegacyValue>, T>? destination)
    {
        var keys = new SortedSet<ImmutableArray<LegacyValue>>(KeyOrder);
        if (source is not null)
        {
            keys.UnionWith(source.Keys);
        }
        if (destination is not null)
        {
            keys.UnionWith(destination.Keys);
        }
        return keys;
    }

    /// <summary>
    /// Describes each field with both attribute ids and names but only the destination type.
    /// </summary>
    private static ImmutableArray<ExchangeReconciliationField> DescribeFields(ExchangeFieldProjection.BoundObject binding) =>
        binding.Fields.Select(field => new ExchangeReconciliationField(
            new PublishedAttributeId(binding.Mapping.SourceClassId, field.SourceId),
            field.From.Name,
            new PublishedAttributeId(binding.Mapping.DestinationClassId, field.DestinationId),
            field.To.Name,
            field.To.Type)).ToArray().ToImmutableArray();

    /// <summary>
    /// Pairs each key value with the described field at its key position; key[index] lines up with
    /// KeyPositions[index] because ReadKey built the key in that order.
    /// </summary>
    private static ExchangeReconciliationKey DescribeKey(
        ExchangeFieldProjection.BoundObject binding,
        ImmutableArray<ExchangeReconciliationField> fields,
        ImmutableArray<LegacyValue> key) =>
        new(
            binding.Mapping.DestinationClassId,
            binding.Key,
            binding.KeyPositions.Select((position, index) => new ExchangeProjectedField(
                fields[position].Destination.AttributeId,
                fields[position].DestinationName,
                fields[position].Type,
                key[index])).ToArray().ToImmutableArray());

    /// <summary>
    /// Compares two index-aligned records and adds at most one difference. At least one record is
    /// non-null, since keys come from the union of both sides.
    /// </summary>
    private static void AddDifference(
        ImmutableArray<ExchangeDifference>.Builder differences,
        ExchangeReconciliationKey documentKey,
        ExchangeReconciliationLineScope? scope,
        ExchangeReconciliationKey? lineKey,
        ImmutableArray<ExchangeReconciliationField> fields,
        CapturedRecord? source,
        CapturedRecord? destination)
    {
        // The builder is created only at the first differing value, so an equal pair allocates
        // nothing and is dropped below.
        ImmutableArray<ExchangeReconciliationValueDifference>.Builder? values = null;
        for (var index = 0; index < fields.Length; index++)
        {
            var sourceValue = source is null ? (LegacyValue?)null : source.Values[index];
            var destinationValue = destination is null ? (LegacyValue?)null : destination.Values[index];
            if (!Nullable.Equals(sourceValue, destinationValue))
            {
                (values ??= ImmutableArray.CreateBuilder<ExchangeReconciliationValueDifference>()).Add(
                    new(fields[index], sourceValue, destinationValue));
            }
        }
        // When one record is missing, each field differs from null, so the entry lists every field
        // with one side null.
        if (values is null && source is not null && destination is not null)
        {
            return;
        }
        // The null side decides the kind: no source means destination-only, no destination means
        // missing at destination.
        var (kind, review) = (source, destination) switch
        {
            (null, _) => (ExchangeDifferenceKind.AdditionalAtDestination, "Review the destination-only record."),
            (_, null) => (ExchangeDifferenceKind.MissingAtDestination, "Review the source record and its destination correspondence."),
            _ => (ExchangeDifferenceKind.DifferingValues, "Review the two supplied values against the published mapping.")
        };
        differences.Add(new ExchangeDifference(kind, documentKey, scope, lineKey, source?.Id, destination?.Id, values?.ToImmutable() ?? ImmutableArray<ExchangeReconciliationValueDifference>.Empty, review));
    }

    /// <summary>
    /// Id is the record's own id; Values are projected in binding.Fields order.
    /// </summary>
    private sealed record CapturedRecord(int Id, ImmutableArray<LegacyValue> Values);
    /// <summary>
    /// Lines holds one dictionary per line binding in mapping order, each keyed by line key values.
    /// </summary>
    private sealed record CapturedDocument(CapturedRecord Header, ImmutableArray<SortedDictionary<ImmutableArray<LegacyValue>, CapturedRecord>> Lines);
}
