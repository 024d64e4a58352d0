/*
 * Holds immutable results for comparing each field's original, proposed and current values during
 * a record conflict, plus a review that can be narrowed to chosen fields. RetainFields yields a
 * RecordMutationConflictResult carrying either a narrowed review or a diagnostic, not both.
 */
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record RecordMutationRead(RecordMutationScope Scope, string Revision, LegacyRecord Record);
public sealed record RecordMutationFieldComparison(PublishedAttributeId Attribute, string Name, LegacyFieldType Type, LegacyValue Original, LegacyValue Proposed, LegacyValue Current, RecordMutationFieldState State);
public sealed record RecordMutationConflictResult(RecordMutationConflictReview? Review, RecordMutationDiagnostic? Diagnostic);
public sealed class RecordMutationConflictReview
{
    /// <summary>
    /// Internal, so reviews are built only inside this assembly; RetainFields reuses it with every
    /// value unchanged except the fields.
    /// </summary>
    internal RecordMutationConflictReview(RecordMutationScope scope, string declarationRevision, int recordId, string originalRevision, string currentRevision, ImmutableArray<RecordMutationFieldComparison> fields) { Scope = scope; DeclarationRevision = declarationRevision; RecordId = recordId; OriginalRevision = originalRevision; CurrentRevision = currentRevision; Fields = fields; }
    public RecordMutationScope Scope { get; }
    public string DeclarationRevision { get; }
    public int RecordId { get; }
    public string OriginalRevision { get; }
    public string CurrentRevision { get; }
    public ImmutableArray<RecordMutationFieldComparison> Fields { get; }
    public RecordMutationConflictResult RetainFields(ImmutableArray<PublishedAttributeId> selected)
    {
        // A default array is rejected before ToHashSet, which cannot enumerate it.
        if (selected.IsDefault) return new(null, new(RecordMutationIssue.InvalidFieldSelection, "/selection"));
        var attributes = selected.ToHashSet();
        var retained = Fields.Where(field => attributes.Contains(field.Attribute)).ToImmutableArray();
        // Duplicate or unknown selected ids make the counts differ, so {A, A} against one field A
        // gives 1 versus 2 and is rejected, while an empty selection gives an empty review.
        return retained.Length == selected.Length
            ? new(new(Scope, DeclarationRevision, RecordId, OriginalRevision, CurrentRevision, retained), null)
            : new(null, new(RecordMutationIssue.InvalidFieldSelection, "/selection"));
    }
}
