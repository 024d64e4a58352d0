/*
 * Keeps an immutable catalog of versioned named query templates, each checked against one model
 * context and revision, and binds them into runnable requests. Load and PublishRevision both run
 * every definition through PrepareRelease, which validates the shape, parameters, filter template
 * and result columns and freezes them into a Release. PublishRevision returns a new catalog
 * holding a copied dictionary and leaves the current one unchanged. Bind looks up a release,
 * checks it again with ValidateRelease against the caller's publication, checks the arguments, and
 * writes their JSON literals into the filter tree at the operand paths of the parameter slots.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed partial class NamedQueryCatalog
{
    /// <summary>
    /// Model context that every publication must match by ordinal comparison in PublishRevision and
    /// Bind.
    /// </summary>
    private readonly string modelContext;
    private readonly string modelRevision;
    /// <summary>
    /// Releases keyed by query id and version; Load builds this dictionary and PublishRevision
    /// copies it, so an existing catalog never sees a later entry.
    /// </summary>
    private readonly Dictionary<(string Id, int Version), Release> releases;

    private NamedQueryCatalog(
        string modelContext,
        string modelRevision,
        string database,
        Dictionary<(string Id, int Version), Release> releases)
    {
        this.modelContext = modelContext;
        this.modelRevision = modelRevision;
        Database = database;
        this.releases = releases;
        // Snapshot sorted by ordinal Id and then Version, so for one id the last entry is the
        // highest version, which PublishRevision relies on.
        Entries = Array.AsReadOnly(releases.Values.Select(release => release.Definition)
            .OrderBy(definition => definition.Id, StringComparer.Ordinal)
            .ThenBy(definition => definition.Version)
            .ToArray());
    }

    public IReadOnlyList<NamedQueryDefinition> Entries { get; }

    /// <summary>
    /// A null Database turns off the database check in PublishRevision and Bind; a non-null value
    /// must equal the publication's.
    /// </summary>
    internal string Database { get; }

    public static NamedQueryCatalogLoad Load(
        SavedFilterPublication publication,
        IReadOnlyList<NamedQueryDefinition> definitions)
    {
        var context = publication?.ModelContext;
        var revision = publication?.Model?.ModelRevision;
        // A blank context or a null revision skips indexing, and Index can return null too; both
        // end as InvalidPublication.
        var index = context is null || string.IsNullOrWhiteSpace(context)
            || revision is null ? null : Index(publication!);
        if (index is null)
        {
            return new(null, new(NamedQueryIssue.InvalidPublication, null));
        }

        if (definitions is null)
        {
            return new(null, new(NamedQueryIssue.InvalidDefinition, null));
        }

        var releases = new Dictionary<(string, int), Release>();
        // Captured once and shared by the usage evidence of every release in this load.
        var impactModel = CaptureImpactModel(index, revision);
        foreach (var definition in definitions)
        {
            // Passing the growing releases dictionary lets PrepareRelease reject a second
            // definition with the same id and version in the same list as DuplicateVersion.
            var result = PrepareRelease(
                publication!,
                revision,
                index,
                impactModel,
                releases,
                definition);
            var release = result.Release;
            if (release is null)
            {
                // The first failing definition aborts the whole load and no partial catalog is
                // returned.
                return new(null, result.Diagnostic);
            }

            releases.Add((release.Definition.Id, release.Definition.Version), release);
        }

        return new(new(context!, revision, publication!.Database, releases), null);
    }

    public NamedQueryAttributeUsageEvidence? DescribeAttributeUsage(
        NamedQueryRevision revision)
    {
        // Context and revision are compared with == (ordinal), and only an exact id and version
        // match returns evidence; anything else gives null.
        return revision is not null
            && revision.ModelContext == modelContext
            && revision.ModelRevision == modelRevision
            && releases.TryGetValue(
                (revision.QueryId, revision.QueryVersion),
                out var release)
                ? release.AttributeUsage
                : null;
    }

    public NamedQueryPublishResult PublishRevision(
        SavedFilterPublication publication,
        int expectedBaseVersion,
        NamedQueryDefinition definition)
    {
        var context = publication?.ModelContext;
        if (context is null
            || string.IsNullOrWhiteSpace(context)
            || publication?.Model is null)
        {
            return new(null, new(NamedQueryIssue.InvalidPublication, null));
        }

        // && binds tighter than ||, so this is a context mismatch, or a set Database that differs
        // from the publication's.
        if (!string.Equals(context, modelContext, StringComparison.Ordinal)
            || Database is not null && Database != publication.Database)
        {
            return new(null, new(NamedQueryIssue.ModelContextMismatch, null));
        }

        if (!string.Equals(publication.Model.ModelRevision, modelRevision, StringComparison.Ordinal))
        {
            return new(null, new(NamedQueryIssue.ModelRevisionMismatch, null));
        }

        var index = Index(publication);
        if (index is null)
        {
            return new(null, new(NamedQueryIssue.InvalidPublication, null));
        }

        var impactModel = CaptureImpactModel(index, modelRevision);
        // Definition errors such as an invalid shape or an existing id and version come back
        // before the base version is checked.
        var result = PrepareRelease(
            publication, modelRevision, index, impactModel, releases, definition);
        var release = result.Release;
        if (release is null)
        {
            return new(null, result.Diagnostic);
        }

        var id = release.Definition.Id;
        var version = release.Definition.Version;
        // Entries is sorted by version within an id, so versions[^1] is the newest. With versions
        // 1 and 3, only expectedBaseVersion 3 passes. An id that is not yet in the catalog has no
        // versions and gets StaleBaseVersion.
        var versions = Entries.Where(entry => string.Equals(entry.Id, id, StringComparison.Ordinal)).ToArray();
        if (versions.Length == 0 || versions[^1].Version != expectedBaseVersion)
        {
            return new(null, new(NamedQueryIssue.StaleBaseVersion, id));
        }

        // With base 3, version 2 reaches this check and fails. Version 3 was already rejected as
        // DuplicateVersion.
        if (version <= expectedBaseVersion)
        {
            return new(null, new(NamedQueryIssue.VersionNotIncreasing, id));
        }

        // Every earlier version of the same id must still validate against the new publication,
        // otherwise the whole publish fails with that version's diagnostic.
        foreach (var prior in versions)
        {
            var priorRelease = releases[(id, prior.Version)];
            var priorDiagnostic = ValidateRelease(
                publication, index, priorRelease);
            if (priorDiagnostic is not null)
            {
                return new(null, priorDiagnostic);
            }
        }

        // Copy-on-write: the new release goes into a fresh dictionary and the current catalog
        // keeps its own.
        var next = new Dictionary<(string, int), Release>(releases)
        {
            [(id, version)] = release
        };
        return new(new(context!, modelRevision, Database, next), null);
    }

    public NamedQueryBinding Bind(
        string id,
        int version,
        SavedFilterPublication publication,
        IReadOnlyList<NamedQueryArgument> arguments)
    {
        var context = publication?.ModelContext;
        if (context is null || string.IsNullOrWhiteSpace(context) || publication?.Model is null)
        {
            return new(NamedQueryIssue.InvalidPublication, null);
        }

        if (!string.Equals(context, modelContext, StringComparison.Ordinal)
            || Database is not null && Database != publication.Database)
        {
            return new(NamedQueryIssue.ModelContextMismatch, null);
        }

        if (!string.Equals(publication.Model.ModelRevision, modelRevision, StringComparison.Ordinal))
        {
            return new(NamedQueryIssue.ModelRevisionMismatch, null);
        }

        // An invalid name, a version of zero or less, and an absent release all give the same
        // UnknownVersion result.
        if (!ValidName(id)
            || version <= 0
            || !releases.TryGetValue((id, version), out var release))
        {
            return new(NamedQueryIssue.UnknownVersion, null);
        }

        var index = Index(publication);
        if (index is null)
        {
            return new(NamedQueryIssue.InvalidPublication, null);
        }

        // Revalidates the stored template and field bindings against the caller's publication,
        // because the model may have changed since publishing.
        var releaseDiagnostic = ValidateRelease(publication, index, release);
        if (releaseDiagnostic is not null)
        {
            return new(releaseDiagnostic.Issue, releaseDiagnostic.Subject, releaseDiagnostic.FilterValidation);
        }

        var parameters = release.Definition.Parameters;
        // Caps the arguments at 16, matching the parameter cap in TryCopyParameters, and rejects
        // null entries and invalid names before grouping.
        if (arguments is null
            || arguments.Count > 16
            || arguments.Any(argument => argument is null || !ValidName(argument.Name)))
        {
            return new(NamedQueryIssue.InvalidArgument, null);
        }

        var provided = new Dictionary<string, NamedQueryArgument>(StringComparer.Ordinal);
        var declared = parameters.Select(parameter => parameter.Name).ToHashSet(StringComparer.Ordinal);
        // Groups are visited in ordinal name order, so the reported name is deterministic. For
        // arguments b, a, a with a and b declared, group a comes first and gives DuplicateArgument
        // "a".
        foreach (var group in
                 arguments.GroupBy(argument => argument.Name, StringComparer.Ordinal)
                          .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            if (!declared.Contains(group.Key))
            {
                return new(NamedQueryIssue.ExtraArgument, group.Key);
            }

            if (group.Count() != 1)
            {
                return new(NamedQueryIssue.DuplicateArgument, group.Key);
            }

            provided.Add(group.Key, group.Single());
        }

        var literals = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);
        // Stored parameters are sorted by name, so the first missing or bad argument is reported
        // in ordinal order. The checks run in order: missing, type, null value, typed value.
        foreach (var parameter in parameters)
        {
            if (!provided.TryGetValue(parameter.Name, out var argument))
            {
                return new(NamedQueryIssue.MissingArgument, parameter.Name);
            }

            if (argument.Type != parameter.Type)
            {
                return new(NamedQueryIssue.ArgumentTypeMismatch, parameter.Name);
            }

            if (argument.Value.IsNull)
            {
                return new(NamedQueryIssue.NullOperand, parameter.Name);
            }

            if (!HasTypedValue(argument))
            {
                return new(NamedQueryIssue.InvalidOperand, parameter.Name);
            }

            literals.Add(
                parameter.Name,
                System.Text.Json.JsonSerializer.SerializeToElement(argument.Value));
        }

        var shape = release.Definition.Shape;
        // A shape without Where has no slots (PrepareRelease enforces this), so it is used as is.
        var bound = shape.Where is null
            ? shape
            : shape with
            {
                Where = Materialize(shape.Where, "")
            };

        // Walks the condition tree and builds each term's path from its parent path and index with
        // TermPath, starting at "" for the root. A node whose path is a slot gets that parameter's
        // literal. Every slot maps to a declared parameter and each declared parameter has a
        // literal, so the lookup is always found.
        QueryCondition Materialize(QueryCondition node, string path)
        {
            if (node.Terms is { } terms)
                return node with
                {
                    Terms = Array.AsReadOnly(terms.Select((term, i) => Materialize(term, QueryCondition.TermPath(path, i)))
                                             .ToArray())
                };

            return !release.Slots.TryGetValue(path, out var slot)
                ? node
                : node with
                {
                    Literal = literals[slot.Name]
                };
        }

        // The bound shape is stamped with the catalog's model revision. A filter that fails
        // HasValidFilter after substitution is reported as InvalidOperand with no subject.
        var request = !bound.HasValidFilter()
            ? null
            : bound with { ModelRevision = modelRevision };
        return request is null
            ? new(NamedQueryIssue.InvalidOperand, null)
            : new(request, release.Definition, context!);
    }

    private static (Release? Release, NamedQueryDiagnostic? Diagnostic) PrepareRelease(
        SavedFilterPublication publication,
        string revision,
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        PublishedModelRevision impactModel,
        IReadOnlyDictionary<(string Id, int Version), Release> releases,
        NamedQueryDefinition definition)
    {
        // ClassId 0 and a null Shape or ResultColumns are rejected before any further check.
        if (definition is null || !ValidName(definition.Id) || definition.Version <= 0
            || definition.ClassId == 0 || definition.Shape is null || definition.ResultColumns is null)
        {
            return (null, new(NamedQueryIssue.InvalidDefinition, definition?.Id));
        }

        // The definition revision must equal the target revision. The shape may leave its own
        // revision null, but a set value must match too.
        if (!string.Equals(definition.ModelRevision, revision, StringComparison.Ordinal)
            || definition.Shape.ModelRevision is { } shapeRevision
            && shapeRevision != revision)
        {
            return (null, new(NamedQueryIssue.ModelRevisionMismatch, definition.Id));
        }

        if (releases.ContainsKey((definition.Id, definition.Version)))
        {
            return (null, new(NamedQueryIssue.DuplicateVersion, definition.Id));
        }

        var shape = definition.Shape;
        // Null PageSize does not match this pattern and passes. Otherwise it must be 1 to 500, and
        // paging state such as Cursor and SnapshotRevision must be absent from a template.
        if (shape.PageSize is < 1 or > 500
            || shape.Cursor is not null || shape.SnapshotRevision is not null
            || !QueryProjection.IsValid(shape.Fields)
            || !shape.HasValidGroupCountOptions()
            || !shape.HasValidOrdering()
            || !shape.HasValidDistinctOptions())
        {
            return (null, new(NamedQueryIssue.InvalidShape, definition.Id));
        }

        if (!TryCopyParameters(definition.Parameters, out var parameters, out var slots))
        {
            return (null, new(NamedQueryIssue.InvalidParameterDeclaration, definition.Id));
        }

        // Parameters need a Where clause to hold their operand paths.
        if (shape.Where is null && slots.Count > 0)
        {
            return (null, new(NamedQueryIssue.InvalidFilter, definition.Id));
        }

        SavedFilter? filter = null;
        IReadOnlyList<SavedFilterExpressionResult> expressions = Array.Empty<SavedFilterExpressionResult>();
        if (shape.Where is { } condition)
        {
            // Maps each operand path to its parameter's type so the template capture can
            // type-check every slot.
            var types = slots.ToDictionary(
                slot => slot.Key,
                slot => slot.Value.Type,
                StringComparer.Ordinal);
            var capture = SavedFilter.CaptureTemplate(
                publication, definition.ClassId, condition, types,
                shape.ReverseLink is not null, index);
            filter = capture.Filter;
            if (filter is null)
            {
                return (null, new(
                    NamedQueryIssue.InvalidFilter, definition.Id, capture.Validation));
            }

            expressions = capture.Validation.Expressions;
        }

        // Validates result columns, ordering and reverse link, and collects every field binding
        // used for later comparison.
        var diagnostic = InspectFields(index, definition, out var fields);
        if (diagnostic is not null)
        {
            return (null, diagnostic);
        }

        // The stored lists are fresh read-only arrays, so later changes to the caller's lists do
        // not reach the release, and Where becomes the condition held by the captured filter.
        var stored = definition with
        {
            Parameters = parameters,
            ResultColumns = Copy(definition.ResultColumns),
            Shape = shape with
            {
                Where = filter?.OriginalCondition,
                Fields = CopyOptional(shape.Fields),
                OrderBy = CopyOptional(shape.OrderBy),
                GroupCountBy = CopyOptional(shape.GroupCountBy),
                GroupAggregates = CopyOptional(shape.GroupAggregates)
            }
        };
        var targetRevision = new NamedQueryRevision(
            publication.ModelContext, revision, stored.Id, stored.Version);
        // Each referenced field maps by name to an attribute id built from the definition's
        // ClassId and the field's attribute id.
        var directAttributes = fields.ToDictionary(
            field => field.Name,
            field => new PublishedAttributeId(stored.ClassId, field.Id),
            StringComparer.Ordinal);
        var usage = new NamedQueryAttributeUsageEvidence(
            targetRevision,
            impactModel,
            stored,
            directAttributes,
            expressions,
            slots);
        return (new(stored, filter, slots, fields, usage), null);
    }

    private static NamedQueryDiagnostic? ValidateRelease(
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        Release release)
    {
        var subject = release.Definition.Id;
        // Templates without Where have no filter and skip this check; the others must still be
        // reusable on the given publication.
        var validation = release.Filter?.ValidateTemplate(publication, index);
        if (validation is not null && !validation.CanReuse)
        {
            return new(NamedQueryIssue.InvalidFilter, subject, validation);
        }

        var metadataIssue = InspectFields(
            index, release.Definition, out var currentFields);
        if (metadataIssue is not null)
        {
            return metadataIssue;
        }

        // FieldBinding is a record struct, so SequenceEqual compares by value. A change in
        // attribute id, type, nullability, declaring class or reference target of any bound field
        // gives FieldMetadataChanged.
        return !currentFields.SequenceEqual(release.Fields)
            ? new(NamedQueryIssue.FieldMetadataChanged, subject)
            : null;
    }

    private static bool TryCopyParameters(
        IReadOnlyList<NamedQueryParameter>? source,
        out IReadOnlyList<NamedQueryParameter> parameters,
        out Dictionary<string, NamedQueryParameter> slots)
    {
        // The outputs are set before any early return, so a failing call still leaves empty,
        // non-null values.
        parameters = Array.Empty<NamedQueryParameter>();
        slots = new(StringComparer.Ordinal);
        if (source is null || source.Count > 16)
        {
            return false;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        var copied = new List<NamedQueryParameter>();
        foreach (var item in source)
        {
            // Rejects null items, invalid or repeated names, undefined types, and empty or
            // oversized path lists. The last clause caps operand paths across all parameters at
            // 16: after a parameter with 10 paths, one with 7 fails because 7 > 16 - 10.
            if (item is null || !ValidName(item.Name)
                || !names.Add(item.Name)
                || !Enum.IsDefined(item.Type)
                || item.OperandPaths is not { Count: > 0 and <= 16 } paths
                || paths.Count > 16 - slots.Count)
            {
                return false;
            }

            var parameter = item with
            {
                OperandPaths = Copy(paths)
            };
            foreach (var path in parameter.OperandPaths)
            {
                // A path that another parameter already uses fails TryAdd, so each operand path
                // belongs to exactly one parameter.
                if (!OpaqueQueryToken.IsValid(path, 64, true)
                    || !slots.TryAdd(path, parameter))
                {
                    return false;
                }
            }

            copied.Add(parameter);
        }

        // Sorted by name so argument checks in Bind and stored definitions have a stable order.
        parameters = Array.AsReadOnly(copied.OrderBy(parameter => parameter.Name, StringComparer.Ordinal)
            .ToArray());
        return true;
    }

    private static NamedQueryDiagnostic? InspectFields(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        NamedQueryDefinition definition,
        out IReadOnlyList<FieldBinding> bindings)
    {
        bindings = Array.Empty<FieldBinding>();
        if (!index.Classes.TryGetValue(definition.ClassId, out var model)
            || !NativeReadPayload.IsValidClass(model, definition.ClassId))
        {
            return new(NamedQueryIssue.InvalidPublication, definition.Id);
        }

        // ToDictionary throws ArgumentException if the class lists two fields with the same name.
        var byName = model.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal);
        var references = model.References?.ToDictionary(
            reference => reference.FieldName, StringComparer.Ordinal);
        var shape = definition.Shape;
        var columns = definition.ResultColumns;
        var aggregates = shape.GroupAggregates;
        // Group keys win over the projection. If both are null, every field of the class is a key
        // column: a class with 5 fields and 2 aggregates needs 7 columns.
        var keys = shape.GroupCountBy ?? shape.Fields;
        var keyCount = keys?.Count ?? byName.Count;
        if (columns.Count != keyCount + (aggregates?.Count ?? 0))
        {
            return new(NamedQueryIssue.InvalidResultColumns, definition.Id);
        }

        var used = new Dictionary<string, FieldBinding>(StringComparer.Ordinal);
        var outputs = new HashSet<string>(StringComparer.Ordinal);
        for (var columnIndex = 0; columnIndex < keyCount; columnIndex++)
        {
            var column = columns[columnIndex];
            // Key columns must be distinct, non-aggregate and published. With explicit keys, each
            // column must also match its key by position: keys a, b require columns a, b in that
            // order.
            if (column?.Field is null
                || column.Aggregate is not null
                || !outputs.Add(column.Field)
                || keys is not null && !string.Equals(
                    column.Field, keys[columnIndex], StringComparison.Ordinal))
            {
                return new(NamedQueryIssue.InvalidResultColumns, definition.Id);
            }

            if (!BindField(column.Field, out var field))
            {
                return new(NamedQueryIssue.FieldNotPublished, column.Field);
            }

            if (column.Type != field.Type || column.Nullable != field.Nullable)
            {
                return new(NamedQueryIssue.InvalidResultColumns, column.Field);
            }
        }

        if (aggregates is not null)
        {
            for (var aggregateIndex = 0; aggregateIndex < aggregates.Count; aggregateIndex++)
            {
                var aggregate = aggregates[aggregateIndex];
                var column = columns[keyCount + aggregateIndex];
                if (!BindField(aggregate.Field, out var field))
                {
                    return new(NamedQueryIssue.FieldNotPublished, aggregate.Field);
                }

                var numeric = field.Type is LegacyFieldType.Integer or LegacyFieldType.Decimal;
                // An aggregate column must use an Integer or Decimal source and be typed as
                // nullable Decimal, with the same field and operation as the aggregate at that
                // position.
                if (!numeric || column?.Type != LegacyFieldType.Decimal
                    || !column.Nullable || column.Field != aggregate.Field
                    || column.Aggregate != aggregate.Operation)
                {
                    return new(NamedQueryIssue.InvalidResultColumns, aggregate.Field);
                }
            }
        }

        // Ordering fields only need to be published, and binding them adds them to the compared
        // field set.
        if (shape.OrderBy is { } orders)
        {
            foreach (var order in orders)
            {
                if (!BindField(order.Field, out _))
                {
                    return new(NamedQueryIssue.FieldNotPublished, order.Field);
                }
            }
        }

        var reverse = shape.ReverseLink;
        if (reverse is not null)
        {
            // The reverse link needs a nonzero record id and a valid target class. The target must
            // list a reverse reference on this link attribute from this class, and the attribute
            // must exist on this class, bind by name and point at the target class.
            if (reverse.TargetRecordId == 0
                || !index.Classes.TryGetValue(reverse.TargetClassId, out var target)
                || !NativeReadPayload.IsValidClass(target, reverse.TargetClassId)
                || target.ReverseReferences?.Any(reference =>
                    reference.AttributeId == reverse.LinkAttributeId
                    && reference.SourceClassId == model.Id) != true
                || !index.Fields.TryGetValue(
                    new PublishedAttributeId(model.Id, reverse.LinkAttributeId),
                    out var field)
                || !BindField(field.Name, out var binding)
                || binding.ReferenceTargetClassId != target.Id)
            {
                return new(NamedQueryIssue.InvalidReverseLink, definition.Id);
            }
        }

        // Sorted by name so ValidateRelease can compare against the stored list in order.
        bindings = Array.AsReadOnly(used.Values.OrderBy(field => field.Name, StringComparer.Ordinal).ToArray());
        return null;

        // Fails for unknown names and for fields without an attribute id. Each successful binding
        // is recorded once under its name in the shared used map.
        bool BindField(string name, out FieldBinding result)
        {
            result = default;
            if (!byName.TryGetValue(name, out var field)
                || field.AttributeId is not { } id)
            {
                return false;
            }

            result = new(
                name,
                id,
                field.DeclaringClassId,
                field.Type,
                field.Nullable,
                references?.GetValueOrDefault(name)?.TargetClassId);
            used.TryAdd(name, result);
            return true;
        }
    }

    private readonly record struct FieldBinding(
        string Name,
        int Id,
        int? DeclaringClassId,
        LegacyFieldType Type,
        bool Nullable,
        int? ReferenceTargetClassId);

    /// <summary>
    /// Frozen per version: the stored definition, the captured filter (null without Where),
    /// operand-path slots, sorted field bindings and the precomputed usage evidence.
    /// </summary>
    private sealed record Release(
        NamedQueryDefinition Definition,
        SavedFilter? Filter,
        Dictionary<string, NamedQueryParameter> Slots,
        IReadOnlyList<FieldBinding> Fields,
        NamedQueryAttributeUsageEvidence AttributeUsage);

    /// <summary>
    /// Indexes the publication's model as the current model; callers only test the result for null.
    /// </summary>
    private static PublishedModelCompatibilityAnalyzer.ModelIndex? Index(
        SavedFilterPublication publication)
    {
        var issues = new List<PublishedModelCompatibilityIssue>();
        return PublishedModelCompatibilityAnalyzer.IndexModel(
            publication.Model,
            PublishedModelEvidenceSource.CurrentModel,
            issues);
    }

    /// <summary>
    /// Copies each class's field list so the evidence keeps the model as it was at capture time.
    /// </summary>
    private static PublishedModelRevision CaptureImpactModel(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        string revision)
    {
        return new(
            revision,
            Array.AsReadOnly(index.Classes.Values
                .Select(model => model with { Fields = Copy(model.Fields) })
                .ToArray()));
    }

    private static bool ValidName(string? value)
    {
        // Adds a rule that names must not contain a NUL character.
        return OpaqueQueryToken.IsValid(value, 512, false)
            && value?.Contains('\0') != true;
    }

    private static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> values)
    {
        // ToArray makes a new array, so the wrapper does not follow later changes to the source
        // list.
        return Array.AsReadOnly(values.ToArray());
    }

    private static IReadOnlyList<T>? CopyOptional<T>(IReadOnlyList<T>? values)
    {
        return values is null ? null : Copy(values);
    }
}
