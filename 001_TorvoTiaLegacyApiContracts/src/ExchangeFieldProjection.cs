/*
 * Checks a saved mapping between two published models and uses it to copy a source
 * header-and-lines document into destination-shaped records, stopping at the first problem with a
 * code and a path into the input. Project first binds the mapping: it checks each publication's
 * pin against the one stored in the mapping, indexes both models, and resolves classes, unique
 * keys and field pairs into BoundObject values. It then checks the document against the bound
 * source scope and projects the header. After that it projects each line group in mapping order,
 * requiring every row to point back to the header and to be unique by record id and by mapped key.
 * Project returns either a projected document or a diagnostic, never both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class ExchangeFieldProjection
{
    public static ExchangeProjectionResult Project(
        SavedFilterPublication source,
        SavedFilterPublication destination,
        ExchangeMapping mapping,
        ExchangeSourceDocument document)
    {
        var (bound, diagnostic) = BindMapping(source, destination, mapping);
        if (bound is null)
        {
            return new ExchangeProjectionResult(null, diagnostic);
        }

        var (boundMapping, header, lines) = bound;
        // The document must have a header with a nonzero Id, initialized Lines, the same
        // publication pin as the bound source, and the mapping's source header class.
        if (document is null ||
            document.Header is not { Id: not 0 } ||
            document.Lines.IsDefault ||
            document.Publication != boundMapping.Source ||
            document.ClassId != boundMapping.Header.SourceClassId)
        {
            return Reject("DOCUMENT_SCOPE_MISMATCH", "/document");
        }

        // BindMapping rejects duplicate source parents, so this set has exactly one entry per
        // bound line.
        var supported = lines.Select(static line => line.SourceParent).ToHashSet();
        // Keeps each group's index in the document so that later diagnostics point at the document
        // position, even though projection follows mapping order.
        var sourceRows = new Dictionary<PublishedAttributeId, (ImmutableArray<LegacyRecord> Rows, int Index)>();
        for (var i = 0; i < document.Lines.Length; i++)
        {
            var group = document.Lines[i];
            // A group is rejected if it is null, has default Rows, has a parent that no bound line
            // covers, or repeats a parent already seen.
            if (group is null || group.Rows.IsDefault || !supported.Contains(group.ParentAttribute) ||
                !sourceRows.TryAdd(group.ParentAttribute, (group.Rows, i)))
            {
                return Reject("INVALID_DOCUMENT_LINES", $"/document/lines/{i}");
            }
        }

        // Every accepted group has a distinct parent from the supported set, so an equal count
        // proves that each bound line received a group. For example, with two bound lines and only
        // one group, the count is 1 and the result is MISSING_DOCUMENT_LINES.
        if (sourceRows.Count != lines.Length)
        {
            return Reject("MISSING_DOCUMENT_LINES", "/document/lines");
        }

        // The header is projected with no parent check, since it has no parent field.
        var (projectedHeader, headerDiagnostic) = ProjectRecord(
            header,
            document.Header,
            "/document/header");
        if (projectedHeader is null)
        {
            return new ExchangeProjectionResult(null, headerDiagnostic);
        }

        // Capacity equals lines.Length and exactly one group is added per line, which
        // MoveToImmutable requires. The same holds for rows and records.Length below.
        var groups = ImmutableArray.CreateBuilder<ExchangeProjectedLines>(lines.Length);
        foreach (var line in lines)
        {
            var (records, groupIndex) = sourceRows[line.SourceParent];
            var rows = ImmutableArray.CreateBuilder<ExchangeProjectedRecord>(records.Length);
            var ids = new HashSet<int>();
            var keys = new HashSet<LegacyValue[]>(KeyComparer);
            for (var r = 0; r < records.Length; r++)
            {
                var path = $"/document/lines/{groupIndex}/rows/{r}";
                // Passing the parent field name and the header Id makes ProjectRecord reject any
                // row whose parent value is not this header's Id.
                var (projected, rowDiagnostic) = ProjectRecord(
                    line.Row,
                    records[r],
                    path,
                    line.SourceParentField,
                    document.Header.Id);
                if (projected is null)
                {
                    return new ExchangeProjectionResult(null, rowDiagnostic);
                }

                // KeyPositions index binding.Fields, and projected.Fields is built in that same
                // order, so this yields the row's key values in destination key order, without the
                // parent.
                var values = line.Row.KeyPositions.Select(position => projected.Fields[position].Value).ToArray();
                // Within one group, both the record id and the mapped key tuple must be new. For
                // example, two rows with key values [A, 1] fail on the second row even if their
                // ids differ.
                if (!ids.Add(projected.SourceRecordId) || !keys.Add(values))
                {
                    return Reject("AMBIGUOUS_LINE_IDENTITY", path);
                }

                rows.Add(projected);
            }

            groups.Add(new ExchangeProjectedLines(line.DestinationParent, rows.MoveToImmutable()));
        }

        return new ExchangeProjectionResult(
            new ExchangeProjectedDocument(
                boundMapping.Source,
                boundMapping.Destination,
                projectedHeader,
                groups.MoveToImmutable()),
            null);
    }

    /// <summary>
    /// A pin is only produced when the context and the model revision are both present and accepted
    /// by OpaqueQueryToken.IsValid; a null publication yields null.
    /// </summary>
    internal static ExchangePublicationPin? PublicationPin(SavedFilterPublication publication)
    {
        var context = publication?.ModelContext;
        var revision = publication?.Model?.ModelRevision;
        return context is null || revision is null || !OpaqueQueryToken.IsValid(context) ||
            !OpaqueQueryToken.IsValid(revision)
            ? null
            : new ExchangePublicationPin(context, revision);
    }

    /// <summary>
    /// Both pins are compared with the mapping before either model is indexed, so a null
    /// publication stops at PUBLICATION_MISMATCH and never reaches IndexPublications.
    /// </summary>
    internal static (BoundMapping? Bound, ExchangeProjectionDiagnostic? Diagnostic) BindMapping(
        SavedFilterPublication source,
        SavedFilterPublication destination,
        ExchangeMapping mapping)
    {
        if (mapping is null || mapping.Header is null || mapping.Lines.IsDefault)
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_MAPPING", "/mapping"));
        }

        var sourcePin = PublicationPin(source);
        if (sourcePin is null || sourcePin != mapping.Source)
        {
            return (null, new ExchangeProjectionDiagnostic("PUBLICATION_MISMATCH", "/source"));
        }

        var destinationPin = PublicationPin(destination);
        if (destinationPin is null || destinationPin != mapping.Destination)
        {
            return (null, new ExchangeProjectionDiagnostic("PUBLICATION_MISMATCH", "/destination"));
        }

        var (indexes, diagnostic) = IndexPublications(source, destination);
        return indexes is null
            ? (null, diagnostic)
            : BindMapping(indexes, mapping);
    }

    /// <summary>
    /// The source is indexed as the previous model and the destination as the current one; a null
    /// index is reported against the side it came from.
    /// </summary>
    internal static (PublicationIndexes? Indexes, ExchangeProjectionDiagnostic? Diagnostic) IndexPublications(
        SavedFilterPublication source,
        SavedFilterPublication destination)
    {
        var previous = PublishedModelCompatibilityAnalyzer.IndexModel(
            source.Model,
            PublishedModelEvidenceSource.PreviousModel,
            []);
        if (previous is null)
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_PUBLICATION", "/source"));
        }

        var current = PublishedModelCompatibilityAnalyzer.IndexModel(
            destination.Model,
            PublishedModelEvidenceSource.CurrentModel,
            []);
        return current is null
            ? (null, new ExchangeProjectionDiagnostic("INVALID_PUBLICATION", "/destination"))
            : (new PublicationIndexes(previous, current), null);
    }

    /// <summary>
    /// Repeats the shape check because this overload is internal and may be called directly with
    /// prebuilt indexes.
    /// </summary>
    internal static (BoundMapping? Bound, ExchangeProjectionDiagnostic? Diagnostic) BindMapping(
        PublicationIndexes indexes,
        ExchangeMapping mapping)
    {
        if (mapping is null || mapping.Header is null || mapping.Lines.IsDefault)
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_MAPPING", "/mapping"));
        }

        var (source, destination) = indexes;
        // Reference fields can bind only when both pins share a model context; otherwise Bind
        // leaves the reference target null and rejects them.
        var sameContext = mapping.Source.ModelContext == mapping.Destination.ModelContext;
        var (header, headerDiagnostic) = Bind(
            mapping.Header,
            null,
            null,
            source,
            destination,
            sameContext,
            "/mapping/header");
        if (header is null)
        {
            return (null, headerDiagnostic);
        }

        var sourceParents = new HashSet<PublishedAttributeId>();
        var destinationParents = new HashSet<PublishedAttributeId>();
        var lines = ImmutableArray.CreateBuilder<BoundLines>(mapping.Lines.Length);
        for (var i = 0; i < mapping.Lines.Length; i++)
        {
            var path = $"/mapping/lines/{i}";
            var line = mapping.Lines[i];
            // A line needs a row mapping; its row classes and the line's parent attribute ids form
            // the parent attribute on each side.
            if (line is not { Row: { } row })
            {
                return (null, new ExchangeProjectionDiagnostic("INVALID_LINE_SCOPE", path));
            }

            var sourceParent = new PublishedAttributeId(row.SourceClassId, line.SourceParentAttributeId);
            var destinationParent = new PublishedAttributeId(row.DestinationClassId, line.DestinationParentAttributeId);
            // The parent attribute must exist as a Reference field whose declared target is the
            // header class on that side.
            if (!HasParentLink(source, sourceParent, mapping.Header.SourceClassId) ||
                !HasParentLink(destination, destinationParent, mapping.Header.DestinationClassId))
            {
                return (null, new ExchangeProjectionDiagnostic("INVALID_LINE_SCOPE", path));
            }

            // Each parent may be used by only one line per side, which keeps group lookup by
            // parent unambiguous.
            if (!sourceParents.Add(sourceParent) || !destinationParents.Add(destinationParent))
            {
                return (null, new ExchangeProjectionDiagnostic("AMBIGUOUS_LINE_SCOPE", path));
            }

            var (bound, diagnostic) = Bind(
                row,
                sourceParent.AttributeId,
                destinationParent.AttributeId,
                source,
                destination,
                sameContext,
                $"{path}/row");
            if (bound is null)
            {
                return (null, diagnostic);
            }

            // The parent field names are safe to read by indexer here because HasParentLink
            // already found both attributes. The source name is later used to read each row's
            // parent value.
            lines.Add(new BoundLines(
                sourceParent,
                destinationParent,
                source.Fields[sourceParent].Name,
                destination.Fields[destinationParent].Name,
                bound));
        }

        return (new BoundMapping(mapping, header, lines.MoveToImmutable()), null);
    }

    /// <summary>
    /// The parent must be a Reference field, and ReferenceTarget must resolve it to the given
    /// header class.
    /// </summary>
    internal static bool HasParentLink(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        PublishedAttributeId parent,
        int headerClassId) =>
        index.Fields.TryGetValue(parent, out var field) && field.Type == LegacyFieldType.Reference &&
        ReferenceTarget(index.Classes[parent.ClassId], field) == headerClassId;

    /// <summary>
    /// Matches a reference entry on both attribute id and field name and returns the first hit's
    /// target class, or null when none matches or References is null.
    /// </summary>
    internal static int? ReferenceTarget(ClassModel model, ClassField field) =>
        model.References?.FirstOrDefault(reference =>
            reference is not null && reference.AttributeId == field.AttributeId &&
            reference.FieldName == field.Name)?.TargetClassId;

    /// <summary>
    /// Resolves one object mapping into a BoundObject. Passing parent ids excludes those attributes
    /// from the field mappings and the key ordering.
    /// </summary>
    private static (BoundObject? Bound, ExchangeProjectionDiagnostic? Diagnostic) Bind(
        ExchangeObjectMapping mapping,
        int? sourceParent,
        int? destinationParent,
        PublishedModelCompatibilityAnalyzer.ModelIndex source,
        PublishedModelCompatibilityAnalyzer.ModelIndex destination,
        bool sameContext,
        string path)
    {
        var sourceClass = FindClass(source, mapping.SourceClassId);
        var destinationClass = FindClass(destination, mapping.DestinationClassId);
        if (sourceClass is null || destinationClass is null)
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_PUBLISHED_CLASS", path));
        }

        // Keys are found by name and need every attribute to be a non-nullable field. Including
        // the parent in a key must agree on both sides. With no parent, both sides test for
        // attribute id 0.
        var sourceKey = FindKey(source, sourceClass, mapping.SourceKey);
        var destinationKey = FindKey(destination, destinationClass, mapping.DestinationKey);
        if (sourceKey is null || destinationKey is null ||
            sourceKey.AttributeIds.Contains(sourceParent ?? 0) !=
                destinationKey.AttributeIds.Contains(destinationParent ?? 0))
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_PUBLISHED_KEY", path));
        }

        if (mapping.Fields.IsDefault)
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_FIELD_MAPPING", path));
        }

        var fields = new BoundField[mapping.Fields.Length];
        var byDestination = new Dictionary<int, int>();
        for (var i = 0; i < fields.Length; i++)
        {
            var fieldPath = $"{path}/fields/{i}";
            // Each field must belong to the two bound classes, must not map a parent attribute,
            // and must exist in both indexes.
            if (mapping.Fields[i] is not { Source: var fromId, Destination: var toId } field ||
                fromId.ClassId != sourceClass.Id || toId.ClassId != destinationClass.Id ||
                fromId.AttributeId == sourceParent || toId.AttributeId == destinationParent ||
                !source.Fields.TryGetValue(field.Source, out var from) ||
                !destination.Fields.TryGetValue(field.Destination, out var to))
            {
                return (null, new ExchangeProjectionDiagnostic("FIELD_NOT_IN_SCOPE", fieldPath));
            }

            // A destination attribute may be filled by only one field mapping; its position is
            // kept for the key ordering below.
            if (!byDestination.TryAdd(toId.AttributeId, i))
            {
                return (null, new ExchangeProjectionDiagnostic("AMBIGUOUS_FIELD_MAPPING", fieldPath));
            }

            if (!FitsField(from, to))
            {
                return (null, new ExchangeProjectionDiagnostic("INCOMPATIBLE_FIELD", fieldPath));
            }

            int? referenceTarget = null;
            // Reference fields also need the same target class on both sides, and that class must
            // be present in both indexes. The resolved target is stored with the field.
            if (from.Type == LegacyFieldType.Reference)
            {
                referenceTarget = sameContext ? ReferenceTarget(sourceClass, from) : null;
                if (referenceTarget is not int target ||
                    ReferenceTarget(destinationClass, to) != target ||
                    !source.Classes.ContainsKey(target) || !destination.Classes.ContainsKey(target))
                {
                    return (null, new ExchangeProjectionDiagnostic("REFERENCE_DOMAIN_MISMATCH", fieldPath));
                }
            }

            fields[i] = new BoundField(
                fromId.AttributeId,
                toId.AttributeId,
                from,
                to,
                referenceTarget);
        }

        // Pairs destination key attributes with source key attributes, excluding parents, each
        // used once. For example, with source key {10, 11}, destination key {20, 21} and fields
        // [10->21, 11->20], the loop visits 20 (position 1, removes 11) and then 21 (position 0,
        // removes 10), so ordered is [1, 0].
        var remaining = sourceKey.AttributeIds.Where(id => id != sourceParent).ToHashSet();
        var ordered = new List<int>();
        foreach (var id in destinationKey.AttributeIds.Where(id => id != destinationParent))
        {
            if (!byDestination.TryGetValue(id, out var position) ||
                !remaining.Remove(fields[position].SourceId))
            {
                return (null, new ExchangeProjectionDiagnostic("INCOMPLETE_KEY_MAPPING", path));
            }

            ordered.Add(position);
        }

        // Any source key attribute left unpaired makes the key mapping incomplete, so the two keys
        // must correspond one to one.
        return remaining.Count == 0
            ? (new BoundObject(
                mapping,
                fields,
                [.. sourceKey.AttributeIds],
                new ExchangeProjectedKey(destinationKey.Name, [.. destinationKey.AttributeIds]),
                [.. ordered]), null)
            : (null, new ExchangeProjectionDiagnostic("INCOMPLETE_KEY_MAPPING", path));
    }

    /// <summary>
    /// A class is returned only if the index has it and NativeReadPayload.IsValidClass accepts it
    /// for that id.
    /// </summary>
    internal static ClassModel? FindClass(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        int id) =>
        index.Classes.TryGetValue(id, out var model) && NativeReadPayload.IsValidClass(model, id)
            ? model
            : null;

    /// <summary>
    /// Types must be equal, and a nullable source needs a nullable destination. A destination
    /// without a max length takes any text, while a bounded one needs a source bounded no wider.
    /// For example, a source width of 40 into a width of 50 passes, but an unbounded source into 50
    /// fails.
    /// </summary>
    internal static bool FitsField(ClassField from, ClassField to) =>
        from.Type == to.Type && (!from.Nullable || to.Nullable) &&
        (to.MaxTextLength is not int width ||
            from.MaxTextLength is int sourceWidth && sourceWidth <= width);

    internal static ClassUniqueConstraint? FindKey(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        ClassModel model,
        string keyName) =>
        model.UniqueConstraints?.FirstOrDefault(key =>
            key.Name == keyName && key.AttributeIds.All(id =>
                index.Fields.TryGetValue(new PublishedAttributeId(model.Id, id), out var field) &&
                !field.Nullable));

    /// <summary>
    /// Maps one record through a binding and copies each source value unchanged under the
    /// destination attribute id, name and type.
    /// </summary>
    private static (ExchangeProjectedRecord? Record, ExchangeProjectionDiagnostic? Diagnostic) ProjectRecord(
        BoundObject binding,
        LegacyRecord record,
        string path,
        string? parentField = null,
        int parentId = 0)
    {
        var (values, diagnostic) = ReadRecordValues(record, path);
        if (values is null)
        {
            return (null, diagnostic);
        }

        // For line rows, the parent field must be present and its integer value must equal the
        // header Id.
        if (parentField is not null &&
            (!values.TryGetValue(parentField, out var parent) || parent.GetInteger() != parentId))
        {
            return (null, new ExchangeProjectionDiagnostic("LINE_PARENT_MISMATCH", path));
        }

        var fields = ImmutableArray.CreateBuilder<ExchangeProjectedField>(binding.Fields.Length);
        for (var i = 0; i < binding.Fields.Length; i++)
        {
            var field = binding.Fields[i];
            // Only mapped source names are read, so extra values in the record are ignored. A
            // missing value, or one that MatchesField rejects, fails at that field's index.
            if (!values.TryGetValue(field.From.Name, out var value) || !MatchesField(field.From, value))
            {
                return (null, new ExchangeProjectionDiagnostic("INVALID_FIELD_VALUE", $"{path}/fields/{i}"));
            }

            fields.Add(new ExchangeProjectedField(field.DestinationId, field.To.Name, field.To.Type, value));
        }

        return (
            new ExchangeProjectedRecord(
                binding.Mapping.SourceClassId,
                record.Id,
                binding.Mapping.DestinationClassId,
                binding.Key,
                fields.MoveToImmutable()),
            null);
    }

    internal static (Dictionary<string, LegacyValue>? Values, ExchangeProjectionDiagnostic? Diagnostic) ReadRecordValues(
        LegacyRecord record,
        string path)
    {
        // The record needs a nonzero Id and non-null Values. Names are compared ordinally, so
        // names that differ only in case are distinct, while null or repeated names are rejected.
        if (record is not { Id: not 0, Values: { } raw })
        {
            return (null, new ExchangeProjectionDiagnostic("INVALID_DOCUMENT_RECORD", path));
        }

        var values = new Dictionary<string, LegacyValue>(StringComparer.Ordinal);
        foreach (var (name, value) in raw)
        {
            if (name is null || !values.TryAdd(name, value!))
            {
                return (null, new ExchangeProjectionDiagnostic("AMBIGUOUS_RECORD_FIELD", path));
            }
        }

        return (values, null);
    }

    private static ExchangeProjectionResult Reject(string code, string pointer) =>
        new(null, new ExchangeProjectionDiagnostic(code, pointer));

    /// <summary>
    /// Compares key arrays element by element with the default LegacyValue equality, so arrays of
    /// different lengths are unequal. The hash combines every element in order.
    /// </summary>
    private static readonly EqualityComparer<LegacyValue[]> KeyComparer = EqualityComparer<LegacyValue[]>.Create(
        static (left, right) => ReferenceEquals(left, right) ||
            (left is not null && right is not null && left.AsSpan().SequenceEqual(right)),
        static values =>
        {
            var hash = new HashCode();
            foreach (var value in values)
            {
                hash.Add(value);
            }

            return hash.ToHashCode();
        });

    internal sealed record PublicationIndexes(
        PublishedModelCompatibilityAnalyzer.ModelIndex Source,
        PublishedModelCompatibilityAnalyzer.ModelIndex Destination);

    /// <summary>
    /// Definition is the original mapping, whose pins supply the projected document's source and
    /// destination.
    /// </summary>
    internal sealed record BoundMapping(
        ExchangeMapping Definition,
        BoundObject Header,
        ImmutableArray<BoundLines> Lines);

    internal sealed record BoundField(
        int SourceId,
        int DestinationId,
        ClassField From,
        ClassField To,
        int? ReferenceTarget);

    /// <summary>
    /// SourceKey and Key list the full key attributes, including any parent. KeyPositions lists
    /// field positions in destination key order, without the parent.
    /// </summary>
    internal sealed record BoundObject(
        ExchangeObjectMapping Mapping,
        BoundField[] Fields,
        ImmutableArray<int> SourceKey,
        ExchangeProjectedKey Key,
        int[] KeyPositions);

    /// <summary>
    /// SourceParent and DestinationParent are the parent reference attributes checked by
    /// HasParentLink. The field names are those attributes' names in each model.
    /// </summary>
    internal sealed record BoundLines(
        PublishedAttributeId SourceParent,
        PublishedAttributeId DestinationParent,
        string SourceParentField,
        string DestinationParentField,
        BoundObject Row);
}
