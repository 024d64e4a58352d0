/*
 * Compares a previous and a current published model snapshot and reports class changes, attribute
 * changes and display label changes, together with any problems found in the evidence. Analyze
 * indexes each snapshot with IndexModel, and both calls add to one shared issue list. IndexModel
 * returns null for a snapshot that raised any issue, and changes are computed only when both
 * indexes exist. The dependency map is then checked against the previous model's fields, and its
 * per-attribute operation lists decide the impact of each removed or retyped attribute.
 * MatchesProjection and its helpers do a separate, order-sensitive comparison of class
 * projections.
 */
using System.Collections.ObjectModel;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Compares two publication-derived minimal snapshots without reading or executing runtime operation state.
/// </summary>
public static class PublishedModelCompatibilityAnalyzer
{
    /// <summary>
    /// Passes a null expected contract version, so the dependency map's contract version is checked
    /// only for being present, never against a value.
    /// </summary>
    public static PublishedModelCompatibility Analyze(
        PublishedModelRevision? previous,
        PublishedModelRevision? current,
        PublishedOperationDependencyMap? dependencies) =>
        Analyze(previous, current, dependencies, expectedContractVersion: null);

    internal static PublishedModelCompatibility Analyze(
        PublishedModelRevision? previous,
        PublishedModelRevision? current,
        PublishedOperationDependencyMap? dependencies,
        string? expectedContractVersion)
    {
        // Shared by both IndexModel calls and by IndexDependencies; the final sort makes the order
        // in which issues are added irrelevant to the output.
        var issues = new List<PublishedModelCompatibilityIssue>();
        var previousModel = IndexModel(
            previous,
            PublishedModelEvidenceSource.PreviousModel,
            issues);
        var currentModel = IndexModel(current, PublishedModelEvidenceSource.CurrentModel, issues);
        var classChanges = new List<PublishedClassChange>();
        var attributeChanges = new List<PublishedAttributeChange>();
        var labelChanges = new List<PublishedDisplayLabelChange>();

        // If either snapshot failed to index, no class, attribute or label changes are reported;
        // the result then carries only revisions and issues.
        if (previousModel is not null && currentModel is not null)
        {
            // The dependency map is validated against the previous revision and previous fields,
            // because dependencies describe operations built on the old model.
            var dependentOperations = IndexDependencies(
                dependencies,
                previous?.ModelRevision,
                expectedContractVersion,
                previousModel.Fields,
                issues);
            // Both indexes are non-null here, so neither added an issue; a non-zero count can
            // therefore only come from the dependency map.
            var evidenceComplete = issues.Count == 0;

            // Union iteration order is not relied on, because class changes and label changes are
            // sorted when the result is built.
            foreach (var classId in previousModel.Classes.Keys.Union(currentModel.Classes.Keys))
            {
                var before = previousModel.Classes.GetValueOrDefault(classId);
                var after = currentModel.Classes.GetValueOrDefault(classId);
                // A missing before means the id is only in the current model, so after is known to
                // be non-null.
                if (before is null)
                {
                    classChanges.Add(
                        new PublishedClassChange(classId, PublishedClassChangeKind.Added, null, after!.Name));
                    continue;
                }

                if (after is null)
                {
                    classChanges.Add(
                        new PublishedClassChange(classId, PublishedClassChangeKind.Removed, before.Name, null));
                    continue;
                }

                // A renamed class falls through to the label comparison, so it can yield both a
                // class change and a label change.
                if (!string.Equals(before.Name, after.Name, StringComparison.Ordinal))
                {
                    classChanges.Add(
                        new PublishedClassChange(classId, PublishedClassChangeKind.Renamed, before.Name, after.Name));
                }

                // A null attribute id marks the label change as belonging to the class itself.
                CompareLabel(classId, null, before.LocalizedLabel, after.LocalizedLabel);
            }

            // Attribute changes are not re-sorted at the end, so order is fixed here: keys (2,5),
            // (1,9), (1,3) are visited as (1,3), (1,9), (2,5).
            foreach (var attributeId in previousModel.Fields.Keys
                .Union(currentModel.Fields.Keys)
                .OrderBy(id => id.ClassId)
                .ThenBy(id => id.AttributeId))
            {
                var before = previousModel.Fields.GetValueOrDefault(attributeId);
                var after = currentModel.Fields.GetValueOrDefault(attributeId);
                // Added attributes always get impact None and no operations, since dependency
                // entries can only name fields of the previous model.
                if (before is null)
                {
                    attributeChanges.Add(new PublishedAttributeChange(
                        attributeId,
                        PublishedAttributeChangeKind.Added,
                        null,
                        after!.Type,
                        PublishedOperationImpact.None,
                        Array.Empty<string>()));
                    continue;
                }

                // Labels are compared only when the attribute exists on both sides; a removed
                // attribute's label is not reported as a label change.
                if (after is not null)
                {
                    CompareLabel(
                        attributeId.ClassId,
                        attributeId.AttributeId,
                        before.LocalizedLabel,
                        after.LocalizedLabel);
                }

                // A null kind means the type is unchanged; a label edit alone never produces an
                // attribute change.
                var kind = CompareExistingAttribute(before, after);
                if (kind is null)
                {
                    continue;
                }

                // Dependent operation ids are sorted ordinally for stable output; attributes with
                // no dependents get an empty read-only collection.
                var operations = dependentOperations.TryGetValue(attributeId, out var found)
                    ? found.Order(StringComparer.Ordinal).ToArray().AsReadOnly()
                    : ReadOnlyCollection.CreateCollection(default(ReadOnlySpan<string>));
                // Known dependents give Affected even when the map raised issues, because
                // IndexDependencies still records dependents after inventory-level issues. With no
                // dependents, impact is None only if the map was fully valid; otherwise the
                // absence cannot be trusted and Unavailable is reported.
                var impact = operations.Count > 0
                    ? PublishedOperationImpact.Affected
                    : evidenceComplete
                        ? PublishedOperationImpact.None
                        : PublishedOperationImpact.UnavailableBecauseModelOrDependencyInvalid;
                attributeChanges.Add(new PublishedAttributeChange(
                    attributeId,
                    kind.Value,
                    before.Type,
                    after?.Type,
                    impact,
                    operations));
            }
        }

        // Issues are de-duplicated with the issue type's default equality, then ordered by source,
        // code, class, attribute and ordinal operation id.
        return new PublishedModelCompatibility(
            previous?.ModelRevision,
            current?.ModelRevision,
            dependencies?.ContractVersion,
            classChanges.OrderBy(change => change.ClassId).ToArray().AsReadOnly(),
            attributeChanges.AsReadOnly(),
            labelChanges
                .OrderBy(label => label.ClassId)
                .ThenBy(label => label.AttributeId)
                .ToArray()
                .AsReadOnly(),
            issues
                .Distinct()
                .OrderBy(issue => issue.Source)
                .ThenBy(issue => issue.Code)
                .ThenBy(issue => issue.ClassId)
                .ThenBy(issue => issue.AttributeId)
                .ThenBy(issue => issue.OperationId, StringComparer.Ordinal)
                .ToArray()
                .AsReadOnly());

        // Ordinal comparison, so two null labels are equal but null and an empty string count as a
        // change.
        void CompareLabel(
            int classId,
            int? attributeId,
            string? previousLabel,
            string? currentLabel)
        {
            if (string.Equals(previousLabel, currentLabel, StringComparison.Ordinal))
            {
                return;
            }

            labelChanges.Add(new PublishedDisplayLabelChange(
                classId,
                attributeId,
                previousLabel,
                currentLabel));
        }
    }

