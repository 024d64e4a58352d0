/*
 * Builds evidence of which published attributes a saved filter depends on, by checking the filter
 * against one published model revision. Describe rejects mismatched or blank revision identity,
 * recomputes validation through SavedFilter.Capture, copies the model's class list and field
 * collections, then constructs the evidence. The constructor turns each validated expression into
 * a predicate usage, collects the referenced attributes and records one filter artifact
 * dependency. Find wraps that single dependency in a snapshot and hands attribute lookup to
 * PublishedAttributeUsageLookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts
{
    public sealed record SavedFilterCapture(
        SavedFilter Filter,
        SavedFilterValidation Validation);

    public sealed record SavedFilterRevision(
        string ModelContext,
        string ModelRevision,
        string FilterId,
        string FilterRevision);

    public sealed record PublishedSavedFilter(
        SavedFilterRevision Revision,
        int ClassId,
        QueryCondition Condition);

    /// <summary>
    /// Pairs a predicate's path, operator and attribute with the reference target class resolved
    /// for refEq, or with the issue that kept it from resolving.
    /// </summary>
    public sealed record SavedFilterPredicateUsage(
        string Path,
        string Operator,
        PublishedAttributeId Attribute,
        int? ReferenceTargetClassId,
        SavedFilterIssue? Issue);

    public sealed class SavedFilterAttributeUsageEvidence
    {
        /// <summary>
        /// Copy of the publication's model made in Describe; DescribePredicate and Find read it.
        /// </summary>
        private readonly PublishedModelRevision model;

        private SavedFilterAttributeUsageEvidence(
            SavedFilterRevision revision,
            PublishedModelRevision model,
            int classId,
            SavedFilterValidation validation)
        {
            Revision = revision;
            // Must be assigned before Predicates is built, because DescribePredicate checks
            // reference targets against model.Classes.
            this.model = model;
            ClassId = classId;
            BlockingIssue = validation.BlockingIssue;
            ModelIssues = validation.ModelIssues;
            Predicates = validation.Expressions
                .Select(DescribePredicate)
                .ToImmutableArray();
            // Only expressions with a current field contribute; attributes are deduplicated and
            // sorted by AttributeId so the dependency list has a stable order.
            ImmutableArray<PublishedAttributeId> attributes =
                validation.Expressions
                    .Where(expression => expression.CurrentField is not null)
                    .Select(expression => expression.Attribute)
                    .Distinct()
                    .OrderBy(attribute => attribute.AttributeId)
                    .ToImmutableArray();
            // Also counts issues that DescribePredicate added for refEq predicates, not only the
            // issues validation reported.
            bool exact = BlockingIssue is null
                && ModelIssues.Count == 0
                && Predicates.All(predicate => predicate.Issue is null);
            // Length-prefixing the filter revision keeps pairs apart: revision "a:b" with id "c"
            // gives "3:a:b:c", while revision "a" with id "b:c" gives "1:a:b:c".
            string fingerprint = FormattableString.Invariant(
                $"{revision.FilterRevision.Length.ToString(CultureInfo.InvariantCulture)}:{revision.FilterRevision}:{revision.FilterId}");
            // The filter artifact itself lists no other artifacts as dependencies.
            Dependencies = new PublishedArtifactDependencies(
                new PublishedArtifactId(
                    PublishedArtifactKind.Filter,
                    fingerprint),
                exact,
                attributes,
                Array.Empty<PublishedArtifactId>());
        }

        public SavedFilterRevision Revision { get; }
        public int ClassId { get; }
        public ImmutableArray<SavedFilterPredicateUsage> Predicates { get; }
        public SavedFilterIssue? BlockingIssue { get; }
        public IReadOnlyList<PublishedModelCompatibilityIssue> ModelIssues { get; }
        public PublishedArtifactDependencies Dependencies { get; }

        public static SavedFilterAttributeUsageEvidence? Describe(
            SavedFilterRevision? revision,
            SavedFilterPublication? publication,
            PublishedSavedFilter? filter)
        {
            // Returns null unless the filter's revision equals the requested one by record value,
            // the publication carries a model whose context and revision match, and all four
            // identifiers are non-blank.
            if (revision is null
                || filter is null
                || filter.Revision != revision
                || publication is not { Model: { } model }
                || revision.ModelContext != publication.ModelContext
                || revision.ModelRevision != model.ModelRevision
                || string.IsNullOrWhiteSpace(revision.ModelContext)
                || string.IsNullOrWhiteSpace(revision.ModelRevision)
                || string.IsNullOrWhiteSpace(revision.FilterId)
                || string.IsNullOrWhiteSpace(revision.FilterRevision))
            {
                return null;
            }

            // Validation is recomputed from the publication, class id and condition; only its
            // Validation part is kept.
            SavedFilterValidation validation = SavedFilter.Capture(
                publication,
                filter.ClassId,
                filter.Condition).Validation;
            // Null classes and entries without fields are kept unchanged; other entries get their
            // fields copied into an immutable array, and the class list becomes a new array, so
            // later edits to the source collections do not reach this evidence.
            PublishedModelRevision copiedModel = model with
            {
                Classes = model.Classes?.Select(
                        entry => entry is null || entry.Fields is null
                            ? entry
                            : entry with
                            {
                                Fields = entry.Fields.ToImmutableArray()
                            })
                    .ToArray()
            };
            return new SavedFilterAttributeUsageEvidence(
                revision,
                copiedModel,
                filter.ClassId,
                validation);
        }

        /// <summary>
        /// Snapshot version 1 marked complete, with this filter as its only artifact, so the usage
        /// found reflects this filter alone.
        /// </summary>
        public PublishedAttributeUsage Find(PublishedAttributeId attribute) =>
            PublishedAttributeUsageLookup.Find(
                new PublishedArtifactDependencySnapshot(
                    1,
                    model,
                    Revision.ModelRevision,
                    IsInventoryComplete: true,
                    PublishedArtifacts: [Dependencies.Artifact],
                    Dependencies: [Dependencies]),
                attribute);

        private SavedFilterPredicateUsage DescribePredicate(
            SavedFilterExpressionResult expression)
        {
            SavedFilterIssue? issue = expression.Issue;
            int? target = null;
            // Only issue-free refEq expressions are checked. A non-reference field gives
            // IncompatibleOperator, and a reference whose target class id exists in the model sets
            // target. Anything else gives ReferenceMetadataInsufficient. Other operators keep
            // their issue and a null target.
            if (issue is null
                && expression.Operator == "refEq")
            {
                SavedFilterField? field = expression.CurrentField;
                if (field is not { Type: LegacyFieldType.Reference })
                {
                    issue = SavedFilterIssue.IncompatibleOperator;
                }
                else if (field.ReferenceTargetClassId is { } definedTarget
                    && model.Classes?.Any(entry => entry?.Id == definedTarget)
                    is true)
                {
                    target = definedTarget;
                }
                else
                {
                    issue = SavedFilterIssue.ReferenceMetadataInsufficient;
                }
            }
            return new SavedFilterPredicateUsage(
                expression.Path,
                expression.Operator,
                expression.Attribute,
                target,
                issue);
        }
    }

    public sealed record SavedFilterCatalogDiagnostic(
        SavedFilterCatalogIssue Issue,
        SavedFilterRevision? CurrentRevision = null,
        SavedFilterValidation? Validation = null);
}
