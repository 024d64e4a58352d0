/*
 * Checks whether the fields a session asks for still hold against the current published model.
 * CheckOpening first confirms that the session's pinned context and revision match the opening
 * publication, and returns null when they do. Validate rejects a missing or mismatched current
 * publication and a malformed intent, then indexes the current model and compares each requested
 * field with the opening index, adding one diagnostic per failing field. A conflict needs a
 * refresh except when the intent itself is at fault.
 */
using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedSessionFieldValidation(
    string? CurrentModelRevision,
    PublishedSessionFieldConflict? Conflict)
{
    /// <summary>
    /// Compatible means no conflict; CurrentModelRevision can still be set on a compatible result.
    /// </summary>
    public bool IsCompatible => Conflict is null;
}

public sealed record PublishedSessionFieldConflict(
    ImmutableArray<PublishedSessionFieldDiagnostic> Diagnostics,
    bool RequiresRefresh)
{
    /// <summary>
    /// Every conflict reports HTTP 409 and is marked not retryable, whatever its diagnostics are.
    /// </summary>
    public HttpStatusCode Status => HttpStatusCode.Conflict; public bool Retryable => false;
    /// <summary>
    /// Set only when the current model cannot be indexed, where it carries the analyzer's issues;
    /// otherwise it is empty rather than default, so callers can enumerate it.
    /// </summary>
    public ImmutableArray<PublishedModelCompatibilityIssue> ModelIssues { get; init; } = ImmutableArray<PublishedModelCompatibilityIssue>.Empty;
}