    /// <summary>
    /// Returns Removed when the current field is absent, TypeChanged when the types differ, and
    /// null when the field is unchanged.
    /// </summary>
    internal static PublishedAttributeChangeKind? CompareExistingAttribute(
        ClassField previousField,
        ClassField? currentField)
    {
        if (currentField is null)
        {
            return PublishedAttributeChangeKind.Removed;
        }

        return currentField.Type == previousField.Type
            ? null
            : PublishedAttributeChangeKind.TypeChanged;
    }

    /// <summary>
    /// Order-sensitive: the lists must have the same length and match pair by pair, so the same
    /// classes in a different order do not match.
    /// </summary>
    internal static bool MatchesProjection(
        IReadOnlyList<ClassModel> expected,
        IReadOnlyList<ClassModel> supplied)
    {
        return expected.Count == supplied.Count
            && expected.Zip(supplied).All(pair => MatchesClass(pair.First, pair.Second));
    }

    /// <summary>
    /// A null on either side never matches; child lists are compared in order with their elements'
    /// default equality.
    /// </summary>
    internal static bool MatchesClass(ClassModel expected, ClassModel supplied)
    {
        return expected is not null
            && supplied is not null
            && expected.Id == supplied.Id
            && expected.Name == supplied.Name
            && expected.ModelRevision == supplied.ModelRevision
            && expected.LocalizedLabel == supplied.LocalizedLabel
            && SameSequence(expected.Fields, supplied.Fields)
            && SameSequence(expected.References, supplied.References)
            && SameSequence(expected.ReverseReferences, supplied.ReverseReferences)
            && SameSequence(expected.Extensions, supplied.Extensions)
            && SameConstraints(expected.UniqueConstraints, supplied.UniqueConstraints);
    }

