/*
 * Holds an immutable working copy of a published class model: Open snapshots a publication's
 * classes as both the base (originalClasses) and the working list (Classes), and each accepted
 * edit returns a new draft with a fresh DraftRevision, while a refusal returns an issue code and a
 * no-op returns the same instance. Edit, preflight, review and publish calls each check a
 * caller-supplied draft revision against DraftRevision, directly or through the preflight or
 * review they are given, so callers must chain edits through the draft each call returns. Classes
 * keeps base classes at their original positions and only appends new ones, which lets field
 * checks find the base class by the same index. Publish and field removal run the compatibility
 * analyzer against the base snapshot; ReviewReconciliation and ApplyReconciliation three-way merge
 * the draft with a newer publication through ReconciliationComparison; and ImportModel copies
 * classes from another publication under a caller-supplied id mapping.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class PublishedModelDraft
{
    /// <summary>
    /// Base snapshot the draft was opened from, or rebased onto by ApplyReconciliation; Classes[i]
    /// corresponds to originalClasses[i] for every i below its length, which AddField, RenameField
    /// and PreflightFieldRemoval rely on when they index both arrays with one class index.
    /// </summary>
    private readonly ImmutableArray<ClassModel> originalClasses;

    /// <summary>
    /// A null draftRevision mints a random 32-hex-digit GUID, so each edit that comes through here
    /// without an explicit revision invalidates the revision callers hold; only ImportModel passes
    /// its own.
    /// </summary>
    private PublishedModelDraft(
        string modelContext,
        string baseModelRevision,
        ImmutableArray<ClassModel> originalClasses,
        ImmutableArray<ClassModel> classes,
        string? draftRevision = null)
    {
        ModelContext = modelContext;
        BaseModelRevision = baseModelRevision;
        DraftRevision = draftRevision ?? Guid.NewGuid().ToString("N");
        this.originalClasses = originalClasses;
        Classes = classes;
    }

    public string ModelContext { get; }

    public string BaseModelRevision { get; }

    public string DraftRevision { get; }

    public ImmutableArray<ClassModel> Classes { get; }

    /// <summary>
    /// Validates a publication and snapshots it as a new draft. The caller must name the revision
    /// it expects, compared ordinally, so a null or stale expectation yields BaseRevisionMismatch;
    /// a structural problem yields InvalidPublication or AmbiguousIdentity and a null draft.
    /// </summary>
    public static ModelDraftResult Open(SavedFilterPublication publication, string? expectedModelRevision)
    {
        var context = publication?.ModelContext;
        var revision = publication?.Model?.ModelRevision;
        var sourceClasses = publication?.Model?.Classes;
        // A null publication or model, or a blank context or revision, all end here, since the
        // null-conditional reads leave the values null.
        if (string.IsNullOrWhiteSpace(context) || string.IsNullOrWhiteSpace(revision) || sourceClasses is null)
            return new ModelDraftResult(
                null,
                ModelDraftIssue.InvalidPublication);

        if (!string.Equals(expectedModelRevision, revision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.BaseRevisionMismatch);

        // The builder gets the exact class count as capacity, which MoveToImmutable requires at
        // the end.
        var builder = ImmutableArray.CreateBuilder<ClassModel>(sourceClasses.Count);
        var ids = new HashSet<int>();
        foreach (var source in sourceClasses)
        {
            // Each class must have a non-zero id, carry the same ModelRevision as its model, and
            // have a Fields list; the editing methods assume these invariants.
            if (source is null ||
                source.Id == 0 ||
                source.ModelRevision != revision ||
                source.Fields == null)
            {
                return new ModelDraftResult(null, ModelDraftIssue.InvalidPublication);
            }
            // Class ids must be unique across the publication.
            if (!ids.Add(source.Id))
                return new ModelDraftResult(null, ModelDraftIssue.AmbiguousIdentity);

            // Attribute ids must be unique within each class, tracked per class, so the same id in
            // two classes is allowed.
            var attributeIds = new HashSet<int>();
            foreach (var field in source.Fields)
            {
                // Null attribute ids are skipped by the pattern, so only a repeated real id counts
                // as ambiguous; ReconciliationComparison and ImportModel refuse null ids later.
                if (field?.AttributeId is { } attributeId && !attributeIds.Add(attributeId))
                    return new ModelDraftResult(null, ModelDraftIssue.AmbiguousIdentity);
            }
            // The class-level check runs after the identity checks, so duplicates are reported as
            // AmbiguousIdentity before any other class problem.
            if (!NativeReadPayload.IsValidClass(source, source.Id))
                return new ModelDraftResult(null, ModelDraftIssue.InvalidPublication);

            // Every collection on the class, including each unique constraint's attribute list, is
            // turned into an ImmutableArray so later with-expressions in this type work on
            // immutable arrays; optional collections that are null stay null rather than becoming
            // empty.
            builder.Add(source with
            {
                Fields = ImmutableArray.ToImmutableArray(source.Fields),
                References = source.References is null ? null : ImmutableArray.ToImmutableArray(source.References),
                ReverseReferences = source.ReverseReferences is null ? null : ImmutableArray.ToImmutableArray(source.ReverseReferences),
                UniqueConstraints = source.UniqueConstraints is null
                    ? null
                    : ImmutableArray.ToImmutableArray(source.UniqueConstraints.Select(constraint => constraint with
                    {
                        AttributeIds = ImmutableArray.ToImmutableArray(constraint.AttributeIds)
                    })),
                Extensions = source.Extensions is null ? null : ImmutableArray.ToImmutableArray(source.Extensions)
            });
        }
        // Every class either adds exactly one entry or returns early, so the builder is full to
        // its capacity here.
        var classes = builder.MoveToImmutable();
        // The same array serves as base and working list, so a freshly opened draft has no edits
        // and the index alignment holds trivially.
        return new ModelDraftResult(
            new PublishedModelDraft(context, revision, classes, classes),
            null);
    }

    /// <summary>
    /// Appends a new empty class stamped with the draft's base revision. It sits past the end of
    /// originalClasses, so RenameField and PreflightFieldRemoval later report AttributeNotPublished
    /// for its fields, while AddField accepts it.
    /// </summary>
    public ModelDraftResult AddClass(string? expectedDraftRevision, ModelDraftClassDeclaration? declaration)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        if (declaration is null)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidClassDeclaration);
        // Id 0 means no identity throughout this type and is refused before any lookup.
        if (declaration.ClassId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidIdentity);

        var model = new ClassModel(
            declaration.ClassId,
            declaration.Name,
            BaseModelRevision,
            ImmutableArray<ClassField>.Empty) { LocalizedLabel = declaration.LocalizedLabel };
        // The declared name and label are checked only through NativeReadPayload.IsValidClass on
        // the assembled class, and a failure is reported as an invalid declaration.
        if (!NativeReadPayload.IsValidClass(model, model.Id))
            return new ModelDraftResult(null, ModelDraftIssue.InvalidClassDeclaration);
        // An id is taken not only when a working class has it but also when any base class refers
        // to it as a reference target, a reverse-reference source or a field's declaring class.
        // For example, if base class 4 references class 9 and no class 9 is listed, adding class 9
        // fails with ClassIdCollision.
        var identityUsed =
            Classes.Any(existing => existing.Id == model.Id) ||
            originalClasses.Any(existing =>
                existing.References?.Any(link => link.TargetClassId == model.Id) == true ||
                existing.ReverseReferences?.Any(link => link.SourceClassId == model.Id) == true ||
                existing.Fields.Any(field => field.DeclaringClassId == model.Id));
        if (identityUsed)
            return new ModelDraftResult(null, ModelDraftIssue.ClassIdCollision);
        // Names are compared ordinally, so names differing only in case are both allowed; because
        // the id check runs first, a declaration clashing on both reports ClassIdCollision.
        if (Classes.Any(existing => string.Equals(existing.Name, model.Name, StringComparison.Ordinal)))
            return new ModelDraftResult(null, ModelDraftIssue.ClassNameCollision);

        return new ModelDraftResult(
            new PublishedModelDraft(ModelContext, BaseModelRevision, originalClasses, Classes.Add(model)));
    }

    /// <summary>
    /// Renames a working class in place by index; renaming to the current name returns this same
    /// draft, so no new revision is minted for a no-op.
    /// </summary>
    public ModelDraftResult RenameClass(string? expectedDraftRevision, int classId, string? name)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        if (classId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidIdentity);
        if (string.IsNullOrWhiteSpace(name))
            return new ModelDraftResult(null, ModelDraftIssue.InvalidClassName);

        for (var index = 0; index < Classes.Length; index++)
        {
            var model = Classes[index];
            if (model.Id != classId)
                continue;
            if (string.Equals(model.Name, name, StringComparison.Ordinal))
                return new ModelDraftResult(this);
            // The scan covers every class including this one, which is harmless because an equal
            // name for this class already returned above.
            if (Classes.Any(other => string.Equals(other.Name, name, StringComparison.Ordinal)))
                return new ModelDraftResult(null, ModelDraftIssue.ClassNameCollision);
            return ReplaceClass(index, model with { Name = name });
        }
        // Reached when no working class has the id, including ids that exist only as links.
        return new ModelDraftResult(null, ModelDraftIssue.ClassNotPublished);
    }

    /// <summary>
    /// Edits the localized label of a class when attributeId is null, or of one of its fields
    /// otherwise; attributeId 0 is refused like classId 0.
    /// </summary>
    public ModelDraftResult EditLabel(string? expectedDraftRevision, int classId, int? attributeId, string? label)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        if (classId == 0 || attributeId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidIdentity);
        // Null is refused outright; other text must pass NativeReadPayload.IsValidLocalizedLabel.
        if (label is null || !NativeReadPayload.IsValidLocalizedLabel(label))
            return new ModelDraftResult(null, ModelDraftIssue.InvalidLabel);

        for (var index = 0; index < Classes.Length; index++)
        {
            var model = Classes[index];
            if (model.Id != classId)
                continue;

            if (attributeId is { } targetAttributeId)
                return EditAttributeLabel(index, model, targetAttributeId, label);

            // Only existing labels can change: a class whose label is null reports
            // LabelNotPublished, so this method never introduces a label, and an unchanged label
            // returns this draft.
            if (model.LocalizedLabel is null)
                return new ModelDraftResult(null, ModelDraftIssue.LabelNotPublished);
            if (model.LocalizedLabel != label)
                return ReplaceClass(index, model with { LocalizedLabel = label });
            return new ModelDraftResult(this);
        }
        return new ModelDraftResult(null, ModelDraftIssue.ClassNotPublished);
    }

    /// <summary>
    /// Appends a field to a working class after checking identity, name, type and reference rules
    /// in a fixed order, and for a Reference field also appends a ClassReference under the same
    /// attribute id and name.
    /// </summary>
    public ModelDraftResult AddField(string? expectedDraftRevision, int classId, ModelDraftFieldDeclaration? declaration)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        // A null declaration passes this line because the null-conditional comparison is false,
        // and is caught on the next check as InvalidFieldDeclaration.
        if (classId == 0 || declaration?.AttributeId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidIdentity);
        // The name is validated as a one-element projection list with QueryProjection.IsValid, and
        // Enum.IsDefined refuses type values cast from undefined integers.
        if (declaration is null || !QueryProjection.IsValid([declaration.Name]) ||
            !Enum.IsDefined(declaration.Type))
        {
            return new ModelDraftResult(null, ModelDraftIssue.InvalidFieldDeclaration);
        }

        var classIndex = 0;
        while (classIndex < Classes.Length && Classes[classIndex].Id != classId)
            classIndex++;
        if (classIndex == Classes.Length)
            return new ModelDraftResult(null, ModelDraftIssue.ClassNotPublished);

        var model = Classes[classIndex];
        // Field names are compared ordinally within this class only; the same name in another
        // class is allowed.
        if (model.Fields.Any(field => string.Equals(field.Name, declaration.Name, StringComparison.Ordinal)))
            return new ModelDraftResult(null, ModelDraftIssue.FieldNameCollision);
        // Besides the class's own fields and references, HasAttributeIdentity counts ids other
        // classes record as declared by this class or as reverse-reference sources from it. For a
        // class present in the base, the base fields at the same index are checked too, so an id
        // freed by RemoveField cannot be reused in the same draft.
        if (HasAttributeIdentity(model, declaration.AttributeId) ||
            (classIndex < originalClasses.Length &&
             originalClasses[classIndex].Fields.Any(field => field.AttributeId == declaration.AttributeId)))
        {
            return new ModelDraftResult(null, ModelDraftIssue.AttributeIdCollision);
        }
        var targetId = declaration.ReferenceTargetClassId;
        // Parsed as (Type == Reference) != targetId.HasValue: a Reference field must name a target
        // and any other type must not, and target 0 is refused either way. For example, Reference
        // with no target, or Text with target 5, both fail.
        if (declaration.Type == LegacyFieldType.Reference != targetId.HasValue || targetId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidReferenceTarget);
        // The type must already occur on some field anywhere in the working model; a defined type
        // no field carries yields FieldTypeNotPublished.
        if (!Classes.Any(entry => entry.Fields.Any(field => field.Type == declaration.Type)))
            return new ModelDraftResult(null, ModelDraftIssue.FieldTypeNotPublished);

        var references = model.References;
        if (targetId is { } resolvedTargetId)
        {
            // The target must be a working class, so a class added earlier in this draft is a
            // valid target, while an id known only from links is not.
            if (!Classes.Any(entry => entry.Id == resolvedTargetId))
                return new ModelDraftResult(null, ModelDraftIssue.ReferenceTargetNotPublished);
            // A class whose References is null gets a new list holding just this link.
            references = (references is null ? ImmutableArray<ClassReference>.Empty : ImmutableArray.ToImmutableArray(references)).Add(new ClassReference(
                declaration.AttributeId,
                declaration.Name,
                resolvedTargetId));
        }
        var field = new ClassField(declaration.Name, declaration.Type, declaration.Nullable)
        {
            AttributeId = declaration.AttributeId,
            DeclaringClassId = classId
        };
        return ReplaceClass(classIndex, model with
        {
            Fields = ImmutableArray.ToImmutableArray(model.Fields).Add(field),
            References = references
        });
    }

    /// <summary>
    /// Renames a field present both in the working class and in the base class at the same index,
    /// so fields added in this draft and classes appended by AddClass or ImportModel report
    /// AttributeNotPublished. A matching reference entry is renamed alongside, so the field and its
    /// ClassReference keep one name.
    /// </summary>
    public ModelDraftResult RenameField(string? expectedDraftRevision, int classId, int attributeId, string? name)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        if (classId == 0 || attributeId == 0)
            return new ModelDraftResult(null, ModelDraftIssue.InvalidIdentity);
        if (name is null || !QueryProjection.IsValid([name]))
            return new ModelDraftResult(null, ModelDraftIssue.InvalidFieldName);

        var classIndex = 0;
        while (classIndex < Classes.Length && Classes[classIndex].Id != classId)
            classIndex++;
        if (classIndex == Classes.Length)
            return new ModelDraftResult(null, ModelDraftIssue.ClassNotPublished);

        var model = Classes[classIndex];
        var fields = ImmutableArray.ToImmutableArray(model.Fields);
        var fieldIndex = 0;
        while (fieldIndex < fields.Length && fields[fieldIndex].AttributeId != attributeId)
            fieldIndex++;
        if (fieldIndex == fields.Length ||
            classIndex >= originalClasses.Length ||
            !originalClasses[classIndex].Fields.Any(original => original.AttributeId == attributeId))
        {
            return new ModelDraftResult(null, ModelDraftIssue.AttributeNotPublished);
        }
        var field = fields[fieldIndex];
        // An unchanged name returns this draft before the read-only check, so a no-op rename of a
        // read-only field succeeds.
        if (field.Name == name)
            return new ModelDraftResult(this);
        if (field.ReadOnlyInSchema == true)
            return new ModelDraftResult(null, ModelDraftIssue.FieldReadOnly);
        // String equality here is ordinal; the scan includes the field being renamed, which
        // already differs.
        if (fields.Any(other => other.Name == name))
            return new ModelDraftResult(null, ModelDraftIssue.FieldNameCollision);

        var references = model.References;
        if (references is not null)
        {
            for (var index = 0; index < references.Count; index++)
            {
                var reference = references[index];
                // Only the first reference with this attribute id and the old field name is
                // renamed; matching on the old name leaves a reference that already carries
                // another name untouched.
                if (reference.AttributeId == attributeId && reference.FieldName == field.Name)
                {
                    references = ImmutableArray.ToImmutableArray(references).SetItem(index, reference with { FieldName = name });
                    break;
                }
            }
        }

        return ReplaceClass(classIndex, model with
        {
            Fields = fields.SetItem(fieldIndex, field with { Name = name }),
            References = references
        });
    }

    /// <summary>
    /// Computes, without changing the draft, whether a base field can be removed and what depends
    /// on it, and always returns a preflight stamped with the draft revision it was computed on.
    /// Early failures carry only an issue code; a completed lookup carries usage and dependencies
    /// and, for a read-only field, the FieldReadOnly issue.
    /// </summary>
    public ModelDraftFieldRemovalPreflight PreflightFieldRemoval(
        string? expectedDraftRevision,
        int classId,
        int attributeId,
        PublishedArtifactDependencySnapshot? evidence)
    {
        // The target is built before any check, so even a refused preflight names the attribute
        // that was asked about.
        var target = new PublishedAttributeId(classId, attributeId);
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, ModelDraftIssue.DraftRevisionMismatch);
        if (classId == 0 || attributeId == 0)
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, ModelDraftIssue.InvalidIdentity);

        var classIndex = 0;
        while (classIndex < Classes.Length && Classes[classIndex].Id != classId)
            classIndex++;
        if (classIndex == Classes.Length)
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, ModelDraftIssue.ClassNotPublished);
        // A class appended in this draft has no base counterpart, so none of its fields counts as
        // published.
        if (classIndex >= originalClasses.Length)
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, ModelDraftIssue.AttributeNotPublished);

        var baseClass = originalClasses[classIndex];
        // The field must still be in the working class, not already removed, and must exist in the
        // base class.
        var draftField = Classes[classIndex].Fields.FirstOrDefault(candidate => candidate.AttributeId == attributeId);
        if (draftField is null || !baseClass.Fields.Any(candidate => candidate.AttributeId == attributeId))
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, ModelDraftIssue.AttributeNotPublished);
        // Evidence is optional, but when given it must describe this draft's base context,
        // revision and projection; otherwise that mismatch is returned.
        if (evidence is not null && CheckBasePublication(evidence.ModelContext, evidence.Model) is { } basePublicationIssue)
            return new ModelDraftFieldRemovalPreflight(target, DraftRevision, basePublicationIssue);

        // The evidence model is swapped for the base snapshot, so the usage lookup resolves the
        // attribute against the published shape rather than against draft edits.
        var baseEvidence = evidence is null ? null : evidence with
        {
            Model = new PublishedModelRevision(BaseModelRevision, originalClasses)
        };
        var usage = PublishedAttributeUsageLookup.Find(baseEvidence, target);
        // Dependencies come from base classes only, so links added in this draft are not listed.
        var dependencies = FindFieldRemovalDependencies(baseClass, attributeId);
        return new ModelDraftFieldRemovalPreflight(
            target,
            DraftRevision,
            draftField.ReadOnlyInSchema == true ? ModelDraftIssue.FieldReadOnly : null,
            usage,
            dependencies);
    }

    /// <summary>
    /// Applies a preflight from this exact draft revision by dropping the field from the working
    /// class's Fields; references, constraints and extensions are left as they are. The removal is
    /// accepted only if the analyzer reports Compatible against the base snapshot; both revisions
    /// it compares carry BaseModelRevision, so only the class contents differ.
    /// </summary>
    public ModelDraftResult RemoveField(
        ModelDraftFieldRemovalPreflight? preflight,
        PublishedOperationDependencyMap? dependencies)
    {
        // A preflight is mandatory and must come from this very revision; any edit in between
        // yields DraftRevisionMismatch.
        if (preflight is null)
            return new ModelDraftResult(null, ModelDraftIssue.FieldRemovalPreflightRequired);
        if (!string.Equals(preflight.DraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftResult(null, ModelDraftIssue.DraftRevisionMismatch);
        // CanRemoveFromDraft is decided by the preflight type; when it refuses, the preflight's
        // own issue is passed on, or FieldRemovalBlocked if it has none.
        if (!preflight.CanRemoveFromDraft)
            return new ModelDraftResult(null, preflight.Issue ?? ModelDraftIssue.FieldRemovalBlocked);

        var attribute = preflight.Attribute;
        for (var index = 0; index < Classes.Length; index++)
        {
            var model = Classes[index];
            if (model.Id != attribute.ClassId)
                continue;
            var classes = Classes.SetItem(index, model with
            {
                Fields = ImmutableArray.ToImmutableArray(model.Fields.Where(field => field.AttributeId != attribute.AttributeId))
            });
            var compatibility = PublishedModelCompatibilityAnalyzer.Analyze(
                new PublishedModelRevision(BaseModelRevision, originalClasses),
                new PublishedModelRevision(BaseModelRevision, classes),
                dependencies);
            // A refused removal still returns the analysis so callers can show why;
            // ApplyReconciliation forwards it in its diagnostic.
            if (compatibility.Status != PublishedModelCompatibilityStatus.Compatible)
                return new ModelDraftResult(null, ModelDraftIssue.CompatibilityRejected)
                {
                    Compatibility = compatibility
                };
            return new ModelDraftResult(new PublishedModelDraft(ModelContext, BaseModelRevision, originalClasses, classes))
            {
                Compatibility = compatibility
            };
        }
        return new ModelDraftResult(null, ModelDraftIssue.ClassNotPublished);
    }

    /// <summary>
    /// Builds a new publication from the draft without changing it, after confirming the current
    /// publication is still the one the draft was opened on; if another publication happened in
    /// between, CheckBasePublication reports a context, revision or projection mismatch and nothing
    /// is produced.
    /// </summary>
    public ModelDraftPublishResult Publish(
        string? expectedDraftRevision,
        SavedFilterPublication? currentPublication,
        PublishedOperationDependencyMap? dependencies)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return new ModelDraftPublishResult(null, ModelDraftIssue.DraftRevisionMismatch);
        if (CheckBasePublication(currentPublication?.ModelContext, currentPublication?.Model) is { } basePublicationIssue)
            return new ModelDraftPublishResult(null, basePublicationIssue);
        // Every working class is rechecked here, which covers edits such as renames that do not
        // run the class check themselves.
        if (Classes.Any(model => !NativeReadPayload.IsValidClass(model, model.Id)))
            return new ModelDraftPublishResult(null, ModelDraftIssue.InvalidDraft);

        // A fresh random revision is stamped onto every class so each class's ModelRevision
        // matches the model revision, the invariant Open checks.
        var revision = Guid.NewGuid().ToString("N");
        var baseRevision = new PublishedModelRevision(BaseModelRevision, originalClasses);
        var proposedRevision = new PublishedModelRevision(
            revision,
            ImmutableArray.ToImmutableArray(Classes.Select(model => model with { ModelRevision = revision })));
        // Only Compatible publishes; any other status returns CompatibilityRejected with the
        // analysis attached.
        var compatibility = PublishedModelCompatibilityAnalyzer.Analyze(baseRevision, proposedRevision, dependencies);
        if (compatibility.Status != PublishedModelCompatibilityStatus.Compatible)
            return new ModelDraftPublishResult(null, ModelDraftIssue.CompatibilityRejected)
            {
                Compatibility = compatibility
            };

        // PreviousPublication is rebuilt from the base snapshot; ReviewReconciliation later
        // requires it to match a draft's base and treats Publication as the newer side.
        return new ModelDraftPublishResult(new SavedFilterPublication(ModelContext, proposedRevision))
        {
            PreviousPublication = new SavedFilterPublication(ModelContext, baseRevision),
            Compatibility = compatibility
        };
    }

    /// <summary>
    /// Returns null when the given context and model are exactly this draft's base: same context
    /// and revision by ordinal comparison, and classes matching originalClasses under
    /// MatchesProjection. The checks run in that order, so the first failing one is reported.
    /// </summary>
    private ModelDraftIssue? CheckBasePublication(string? context, PublishedModelRevision? publication)
    {
        var revision = publication?.ModelRevision;
        var publishedClasses = publication?.Classes;
        if (string.IsNullOrWhiteSpace(context) || publication is null ||
            revision is null || publishedClasses is null ||
            string.IsNullOrWhiteSpace(revision))
        {
            return ModelDraftIssue.InvalidPublication;
        }
        if (!string.Equals(context, ModelContext, StringComparison.Ordinal))
            return ModelDraftIssue.ModelContextMismatch;
        if (!string.Equals(revision, BaseModelRevision, StringComparison.Ordinal))
            return ModelDraftIssue.BaseRevisionMismatch;
        if (!PublishedModelCompatibilityAnalyzer.MatchesProjection(originalClasses, publishedClasses))
            return ModelDraftIssue.BaseProjectionMismatch;
        return null;
    }

    /// <summary>
    /// Lists what in the base model still points at one attribute of a base class: its own
    /// references, unique constraints and extensions that include it, reverse references in any
    /// base class (this one included) naming it, and other base classes carrying it as an inherited
    /// field declared by this class. For example, removing attribute 3 of class 10 when class 12
    /// has a reverse reference from (10, 3) and a field declared by class 10 with id 3 yields a
    /// ReverseReference and an InheritedField entry for class 12.
    /// </summary>
    private ImmutableArray<ModelDraftFieldRemovalDependency> FindFieldRemovalDependencies(ClassModel baseClass, int attributeId)
    {
        var builder = ImmutableArray.CreateBuilder<ModelDraftFieldRemovalDependency>();
        foreach (var reference in baseClass.References ?? [])
        {
            if (reference.AttributeId == attributeId)
                builder.Add(new ModelDraftFieldRemovalDependency(
                    ModelDraftFieldRemovalDependencyKind.Reference,
                    reference.TargetClassId,
                    reference.FieldName));
        }
        foreach (var constraint in baseClass.UniqueConstraints ?? [])
        {
            if (constraint.AttributeIds.Contains(attributeId))
                builder.Add(new ModelDraftFieldRemovalDependency(
                    ModelDraftFieldRemovalDependencyKind.UniqueConstraint,
                    baseClass.Id,
                    constraint.Name));
        }
        foreach (var extension in baseClass.Extensions ?? [])
        {
            if (extension.AttributeId == attributeId)
                builder.Add(new ModelDraftFieldRemovalDependency(
                    ModelDraftFieldRemovalDependencyKind.Extension,
                    baseClass.Id,
                    extension.Kind));
        }
        foreach (var model in originalClasses)
        {
            if (model.ReverseReferences?.Any(link => link.SourceClassId == baseClass.Id && link.AttributeId == attributeId) == true)
                builder.Add(new ModelDraftFieldRemovalDependency(
                    ModelDraftFieldRemovalDependencyKind.ReverseReference,
                    model.Id));
            if (model.Id != baseClass.Id && model.Fields.Any(field =>
                field.DeclaringClassId == baseClass.Id && field.AttributeId == attributeId))
            {
                builder.Add(new ModelDraftFieldRemovalDependency(
                    ModelDraftFieldRemovalDependencyKind.InheritedField,
                    model.Id));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// True when the class's fields or references already use the id, or when any working class
    /// holds a field declared by this class, or a reverse reference from this class, under that id.
    /// </summary>
    private bool HasAttributeIdentity(ClassModel model, int attributeId) =>
        model.Fields.Any(field => field.AttributeId == attributeId) ||
        (model.References?.Any(reference => reference.AttributeId == attributeId) ?? false) ||
        Classes.Any(entry => entry.Fields.Any(field => field.DeclaringClassId == model.Id && field.AttributeId == attributeId) ||
                             entry.ReverseReferences?.Any(reference => reference.SourceClassId == model.Id && reference.AttributeId == attributeId) == true);

    /// <summary>
    /// Applies the class-level label rules to the first field with the attribute id; no such field
    /// reports AttributeNotPublished.
    /// </summary>
    private ModelDraftResult EditAttributeLabel(int classIndex, ClassModel model, int attributeId, string label)
    {
        var fields = ImmutableArray.ToImmutableArray(model.Fields);
        for (var index = 0; index < fields.Length; index++)
        {
            var field = fields[index];
            if (field.AttributeId != attributeId)
                continue;
            if (field.LocalizedLabel is null)
                return new ModelDraftResult(null, ModelDraftIssue.LabelNotPublished);
            if (field.LocalizedLabel != label)
                return ReplaceClass(classIndex, model with
                {
                    Fields = fields.SetItem(index, field with { LocalizedLabel = label })
                });
            return new ModelDraftResult(this);
        }
        return new ModelDraftResult(null, ModelDraftIssue.AttributeNotPublished);
    }

    /// <summary>
    /// Every single-class edit goes through here, keeping the base snapshot and class position
    /// while minting a new draft revision.
    /// </summary>
    private ModelDraftResult ReplaceClass(int index, ClassModel model) =>
        new(new PublishedModelDraft(ModelContext, BaseModelRevision, originalClasses, Classes.SetItem(index, model)));

    /// <summary>
    /// First phase of rebasing this draft onto a newer publication: it compares base, draft and the
    /// newer publication without resolving anything and returns the conflicting values the caller
    /// must decide. Structural problems come back as a diagnostic instead of a review; Validate is
    /// skipped while conflicts or field removals are pending, because those are only settled in
    /// ApplyReconciliation.
    /// </summary>
    public ModelDraftReconciliationReviewResult ReviewReconciliation(
        string? expectedDraftRevision,
        ModelDraftPublishResult? currentPublication)
    {
        if (expectedDraftRevision != DraftRevision)
            return new ModelDraftReconciliationReviewResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.DraftRevisionMismatch));
        var captured = CaptureReconciliationPublication(currentPublication);
        if (captured.Current is null)
            return new ModelDraftReconciliationReviewResult(null, captured.Diagnostic!);
        // Without decisions every three-way conflict is recorded and the published value is
        // provisionally kept.
        var comparison = new ReconciliationComparison(this, captured.Current);
        var classes = comparison.Build();
        if (comparison.Diagnostic is null && comparison.Conflicts.Count == 0 && comparison.Removals.Count == 0)
            comparison.Validate(classes);
        if (comparison.Diagnostic is { } diagnostic)
            return new ModelDraftReconciliationReviewResult(null, diagnostic);
        return new ModelDraftReconciliationReviewResult(new ModelDraftReconciliationReview(
            this,
            captured.Current,
            ImmutableArray.ToImmutableArray(comparison.Conflicts)));
    }

    /// <summary>
    /// Second phase: re-verifies that the review belongs to this draft and that the newer
    /// publication has not moved since the review, requires exactly one valid choice per reviewed
    /// conflict, and reruns the merge with those choices. The result is a new draft whose base is
    /// the newer publication.
    /// </summary>
    public ModelDraftReconciliationResult ApplyReconciliation(
        ModelDraftReconciliationReview review,
        ModelDraftReconciliationResolution resolution,
        ModelDraftPublishResult? currentPublication,
        PublishedArtifactDependencySnapshot? removalEvidence = null,
        PublishedOperationDependencyMap? dependencies = null)
    {
        // The review must come from this very draft: same revision, same base context, revision
        // and base classes, and the same working classes under MatchesProjection.
        if (review is null ||
            review.ProposedDraftRevision != DraftRevision ||
            CheckBasePublication(review.ModelContext, new PublishedModelRevision(
                review.BaseModelRevision,
                review.Proposed.originalClasses)) is not null ||
            !PublishedModelCompatibilityAnalyzer.MatchesProjection(review.Proposed.Classes, Classes))
        {
            return new ModelDraftReconciliationResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.ReconciliationReviewMismatch));
        }
        if (resolution is null)
            return new ModelDraftReconciliationResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.IncompleteReconciliationResolution));
        if (resolution.ReviewId != review.ReviewId)
            return new ModelDraftReconciliationResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.ReconciliationReviewMismatch));
        var captured = CaptureReconciliationPublication(currentPublication);
        if (captured.Current is null)
            return new ModelDraftReconciliationResult(null, captured.Diagnostic!);
        // The newer publication must still have the revision and classes recorded in the review;
        // otherwise the review is stale and must be redone.
        if (captured.Current.BaseModelRevision != review.CurrentModelRevision ||
            !PublishedModelCompatibilityAnalyzer.MatchesProjection(review.Current.Classes, captured.Current.Classes))
        {
            return new ModelDraftReconciliationResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.ReconciliationReviewMismatch));
        }
        // A resolution without a choice list is incomplete, even when the review has no conflicts.
        var choices = resolution.Choices;
        if (choices is null)
            return new ModelDraftReconciliationResult(null,
                new ModelDraftReconciliationDiagnostic(ModelDraftIssue.IncompleteReconciliationResolution));
        var remaining = review.Conflicts.Select(conflict => conflict.Location).ToHashSet();
        var decisions = new Dictionary<ModelDraftReconciliationLocation, ModelDraftReconciliationSide>();
        // Each choice consumes one reviewed conflict location, so a null choice, an undefined
        // side, a location that was never a conflict, or a second choice for the same location all
        // fail. For example, with conflicts at A and B, choices A then A fail on the second A.
        foreach (var choice in choices)
        {
            if (choice is null || !Enum.IsDefined(choice.Side) || !remaining.Remove(choice.Location))
                return new ModelDraftReconciliationResult(null,
                    new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.InvalidReconciliationResolution,
                        choice?.Location));
            decisions.Add(choice.Location, choice.Side);
        }
        // Any conflict still without a choice reports the first such location in review order.
        foreach (var conflict in review.Conflicts)
        {
            if (remaining.Contains(conflict.Location))
                return new ModelDraftReconciliationResult(null,
                    new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.IncompleteReconciliationResolution,
                        conflict.Location));
        }

        // This second merge uses the decisions; a conflict the decisions do not cover becomes
        // IncompleteReconciliationResolution.
        var comparison = new ReconciliationComparison(this, captured.Current, decisions);
        var classes = comparison.Build();
        if (comparison.Diagnostic is { } diagnostic)
            return new ModelDraftReconciliationResult(null, diagnostic);
        var draft = captured.Current;
        // Each field the merge dropped from the newer publication is replayed through
        // PreflightFieldRemoval and RemoveField on that publication, chaining drafts so later
        // removals see earlier ones; a refusal aborts with the preflight and analysis attached.
        // These drafts only gate the result; the returned draft is built from the merged classes.
        foreach (var location in comparison.Removals)
        {
            // Removal locations always carry an attribute id, because MergeClass records them per
            // field.
            var preflight = draft.PreflightFieldRemoval(
                draft.DraftRevision,
                location.ClassId,
                location.AttributeId!.Value,
                removalEvidence);
            var result = draft.RemoveField(preflight, dependencies);
            if (result.Draft is null)
                return new ModelDraftReconciliationResult(
                    null,
                    new ModelDraftReconciliationDiagnostic(
                        result.Issue ?? ModelDraftIssue.FieldRemovalBlocked,
                        location)
                    {
                        RemovalPreflight = preflight,
                        Compatibility = result.Compatibility
                    });
            draft = result.Draft;
        }
        // Validate runs only now, after every removal passed, on the merged classes.
        comparison.Validate(classes);
        // The new draft takes the newer publication's revision and classes as its base and mints a
        // fresh revision; Build lists that publication's classes first in their own order, so the
        // merged list stays aligned with the new base.
        return comparison.Diagnostic is { } invariantDiagnostic
            ? new ModelDraftReconciliationResult(null, invariantDiagnostic)
            : new ModelDraftReconciliationResult(
                new PublishedModelDraft(ModelContext, captured.Current.BaseModelRevision, captured.Current.Classes, classes));
    }

    /// <summary>
    /// Accepts only a successful publish result whose previous publication is exactly this draft's
    /// base and whose new publication shares the context but has another revision, then opens the
    /// new publication as a draft, which validates it and supplies the merge's published side.
    /// </summary>
    private (PublishedModelDraft? Current, ModelDraftReconciliationDiagnostic? Diagnostic)
        CaptureReconciliationPublication(ModelDraftPublishResult? result)
    {
        if (result is null || result.Issue is not null || result.Publication is null || result.PreviousPublication is null)
            return (null, new ModelDraftReconciliationDiagnostic(ModelDraftIssue.InvalidPublication));
        if (CheckBasePublication(result.PreviousPublication.ModelContext, result.PreviousPublication.Model) is { } issue)
            return (null, new ModelDraftReconciliationDiagnostic(issue));
        if (result.Publication.ModelContext != ModelContext)
            return (null, new ModelDraftReconciliationDiagnostic(ModelDraftIssue.ModelContextMismatch));
        // A new publication still at the base revision is refused with BaseRevisionMismatch, since
        // reconciliation needs a newer one.
        if (result.Publication.Model?.ModelRevision == BaseModelRevision)
            return (null, new ModelDraftReconciliationDiagnostic(ModelDraftIssue.BaseRevisionMismatch));
        // Open gets the publication's own revision as the expected one, so only its structure is
        // checked here.
        var opened = Open(result.Publication, result.Publication.Model?.ModelRevision);
        return opened.Draft is null
            ? (null, new ModelDraftReconciliationDiagnostic(opened.Issue.GetValueOrDefault()))
            : (opened.Draft, null);
    }

    /// <summary>
    /// Three-way merge of a proposed draft's base and working classes against the current, newer
    /// publication. Without decisions it collects Conflicts; with decisions it resolves them.
    /// Diagnostic keeps only the first failure, and Build returns an empty array once one is set.
    /// </summary>
    private sealed class ReconciliationComparison(
        PublishedModelDraft proposed,
        PublishedModelDraft current,
        IReadOnlyDictionary<ModelDraftReconciliationLocation, ModelDraftReconciliationSide>? decisions = null)
    {
        /// <summary>
        /// Conflicts are filled only when no decisions were given; Removals lists fields present in
        /// the newer publication that the merge dropped.
        /// </summary>
        internal List<ModelDraftReconciliationConflict> Conflicts { get; } = [];
        internal List<ModelDraftReconciliationLocation> Removals { get; } = [];
        internal ModelDraftReconciliationDiagnostic? Diagnostic { get; private set; }

        /// <summary>
        /// Merges class by class over the newer publication's ids, followed by ids only the draft
        /// has.
        /// </summary>
        internal ImmutableArray<ClassModel> Build()
        {
            var before = proposed.originalClasses.ToDictionary(model => model.Id);
            var local = proposed.Classes.ToDictionary(model => model.Id);
            var published = current.Classes.ToDictionary(model => model.Id);
            foreach (var model in proposed.originalClasses)
                if (!local.ContainsKey(model.Id) || !published.ContainsKey(model.Id))
                {
                    // A base class missing from the draft or from the publication would be a class
                    // deletion, which the merge does not support, so the whole build stops.
                    Unsupported(new(model.Id, Property: ModelDraftReconciliationProperty.Membership),
                        model, local.GetValueOrDefault(model.Id), published.GetValueOrDefault(model.Id));
                    return [];
                }
            var builder = ImmutableArray.CreateBuilder<ClassModel>();
            foreach (var id in current.Classes.Select(model => model.Id).Union(proposed.Classes.Select(model => model.Id)))
            {
                var beforeModel = before.GetValueOrDefault(id);
                var localModel = local.GetValueOrDefault(id);
                var publishedModel = published.GetValueOrDefault(id);
                // From here on every field needs an attribute id, because fields are matched
                // across the three sides by that id.
                if (HasUnidentifiedFields(beforeModel) || HasUnidentifiedFields(localModel) || HasUnidentifiedFields(publishedModel))
                {
                    Diagnostic = new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.InvalidIdentity,
                        new ModelDraftReconciliationLocation(id, Property: ModelDraftReconciliationProperty.Membership));
                    return [];
                }
                // Four cases: a base class is merged field by field; a class only the draft added
                // is kept and restamped with the newer revision; a class only the publication has,
                // or one both sides added identically, is taken from the publication; the same id
                // added differently on both sides is unsupported. The non-null assertions hold
                // because the first loop stopped if a base class was missing from either side.
                if (beforeModel is not null)
                    builder.Add(MergeClass(beforeModel, localModel!, publishedModel!));
                else if (publishedModel is null)
                    builder.Add(localModel! with { ModelRevision = current.BaseModelRevision });
                else if (localModel is null ||
                         PublishedModelCompatibilityAnalyzer.MatchesClass(
                             localModel with { ModelRevision = current.BaseModelRevision },
                             publishedModel))
                {
                    builder.Add(publishedModel);
                }
                else
                {
                    Unsupported(new(id, Property: ModelDraftReconciliationProperty.Membership), null, localModel, publishedModel);
                }
                if (Diagnostic is not null)
                    return [];
            }
            return builder.ToImmutable();
        }

        /// <summary>
        /// The draft may change only the name, label, fields and references of a base class; any
        /// other difference from the base, as judged by MatchesClass, is unsupported. The result
        /// starts from the published class, so the publication's other properties carry over.
        /// </summary>
        private ClassModel MergeClass(ClassModel before, ClassModel local, ClassModel published)
        {
            var classId = before.Id;
            if (!PublishedModelCompatibilityAnalyzer.MatchesClass(before, local with
            {
                Name = before.Name,
                LocalizedLabel = before.LocalizedLabel,
                Fields = before.Fields,
                References = before.References
            }))
            {
                Unsupported(new(classId, Property: ModelDraftReconciliationProperty.Metadata), before, local, published);
            }
            var name = Merge(
                new ModelDraftReconciliationLocation(classId, Property: ModelDraftReconciliationProperty.Name),
                before.Name,
                local.Name,
                published.Name);
            // Class labels use the same merge and the same rule that a label cannot appear where
            // the publication has none.
            var label = MergeLabel(classId, null, before.LocalizedLabel, local.LocalizedLabel, published.LocalizedLabel);
            var beforeFields = IndexFields(before);
            var localFields = IndexFields(local);
            var publishedFields = IndexFields(published);
            var fields = ImmutableArray.CreateBuilder<ClassField>();
            var links = new Dictionary<int, ClassReference>();
            // Attribute ids are visited in the publication's field order, then fields only the
            // draft has, which fixes the merged field order.
            foreach (var id in published.Fields.Select(field => field.AttributeId!.Value).Union(local.Fields.Select(field => field.AttributeId!.Value)))
            {
                var location = new ModelDraftReconciliationLocation(classId, id, ModelDraftReconciliationProperty.Membership);
                var mergedField = MergeField(
                    location,
                    before,
                    Find(beforeFields, id),
                    Find(localFields, id),
                    Find(publishedFields, id));
                // A dropped field that the publication still has must be removed from it, so its
                // location is recorded for ApplyReconciliation to replay through the removal
                // checks; a dropped field the publication already lacks needs nothing.
                if (mergedField is { } field)
                {
                    fields.Add(field.Field);
                    if (field.Reference is { } mergedReference)
                        links.Add(id, mergedReference);
                }
                else if (Find(publishedFields, id) is not null)
                    Removals.Add(location);
            }
            // Merged references keep published-then-draft order by attribute id and include only
            // fields whose merge kept a reference; with no published references and no merged
            // links the list stays null.
            var references = published.References;
            if (references is not null || links.Count != 0)
                references = ImmutableArray.ToImmutableArray((published.References ?? [])
                    .Concat(local.References ?? [])
                    .Select(link => link.AttributeId).Distinct()
                    .Where(links.ContainsKey).Select(id => links[id]));
            return published with { Name = name, LocalizedLabel = label, Fields = fields.ToImmutable(), References = references };
        }

        /// <summary>
        /// A field paired with its outgoing reference, if any, so membership and reference target
        /// merge as one value.
        /// </summary>
        private readonly record struct FieldVersion(ClassField Field, ClassReference? Reference);

        /// <summary>
        /// Merges one attribute; a null result means the attribute is absent from the merged class.
        /// </summary>
        private FieldVersion? MergeField(
            ModelDraftReconciliationLocation location,
            ClassModel baseClass,
            FieldVersion? before,
            FieldVersion? local,
            FieldVersion? published)
        {
            // Both sides adding the same attribute id with different content is unsupported rather
            // than a conflict the caller can choose.
            if (before is null && local is not null && published is not null && local != published)
            {
                Unsupported(location, before, local, published);
                return null;
            }
            FieldVersion? mergedVersion;
            // With the field on all three sides, the draft may only have renamed or relabelled it,
            // and if it did, the publication must not have changed the declaring class, type or
            // reference target. For example, a draft rename with a published type change is
            // unsupported, while a draft rename with a published rename becomes a Name conflict.
            if (before is { } beforeVersion && local is { } localVersion && published is { } publishedVersion)
            {
                if (localVersion.Field with
                {
                    Name = beforeVersion.Field.Name,
                    LocalizedLabel = beforeVersion.Field.LocalizedLabel
                } != beforeVersion.Field ||
                    localVersion.Reference?.TargetClassId != beforeVersion.Reference?.TargetClassId ||
                    (localVersion != beforeVersion &&
                     (publishedVersion.Field.DeclaringClassId != beforeVersion.Field.DeclaringClassId ||
                      publishedVersion.Field.Type != beforeVersion.Field.Type ||
                      publishedVersion.Reference?.TargetClassId != beforeVersion.Reference?.TargetClassId)))
                {
                    Unsupported(location with { Property = ModelDraftReconciliationProperty.Metadata }, before, local, published);
                }
                var name = Merge(location with { Property = ModelDraftReconciliationProperty.Name }, beforeVersion.Field.Name, localVersion.Field.Name, publishedVersion.Field.Name);
                // A merged name differing from the published one renames the published field,
                // which is refused when the publication marks that field read-only.
                if (name != publishedVersion.Field.Name && publishedVersion.Field.ReadOnlyInSchema == true && Diagnostic is null)
                {
                    Diagnostic = new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.FieldReadOnly,
                        location with { Property = ModelDraftReconciliationProperty.Name });
                }
                var label = MergeLabel(location.ClassId, location.AttributeId, beforeVersion.Field.LocalizedLabel, localVersion.Field.LocalizedLabel, publishedVersion.Field.LocalizedLabel);
                // The published field is the basis of the result, so its type and other properties
                // win, and the reference's field name follows the merged name.
                return new FieldVersion(
                    publishedVersion.Field with { Name = name, LocalizedLabel = label },
                    publishedVersion.Reference is null ? null : publishedVersion.Reference with { FieldName = name });
            }
            // Otherwise the field is missing on at least one side and whole values are merged, so
            // adds and removals follow the same three-way rule: a field the draft deleted while
            // the publication kept it unchanged is dropped, and one the publication deleted while
            // the draft left it unchanged stays deleted.
            var merged = Merge(location, before, local, published);
            // Keeping a field the publication removed only happens when a decision picks the
            // proposed side; it is refused when the base field was read-only or anything in the
            // base model depends on it.
            if (before is { } removed && published is null && merged is not null &&
                (removed.Field.ReadOnlyInSchema == true ||
                 proposed.FindFieldRemovalDependencies(baseClass, location.AttributeId!.Value) is { IsEmpty: false }))
            {
                Unsupported(location, before, local, published);
            }
            return merged;
        }

        /// <summary>
        /// Three-way merges a label and refuses a result that would set a label where the
        /// publication has none, the same rule EditLabel keeps.
        /// </summary>
        private string? MergeLabel(int classId, int? attributeId, string? before, string? local, string? published)
        {
            var location = new ModelDraftReconciliationLocation(classId, attributeId, ModelDraftReconciliationProperty.LocalizedLabel);
            var merged = Merge(location, before, local, published);
            if (merged is not null && published is null && Diagnostic is null)
            {
                Diagnostic = new ModelDraftReconciliationDiagnostic(ModelDraftIssue.LabelNotPublished, location);
            }
            return merged;
        }

        /// <summary>
        /// If the draft left the value alone or agrees with the publication, the published value
        /// wins; if only the draft changed it, the draft wins; otherwise it is a conflict, recorded
        /// without decisions or resolved by the decision for this exact location. For example, base
        /// Order, draft Orders, published Order gives Orders, while draft Orders against published
        /// Purchase is a conflict.
        /// </summary>
        private T Merge<T>(ModelDraftReconciliationLocation location, T before, T local, T published)
        {
            var comparer = EqualityComparer<T>.Default;
            if (comparer.Equals(local, before) || comparer.Equals(local, published))
                return published;
            if (comparer.Equals(published, before))
                return local;
            if (decisions is null)
            {
                Conflicts.Add(Conflict(location, before, local, published));
                return published;
            }
            if (!decisions.TryGetValue(location, out var side))
            {
                // An uncovered conflict returns the published value so merging can continue, but
                // its location becomes the diagnostic if none was set yet.
                Diagnostic ??= new ModelDraftReconciliationDiagnostic(
                    ModelDraftIssue.IncompleteReconciliationResolution,
                    location);
                return published;
            }
            return side == ModelDraftReconciliationSide.Proposed ? local : published;
        }

        /// <summary>
        /// Checks the merged classes against the newer publication and against each other: unique
        /// class names, no new class reusing an id the publication refers to, unique field names
        /// per class, no newly added field reusing an attribute pair the publication records, and
        /// each class passing NativeReadPayload.IsValidClass. The first failure becomes the
        /// diagnostic.
        /// </summary>
        internal void Validate(ImmutableArray<ClassModel> classes)
        {
            var currentClasses = current.Classes.ToDictionary(model => model.Id);
            var names = new Dictionary<string, int>(StringComparer.Ordinal);
            var referenceTargets = new HashSet<int>();
            var storedAttributes = new HashSet<PublishedAttributeId>();
            // Ids the publication refers to (reference targets, reverse-reference sources,
            // declaring classes) and the class-and-attribute pairs it records are collected first,
            // since they are reserved even where no class or field is listed.
            foreach (var model in current.Classes)
            {
                referenceTargets.UnionWith(model.References?.Select(link => link.TargetClassId) ?? []);
                foreach (var link in model.ReverseReferences ?? [])
                {
                    referenceTargets.Add(link.SourceClassId);
                    storedAttributes.Add(new PublishedAttributeId(link.SourceClassId, link.AttributeId));
                }
                foreach (var field in model.Fields)
                {
                    if (field.DeclaringClassId is not { } storedClassId)
                        continue;
                    var storedAttributeId = field.AttributeId!.Value;
                    referenceTargets.Add(storedClassId);
                    _ = storedAttributes.Add(new PublishedAttributeId(storedClassId, storedAttributeId));
                }
            }
            foreach (var model in classes)
            {
                if (!names.TryAdd(model.Name, model.Id) && Diagnostic is null)
                {
                    Diagnostic = new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.ClassNameCollision,
                        new ModelDraftReconciliationLocation(model.Id, Property: ModelDraftReconciliationProperty.Name))
                    {
                        CollidingLocation = new ModelDraftReconciliationLocation(
                            names[model.Name], Property: ModelDraftReconciliationProperty.Name)
                    };
                }
                var currentModel = currentClasses.GetValueOrDefault(model.Id);
                // A merged class absent from the publication is one the draft added, so its id
                // must not be one the publication already refers to.
                if (currentModel is null && referenceTargets.Contains(model.Id) && Diagnostic is null)
                {
                    Diagnostic = new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.ClassIdCollision,
                        new ModelDraftReconciliationLocation(model.Id, Property: ModelDraftReconciliationProperty.Membership));
                }
                var localFieldNames = new Dictionary<string, int>(StringComparer.Ordinal);
                // Null when the class is new to the merge, so every one of its fields is checked
                // against the reserved pairs.
                var currentAttributeIds = currentModel?.Fields.Select(field => field.AttributeId).ToHashSet();
                foreach (var field in model.Fields)
                {
                    // The first field holding a name is reported as the colliding location when a
                    // later field repeats it.
                    if (!localFieldNames.TryAdd(field.Name, field.AttributeId!.Value) && Diagnostic is null)
                    {
                        Diagnostic = new ModelDraftReconciliationDiagnostic(
                            ModelDraftIssue.FieldNameCollision,
                            new ModelDraftReconciliationLocation(
                                model.Id,
                                field.AttributeId,
                                ModelDraftReconciliationProperty.Name))
                        {
                            CollidingLocation = new ModelDraftReconciliationLocation(
                                model.Id,
                                localFieldNames[field.Name],
                                ModelDraftReconciliationProperty.Name)
                        };
                    }
                    // An attribute the publication's class lacks is new, so its
                    // class-and-attribute pair must not already be recorded elsewhere in the
                    // publication.
                    if ((currentAttributeIds?.Contains(field.AttributeId) != true) &&
                        storedAttributes.Contains(new PublishedAttributeId(model.Id, field.AttributeId!.Value)) &&
                        Diagnostic is null)
                    {
                        Diagnostic = new ModelDraftReconciliationDiagnostic(
                            ModelDraftIssue.AttributeIdCollision,
                            new ModelDraftReconciliationLocation(
                                model.Id,
                                field.AttributeId,
                                ModelDraftReconciliationProperty.Membership));
                    }
                }
                // The class check runs last, so a name or identity failure for the same class
                // takes precedence.
                if (!NativeReadPayload.IsValidClass(model, model.Id) && Diagnostic is null)
                {
                    Diagnostic = new ModelDraftReconciliationDiagnostic(
                        ModelDraftIssue.InvalidClassDeclaration,
                        new ModelDraftReconciliationLocation(model.Id, Property: ModelDraftReconciliationProperty.Metadata));
                }
            }
        }

        /// <summary>
        /// A null class, absent on one side, counts as having no such fields.
        /// </summary>
        private static bool HasUnidentifiedFields(ClassModel? model) =>
            model is not null && model.Fields.Any(field => field.AttributeId is null);

        /// <summary>
        /// Keys fields by attribute id with their outgoing reference attached; callers have already
        /// refused fields without an id.
        /// </summary>
        private static Dictionary<int, FieldVersion> IndexFields(ClassModel model)
        {
            var references = (model.References ?? []).ToDictionary(link => link.AttributeId);
            return model.Fields.ToDictionary(
                field => field.AttributeId!.Value,
                field => new FieldVersion(field, references.GetValueOrDefault(field.AttributeId!.Value)));
        }

        private static FieldVersion? Find(Dictionary<int, FieldVersion> fields, int id) =>
            fields.TryGetValue(id, out var field) ? field : null;

        /// <summary>
        /// Records the first unsupported case with the three values serialized for display; later
        /// calls leave it unchanged.
        /// </summary>
        private void Unsupported<T>(ModelDraftReconciliationLocation location, T before, T local, T published)
        {
            Diagnostic ??= new ModelDraftReconciliationDiagnostic(
                ModelDraftIssue.UnsupportedReconciliation,
                location)
            {
                Conflict = Conflict(location, before, local, published)
            };
        }

        /// <summary>
        /// Values are serialized to JSON elements so conflicts over names, labels and whole fields
        /// share one shape.
        /// </summary>
        private static ModelDraftReconciliationConflict Conflict<T>(
            ModelDraftReconciliationLocation location,
            T before,
            T local,
            T published) => new(
                location,
                JsonSerializer.SerializeToElement(before),
                JsonSerializer.SerializeToElement(local),
                JsonSerializer.SerializeToElement(published));
    }

    /// <summary>
    /// Copies every class of another publication into this draft under new class and attribute ids
    /// supplied in a mapping, refusing the whole import on the first problem. The mapping must
    /// cover each source class and field exactly once, and copied classes may reference only each
    /// other. Returns the new draft plus the mapping sorted by source ids.
    /// </summary>
    public ModelDraftTransferResult ImportModel(
        string? expectedDraftRevision,
        SavedFilterPublication? currentPublication,
        SavedFilterPublication? source,
        ModelDraftTransferMapping? mapping)
    {
        if (!string.Equals(expectedDraftRevision, DraftRevision, StringComparison.Ordinal))
            return RejectTransfer(ModelDraftIssue.DraftRevisionMismatch);
        if (CheckBasePublication(currentPublication?.ModelContext, currentPublication?.Model) is { } basePublicationIssue)
            return RejectTransfer(basePublicationIssue);

        // A null source reaches Open and is refused there as an invalid publication; the source's
        // own revision is passed as the expected one, so only its structure is checked.
        var opened = Open(source!, source?.Model?.ModelRevision);
        if (opened.Draft is not { } sourceDraft)
            return RejectTransfer(opened.Issue.GetValueOrDefault());
        var sourceClasses = sourceDraft.Classes;
        // An empty source has nothing to import and is refused.
        if (sourceClasses.IsEmpty)
            return RejectTransfer(ModelDraftIssue.InvalidTransferSource);
        var sourceClassIds = sourceClasses.Select(model => model.Id).ToHashSet();
        var sourceFieldKeys = new HashSet<PublishedAttributeId>();
        foreach (var model in sourceClasses)
        {
            foreach (var field in model.Fields)
            {
                // A field without an attribute id cannot be mapped and fails with its class id
                // reported.
                if (field.AttributeId is not { } sourceAttribute)
                    return RejectTransfer(ModelDraftIssue.InvalidIdentity, model.Id);
                sourceFieldKeys.Add(new PublishedAttributeId(model.Id, sourceAttribute));
            }
        }

        var classIds = new Dictionary<int, int>();
        var attributeIds = new Dictionary<PublishedAttributeId, int>();
        if (IndexTransferMapping(
                mapping,
                sourceClassIds,
                sourceFieldKeys,
                classIds,
                attributeIds) is { } mappingIssue)
            return new ModelDraftTransferResult(null, null, mappingIssue);

        // Only field types already present somewhere in this draft may be imported, the same rule
        // AddField keeps.
        var availableTypes = Classes.SelectMany(model => model.Fields).Select(field => field.Type).ToHashSet();
        // Existing names seed this set, so each imported class must differ from them and from each
        // other, compared ordinally.
        var localNames = Classes.Select(model => model.Name).ToHashSet(StringComparer.Ordinal);
        // Forward references of the source keyed by class and attribute id, used to tell reference
        // fields apart and to check that reverse references point back at the right class.
        var links = sourceDraft.Classes.SelectMany(model =>
            (model.References ?? []).Select(link =>
                new KeyValuePair<PublishedAttributeId, int>(new PublishedAttributeId(model.Id, link.AttributeId), link.TargetClassId)))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        var builder = ImmutableArray.CreateBuilder<ClassModel>(sourceClassIds.Count);
        // Classes are transferred in ascending source id order, so the reported collision is
        // deterministic and imported classes are appended in that order.
        foreach (var sourceClass in sourceDraft.Classes.OrderBy(model => model.Id))
        {
            if (!localNames.Add(sourceClass.Name))
                return RejectTransfer(ModelDraftIssue.ClassNameCollision, sourceClass.Id);
            var transferred = TransferClass(
                sourceClass, classIds, attributeIds, availableTypes, links);
            if (transferred.Model is null)
                return new ModelDraftTransferResult(null, null, transferred.Issue);
            builder.Add(transferred.Model);
        }

        var transferredClasses = builder.MoveToImmutable();
        // The returned mapping lists classes by source id and fields by source class then
        // attribute, whatever order the caller gave.
        var transferMapping = new ModelDraftTransferMapping(
            ImmutableArray.ToImmutableArray(classIds.OrderBy(pair => pair.Key)
                .Select(pair => new ModelDraftClassMapping(pair.Key, pair.Value))),
            ImmutableArray.ToImmutableArray(attributeIds.OrderBy(pair => pair.Key.ClassId)
                .ThenBy(pair => pair.Key.AttributeId)
                .Select(pair => new ModelDraftFieldMapping(pair.Key, pair.Value))));
        // The revision is derived, not random: the first 16 bytes of a SHA-256 over the JSON of
        // parent revision, mapping and transferred classes form a GUID, so importing the same
        // content into the same draft yields the same revision.
        var draftRevision = new Guid(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                Parent = DraftRevision,
                Mapping = transferMapping,
                Classes = transferredClasses
            }))[..16]).ToString("N");
        // Imported classes are appended after the existing ones, leaving base positions intact.
        return new ModelDraftTransferResult(
            new PublishedModelDraft(
                ModelContext,
                BaseModelRevision,
                originalClasses,
                Classes.AddRange(transferredClasses),
                draftRevision),
            transferMapping);
    }

    /// <summary>
    /// Validates the caller's mapping and fills classIds (source class id to local id) and
    /// attributeIds (source class and attribute to local attribute id). Returns the first problem
    /// found, or null when each source class and field is mapped exactly once to an unused local
    /// identity.
    /// </summary>
    private ModelDraftTransferIssue? IndexTransferMapping(
        ModelDraftTransferMapping? mapping,
        HashSet<int> sourceClasses,
        HashSet<PublishedAttributeId> sourceFields,
        Dictionary<int, int> classIds,
        Dictionary<PublishedAttributeId, int> attributeIds)
    {
        if (mapping?.Classes is null || mapping.Fields is null)
            return new ModelDraftTransferIssue(ModelDraftIssue.InvalidTransferMapping);
        // Taken ids include working classes and every id the base model refers to, so a mapped
        // class cannot reuse an id known only from links.
        var publishedIds = Classes.Select(model => model.Id).ToHashSet();
        foreach (var model in originalClasses)
        {
            publishedIds.UnionWith((model.References ?? []).Select(link => link.TargetClassId));
            publishedIds.UnionWith((model.ReverseReferences ?? []).Select(link => link.SourceClassId));
            foreach (var field in model.Fields)
                if (field.DeclaringClassId is { } declaringId)
                    publishedIds.Add(declaringId);
        }
        // Class entries are checked in the caller's order, and the first bad one is reported with
        // its source id.
        foreach (var entry in mapping.Classes)
        {
            if (entry is null || entry.PublicClassId == 0 || entry.LocalClassId == 0)
                return new ModelDraftTransferIssue(ModelDraftIssue.InvalidTransferMapping, entry?.PublicClassId);
            if (!sourceClasses.Contains(entry.PublicClassId))
                return new ModelDraftTransferIssue(ModelDraftIssue.UnexpectedTransferMapping, entry.PublicClassId);
            if (!classIds.TryAdd(entry.PublicClassId, entry.LocalClassId))
                return new ModelDraftTransferIssue(ModelDraftIssue.AmbiguousIdentity, entry.PublicClassId);
            // Adding each local id to the taken set also stops two source classes sharing a local
            // id: source 1 to 50 and source 2 to 50 fails on the second.
            if (!publishedIds.Add(entry.LocalClassId))
                return new ModelDraftTransferIssue(ModelDraftIssue.ClassIdCollision, entry.PublicClassId);
        }
        // Missing class mappings are reported in ascending order, so the lowest unmapped source
        // class comes back.
        foreach (var classId in sourceClasses.Order())
        {
            if (!classIds.ContainsKey(classId))
                return new ModelDraftTransferIssue(ModelDraftIssue.MissingTransferMapping, classId);
        }

        var publishedAttributes = new HashSet<PublishedAttributeId>();
        foreach (var entry in mapping.Fields)
        {
            if (entry is null)
                return new ModelDraftTransferIssue(ModelDraftIssue.InvalidTransferMapping);
            var key = entry.PublicAttribute;
            if (key.ClassId == 0 || key.AttributeId == 0 || entry.LocalAttributeId == 0)
                return new ModelDraftTransferIssue(ModelDraftIssue.InvalidTransferMapping, key.ClassId, key.AttributeId);
            // Each field entry must name a source field exactly as keyed by source class and
            // attribute id.
            if (!sourceFields.Contains(key))
                return new ModelDraftTransferIssue(ModelDraftIssue.UnexpectedTransferMapping, key.ClassId, key.AttributeId);
            if (!attributeIds.TryAdd(key, entry.LocalAttributeId))
                return new ModelDraftTransferIssue(ModelDraftIssue.AmbiguousIdentity, key.ClassId, key.AttributeId);
            // The class lookup cannot miss because every source class is mapped by now; local
            // attribute ids must be unique per mapped class, so (1, 5) to 7 and (1, 6) to 7
            // collide.
            if (!publishedAttributes.Add(new PublishedAttributeId(classIds[key.ClassId], entry.LocalAttributeId)))
                return new ModelDraftTransferIssue(ModelDraftIssue.AttributeIdCollision, key.ClassId, key.AttributeId);
        }
        foreach (var key in sourceFields.OrderBy(key => key.ClassId).ThenBy(key => key.AttributeId))
        {
            if (!attributeIds.ContainsKey(key))
                return new ModelDraftTransferIssue(ModelDraftIssue.MissingTransferMapping, key.ClassId, key.AttributeId);
        }
        return null;
    }

    /// <summary>
    /// Rebuilds one source class under its mapped ids, refusing what the import does not carry
    /// over: extensions, inherited fields, calculated attributes and references to classes outside
    /// the import. Fields are reordered by attribute id and unique constraints by name, and every
    /// reference, reverse reference and constraint attribute is translated to local ids.
    /// </summary>
    private (ClassModel? Model, ModelDraftTransferIssue? Issue) TransferClass(
        ClassModel source,
        IReadOnlyDictionary<int, int> classIds,
        IReadOnlyDictionary<PublishedAttributeId, int> attributeIds,
        HashSet<LegacyFieldType> availableTypes,
        IReadOnlyDictionary<PublishedAttributeId, int> links)
    {
        (ClassModel? Model, ModelDraftTransferIssue Issue) Reject(ModelDraftIssue code, int? attributeId = null) =>
            (null, new ModelDraftTransferIssue(code, source.Id, attributeId));
        // Extensions are not carried over, so a class with any is refused rather than copied
        // without them.
        if (source.Extensions is { Count: > 0 })
            return Reject(ModelDraftIssue.UnsupportedTransferExtension);
        if (!OpaqueQueryToken.IsValid(source.Name, 1073741823, false))
            return Reject(ModelDraftIssue.InvalidClassName);
        // Every source class is mapped by now, so this lookup cannot miss.
        var classId = classIds[source.Id];
        var fields = ImmutableArray.CreateBuilder<ClassField>(source.Fields.Count);
        var references = ImmutableArray.CreateBuilder<ClassReference>();
        foreach (var field in source.Fields.OrderBy(field => field.AttributeId))
        {
            var attributeId = field.AttributeId!.Value;
            // A field declared by another class is inherited and refused; one declared by this
            // class itself is kept and re-pointed to the new class id below.
            if (field.DeclaringClassId is { } declaringId && declaringId != source.Id)
                return Reject(ModelDraftIssue.UnsupportedTransferFieldOrigin, attributeId);
            if (field.IsCalculatedAttribute == true)
                return Reject(ModelDraftIssue.UnsupportedTransferCalculation, attributeId);
            // The name must pass QueryProjection.IsValid as AddField requires, and a default value
            // that reads as text must pass the token check.
            if (!QueryProjection.IsValid([field.Name]) ||
                (field.DefaultValue is { } def && def.GetString() is { } str && !OpaqueQueryToken.IsValid(str, 1073741823, true)))
                return Reject(ModelDraftIssue.InvalidFieldDeclaration, attributeId);
            if (!availableTypes.Contains(field.Type))
                return Reject(ModelDraftIssue.FieldTypeNotPublished, attributeId);
            var key = new PublishedAttributeId(source.Id, attributeId);
            // Every source field was checked for a mapping, so this lookup cannot miss.
            var localAttributeId = attributeIds[key];
            var isReference = links.TryGetValue(key, out var targetId);
            // The field type and the presence of a forward reference must agree: a Reference field
            // without a link, or a link on another type, is refused.
            if (isReference != (field.Type == LegacyFieldType.Reference))
                return Reject(ModelDraftIssue.InvalidReferenceTarget, attributeId);
            if (isReference)
            {
                // classIds holds only source classes, so a target outside the imported publication
                // is refused as unpublished.
                if (!classIds.TryGetValue(targetId, out var localTargetId))
                    return Reject(ModelDraftIssue.ReferenceTargetNotPublished, attributeId);
                references.Add(new ClassReference(localAttributeId, field.Name, localTargetId));
            }
            // A null declaring class stays null; any other becomes the new class id, since the
            // check above allowed only this class.
            fields.Add(field with
            {
                AttributeId = localAttributeId,
                DeclaringClassId = field.DeclaringClassId is null ? null : classId
            });
        }
        var reverseReferences = ImmutableArray.CreateBuilder<ClassReverseReference>();
        var sourceAttributes = new HashSet<int>();
        var sortedLinks = (source.ReverseReferences ?? []).OrderBy(link => link.SourceClassId).ThenBy(link => link.AttributeId);
        // Reverse references are processed in source class then attribute order; each must come
        // from an imported class, match a source forward link that targets this class, and map to
        // a distinct local attribute id.
        foreach (var link in sortedLinks)
        {
            var forwardAttribute = new PublishedAttributeId(link.SourceClassId, link.AttributeId);
            if (!classIds.TryGetValue(link.SourceClassId, out var localSourceId))
                return (null, new ModelDraftTransferIssue(ModelDraftIssue.ReferenceTargetNotPublished, forwardAttribute.ClassId, forwardAttribute.AttributeId));
            if (!links.TryGetValue(forwardAttribute, out var referencedClass) || referencedClass != source.Id)
                return (null, new ModelDraftTransferIssue(ModelDraftIssue.InvalidReferenceTarget, forwardAttribute.ClassId, forwardAttribute.AttributeId));
            var localAttributeId = attributeIds[forwardAttribute];
            if (!sourceAttributes.Add(localAttributeId))
                return (null, new ModelDraftTransferIssue(ModelDraftIssue.AttributeIdCollision, forwardAttribute.ClassId, forwardAttribute.AttributeId));
            reverseReferences.Add(new ClassReverseReference(localAttributeId, localSourceId));
        }
        // Optional collections that were null in the source stay null, and the class takes the
        // draft's base revision, matching Open's rule that each class carries its model's
        // revision.
        var model = source with
        {
            Id = classId,
            ModelRevision = BaseModelRevision,
            Fields = fields.MoveToImmutable(),
            References = source.References is null ? null : references.ToImmutable(),
            ReverseReferences = source.ReverseReferences is null ? null : reverseReferences.ToImmutable(),
            UniqueConstraints = source.UniqueConstraints is null
                ? null
                : ImmutableArray.ToImmutableArray(source.UniqueConstraints.OrderBy(constraint => constraint.Name, StringComparer.Ordinal)
                    .Select(constraint => constraint with
                    {
                        AttributeIds = ImmutableArray.ToImmutableArray(
                            constraint.AttributeIds.Select(id => attributeIds[new PublishedAttributeId(source.Id, id)]))
                    }))
        };
        // The assembled class gets the same final check Open and Publish apply.
        if (!NativeReadPayload.IsValidClass(model, classId))
            return Reject(ModelDraftIssue.InvalidClassDeclaration);
        return (model, null);
    }

    /// <summary>
    /// Shapes each early import refusal as a result with no draft and no mapping.
    /// </summary>
    private static ModelDraftTransferResult RejectTransfer(
        ModelDraftIssue code,
        int? classId = null,
        int? attributeId = null) => new(null, null,
        new ModelDraftTransferIssue(code, classId, attributeId));
}
