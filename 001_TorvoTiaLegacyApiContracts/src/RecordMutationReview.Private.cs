/*
 * Validates a record mutation request against a published class model and an operation
 * declaration, turning it into schema-typed values or a diagnostic whose path points at the
 * offending input. BindOperation runs first and yields a BoundMutation holding the matched
 * operation, the class model and a map from class-qualified attribute ids to published fields.
 * BindKey and BindField both resolve submitted values through that map, and BindField records each
 * accepted attribute in a caller-owned set used for duplicate and required-field checks.
 * CheckPrecondition compares the intent's expected record state with an observation of the record.
 * Each check stops at the first failure.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class RecordMutationReview
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins: intent shape, publication identity,
    /// model revision, declaration scope and revision, the operation list, then the class and its
    /// fields. Exactly one item of the returned tuple is non-null.
    /// </summary>
    private static (BoundMutation? Mutation, RecordMutationDiagnostic? Diagnostic) BindOperation(
        SavedFilterPublication? publication,
        RecordMutationDeclaration? declaration,
        RecordMutationIntent? intent)
    {
        if (intent is null || intent.Scope?.Publication is not { } scopePublication
            || intent.Scope.ClassId == 0
            || intent.Scope.AdapterContractVersion <= 0
            || intent.Fields.IsDefault
            || !Enum.IsDefined(intent.Kind)
            || !Enum.IsDefined(intent.Scope.DbVersion)
            || !OpaqueQueryToken.IsValid(scopePublication.ModelContext)
            || !OpaqueQueryToken.IsValid(scopePublication.ModelRevision)
            || !OpaqueQueryToken.IsValid(intent.Scope.AdapterVersion)
            || !OpaqueQueryToken.IsValid(intent.DeclarationRevision))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidIntent, "/intent"));
        if (publication?.Model?.Classes is not { } classes
            || scopePublication.ModelContext != publication.ModelContext)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.PublicationMismatch, "/publication"));
        if (scopePublication.ModelRevision != publication.Model.ModelRevision)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.ModelRevisionMismatch,
                "/intent/scope/publication/modelRevision"));
        // A null declaration also fails this comparison, which is why later lines can dereference
        // it.
        if (declaration?.Scope != intent.Scope)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.DeclarationScopeMismatch, "/declaration/scope"));
        if (declaration.Revision != intent.DeclarationRevision)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.DeclarationRevisionMismatch,
                "/intent/declarationRevision"));
        if (declaration.Operations.IsDefault)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidDeclaration, "/declaration/operations"));

        var declaredKinds = new HashSet<RecordMutationKind>();
        RecordMutationOperation? operation = null;
        var operationIndex = 0;
        // The loop does not stop at the matching kind, so a malformed or repeated entry after the
        // match still rejects the whole declaration, with its own index in the pointer.
        for (var index = 0; index < declaration.Operations.Length; index++)
        {
            var candidate = declaration.Operations[index];
            if (candidate is null || !Enum.IsDefined(candidate.Kind)
                || !Enum.IsDefined(candidate.Status) || !declaredKinds.Add(candidate.Kind))
                return (null, new RecordMutationDiagnostic(
                    RecordMutationIssue.InvalidDeclaration,
                    FormattableString.Invariant($"/declaration/operations/{index}")));
            if (candidate.Kind == intent.Kind)
            {
                operation = candidate;
                operationIndex = index;
            }
        }

        // A kind missing from the declaration and a kind that cannot write both report
        // OperationUnavailable.
        if (operation is null || operation.Status is
            not (LegacyCapabilityStatus.ReadWrite or LegacyCapabilityStatus.WriteOnly))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.OperationUnavailable, "/intent/kind"));
        var path = FormattableString.Invariant($"/declaration/operations/{operationIndex}");
        // Take(2) is enough to tell one match from several. The list pattern accepts only a single
        // non-null class, so zero or two classes with this id are InvalidClass.
        var matches = classes.Where(item => item?.Id == intent.Scope.ClassId).Take(2).ToArray();
        if (matches is not [{ } model] || model.ModelRevision != scopePublication.ModelRevision
            || !NativeReadPayload.IsValidClass(model, intent.Scope.ClassId))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidClass, "/publication/model"));
        // Keyed by class id plus attribute id. Fields without an attribute id are left out and can
        // never be bound, while two fields sharing an attribute id make the class invalid.
        var published = new Dictionary<PublishedAttributeId, ClassField>();
        foreach (var field in model.Fields)
        {
            if (field.AttributeId is { } attributeId
                && !published.TryAdd(new PublishedAttributeId(intent.Scope.ClassId, attributeId), field))
                return (null, new RecordMutationDiagnostic(
                    RecordMutationIssue.InvalidClass, "/publication/model/fields"));
        }
        var required = new HashSet<PublishedAttributeId>();
        // `is` binds tighter than && and && tighter than ||. So required fields are rejected when
        // the array is default, when it is non-empty for Upsert or Delete, or when any entry is
        // unpublished, read-only or repeated.
        if (operation.RequiredFields.IsDefault
            || intent.Kind is RecordMutationKind.Upsert or RecordMutationKind.Delete
                && !operation.RequiredFields.IsEmpty
            || operation.RequiredFields.Any(attribute =>
                !published.TryGetValue(attribute, out var field) || IsReadOnly(field)
                || !required.Add(attribute)))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidDeclaration, path + "/requiredFields"));
        return (new BoundMutation(intent, operation, path, model, published), null);
    }

    /// <summary>
    /// Create must carry neither a precondition nor an observation. Every other kind needs both,
    /// plus a matching target, and the observed state must equal the expected one.
    /// </summary>
    private static RecordMutationDiagnostic? CheckPrecondition(
        RecordMutationIntent intent,
        RecordMutationObservation? observed,
        ClassUniqueConstraint? constraint,
        RecordMutationKeyPlan? key,
        Dictionary<PublishedAttributeId, ClassField> published)
    {
        if (intent.Kind == RecordMutationKind.Create)
        {
            if (intent.Precondition is not null)
                return new RecordMutationDiagnostic(
                    RecordMutationIssue.UnexpectedPrecondition, "/intent/precondition");
            if (observed is not null)
                return new RecordMutationDiagnostic(
                    RecordMutationIssue.UnexpectedObservation, "/observed");
            return null;
        }

        // Absent is allowed only for Upsert. Patch and Delete must name an exact revision.
        if (!IsValidPrecondition(intent.Precondition,
            allowAbsent: intent.Kind == RecordMutationKind.Upsert))
            return new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidPrecondition, "/intent/precondition");
        if (observed is null)
            return new RecordMutationDiagnostic(
                RecordMutationIssue.ObservationMissing, "/observed");
        // The record ids must be equal, null included. For Upsert the intent has no record id, so
        // the observation must not carry one either.
        if (observed.Scope != intent.Scope || observed.Target is null
            || observed.Target.RecordId != intent.Target?.RecordId)
            return new RecordMutationDiagnostic(
                RecordMutationIssue.ObservationTargetMismatch, "/observed/target");
        if (constraint is not null)
        {
            // The observed key is bound like the submitted one and its values must match in
            // constraint order. BindKey's own diagnostic names an intent path, so it is dropped
            // and the mismatch is reported on the observation.
            var observedKey = BindKey(observed.Target.ExternalKey, constraint,
                intent.Scope.ClassId, published);
            if (observedKey.Key is null || key is null
                || !observedKey.Key.Values.SequenceEqual(key.Values))
                return new RecordMutationDiagnostic(
                    RecordMutationIssue.ObservationTargetMismatch,
                    "/observed/target/externalKey");
        }
        else if (observed.Target.ExternalKey is not null)
        {
            return new RecordMutationDiagnostic(
                RecordMutationIssue.ObservationTargetMismatch,
                "/observed/target/externalKey");
        }

        if (!IsValidPrecondition(observed.State, allowAbsent: true))
            return new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidObservation, "/observed/state");
        // For example, expecting ExactRevision r1 while r2 is observed yields StaleRecord, as does
        // expecting Absent when a revision is observed.
        if (observed.State != intent.Precondition)
            return new RecordMutationDiagnostic(
                RecordMutationIssue.StaleRecord, "/intent/precondition");

        return null;
    }

    /// <summary>
    /// A null condition, or any Match other than ExactRevision or Absent, is invalid. Absent must
    /// carry no revision and passes only when allowAbsent is set.
    /// </summary>
    private static bool IsValidPrecondition(
        RecordMutationPrecondition? condition,
        bool allowAbsent) =>
        condition?.Match switch
        {
            RecordMutationMatch.ExactRevision =>
                OpaqueQueryToken.IsValid(condition.Revision),
            RecordMutationMatch.Absent =>
                condition.Revision is null && allowAbsent,
            _ => false,
        };

    /// <summary>
    /// Returns the key's values reordered to the constraint's attribute order. Each value must be a
    /// published, writable, correctly typed, non-null attribute that appears once.
    /// </summary>
    private static (RecordMutationKeyPlan? Key, RecordMutationDiagnostic? Diagnostic) BindKey(
        RecordMutationExternalKey? key,
        ClassUniqueConstraint constraint,
        int classId,
        Dictionary<PublishedAttributeId, ClassField> published)
    {
        if (key is null)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.MissingExternalKey, "/intent/target/externalKey"));
        // The count must equal the constraint's attribute count. With duplicates rejected, any
        // supplied attribute outside the constraint leaves one constraint attribute unmatched in
        // the loop below.
        if (key.Constraint != constraint.Name || key.Values.IsDefault
            || key.Values.Length != constraint.AttributeIds.Count)
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.ExternalKeyMismatch, "/intent/target/externalKey"));
        var bound = new Dictionary<PublishedAttributeId, RecordMutationField>();
        var suppliedAttributes = new HashSet<PublishedAttributeId>();
        for (var index = 0; index < key.Values.Length; index++)
        {
            var pointer = FormattableString.Invariant(
                $"/intent/target/externalKey/values/{index}");
            var (field, diagnostic) = BindField(key.Values[index], published, suppliedAttributes, pointer);
            if (field is null)
                return (null, diagnostic);
            if (field.Value.IsNull)
                return (null, new RecordMutationDiagnostic(
                    RecordMutationIssue.InvalidFieldValue,
                    pointer + "/value",
                    field.Attribute));

            bound.Add(field.Attribute, field);
        }

        // The loop adds exactly one entry per constraint attribute or returns, which
        // MoveToImmutable requires. For example, constraint attributes [7, 3] with values supplied
        // for 3 then 7 produce the order [7, 3].
        var ordered = ImmutableArray.CreateBuilder<RecordMutationField>(
            constraint.AttributeIds.Count);
        foreach (var attributeId in constraint.AttributeIds)
        {
            var attribute = new PublishedAttributeId(classId, attributeId);
            if (!bound.TryGetValue(attribute, out var field))
                return (null, new RecordMutationDiagnostic(
                    RecordMutationIssue.ExternalKeyMismatch,
                    "/intent/target/externalKey", attribute));
            ordered.Add(field);
        }

        return (new RecordMutationKeyPlan(constraint.Name, ordered.MoveToImmutable()), null);
    }

    /// <summary>
    /// Checks in order: the attribute is published, not yet in supplied, and writable, and the
    /// value fits the field's type. The caller's supplied set is updated in place. The result takes
    /// its name and type from the schema.
    /// </summary>
    private static (RecordMutationField? Field, RecordMutationDiagnostic? Diagnostic)
        BindField(
            RecordMutationInput? input,
            Dictionary<PublishedAttributeId, ClassField> published,
            HashSet<PublishedAttributeId> supplied,
            string pointer)
    {
        if (input is null || !published.TryGetValue(input.Attribute, out var field))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.FieldNotPublished,
                pointer + "/attribute", input?.Attribute));
        if (!supplied.Add(input.Attribute))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.DuplicateField,
                pointer + "/attribute", input.Attribute));
        if (IsReadOnly(field))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.ReadOnlyField,
                pointer + "/attribute", input.Attribute));
        if (!ExchangeFieldProjection.MatchesField(field, input.Value))
            return (null, new RecordMutationDiagnostic(
                RecordMutationIssue.InvalidFieldValue,
                pointer + "/value", input.Attribute));

        return (new RecordMutationField(input.Attribute, field.Name, field.Type, input.Value), null);
    }

    /// <summary>
    /// Both flags are nullable, and only an explicit true makes a field read-only.
    /// </summary>
    private static bool IsReadOnly(
        ClassField field) => field.ReadOnlyInSchema == true
        || field.IsCalculatedAttribute == true;

    private static RecordMutationReviewResult Reject(
        RecordMutationIssue issue,
        string pointer,
        PublishedAttributeId? attribute = null) => new(
            null,
            new RecordMutationDiagnostic(issue, pointer, attribute));

    /// <summary>
    /// Result of BindOperation, deconstructed by Evaluate.
    /// </summary>
    private sealed record BoundMutation(
        RecordMutationIntent Intent,
        RecordMutationOperation Operation,
        string OperationPath,
        ClassModel Model,
        Dictionary<PublishedAttributeId, ClassField> Published);
}