    /// <summary>
    /// Two null lists match, but exactly one null does not; null constraints never match, and
    /// attribute ids must appear in the same order.
    /// </summary>
    private static bool SameConstraints(
        IReadOnlyList<ClassUniqueConstraint>? expected,
        IReadOnlyList<ClassUniqueConstraint>? supplied)
    {
        if (expected is null || supplied is null)
        {
            return expected is null && supplied is null;
        }

        return expected.Count == supplied.Count
            && expected.Zip(supplied).All(pair =>
                pair.First is not null
                && pair.Second is not null
                && pair.First.Name == pair.Second.Name
                && SameSequence(pair.First.AttributeIds, pair.Second.AttributeIds));
    }

    /// <summary>
    /// Same null rule as SameConstraints: both null matches, one null does not.
    /// </summary>
    private static bool SameSequence<T>(IReadOnlyList<T>? expected, IReadOnlyList<T>? supplied)
    {
        if (expected is null || supplied is null)
        {
            return expected is null && supplied is null;
        }

        return expected.SequenceEqual(supplied);
    }

    /// <summary>
    /// Builds class and field lookups for one snapshot and records every problem it finds under
    /// that snapshot's source.
    /// </summary>
    internal static ModelIndex? IndexModel(
        PublishedModelRevision? snapshot,
        PublishedModelEvidenceSource source,
        List<PublishedModelCompatibilityIssue> issues)
    {
        // Only issues added during this call decide the result, so issues already in the shared
        // list from the other snapshot do not affect it.
        var before = issues.Count;
        var expectedRevision = snapshot?.ModelRevision;
        // A blank revision is recorded but indexing continues, so per-class problems are reported
        // in the same pass.
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            issues.Add(new PublishedModelCompatibilityIssue(
                source,
                PublishedModelCompatibilityIssueCode.SnapshotMissing));
        }

        var classes = snapshot?.Classes;
        if (classes is null)
        {
            issues.Add(new PublishedModelCompatibilityIssue(
                source,
                PublishedModelCompatibilityIssueCode.ClassInventoryMissing));
            // Without a class inventory nothing can be indexed, so only the snapshot issues
            // recorded so far are reported.
            return null;
        }

