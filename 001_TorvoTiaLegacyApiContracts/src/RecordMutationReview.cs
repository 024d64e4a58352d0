/*
 * Turns a mutation intent into an input plan of schema-typed fields, or into a single diagnostic
 * for the first rule it breaks. After BindOperation, it applies kind-specific rules for the
 * external key, the fields and the target. Then it checks the precondition against the optional
 * observation, binds each field, and confirms that every declared required field was supplied.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class RecordMutationReview
{
    public static RecordMutationReviewResult Evaluate(
        SavedFilterPublication publication,
        RecordMutationDeclaration declaration,
        RecordMutationIntent intent,
        RecordMutationObservation? observed = null)
    {
        var (bound, diagnostic) = BindOperation(publication, declaration, intent);
        if (bound is null)
            return new RecordMutationReviewResult(null, diagnostic);
        (intent, var operation, var operationPath, var model, var published) = bound;
        var scope = intent.Scope;
        ClassUniqueConstraint? externalKeyConstraint = null;
        if (intent.Kind == RecordMutationKind.Upsert)
        {
            // Upsert needs the operation to name a unique constraint that exists on the class. A
            // null constraint list yields null, and SingleOrDefault throws if two constraints
            // share the name.
            externalKeyConstraint = model.UniqueConstraints?.SingleOrDefault(
                item => item.Name == operation.ExternalKeyConstraint);
            if (externalKeyConstraint is null)
                return Reject(RecordMutationIssue.InvalidDeclaration,
                    operationPath + "/externalKeyConstraint");
        }
        else if (operation.ExternalKeyConstraint is not null)
        {
            return Reject(RecordMutationIssue.InvalidDeclaration,
                operationPath + "/externalKeyConstraint");
        }

        // Upsert and Delete carry no fields and Patch needs at least one. Create may carry any
        // number, including none.
        if (intent.Kind is RecordMutationKind.Upsert or RecordMutationKind.Delete
            && !intent.Fields.IsEmpty)
            return Reject(RecordMutationIssue.UnexpectedFields, "/intent/fields");
        if (intent.Kind == RecordMutationKind.Patch && intent.Fields.IsEmpty)
            return Reject(RecordMutationIssue.MissingFields, "/intent/fields");

        RecordMutationKeyPlan? submittedKey = null;
        // Upsert is addressed by external key only, Create has no target, and Patch and Delete by
        // a non-zero record id only.
        if (externalKeyConstraint is not null)
        {
            if (intent.Target?.RecordId is not null)
                return Reject(RecordMutationIssue.UnexpectedTarget, "/intent/target/recordId");
            var keyState = BindKey(intent.Target?.ExternalKey, externalKeyConstraint, scope.ClassId, published);
            if (keyState.Diagnostic is not null)
                return new RecordMutationReviewResult(null, keyState.Diagnostic);
            submittedKey = keyState.Key;
        }
        else if (intent.Kind == RecordMutationKind.Create)
        {
            if (intent.Target is not null)
                return Reject(RecordMutationIssue.UnexpectedTarget, "/intent/target");
        }
        else
        {
            if (intent.Target?.ExternalKey is not null)
                return Reject(RecordMutationIssue.UnexpectedTarget, "/intent/target/externalKey");
            if (intent.Target?.RecordId is null or 0)
                return Reject(RecordMutationIssue.MissingRecordId, "/intent/target/recordId");
        }

        var preconditionDiagnostic = CheckPrecondition(intent, observed, externalKeyConstraint, submittedKey, published);
        if (preconditionDiagnostic is not null)
            return new RecordMutationReviewResult(null, preconditionDiagnostic);

        // Key attributes start out as supplied. BindField then adds each field's attribute, so the
        // required-field check below sees everything the plan carries.
        var supplied = submittedKey is null ? [] : submittedKey.Values.Select(field => field.Attribute).ToHashSet();
        // One field is added per index or the method returns, matching the capacity
        // MoveToImmutable requires.
        var fields = ImmutableArray.CreateBuilder<RecordMutationField>(intent.Fields.Length);
        for (var index = 0; index < intent.Fields.Length; index++)
        {
            var pointer = FormattableString.Invariant(
                $"/intent/fields/{index}");
            var state = BindField(intent.Fields[index], published, supplied, pointer);
            if (state.Field is null)
                return new RecordMutationReviewResult(null, state.Diagnostic);

            fields.Add(state.Field);
        }

        // This runs after every field binds, so a malformed field is reported before a missing
        // required one.
        foreach (var attribute in operation.RequiredFields)
        {
            if (!supplied.Contains(attribute))
                return Reject(RecordMutationIssue.RequiredFieldMissing,
                    "/intent/fields", attribute);
        }

        return new RecordMutationReviewResult(
            new RecordMutationInputPlan(
                scope,
                intent.DeclarationRevision,
                intent.Kind,
                intent.Target?.RecordId,
                submittedKey,
                intent.Precondition,
                fields.MoveToImmutable()),
            null);
    }
}
