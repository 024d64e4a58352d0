/*
 * Captures a query condition as a reusable filter bound to one class of a published model, and
 * later re-checks it against newer publications. Capture runs a structural check, copies the
 * condition tree, then inspects it with no prior filter. A SavedFilter is built only when that
 * validation allows reuse, and it stores each leaf's resolved field keyed by its term path.
 * Validate and ValidateTemplate run the same inspection with this instance as the original, so
 * each leaf's field is compared with the one captured for its type, nullability and reference
 * target. Templates also carry operand slots that map leaf paths to the field type a placeholder
 * operand must have.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Immutable filter captured against a published model, together with its field bindings.
/// </summary>
public sealed class SavedFilter
{
    /// <summary>
    /// Keyed by leaf term path with ordinal comparison. Inspect reads it by the paths of the same
    /// stored tree, so each re-validated leaf finds the field captured for it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SavedFilterField> originalFields;
    /// <summary>
    /// Null for plain filters. For templates it maps a leaf path to the type its placeholder
    /// operand must have, and it is passed into every later validation.
    /// </summary>
    private readonly IReadOnlyDictionary<string, LegacyFieldType>? operandSlots;

    /// <summary>
    /// Instances come only from CaptureCore after validation allowed reuse, which is why
    /// CurrentField is taken as non-null for every expression. OriginalBindings keeps the fields in
    /// visit order, depth-first and in term order, while originalFields indexes the same fields by
    /// path.
    /// </summary>
    private SavedFilter(
        string? modelContext,
        string? modelRevision,
        int classId,
        QueryCondition condition,
        SavedFilterValidation validation,
        IReadOnlyDictionary<string, LegacyFieldType>? operandSlots)
    {
        ModelContext = modelContext;
        ModelRevision = modelRevision;
        ClassId = classId;
        OriginalCondition = condition;
        originalFields = validation.Expressions.ToDictionary(
            result => result.Path, result => result.CurrentField!, StringComparer.Ordinal);
        OriginalBindings = Array.AsReadOnly(validation.Expressions
            .Select(result => result.CurrentField!).ToArray());
        this.operandSlots = operandSlots;
    }

    public string? ModelContext { get; }
    public string? ModelRevision { get; }
    public int ClassId { get; }
    public QueryCondition? OriginalCondition { get; }
    internal IReadOnlyList<SavedFilterField> OriginalBindings { get; }

    /// <summary>
    /// No operand slots and no reverse link; the model index is built from the publication during
    /// inspection.
    /// </summary>
    public static SavedFilterCapture Capture(
        SavedFilterPublication? publication,
        int classId,
        QueryCondition condition)
    {
        return CaptureCore(publication, classId, condition, null, false, null);
    }

    /// <summary>
    /// Same as the public overload, but reuses a model index the caller already built instead of
    /// indexing the publication again.
    /// </summary>
    internal static SavedFilterCapture Capture(
        SavedFilterPublication? publication,
        int classId,
        QueryCondition condition,
        PublishedModelCompatibilityAnalyzer.ModelIndex index)
    {
        return CaptureCore(publication, classId, condition, null, false, index);
    }

    internal static SavedFilterCapture CaptureTemplate(
        SavedFilterPublication? publication,
        int classId,
        QueryCondition condition,
        IReadOnlyDictionary<string, LegacyFieldType> operandSlots,
        bool hasReverseLink,
        PublishedModelCompatibilityAnalyzer.ModelIndex index)
    {
        return CaptureCore(publication, classId, condition,
            operandSlots, hasReverseLink, index);
    }

    private static SavedFilterCapture CaptureCore(
        SavedFilterPublication? publication,
        int classId,
        QueryCondition condition,
        IReadOnlyDictionary<string, LegacyFieldType>? operandSlots,
        bool hasReverseLink,
        PublishedModelCompatibilityAnalyzer.ModelIndex? index = null)
    {
        // Only templates give IsValid a way to ask whether a leaf path is a placeholder; plain
        // filters pass null.
        var placeholderExists = operandSlots == null ? null :
            new Func<string, bool>(operandSlots.ContainsKey);
        // With a reverse link the tree starts one level down and two nodes are reserved, as
        // QueryRequest.HasValidReverseLink checks it.
        if (condition == null || !condition.IsValid(
            rootDepth: hasReverseLink ? 2 : 1,
            reservedNodes: hasReverseLink ? 2 : 0,
            hasOperandSlot: placeholderExists))
        {
            // Structural failure: no revision and no executable condition, with empty expression
            // and model issue lists.
            return new SavedFilterCapture(null,
                new SavedFilterValidation(null, null,
                    SavedFilterIssue.InvalidCondition,
                    Array.Empty<SavedFilterExpressionResult>(),
                    Array.Empty<PublishedModelCompatibilityIssue>()));
        }
        // The copy is inspected and stored, so the saved tree does not share term lists with the
        // caller's tree.
        var copied = CopyTree(condition);
        var validation = Inspect(publication, classId, copied, null, operandSlots, index);
        if (!validation.CanReuse)
            return new SavedFilterCapture(null, validation);
        var saved = new SavedFilter(publication!.ModelContext,
            validation.ModelRevision, classId, copied, validation, operandSlots);
        // Every declared slot must land on a visited leaf. A slot path that names a branch or no
        // term is missing from originalFields, so the capture is refused with InvalidCondition
        // while keeping the expression results and model issues.
        if (operandSlots != null &&
            operandSlots.Keys.Any(path => !saved.originalFields.ContainsKey(path)))
        {
            return new SavedFilterCapture(null,
                new SavedFilterValidation(validation.ModelRevision, null,
                    SavedFilterIssue.InvalidCondition, validation.Expressions,
                    validation.ModelIssues));
        }
        return new SavedFilterCapture(saved, validation);
    }

    /// <summary>
    /// Re-validates this captured filter against the supplied publication without using object
    /// identity or exposing the captured condition.
    /// </summary>
    public SavedFilterValidation Validate(SavedFilterPublication? publication)
    {
        // OriginalCondition is set from the copied tree in the constructor, so it is non-null on
        // any instance.
        return Inspect(publication, ClassId, OriginalCondition!, this, operandSlots);
    }

    internal SavedFilterValidation ValidateTemplate(
        SavedFilterPublication? publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex index)
    {
        return Inspect(publication, ClassId, OriginalCondition!, this,
            operandSlots, index);
    }

    /// <summary>
    /// Produces one expression result per leaf. When a scope issue is found first, no index is
    /// built and every leaf carries that issue with no current field. A null index from IndexModel
    /// means the model is unusable, and issues found while indexing are appended to the model issue
    /// list.
    /// </summary>
    private static SavedFilterValidation Inspect(
        SavedFilterPublication? publication,
        int classId,
        QueryCondition condition,
        SavedFilter? original,
        IReadOnlyDictionary<string, LegacyFieldType>? operandSlots,
        PublishedModelCompatibilityAnalyzer.ModelIndex? index = null)
    {
        var results = new List<SavedFilterExpressionResult>();
        var issues = new List<PublishedModelCompatibilityIssue>();
        var blockingIssue = GetScopeIssue(publication?.ModelContext, classId, original);
        string? currentModelRevision = null;
        ClassModel? model = null;
        if (blockingIssue == null)
        {
            // Tells the analyzer whether this is a fresh capture or a re-check of a stored filter.
            var evidenceSource = original is null ?
                PublishedModelEvidenceSource.NativeSavedFilter :
                PublishedModelEvidenceSource.CapturedSavedFilter;
            currentModelRevision = publication?.Model?.ModelRevision;
            index ??= PublishedModelCompatibilityAnalyzer.IndexModel(
                publication?.Model, evidenceSource, issues);
            if (index == null)
            {
                blockingIssue = SavedFilterIssue.InvalidPublishedModel;
            }
            else if (!index.Classes.TryGetValue(classId, out model))
            {
                blockingIssue = SavedFilterIssue.ClassNotPublished;
            }
        }
        // The walk runs even when something blocks, so the results still list every leaf.
        Visit(condition, "");
        // The condition is returned as executable only when nothing blocks and no leaf reported an
        // issue; otherwise it is null.
        var executableCondition = blockingIssue == null &&
            results.All(expression => expression.Issue == null) ?
            condition : null;
        return new SavedFilterValidation(
            currentModelRevision,
            executableCondition,
            blockingIssue,
            results.AsReadOnly(),
            issues.AsReadOnly());

        // Nodes with non-null Terms are branches and only recurse with each child's path; only
        // leaves add results.
        void Visit(QueryCondition node, string path)
        {
            var terms = node.Terms;
            if (terms != null)
            {
                for (var termIndex = 0; termIndex < terms.Count; termIndex++)
                    Visit(terms[termIndex], QueryCondition.TermPath(path, termIndex));
                return;
            }
            LegacyFieldType? operandType = null;
            int compatibilityAttributeId;
            // A leaf listed as a slot takes its attribute id from the operand slot rather than its
            // own attribute, and gets the slot's operand type.
            if (operandSlots?.TryGetValue(path, out var slotType) == true)
            {
                operandType = slotType;
                node.TryGetOperandSlotAttributeId(out compatibilityAttributeId);
            }
            else
            {
                node.TryGetAttributeId(out compatibilityAttributeId);
            }
            var attributeId = new PublishedAttributeId(
                classId, compatibilityAttributeId);
            // Null on first capture; on re-validation it is the field captured for this same path.
            var before = original?.originalFields[path];
            SavedFilterField? current = null;
            var issue = blockingIssue;
            if (issue == null)
            {
                // The index is non-null here, because a null index would have set a blocking
                // issue.
                if (!index!.Fields.TryGetValue(attributeId, out var field))
                {
                    issue = SavedFilterIssue.AttributeNotPublished;
                }
                else
                {
                    issue = CheckField(node, attributeId, model!, field, before, operandType, out current);
                }
            }
            results.Add(new SavedFilterExpressionResult(
                path, node.Op, attributeId, before, current, issue));
        }
    }

    /// <summary>
    /// Checks run in order: a zero class id, then a blank context, then, when re-validating, an
    /// ordinal match with the captured context.
    /// </summary>
    private static SavedFilterIssue? GetScopeIssue(
        string? context, int classId, SavedFilter? original)
    {
        if (classId == 0)
            return SavedFilterIssue.InvalidClassIdentity;
        if (string.IsNullOrWhiteSpace(context))
            return SavedFilterIssue.ModelContextMissing;
        if (original != null &&
            !string.Equals(original.ModelContext, context, StringComparison.Ordinal))
        {
            return SavedFilterIssue.ModelContextMismatch;
        }

        return null;
    }

    /// <summary>
    /// Current is built before the comparisons, so a result reporting a change still carries the
    /// present field; only a blank field name leaves it unset.
    /// </summary>
    private static SavedFilterIssue? CheckField(
        QueryCondition node,
        PublishedAttributeId id,
        ClassModel model,
        ClassField field,
        SavedFilterField? before,
        LegacyFieldType? operandType,
        out SavedFilterField current)
    {
        current = default!;
        if (string.IsNullOrWhiteSpace(field.Name))
            return SavedFilterIssue.InvalidPublishedModel;

        // A reference target is resolved only for refEq leaves.
        int? targetClassId = node.Op == "refEq" ?
            ReadReferenceTarget(model, id, field) : null;
        current = new SavedFilterField(
            id, field.Name, field.LocalizedLabel, field.Type, field.Nullable,
            targetClassId);
        // Type is checked before nullability, so a field that changed both reports only
        // FieldTypeChanged.
        if (before != null && before.Type != field.Type)
            return SavedFilterIssue.FieldTypeChanged;
        if (before != null && before.Nullable != field.Nullable)
            return SavedFilterIssue.FieldNullabilityChanged;
        // A placeholder's type must equal the field type and suit the operator.
        if (operandType != null)
        {
            var type = operandType.Value;
            if (type != field.Type ||
                !SupportsOperandType(node, type))
            {
                return SavedFilterIssue.IncompatibleOperator;
            }
        }

        // refEq needs a resolvable target and, when re-validating, the same target as at capture;
        // literal checks do not apply.
        if (node.Op == "refEq")
        {
            if (targetClassId == null)
                return SavedFilterIssue.ReferenceMetadataInsufficient;
            if (before != null &&
                before.ReferenceTargetClassId != targetClassId)
            {
                return SavedFilterIssue.ReferenceTargetChanged;
            }
            return null;
        }
        // A slot leaf has no literal to check, so once its type is accepted the leaf is
        // compatible.
        if (operandType != null)
            return null;

        // eq checks its literal against the field type, range operators check range literals, and
        // onRelativeDay needs a Date field. Any other operator passes only as a null test or on a
        // Text field. Because the eq arm comes first, eq is never judged by the range rule.
        var compatible = node.Op switch
        {
            "eq" => node.HasEqualityLiteralFor(field.Type),
            _ when node.IsRange => node.HasRangeLiteralFor(field.Type),
            "onRelativeDay" => field.Type == LegacyFieldType.Date,
            _ => node.IsNullTest || field.Type == LegacyFieldType.Text,
        };
        return compatible ? null : SavedFilterIssue.IncompatibleOperator;
    }

    internal static int? ReadReferenceTarget(
        ClassModel model, PublishedAttributeId id, ClassField field)
    {
        // Only a single reference on this attribute with a matching field name yields a target.
        var targets = (model.References ?? Array.Empty<ClassReference>())
            .Where(reference => reference?.AttributeId == id.AttributeId).Take(2).ToArray();
        // Take(2) is enough to tell one match from several. The list pattern matches exactly one
        // non-null entry with a nonzero TargetClassId, and null references never match the
        // attribute comparison.
        return targets is
        [
            { TargetClassId: not 0 } target
        ] && target.FieldName == field.Name
            ? target.TargetClassId : null;
    }

    /// <summary>
    /// Allowed placeholder types per operator: eq takes any non-reference type, refEq takes only
    /// Reference, and ranges take Integer, Decimal, Date or DateTime. Every other operator takes
    /// only Text.
    /// </summary>
    private static bool SupportsOperandType(QueryCondition node, LegacyFieldType type)
    {
        return node.Op switch
        {
            "eq" => type != LegacyFieldType.Reference,
            "refEq" => type == LegacyFieldType.Reference,
            _ when node.IsRange => type is LegacyFieldType.Integer or LegacyFieldType.Decimal or
                LegacyFieldType.Date or LegacyFieldType.DateTime,
            _ => type == LegacyFieldType.Text,
        };
    }

    /// <summary>
    /// Only branch nodes are rebuilt with a with expression, each getting a fresh read-only array
    /// of recursively copied terms; leaf nodes are returned as the same instances.
    /// </summary>
    private static QueryCondition CopyTree(QueryCondition condition)
    {
        var terms = condition.Terms;
        return terms == null ? condition : condition with
        {
            Terms = Array.AsReadOnly(terms.Select(CopyTree).ToArray())
        };
    }
}
