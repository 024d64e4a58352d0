/*
 * The code checks that an attribute id names exactly one published reference from a source class
 * to a target class, returning null with the matching ClassField, or else an issue. It
 * cross-checks the source's forward reference list, the target's reverse list when required, and
 * the index's field entry for type and name.
 */
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

internal static class PublishedRelationMetadata
{
    /// <summary>
    /// field stays null on every failure. MetadataMissing means a needed reference list is absent,
    /// NotPublished means no entry carries the id, and Mismatch covers ambiguity or disagreeing
    /// details.
    /// </summary>
    internal static PublishedRelationIssue? Resolve(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        ClassModel source,
        ClassModel target,
        int attributeId,
        bool requireReverse,
        out ClassField? field)
    {
        field = null;
        if (source.References is not { } sourceReferences ||
            (requireReverse && target.ReverseReferences is null))
            return PublishedRelationIssue.MetadataMissing;
        if (requireReverse)
        {
            // Null entries are skipped, and taking two is enough to tell none, one or several
            // apart. A second reverse entry, or one whose source is another class, is a Mismatch.
            var reverseMatches = target.ReverseReferences!
                .Where(reference => reference?.AttributeId == attributeId)
                .Take(2)
                .ToArray();
            if (reverseMatches.Length == 0)
                return PublishedRelationIssue.NotPublished;
            if (reverseMatches.Length != 1 || reverseMatches[0].SourceClassId != source.Id)
                return PublishedRelationIssue.Mismatch;
        }
        else if (!sourceReferences.Any(reference => reference?.AttributeId == attributeId))
        {
            return PublishedRelationIssue.NotPublished;
        }

        // The indexed field must belong to the source class, be a reference and have a name. That
        // name must also occur exactly once among the source's fields.
        if (!index.Fields.TryGetValue(new(source.Id, attributeId), out var candidate) ||
            candidate.Type != LegacyFieldType.Reference ||
            string.IsNullOrWhiteSpace(candidate.Name) ||
            source.Fields.Count(entry => entry.Name == candidate.Name) != 1)
            return PublishedRelationIssue.Mismatch;

        // Matching by id or by name catches an entry that reuses the field name under another id.
        // For example, entries (5, "owner") and (7, "owner") for attribute 5 give two matches and
        // a Mismatch.
        var forwardMatches = sourceReferences
            .Where(reference => reference?.AttributeId == attributeId ||
                reference?.FieldName == candidate.Name)
            .Take(2)
            .ToArray();
        if (forwardMatches.Length != 1 || forwardMatches[0].AttributeId != attributeId ||
            forwardMatches[0].TargetClassId != target.Id ||
            forwardMatches[0].FieldName != candidate.Name)
            return PublishedRelationIssue.Mismatch;

        field = candidate;
        return null;
    }

}
