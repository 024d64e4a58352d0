/*
 * Compares a previously bound exchange mapping with the current source and destination
 * publications and returns one check per JSON-pointer-like path, where a null issue means nothing
 * changed. The header mapping is assessed first, then each line's parent links and its row
 * mapping. Within a mapping, the class check comes first, then the two key checks, then one check
 * per field. Key checks depend on the field results, so the order of these steps matters.
 */
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

internal static class ExchangeMappingMigration
{
    internal static ImmutableArray<ExchangeMappingMigrationCheck> Assess(
        ExchangeFieldProjection.BoundMapping previous,
        ExchangeFieldProjection.PublicationIndexes indexes)
    {
        var (source, destination) = indexes;
        var checks = ImmutableArray.CreateBuilder<ExchangeMappingMigrationCheck>();
        // Line parent links are checked against the header's class ids, not against each row's own
        // mapping.
        var old = previous.Header.Mapping;
        // The header has no parent line, so both changed-parent arguments are null.
        OneMapping(previous.Header, "/mapping/header", default, default);
        for (var index = 0; index < previous.Lines.Length; index++)
        {
            var line = previous.Lines[index];
            var path = $"/mapping/lines/{index}";
            // A link counts only if the header class is still published and HasParentLink accepts
            // it; if either side fails, the line gets LINE_PARENT_CHANGED.
            var sourceLink = source.Classes.ContainsKey(old.SourceClassId) &&
                ExchangeFieldProjection.HasParentLink(source, line.SourceParent, old.SourceClassId);
            var destinationLink = destination.Classes.ContainsKey(old.DestinationClassId) &&
                ExchangeFieldProjection.HasParentLink(destination, line.DestinationParent, old.DestinationClassId);
            checks.Add(new(path, sourceLink && destinationLink ? null : "LINE_PARENT_CHANGED"));
            // A broken side passes its old parent attribute id so that KeyIssue can flag a key
            // containing it; an intact side passes null.
            OneMapping(line.Row, path + "/row",
                sourceLink ? null : line.SourceParent.AttributeId,
                destinationLink ? null : line.DestinationParent.AttributeId);
        }
        return checks.ToImmutable();

        void OneMapping(ExchangeFieldProjection.BoundObject before, string path,
            int? changedSourceParent = null, int? changedDestinationParent = null)
        {
            var mapping = before.Mapping;
            var sourceClass = ExchangeFieldProjection.FindClass(source, mapping.SourceClassId);
            var destinationClass = ExchangeFieldProjection.FindClass(destination, mapping.DestinationClassId);
            var available = sourceClass is not null && destinationClass is not null;
            checks.Add(new(path, available ? null : "PUBLISHED_CLASS_UNAVAILABLE"));
            var sourceKey = sourceClass is null ? null
                : ExchangeFieldProjection.FindKey(source, sourceClass, mapping.SourceKey);
            var destinationKey = destinationClass is null ? null
                : ExchangeFieldProjection.FindKey(destination, destinationClass, mapping.DestinationKey);
            // Field checks are collected apart from the main list because the key checks need them
            // first; they are appended last.
            var fieldChecks = ImmutableArray.CreateBuilder<ExchangeMappingMigrationCheck>(before.Fields.Length);
            for (var fieldIndex = 0; fieldIndex < before.Fields.Length; fieldIndex++)
            {
                var field = before.Fields[fieldIndex];
                // When available is true, both classes were found, so the null-forgiving operators
                // hold. Otherwise every field repeats PUBLISHED_CLASS_UNAVAILABLE.
                var issue = available ? FieldIssue(field, sourceClass!, destinationClass!, indexes)
                    : "PUBLISHED_CLASS_UNAVAILABLE";
                fieldChecks.Add(new($"{path}/fields/{fieldIndex}", issue));
            }
            // KeyPositions index into the field checks. If any key field requires a choice, both
            // key checks report KEY_FIELD_CHANGED, unless an earlier key issue applies.
            var keyChanged = before.KeyPositions.Any(position => fieldChecks[position].RequiresChoice);
            checks.Add(new(path + "/sourceKey", KeyIssue(before.SourceKey, sourceKey, changedSourceParent, keyChanged)));
            checks.Add(new(path + "/destinationKey", KeyIssue(
                before.Key.AttributeIds, destinationKey, changedDestinationParent, keyChanged)));
            checks.AddRange(fieldChecks);
        }
    }

    /// <summary>
    /// Returns only the first issue in priority order. For example, before [3,5] against current
    /// [5,3] gives KEY_MEMBERS_CHANGED, because SequenceEqual compares order. Before [3,5] with
    /// changed parent 5 gives KEY_PARENT_CHANGED.
    /// </summary>
    private static string? KeyIssue(ImmutableArray<int> before, ClassUniqueConstraint? current,
        int? changedParent, bool fieldChanged)
    {
        if (current is null) return "PUBLISHED_KEY_UNAVAILABLE";
        if (!before.SequenceEqual(current.AttributeIds)) return "KEY_MEMBERS_CHANGED";
        if (changedParent is int parent && before.Contains(parent)) return "KEY_PARENT_CHANGED";
        return fieldChanged ? "KEY_FIELD_CHANGED" : null;
    }

    /// <summary>
    /// Returns the first issue found: a field missing on either side, a changed type, an earlier
    /// field that no longer fits its current one per FitsField, a current source that does not fit
    /// the current destination, or reference drift.
    /// </summary>
    private static string? FieldIssue(ExchangeFieldProjection.BoundField before,
        ClassModel sourceClass, ClassModel destinationClass,
        ExchangeFieldProjection.PublicationIndexes indexes)
    {
        var (source, destination) = indexes;
        ClassField? currentFrom, currentTo;
        if (!source.Fields.TryGetValue(new(sourceClass.Id, before.SourceId), out currentFrom) ||
            !destination.Fields.TryGetValue(new(destinationClass.Id, before.DestinationId), out currentTo))
            return "PUBLISHED_FIELD_UNAVAILABLE";
        if (before.From.Type != currentFrom.Type || before.To.Type != currentTo.Type) return "FIELD_TYPE_CHANGED";
        if (!ExchangeFieldProjection.FitsField(before.From, currentFrom) ||
            !ExchangeFieldProjection.FitsField(before.To, currentTo)) return "FIELD_DOMAIN_NARROWED";
        if (!ExchangeFieldProjection.FitsField(currentFrom, currentTo)) return "INCOMPATIBLE_FIELD";
        // Only fields that had a reference target are checked. Both current fields must still
        // resolve to that same class id, and the class must still be published on both sides.
        if (before.ReferenceTarget is int reference &&
            (ExchangeFieldProjection.ReferenceTarget(sourceClass, currentFrom) != reference ||
             ExchangeFieldProjection.ReferenceTarget(destinationClass, currentTo) != reference ||
             !source.Classes.ContainsKey(reference) || !destination.Classes.ContainsKey(reference)))
            return "REFERENCE_DOMAIN_CHANGED";
        return null;
    }
}
