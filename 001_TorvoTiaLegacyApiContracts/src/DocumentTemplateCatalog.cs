/*
 * Validates a document-template snapshot against a saved-filter publication and an adapter
 * descriptor, then serves template lookups and run preparation against that validated state. Load
 * runs all the identity, compatibility and per-template checks, indexes the published model and
 * gives each needed class entry its own arrays before the private constructor builds the catalog.
 * Lookup checks a caller's source against the loaded Source and adapter, then narrows templates by
 * class, group, document type, engine and optional id and revision. Prepare builds on Lookup,
 * checks selection, grouping, ordering, filter and optional detail datasets against template
 * context support and adapter statuses, and returns a run plan. Each failure returns the first
 * diagnostic found, with a path to the offending input.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Application-owned, strongly typed metadata for one expected publication revision.</summary>
public sealed partial class DocumentTemplateCatalog
{
    /// <summary>
    /// Mask of every context flag a template may declare; Load rejects a template with any bit
    /// outside it.
    /// </summary>
    private const DocumentTemplateContextSupport AllContext = DocumentTemplateContextSupport.Filter
        | DocumentTemplateContextSupport.Ordering | DocumentTemplateContextSupport.Grouping
        | DocumentTemplateContextSupport.Details;

    /// <summary>
    /// Several templates, with different ids or revisions, can share one key; Lookup narrows them
    /// by the selector's optional id and revision.
    /// </summary>
    private readonly ILookup<(int ClassId, string Group, string DocumentType, string Engine), DocumentTemplateDescriptor> templates;
    private readonly SavedFilterPublication publication;
    private readonly AdapterDescriptor adapter;
    /// <summary>
    /// Index built by Load, whose class entries Load replaces with fresh arrays; Lookup, Prepare
    /// and the detail methods read classes and fields from it.
    /// </summary>
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;

    /// <summary>
    /// Only Load calls this, after all checks pass; string parts of the lookup key compare
    /// ordinally through the tuple's default equality.
    /// </summary>
    private DocumentTemplateCatalog(DocumentTemplateSnapshot snapshot, SavedFilterPublication publication,
        AdapterDescriptor adapter, PublishedModelCompatibilityAnalyzer.ModelIndex model)
    {
        Source = snapshot.Source;
        templates = snapshot.Templates.ToLookup(template => (template.ClassId, template.Group,
            template.DocumentType, template.Engine));
        this.publication = publication;
        this.adapter = adapter;
        this.model = model;
    }

    public DocumentTemplateSource Source { get; }

    /// <summary>
    /// Returns either a catalog or a diagnostic, with the other null. The publication is checked
    /// before the snapshot, so input where both are bad reports InvalidPublication.
    /// </summary>
    public static DocumentTemplateCatalogLoad Load(DocumentTemplateSnapshot snapshot,
        SavedFilterPublication publication, AdapterDescriptor adapter)
    {
        var saved = publication?.Model;
        // The null-conditional read makes a null publication fail here too.
        if (saved is null || !ValidIdentity(publication.ModelContext) || !ValidIdentity(saved.ModelRevision))
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidPublication, ""));

        var source = snapshot?.Source;
        // A default Templates array is rejected, but an empty one passes and yields a catalog
        // whose lookups cannot find any template.
        if (source is null || !ValidIdentity(source.Id) || !ValidIdentity(source.Revision) || snapshot.Templates.IsDefault)
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidCatalog, ""));
        if (source.ModelContext != publication.ModelContext)
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.ModelContextMismatch, "/source/modelContext"));
        if (source.ModelRevision != saved.ModelRevision)
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.ModelRevisionMismatch, "/source/modelRevision"));
        // The contract version must equal the current one exactly, DbVersion must be a defined
        // enum member, and the source's recorded adapter, contract and database versions must
        // match the descriptor.
        if (adapter is null || adapter.ContractVersion != ILegasyAdapter.CurrentContractVersion || !ValidIdentity(adapter.AdapterVersion) ||
            !Enum.IsDefined(adapter.DbVersion) || !adapter.HasValidCapabilities() ||
            !Available(adapter.EffectiveMetadataStatus) || !MatchesAdapter(source, adapter))
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.IncompatibleAdapter, "/source"));

        // The issue list is new and discarded; only a null index counts as failure here.
        var model = PublishedModelCompatibilityAnalyzer.IndexModel(
            saved, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());
        if (model is null)
            return new DocumentTemplateCatalogLoad(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidPublication, ""));

        // An id may appear under several revisions, and one revision string under several ids, but
        // each (id, revision) pair only once.
        var revisions = new HashSet<(string Id, string Revision)>();
        var classesWithTemplates = new HashSet<int>();
        for (var i = 0; i < snapshot.Templates.Length; i++)
        {
            var template = snapshot.Templates[i];
            // Paths name the template's index, e.g. the fourth entry reports "/templates/3".
            var path = "/templates/" + i.ToString(CultureInfo.InvariantCulture);
            if (template is null || !ValidIdentity(template.Id) || !ValidIdentity(template.Revision) ||
                template.ClassId == 0 || !ValidIdentity(template.Group) || !ValidIdentity(template.DocumentType) ||
                !ValidIdentity(template.Engine) || !Enum.IsDefined(template.Status) ||
                (template.ContextSupport & ~AllContext) != 0)
                return new DocumentTemplateCatalogLoad(null,
                    new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidTemplate, path, template?.Id));
            // Only the format is checked: exactly 64 characters, each an ASCII hex digit in either
            // case.
            if (template.Sha256 is not { Length: 64 } || !template.Sha256.All(char.IsAsciiHexDigit))
                return new DocumentTemplateCatalogLoad(null, new DocumentTemplateDiagnostic(
                    DocumentTemplateIssue.InvalidTemplate, path + "/sha256", template.Id));
            if (template.Picture is not null && string.IsNullOrWhiteSpace(template.Picture.Tag))
                return new DocumentTemplateCatalogLoad(null, new DocumentTemplateDiagnostic(
                    DocumentTemplateIssue.InvalidTemplate, path + "/picture/tag", template.Id));
            if (!revisions.Add((template.Id, template.Revision)))
                return new DocumentTemplateCatalogLoad(null, new DocumentTemplateDiagnostic(
                    DocumentTemplateIssue.DuplicateTemplateRevision, path + "/revision", template.Id));
            // Add returns true only for the first template of a class, so each class is checked
            // once however many templates share it.
            if (classesWithTemplates.Add(template.ClassId))
            {
                if (!model.Classes.TryGetValue(template.ClassId, out var templateClass))
                    return new DocumentTemplateCatalogLoad(null, new DocumentTemplateDiagnostic(
                        DocumentTemplateIssue.ClassNotPublished, path + "/classId", template.Id));
                // A published class that fails this check is reported as a publication problem,
                // though the path points at the template.
                if (!NativeReadPayload.IsValidClass(templateClass, template.ClassId))
                    return new DocumentTemplateCatalogLoad(null, new DocumentTemplateDiagnostic(
                        DocumentTemplateIssue.InvalidPublication, path + "/classId", template.Id));
            }
        }
        // A details template must be able to freeze its ordinary child-class dependencies
        // before child forms are repaired; do not accept observable mutations hidden between
        // catalog load and the selected-row lookup.
        foreach (var classId in snapshot.Templates.Any(item => item.ContextSupport.HasFlag(DocumentTemplateContextSupport.Details))
            ? model.Classes.Keys.ToArray() : (IEnumerable<int>)classesWithTemplates)
        {
            // If any template supports Details, every published class is processed, since detail
            // datasets may name any class; otherwise only classes that have templates. Keys are
            // copied with ToArray first because the loop writes back into model.Classes. Each
            // entry is replaced with a copy holding a read-only wrapper over a new Fields array
            // and new reference arrays, so the catalog keeps its own arrays rather than those
            // IndexModel returned.
            var freezableClass = model.Classes[classId];
            model.Classes[classId] = freezableClass with
            {
                Fields = Array.AsReadOnly(freezableClass.Fields.ToArray()),
                References = freezableClass.References?.ToArray(),
                ReverseReferences = freezableClass.ReverseReferences?.ToArray()
            };
        }
        return new DocumentTemplateCatalogLoad(new DocumentTemplateCatalog(snapshot, publication, adapter, model), null);
    }

    /// <summary>
    /// Checks run in a fixed order: model context, model revision, adapter versions, source id,
    /// source revision, selector shape, then class membership. The caller's source must match the
    /// loaded Source exactly, not merely share its model.
    /// </summary>
    public DocumentTemplateLookup Lookup(DocumentTemplateSource source, DocumentTemplateSelector selector)
    {
        if (source is null || source.ModelContext != Source.ModelContext)
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.ModelContextMismatch, "/source/modelContext"));
        if (source.ModelRevision != Source.ModelRevision)
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.ModelRevisionMismatch, "/source/modelRevision"));
        if (!MatchesAdapter(source, adapter))
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.IncompatibleAdapter, "/source"));
        if (source.Id != Source.Id)
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.SourceMismatch, "/source/id"));
        if (source.Revision != Source.Revision)
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.SourceRevisionMismatch, "/source/revision"));
        // TemplateId and TemplateRevision are optional; null means any, and a supplied value must
        // be a valid identity.
        if (selector is null || selector.ClassId == 0 || !ValidIdentity(selector.Group) ||
            !ValidIdentity(selector.DocumentType) || !ValidIdentity(selector.Engine) ||
            (selector.TemplateId is not null && !ValidIdentity(selector.TemplateId)) ||
            (selector.TemplateRevision is not null && !ValidIdentity(selector.TemplateRevision)))
            return new DocumentTemplateLookup(null, new DocumentTemplateDiagnostic(
                DocumentTemplateIssue.InvalidSelector, "/selector"));
        // A class without templates but present in the model passes this check and ends as
        // TemplateNotFound.
        if (!model.Classes.ContainsKey(selector.ClassId))
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.ClassNotPublished, "/selector/classId"));

        // The lookup indexer gives an empty sequence for an unknown key. The query is lazy and is
        // enumerated again below.
        var candidates = templates[(selector.ClassId, selector.Group, selector.DocumentType, selector.Engine)]
            .Where(template => selector.TemplateId is null || template.Id == selector.TemplateId);
        // Distinguishes no template for this key and id from a template that exists only under
        // other revisions.
        if (!candidates.Any())
            return new DocumentTemplateLookup(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.TemplateNotFound, "/selector"));

        // Two items are enough to tell one from many. Example: id "a" with revisions r1 and r2 and
        // no TemplateRevision yields two, so AmbiguousTemplate; TemplateRevision "r2" yields one.
        // Without TemplateId, two ids at one key are also ambiguous.
        var selected = candidates
            .Where(template => selector.TemplateRevision is null || template.Revision == selector.TemplateRevision)
            .Take(2).ToArray();
        return selected switch
        {
            { Length: 1 } => new DocumentTemplateLookup(selected[0], null),
            { Length: 0 } => new DocumentTemplateLookup(null, new DocumentTemplateDiagnostic(
                DocumentTemplateIssue.TemplateRevisionMismatch, "/selector/templateRevision", selector.TemplateRevision)),
            _ => new DocumentTemplateLookup(null, new DocumentTemplateDiagnostic(
                DocumentTemplateIssue.AmbiguousTemplate, "/selector")),
        };
    }

    /// <summary>
    /// Preparation without a detail context.
    /// </summary>
    public DocumentTemplatePreparation Prepare(DocumentTemplateSource source, DocumentTemplateSelector selector,
        DocumentTemplateRunContext context)
        => Prepare(source, selector, context, null);

    public DocumentTemplatePreparation Prepare(DocumentTemplateSource source, DocumentTemplateSelector selector,
        DocumentTemplateRunContext context, DocumentTemplateDetailContext details)
    {
        var lookup = Lookup(source, selector);
        if (lookup.Template is not { } template)
            return new DocumentTemplatePreparation(null, lookup.Diagnostic);
        // Only an available status (see Available) lets a found template run; the diagnostic
        // carries the status seen.
        if (!Available(template.Status))
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.TemplateUnavailable, "/selector", template.Id, template.Status));
        // A default SelectedRowIds array fails, while an empty one passes.
        if (context is null || context.SelectedRowIds.IsDefault)
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidSelection, "/context"));
        if (context.CurrentRowId == 0)
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidSelection, "/context/currentRowId"));
        // Row ids must be nonzero and distinct; [5, 5] or [0] fails at the first bad entry.
        var selected = new HashSet<int>();
        foreach (var rowId in context.SelectedRowIds)
            if (rowId == 0 || !selected.Add(rowId))
                return new DocumentTemplatePreparation(null,
                    new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidSelection, "/context/selectedRowIds"));

        // The request exists to reuse its grouping and ordering validation, and Copy gives it new
        // arrays, so later changes to the caller's lists do not reach the plan.
        var request = new QueryRequest(100, null, null)
        {
            OrderBy = Copy(context.OrderBy),
            GroupCountBy = Copy(context.GroupBy)
        };
        if (!request.HasValidGroupCountOptions())
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidGrouping, "/context/groupBy"));
        if (!request.HasValidOrdering())
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidOrdering, "/context/orderBy"));
        // The template's class always exists here, since Lookup has already confirmed it in the
        // model. Names compare ordinally.
        var fields = model.Classes[template.ClassId].Fields;
        var publishedNames = fields.Select(field => field.Name)
            .ToHashSet(StringComparer.Ordinal);
        // The first group field not published in the class is reported by name.
        if (request.GroupCountBy is { } groupBy &&
            groupBy.FirstOrDefault(field => !publishedNames.Contains(field)) is { } unknownGroup)
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.FieldNotPublished, "/context/groupBy", unknownGroup));
        if (request.OrderBy?.FirstOrDefault(term => !publishedNames.Contains(term.Field)) is { } unknownOrder)
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.FieldNotPublished, "/context/orderBy", unknownOrder.Field));
        // Ordering is independent of grouping in the native count-aggregate API,
        // so the two capabilities must be admitted independently before execution.
        if (request.GroupCountBy is not null &&
            (!template.ContextSupport.HasFlag(DocumentTemplateContextSupport.Grouping) ||
             Available(adapter.QueryGroupCountStatus) is false))
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.UnsupportedContext, "/context/groupBy"));
        // HasOrderingCapability is given both the plain and the grouped ordering status.
        if (request.OrderBy is not null &&
            (!template.ContextSupport.HasFlag(DocumentTemplateContextSupport.Ordering) ||
             !request.HasOrderingCapability(adapter.QueryOrderingStatus, adapter.QueryGroupOrderingStatus)))
            return new DocumentTemplatePreparation(null,
                new DocumentTemplateDiagnostic(DocumentTemplateIssue.UnsupportedContext, "/context/orderBy"));

        // Stays null when the context has no filter.
        SavedFilter filter = null;
        if (context.Filter is { } condition)
        {
            // The condition is captured against this catalog's publication, the template's class
            // and the stored model index.
            var captured = SavedFilter.CaptureTemplate(publication, template.ClassId, condition,
                ImmutableDictionary<string, LegacyFieldType>.Empty, false, model);
            // A rejected capture carries its validation result in the diagnostic.
            if ((filter = captured.Filter) == null)
                return new DocumentTemplatePreparation(null,
                    new DocumentTemplateDiagnostic(DocumentTemplateIssue.FilterRejected, "/context/filter",
                        null, null, captured.Validation));
            // Example: "gt" on a DateTime field marks the filter temporal and needs
            // QueryTemporalComparisonStatus available; "eq" on a field of another type does not.
            var usesTemporalComparison = captured.Validation.Expressions.Any(expression =>
                expression.Operator is "eq" or "lt" or "lte" or "gt" or "gte" &&
                expression.CurrentField?.Type is LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime);
            // A captured filter also needs the template's Filter flag, an available adapter status
            // and adapter support for the condition itself.
            if (!template.ContextSupport.HasFlag(DocumentTemplateContextSupport.Filter) ||
                !Available(adapter.Status) || !filter.OriginalCondition.IsSupported(adapter) ||
                (usesTemporalComparison && !Available(adapter.QueryTemporalComparisonStatus)))
                return new DocumentTemplatePreparation(null,
                    new DocumentTemplateDiagnostic(DocumentTemplateIssue.UnsupportedContext, "/context/filter"));
        }
        DocumentTemplatePreparedDetails preparedDetails = null;
        // PrepareDetails returns null on success and sets preparedDetails; on failure its
        // diagnostic is returned.
        if (details is not null)
        {
            var diagnostic = PrepareDetails(template, context, details, out preparedDetails);
            if (diagnostic is not null)
                return new DocumentTemplatePreparation(null, diagnostic);
        }

        // The run context carries the captured condition in place of the caller's filter, or null
        // when none was given, plus the copied ordering and grouping lists.
        var runContext = context with
        {
            Filter = filter?.OriginalCondition,
            OrderBy = request.OrderBy,
            GroupBy = request.GroupCountBy
        };
        // The plan and its prepared selection share the same prepared details and the template
        // class's published fields.
        var plan = new DocumentTemplateRunPlan(Source, template, runContext)
        {
            Details = preparedDetails,
            PreparedSelection = new DocumentTemplatePreparedSelection(Source, template, runContext, fields)
            {
                Details = preparedDetails
            }
        };
        return new DocumentTemplatePreparation(plan, null);
    }

    /// <summary>
    /// Freeze one exact master selection and its already fetched same-publication, ordinary
    /// one-to-many detail datasets.
    /// </summary>
    private DocumentTemplateDiagnostic PrepareDetails(DocumentTemplateDescriptor template,
        DocumentTemplateRunContext context, DocumentTemplateDetailContext details,
        out DocumentTemplatePreparedDetails prepared)
    {
        // prepared stays null on every failure path and is set only at the end.
        prepared = null;
        if (!template.ContextSupport.HasFlag(DocumentTemplateContextSupport.Details))
            return new DocumentTemplateDiagnostic(DocumentTemplateIssue.UnsupportedContext, "/details");
        var datasets = details.Datasets;
        if (datasets.IsDefault)
            return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailDataset, "/details/datasets");

        var selection = details.Selection;
        // The selection must share the loaded Source's model context and revision, have a positive
        // SelectionRevision and at most four parent keys, and its master key must name the
        // template's class and the context's current row.
        if (selection is null || selection.Scope != Source.ModelContext || selection.ModelRevision != Source.ModelRevision ||
            !ValidIdentity(selection.FormId) || !ValidIdentity(selection.FormRevision) || selection.SelectionRevision <= 0 ||
            selection.ParentKeys.IsDefault || selection.ParentKeys.Length > 4 ||
            !MasterDetailRefreshPlanner.IsKey(selection.Master) ||
            selection.Master.ClassId != template.ClassId || selection.Master.RecordId != context.CurrentRowId)
            return new DocumentTemplateDiagnostic(DocumentTemplateIssue.DetailSelectionMismatch, "/details/selection");
        // Seeded with the master binding, so parent bindings and later detail bindings must all
        // differ from it and from each other.
        var seenBindings = new HashSet<FormBindingSlot> { selection.Master.Binding };
        foreach (var parent in selection.ParentKeys)
            if (!MasterDetailRefreshPlanner.IsKey(parent) || !model.Classes.ContainsKey(parent.ClassId) ||
                !seenBindings.Add(parent.Binding))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.DetailSelectionMismatch,
                    "/details/selection/parentKeys");

        var masterClass = model.Classes[template.ClassId];
        // MoveToImmutable requires the count to equal this capacity; that holds because each loop
        // iteration either adds one dataset or returns.
        var builder = ImmutableArray.CreateBuilder<DocumentTemplatePreparedDetailDataset>(datasets.Length);
        for (var i = 0; i < datasets.Length; i++)
        {
            var path = "/details/datasets/" + i.ToString(CultureInfo.InvariantCulture);
            var dataset = datasets[i];
            if (dataset?.Refresh?.Binding is not { } published || dataset.Rows.IsDefault ||
                !MasterDetailRefreshPlanner.IsSlot(published.Detail))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailDataset, path);
            var request = dataset.Refresh.Request;
            // A detail request must include record ids, must not be distinct or grouped or
            // aggregated, and must carry a reverse link.
            if (request is null || !request.IncludeRecordIds || request.Distinct ||
                request.GroupCountBy is not null || request.GroupAggregates is not null ||
                request.ReverseLink is not { } link)
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailRelationship, path + "/refresh/request");
            if (dataset.Refresh.Selection is null ||
                !dataset.Refresh.MatchesResult(selection))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.DetailSelectionMismatch, path + "/refresh/selection");
            // Depth must equal the parent key count plus one and not exceed four: two parent keys
            // need depth 3, and four parent keys give depth 5, which is rejected.
            if (published.Master != selection.Master.Binding || dataset.Refresh.MasterClassId != masterClass.Id ||
                dataset.Refresh.Depth != selection.ParentKeys.Length + 1 ||
                dataset.Refresh.Depth > 4 ||
                published.LinkAttributeId == 0)
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailRelationship, path + "/refresh");
            // Each detail binding may appear once across all datasets and may not reuse a master
            // or parent binding.
            if (!seenBindings.Add(published.Detail))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.AmbiguousDetailDataset,
                    path + "/refresh/binding/detail");
            if (!model.Classes.TryGetValue(dataset.Refresh.DetailClassId, out var detailClass))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.ClassNotPublished,
                    path + "/refresh/detailClassId");
            // A non-null result describes why the binding is invalid and is attached to the
            // diagnostic.
            var relationship = MasterDetailRefreshPlanner.ValidateRelationship(model, published, masterClass, detailClass);
            if (relationship is not null)
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailRelationship,
                    path + "/refresh/binding", null, null, null)
                {
                    Relationship = relationship
                };
            // The request's reverse link must equal one built from the master class, the master
            // record and the published link attribute.
            var expectedLink = new QueryReverseLink(masterClass.Id, selection.Master.RecordId, published.LinkAttributeId);
            if (link != expectedLink)
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailRelationship,
                    path + "/refresh/request/reverseLink");
            // Rows are copied into new read-only records rather than kept as given.
            var copyDiagnostic = CopyDetailRows(dataset.Rows, detailClass, expectedLink, path + "/rows", out var rows);
            if (copyDiagnostic is not null)
                return copyDiagnostic;
            builder.Add(new DocumentTemplatePreparedDetailDataset(published.Detail, detailClass.Id, expectedLink, rows)
            {
                PublishedFields = detailClass.Fields
            });
        }
        prepared = new DocumentTemplatePreparedDetails(selection, builder.MoveToImmutable());
        return null;
    }

    /// <summary>
    /// Builds an ordinal name-to-field map for the detail class; a blank or duplicate field name
    /// makes the publication invalid.
    /// </summary>
    private DocumentTemplateDiagnostic CopyDetailRows(ImmutableArray<LegacyRecord> input, ClassModel detail,
        QueryReverseLink link, string path, out ImmutableArray<LegacyRecord> rows)
    {
        rows = default;
        var fields = new Dictionary<string, ClassField>(detail.Fields.Count, StringComparer.Ordinal);
        foreach (var field in detail.Fields)
            if (string.IsNullOrWhiteSpace(field.Name) || !fields.TryAdd(field.Name, field))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidPublication, path);
        // Name of the detail field that holds the link attribute, resolved through the model's
        // field index.
        var masterField = model.Fields[new PublishedAttributeId(detail.Id, link.LinkAttributeId)].Name;
        var ids = new HashSet<int>();
        var copied = ImmutableArray.CreateBuilder<LegacyRecord>(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            var rowPath = path + "/" + i.ToString(CultureInfo.InvariantCulture);
            var item = input[i];
            // Each row needs values and a nonzero id not used by an earlier row.
            if (item?.Values is null || item.Id == 0 || !ids.Add(item.Id))
                return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailRow, rowPath);
            var values = new Dictionary<string, LegacyValue>(item.Values.Count, StringComparer.Ordinal);
            foreach (var (fieldName, value) in item.Values)
            {
                if (fieldName is null || !fields.TryGetValue(fieldName, out var field))
                    return new DocumentTemplateDiagnostic(DocumentTemplateIssue.FieldNotPublished,
                        rowPath + "/values", fieldName);
                // Example: with master record 42, a link field value of 41 fails as
                // DetailRowMasterMismatch.
                if (fieldName == masterField && value.GetInteger() != link.TargetRecordId)
                    return new DocumentTemplateDiagnostic(DocumentTemplateIssue.DetailRowMasterMismatch,
                        rowPath + "/values", fieldName);
                // Each value must match its field's published definition, and a name seen earlier
                // in the same row fails.
                if (!ExchangeFieldProjection.MatchesField(field, value) || !values.TryAdd(fieldName, value))
                    return new DocumentTemplateDiagnostic(DocumentTemplateIssue.InvalidDetailValue,
                        rowPath + "/values", fieldName);
            }
            // Each copied row gets its own dictionary behind a read-only wrapper.
            copied.Add(new LegacyRecord(item.Id, new System.Collections.ObjectModel.ReadOnlyDictionary<string, LegacyValue>(values)));
        }
        rows = copied.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// Version triple compared in both Load and Lookup: adapter version, contract version and
    /// database version.
    /// </summary>
    private static bool MatchesAdapter(DocumentTemplateSource source, AdapterDescriptor descriptor)
    {
        return source.AdapterVersion == descriptor.AdapterVersion &&
            source.AdapterContractVersion == descriptor.ContractVersion && source.DatabaseVersion == descriptor.DbVersion;
    }

    /// <summary>
    /// Declared, Verified and the statuses a valid descriptor carries (Available, EvaluatedQueryOnly)
    /// count as available; null and every other status count as unavailable.
    /// </summary>
    private static bool Available(LegacyCapabilityStatus? status)
        => status is LegacyCapabilityStatus.Declared or LegacyCapabilityStatus.Verified
            or LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly;

    /// <summary>
    /// A valid identity passes OpaqueQueryToken validation and contains no NUL character.
    /// </summary>
    private static bool ValidIdentity(string value) => OpaqueQueryToken.IsValid(value) && !value.Contains('\0');

    /// <summary>
    /// Null stays null; otherwise the items go into a new array behind a read-only wrapper.
    /// </summary>
    private static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> items)
        => items is null ? null : Array.AsReadOnly(items.ToArray());
}
