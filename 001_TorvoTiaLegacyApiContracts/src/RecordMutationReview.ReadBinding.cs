/*
 * Reviews a patch whose target record has changed. Given the record as read before the write and
 * as read now, it reports for each submitted field whether the current value equals the submitted
 * one, still equals the original, or has diverged. The intent is first bound through
 * BindOperation, as in Evaluate. Then both reads must belong to the intent's scope and record and
 * carry valid revisions, and the record must really have moved from the precondition revision.
 * Fields are matched to read values by published field name.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class RecordMutationReview
{
    /// <summary>
    /// Only Patch intents addressed by record id qualify, and the precondition must be an exact
    /// revision.
    /// </summary>
    public static RecordMutationConflictResult CompareStalePatch(
        SavedFilterPublication publication,
        RecordMutationDeclaration declaration,
        RecordMutationIntent intent,
        RecordMutationRead original,
        RecordMutationRead current)
    {
        if (intent is null || intent.Kind != RecordMutationKind.Patch)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidIntent, "/intent/kind"));

        var (bound, diagnostic) = BindOperation(publication, declaration, intent);
        if (bound is null)
            return new RecordMutationConflictResult(null, diagnostic);
        intent = bound.Intent;
        if (bound.Operation.ExternalKeyConstraint is not null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidDeclaration,
                bound.OperationPath + "/externalKeyConstraint"));
        if (intent.Fields.IsEmpty)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.MissingFields, "/intent/fields"));
        if (intent.Target?.ExternalKey is not null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.UnexpectedTarget, "/intent/target/externalKey"));
        if (intent.Target?.RecordId is null or 0)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.MissingRecordId, "/intent/target/recordId"));
        if (!IsValidPrecondition(intent.Precondition, allowAbsent: false))
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidPrecondition, "/intent/precondition"));
        if (original is null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidRead, "/original"));
        if (current is null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidRead, "/current"));

        // The target and record id are non-null here, since the check above returns otherwise.
        var recordId = intent.Target.RecordId.Value;
        if (CheckRead(original, intent.Scope, recordId, "/original") is { } originalIssue)
            return new RecordMutationConflictResult(null, originalIssue);
        if (CheckRead(current, intent.Scope, recordId, "/current") is { } freshIssue)
            return new RecordMutationConflictResult(null, freshIssue);
        // Precondition is non-null here because IsValidPrecondition returns false for null.
        if (original.Revision != intent.Precondition.Revision)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.OriginalRevisionMismatch, "/original/revision"));
        // An unchanged revision means the record has not moved since the original read, so there
        // is no conflict to compare.
        if (current.Revision == original.Revision)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.RecordRevisionUnchanged, "/current/revision"));
        // The projection's own diagnostic is discarded and replaced with InvalidRead at the values
        // path.
        var (originalValues, _) = ExchangeFieldProjection.ReadRecordValues(
            original.Record,
            "/original/record/values");
        if (originalValues is null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidRead, "/original/record/values"));
        var (freshValues, _) = ExchangeFieldProjection.ReadRecordValues(
            current.Record,
            "/current/record/values");
        if (freshValues is null)
            return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidRead, "/current/record/values"));
        var suppliedAttributes = new HashSet<PublishedAttributeId>();
        var comparisons = ImmutableArray.CreateBuilder<RecordMutationFieldComparison>();
        for (var index = 0; index < intent.Fields.Length; index++)
        {
            var input = intent.Fields[index];
            var pointer = FormattableString.Invariant(
                $"/intent/fields/{index}");
            // Here an attribute is checked only for its class and a non-zero id. An attribute that
            // is unpublished, read-only or missing from either read is skipped below, with neither
            // an entry nor an error.
            if (input is null
                || input.Attribute.ClassId != intent.Scope.ClassId
                || input.Attribute.AttributeId == 0)
                return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                    RecordMutationIssue.FieldNotPublished, pointer + "/attribute"));
            if (!suppliedAttributes.Add(input.Attribute))
                return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                    RecordMutationIssue.DuplicateField, pointer + "/attribute"));
            // Read values are looked up by schema field name, so a field takes part only when that
            // name appears in both records.
            if (bound.Published.TryGetValue(input.Attribute, out var field)
                && !IsReadOnly(field)
                && originalValues.TryGetValue(field.Name, out var originalValue)
                && freshValues.TryGetValue(field.Name, out var currentValue))
            {
                // All three values must fit the field's type before they are compared, and each
                // failure points at the source of the value.
                if (!ExchangeFieldProjection.MatchesField(field, originalValue))
                    return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                        RecordMutationIssue.InvalidFieldValue,
                        "/original/record/values",
                        input.Attribute));

                if (!ExchangeFieldProjection.MatchesField(field, currentValue))
                    return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                        RecordMutationIssue.InvalidFieldValue,
                        "/current/record/values",
                        input.Attribute));

                if (!ExchangeFieldProjection.MatchesField(field, input.Value))
                    return new RecordMutationConflictResult(null, new RecordMutationDiagnostic(
                        RecordMutationIssue.InvalidFieldValue,
                        pointer + "/value",
                        input.Attribute));

                // The submitted value is checked first. With original 5 and submitted 8, current 8
                // is Applied, current 5 is Unchanged and current 6 is Diverged. If original,
                // submitted and current are all 5, the field counts as Applied.
                var state = currentValue.Equals(input.Value)
                    ? RecordMutationFieldState.Applied
                    : currentValue.Equals(originalValue)
                        ? RecordMutationFieldState.Unchanged
                        : RecordMutationFieldState.Diverged;
                comparisons.Add(new RecordMutationFieldComparison(
                    input.Attribute,
                    field.Name,
                    field.Type,
                    originalValue,
                    input.Value,
                    currentValue,
                    state));
            }
        }

        // Comparisons follow the order of intent.Fields, minus skipped entries.
        return new RecordMutationConflictResult(new RecordMutationConflictReview(
            intent.Scope,
            intent.DeclarationRevision,
            recordId,
            original.Revision,
            current.Revision,
            comparisons.ToImmutable()),
            null);
    }

    /// <summary>
    /// A read with no record fails the record id check.
    /// </summary>
    private static RecordMutationDiagnostic? CheckRead(
        RecordMutationRead read,
        RecordMutationScope scope,
        int recordId,
        string path)
    {
        if (read.Scope != scope)
            return new RecordMutationDiagnostic(
                RecordMutationIssue.ReadScopeMismatch, path + "/scope");
        if (read.Record?.Id != recordId)
            return new RecordMutationDiagnostic(
                RecordMutationIssue.ReadTargetMismatch, path + "/record/id");
        if (!OpaqueQueryToken.IsValid(read.Revision))
            return new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidRead, path + "/revision");

        return null;
    }
}