        var indexedClasses = new Dictionary<int, ClassModel>();
        var indexedFields = new Dictionary<PublishedAttributeId, ClassField>();
        foreach (var entry in classes)
        {
            // Id 0 is treated as invalid, the same as a null entry.
            if (entry is null || entry.Id == 0)
            {
                issues.Add(new PublishedModelCompatibilityIssue(
                    source,
                    PublishedModelCompatibilityIssueCode.InvalidClassId,
                    entry?.Id));
                continue;
            }

            // The first class with an id is kept, but a duplicate's fields are still scanned;
            // repeated attribute ids then also raise DuplicateAttributeId.
            if (!indexedClasses.TryAdd(entry.Id, entry))
            {
                issues.Add(new PublishedModelCompatibilityIssue(
                    source,
                    PublishedModelCompatibilityIssueCode.DuplicateClassId,
                    entry.Id));
            }

            // Each class must carry the snapshot's revision exactly; with a blank snapshot
            // revision, every class with a non-null revision is flagged as well.
            if (!string.Equals(expectedRevision, entry.ModelRevision, StringComparison.Ordinal))
            {
                issues.Add(new PublishedModelCompatibilityIssue(
                    source,
                    PublishedModelCompatibilityIssueCode.ClassRevisionMismatch,
                    entry.Id));
            }

            var entryFields = entry.Fields;
            if (entryFields is null)
            {
                issues.Add(new PublishedModelCompatibilityIssue(
                    source,
                    PublishedModelCompatibilityIssueCode.FieldInventoryMissing,
                    entry.Id));
                // The class stays indexed without fields, but the recorded issue already makes
                // this call return null.
                continue;
            }

            foreach (var field in entryFields)
            {
                // A missing or zero attribute id is rejected before Value is read on the next
                // line.
                if (field is null || field.AttributeId is null or 0)
                {
                    issues.Add(new PublishedModelCompatibilityIssue(
                        source,
                        PublishedModelCompatibilityIssueCode.InvalidAttributeId,
                        entry.Id,
                        field?.AttributeId));
                    continue;
                }

                var identity = new PublishedAttributeId(entry.Id, field.AttributeId.Value);
                if (!indexedFields.TryAdd(identity, field))
                {
                    issues.Add(new PublishedModelCompatibilityIssue(
                        source,
                        PublishedModelCompatibilityIssueCode.DuplicateAttributeId,
                        entry.Id,
                        identity.AttributeId));
                }

                // Flags numeric values that are not declared members of the field's enum type.
                if (!Enum.IsDefined(field.Type))
                {
                    issues.Add(new PublishedModelCompatibilityIssue(
                        source,
                        PublishedModelCompatibilityIssueCode.InvalidAttributeType,
                        entry.Id,
                        identity.AttributeId));
                }
            }
        }