internal static class PublishedSessionFields
{
    /// <summary>
    /// The checks run in a fixed order: a blank pin fails first, then a context mismatch, then a
    /// revision mismatch. A null opening Model fails as a revision mismatch, because null never
    /// equals a non-blank revision.
    /// </summary>
    internal static PublishedSessionFieldValidation? CheckOpening(SavedFilterPublication opening, string context, string revision)
    {
        if (string.IsNullOrWhiteSpace(context) || string.IsNullOrWhiteSpace(revision))
            return Reject(PublishedSessionFieldIssue.OpeningPinMissing, "/revision");
        if (opening.ModelContext != context)
            return Reject(PublishedSessionFieldIssue.OpeningContextMismatch, "/revision/modelContext");
        return opening.Model?.ModelRevision != revision
            ? Reject(PublishedSessionFieldIssue.OpeningRevisionMismatch, "/revision/modelRevision")
            : null;
    }
    internal static PublishedSessionFieldValidation Validate(
        PublishedModelCompatibilityAnalyzer.ModelIndex opening,
        string modelContext,
        IReadOnlyList<PublishedAttributeId> declaredFields,
        SavedFilterPublication? current,
        PublishedSessionFieldIntent? intent,
        bool readOnly)
    {
        // The pattern also binds the current model as freshRevision, which is used for indexing
        // below.
        if (current?.Model is not { } freshRevision || string.IsNullOrWhiteSpace(current.ModelContext))
            return Reject(PublishedSessionFieldIssue.CurrentPublicationMissing, "/currentPublication");
        if (current.ModelContext != modelContext)
            return Reject(PublishedSessionFieldIssue.CurrentContextMismatch, "/currentPublication/modelContext");
        // The intent must be non-null, hold between 1 and MaxFields fields, and use a defined
        // Access value; this rejection and the next pass false, so they do not ask for a refresh.
        if (intent is not { Fields.IsDefaultOrEmpty: false, Fields.Length: <= PublishedSessionFieldIntent.MaxFields } || !Enum.IsDefined(intent.Access))
            return Reject(PublishedSessionFieldIssue.InvalidIntent, "/intent", false);
        if (readOnly && intent.Access == PublishedSessionFieldAccess.Save)
            return Reject(PublishedSessionFieldIssue.ReportSaveNotSupported, "/intent/access", false);
        var issues = new List<PublishedModelCompatibilityIssue>();
        // IndexModel appends to issues; a null index rejects the current model but still reports
        // its revision and the collected issues.
        var freshIndex = PublishedModelCompatibilityAnalyzer.IndexModel(freshRevision, PublishedModelEvidenceSource.CurrentModel, issues);
        if (freshIndex is null)
            return new PublishedSessionFieldValidation(freshRevision.ModelRevision, new PublishedSessionFieldConflict(
                ImmutableArray.Create(new PublishedSessionFieldDiagnostic(PublishedSessionFieldIssue.CurrentModelInvalid, "/currentPublication/model")), true) { ModelIssues = [.. issues] });
        var declared = declaredFields.ToHashSet();
        var diagnostics = ImmutableArray.CreateBuilder<PublishedSessionFieldDiagnostic>();
        for (var i = 0; i < intent.Fields.Length; i++)
        {
            var id = intent.Fields[i];
            var before = opening.Fields.GetValueOrDefault(id); var after = freshIndex.Fields.GetValueOrDefault(id);
            // The checks run in a fixed order: a field absent from the opening model fails first,
            // then a field the artifact did not declare, and only after that the comparison with
            // the current model.
            var issue = before is null ? PublishedSessionFieldIssue.FieldNotInOpeningModel
                : !declared.Contains(id) ? PublishedSessionFieldIssue.FieldNotDeclaredByArtifact
                : CompareField(opening.Classes[id.ClassId], freshIndex.Classes.GetValueOrDefault(id.ClassId), id, before, after, intent.Access);
            if (issue is { } existing)
                diagnostics.Add(existing is PublishedSessionFieldIssue.FieldRemoved or PublishedSessionFieldIssue.FieldNotDeclaredByArtifact
                    ? new PublishedSessionFieldDiagnostic(existing, FormattableString.Invariant($"/intent/fields/{i}"), id)
                    : new PublishedSessionFieldDiagnostic(existing, FormattableString.Invariant($"/intent/fields/{i}"), id, before?.Type, after?.Type));
        }
        // With no diagnostics the conflict is null and the result is compatible; the current
        // revision is reported either way.
        return new(freshRevision.ModelRevision, diagnostics.Count == 0 ? null : new(diagnostics.ToImmutable(), true));
    }
    /// <summary>
    /// Rejections never carry a current revision, and they require a refresh unless told otherwise.
    /// </summary>
    internal static PublishedSessionFieldValidation Reject(PublishedSessionFieldIssue issue, string pointer, bool requiresRefresh = true) =>
        new(null, new(ImmutableArray.Create(new PublishedSessionFieldDiagnostic(issue, pointer)), requiresRefresh));
    /// <summary>
    /// The first failing check decides the issue; null means the field is still usable for the
    /// given access.
    /// </summary>
    private static PublishedSessionFieldIssue? CompareField(ClassModel openingClass, ClassModel? currentClass, PublishedAttributeId attribute, ClassField before, ClassField? after, PublishedSessionFieldAccess access)
    {
        if (after is null) return PublishedSessionFieldIssue.FieldRemoved;
        if (PublishedModelCompatibilityAnalyzer.CompareExistingAttribute(before, after) == PublishedAttributeChangeKind.TypeChanged) return PublishedSessionFieldIssue.FieldTypeChanged;
        // A blank opening name counts as an identity change even if both names are equal.
        if (string.IsNullOrWhiteSpace(before.Name) || before.Name != after.Name || before.DeclaringClassId != after.DeclaringClassId) return PublishedSessionFieldIssue.FieldIdentityChanged;
        if (before.Type == LegacyFieldType.Reference)
        {
            var was = SavedFilter.ReadReferenceTarget(openingClass, attribute, before); var now = SavedFilter.ReadReferenceTarget(currentClass, attribute, after);
            // Each target is read from its own side's class; if either cannot be read, the
            // comparison fails as missing evidence.
            if (was is null || now is null) return PublishedSessionFieldIssue.ReferenceEvidenceMissing;
            if (was != now) return PublishedSessionFieldIssue.ReferenceTargetChanged;
        }
        // A read fails only when a non-nullable field became nullable.
        if (access == PublishedSessionFieldAccess.Read) return !before.Nullable && after.Nullable ? PublishedSessionFieldIssue.FieldReadShapeChanged : null;
        // A write needs a field that is now neither read-only nor calculated, was not made
        // non-nullable, and did not become required in the card. Its text limit must be gone or
        // not lower: a limit of 100 cut to 80 fails, and no limit before but 50 now also fails.
        return after.ReadOnlyInSchema != true && after.IsCalculatedAttribute != true && (!before.Nullable || after.Nullable) && (before.RequiredInCard.GetValueOrDefault() || after.RequiredInCard != true)
            && (after.MaxTextLength is null || (before.MaxTextLength is { } max && after.MaxTextLength.Value >= max))
            ? null : PublishedSessionFieldIssue.FieldWriteShapeChanged;
    }
}