        // The partly built dictionaries are dropped if anything was recorded, so callers see
        // either a fully valid index or null.
        return issues.Count == before ? new ModelIndex(indexedClasses, indexedFields) : null;
    }

    /// <summary>
    /// Maps each previous-model attribute to the operations that declared it, recording every map
    /// problem under the DependencyMap source.
    /// </summary>
    private static Dictionary<PublishedAttributeId, List<string>> IndexDependencies(
        PublishedOperationDependencyMap? map,
        string? previousRevision,
        string? expectedContractVersion,
        Dictionary<PublishedAttributeId, ClassField> previousFields,
        List<PublishedModelCompatibilityIssue> issues)
    {
        var result = new Dictionary<PublishedAttributeId, List<string>>();
        if (map is null)
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.DependencyMapMissing);
            // A missing map yields no dependents, and the recorded issue turns impact into
            // Unavailable.
            return result;
        }

        var before = issues.Count;
        if (map.SchemaVersion != PublishedOperationDependencyMap.CurrentSchemaVersion)
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.UnsupportedDependencyMapVersion);
        }

        if (string.IsNullOrWhiteSpace(map.ContractVersion))
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.ContractVersionMissing);
        }
        else if (expectedContractVersion is not null
            && !string.Equals(map.ContractVersion, expectedContractVersion, StringComparison.Ordinal))
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.DependencyContractVersionMismatch);
        }

        // previousRevision is non-blank here because the previous model indexed cleanly, so a
        // blank map revision always mismatches.
        if (!string.Equals(previousRevision, map.ModelRevision, StringComparison.Ordinal))
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.DependencyRevisionMismatch);
        }

        if (map.PublishedOperationIds is null)
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.OperationInventoryMissing);
        }

        if (map.Dependencies is null)
        {
            AddDependencyIssue(PublishedModelCompatibilityIssueCode.DependencyDeclarationsMissing);
        }

        // Any header issue leaves the result empty and skips per-operation checks; the patterns
        // also bind non-null inventory and declarations.
        if (issues.Count != before
            || map.PublishedOperationIds is not { } inventory
            || map.Dependencies is not { } declarations)
        {
            return result;
        }

        var inventorySet = new HashSet<string>(StringComparer.Ordinal);
        // Blank ids are flagged and left out of the set, so declarations using them are later
        // reported as unexpected.
        foreach (var id in inventory)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                AddDependencyIssue(PublishedModelCompatibilityIssueCode.InvalidOperationId, id);
            }
            else if (!inventorySet.Add(id))
            {
                AddDependencyIssue(PublishedModelCompatibilityIssueCode.DuplicateOperationId, id);
            }
        }

        var declaredIds = new HashSet<string>(StringComparer.Ordinal);
        // Grouping by ordinal key finds operation ids declared more than once.
        foreach (var group in declarations.GroupBy(entry => entry.Key, StringComparer.Ordinal))
        {
            var operationId = group.Key;
            if (!inventorySet.Contains(operationId))
            {
                AddDependencyIssue(
                    PublishedModelCompatibilityIssueCode.UnexpectedOperationDeclaration,
                    operationId);
                continue;
            }

            // Recorded before the duplicate check, so a duplicated declaration is not also
            // reported as missing.
            declaredIds.Add(operationId);
            if (group.Count() != 1)
            {
                AddDependencyIssue(
                    PublishedModelCompatibilityIssueCode.DuplicateOperationDeclaration,
                    operationId);
                continue;
            }

            var declaration = group.Single().Value;
            // An incomplete declaration is flagged, but any attributes it lists are still indexed
            // below.
            if (declaration is null
                || !declaration.IsComplete
                || declaration.Attributes is null)
            {
                AddDependencyIssue(
                    PublishedModelCompatibilityIssueCode.IncompleteOperationDeclaration,
                    operationId);
            }

            if (declaration?.Attributes is not { } attributes)
            {
                continue;
            }

            // Duplicates are detected per operation; several operations may depend on the same
            // attribute.
            var declared = new HashSet<PublishedAttributeId>();
            foreach (var attribute in attributes)
            {
                if (!declared.Add(attribute))
                {
                    AddDependencyIssue(
                        PublishedModelCompatibilityIssueCode.DuplicateDependencyAttribute,
                        operationId,
                        attribute);
                    continue;
                }

                if (attribute.ClassId == 0 || attribute.AttributeId == 0)
                {
                    AddDependencyIssue(
                        PublishedModelCompatibilityIssueCode.InvalidDependencyAttribute,
                        operationId,
                        attribute);
                    continue;
                }

                // Only attributes present in the previous model are accepted, matching the keys
                // looked up in Analyze.
                if (!previousFields.ContainsKey(attribute))
                {
                    AddDependencyIssue(
                        PublishedModelCompatibilityIssueCode.UnknownDependencyAttribute,
                        operationId,
                        attribute);
                    continue;
                }

                if (!result.TryGetValue(attribute, out var dependents))
                {
                    result.Add(attribute, dependents = new List<string>());
                }

                dependents.Add(operationId);
            }
        }

        // Every valid inventory id without a declaration is reported as missing.
        foreach (var missing in inventorySet.Except(declaredIds, StringComparer.Ordinal))
        {
            AddDependencyIssue(
                PublishedModelCompatibilityIssueCode.MissingOperationDeclaration,
                missing);
        }

        return result;

        // Stamps each issue with the DependencyMap source and the optional operation and
        // attribute.
        void AddDependencyIssue(
            PublishedModelCompatibilityIssueCode code,
            string? operationId = null,
            PublishedAttributeId? attribute = null)
        {
            issues.Add(new PublishedModelCompatibilityIssue(
                PublishedModelEvidenceSource.DependencyMap,
                code,
                attribute?.ClassId,
                attribute?.AttributeId,
                operationId));
        }
    }

    /// <summary>
    /// Lookups for one cleanly indexed snapshot: class id to class, and class and attribute id to
    /// field.
    /// </summary>
    internal sealed record ModelIndex(
        Dictionary<int, ClassModel> Classes,
        Dictionary<PublishedAttributeId, ClassField> Fields);
}
