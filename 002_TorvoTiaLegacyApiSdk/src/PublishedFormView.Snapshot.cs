/*
 * Builds a view from an opening request and runs all page reads. OpenAsync validates the
 * publication, pins, master-detail edges, initial filter, tabs and parameters. It then constructs
 * the view, captures any supplied root pages and runs the first LoadAsync. LoadAsync either
 * continues one dataset's cursor, or walks every root and then, depth-first, each selected
 * record's details; it commits through Finish using the start generation. Every page passes
 * through CapturePage, which rejects malformed pages, repeated cursors, duplicate rows and values
 * that do not fit the field schema. ValidateCurrent compares a caller's current publication with
 * the pinned revision.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed partial class PublishedFormView
{
    /// <summary>
    /// 打开时绑定已验证的发布模型、表单 schema 和对象树，接收可选的初始页后读取根数据集。
    /// 每个 binding 保存所属 tab 链用于可见性判断。
    /// </summary>
    public static async Task<PublishedFormViewOpenResult> OpenAsync(
        PublishedFormViewOpening opening,
        PublishedFormViewReader reader,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(opening);
        ArgumentNullException.ThrowIfNull(reader);
        cancellationToken.ThrowIfCancellationRequested();

        var (revision, catalog, publication, bindings) = opening;
        PublishedModelRevision model;
        // The page size must be between 1 and 500, and the form must be readable at the pinned
        // form id and revision.
        if (revision is null || catalog is null || publication?.Model is not { } publicationModel ||
            !LegacyDatabaseAlias.IsValid(publication.Database) ||
            !OpaqueQueryToken.IsValid(revision.ModelRevision) ||
            opening.PageSize is < 1 or > 500 ||
            catalog.ReadForm(revision.FormId, revision.FormRevision) is not { } form)
        {
            return new(null, new(PublishedFormViewIssue.InvalidPublication, null));
        }
        model = publicationModel;
        PublishedSessionFieldConflict? openingConflict =
            catalog.CheckOpeningPin(revision)?.Conflict;
        if (openingConflict is not null)
            return new(null, new(
                PublishedFormViewIssue.RevisionConflict,
                null)
            {
                FieldConflict = openingConflict,
            });

        // The master-detail bindings must have been published for the same context, model
        // revision, form id and form revision as the opening.
        if (bindings?.Bindings is not { } edges || bindings.Scope != revision.ModelContext ||
            bindings.ModelRevision != revision.ModelRevision ||
            bindings.FormId != revision.FormId ||
            bindings.FormRevision != revision.FormRevision)
        {
            return new(null, BindingError(new(MasterDetailIssue.PublicationMismatch, null)));
        }
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            model,
            PublishedModelEvidenceSource.CurrentHttpModel,
            new List<PublishedModelCompatibilityIssue>());
        if (index is null)
            return new(null, new(PublishedFormViewIssue.InvalidPublication, null));

        var components = form.Components.OfType<PublishedFormComponent>().ToArray();
        // Only component bindings without an attribute id become dataset slots, keyed by component
        // id and slot and mapped to their class id. ToDictionary throws on a repeated slot.
        var slots = components.SelectMany(component => (component.Bindings ?? [])
            .OfType<PublishedFormBinding>()
            .Where(item => item.AttributeId is null)
            .Select(item => (Slot: new FormBindingSlot(component.Id, item.Slot), item.ClassId)))
            .ToDictionary(item => item.Slot, item => item.ClassId);
        var incoming = new Dictionary<FormBindingSlot, PublishedMasterDetailBinding>();
        // Each edge must be well formed, each detail may have only one master, and both ends must
        // be published slots whose classes exist in the model. Only then is the relationship
        // itself validated.
        foreach (var edge in edges.ToArray())
        {
            if (edge is null ||
                !MasterDetailRefreshPlanner.IsSlot(edge.Master) ||
                !MasterDetailRefreshPlanner.IsSlot(edge.Detail) ||
                edge.LinkAttributeId == 0)
            {
                return new(null, BindingError(new(
                    MasterDetailIssue.InvalidBinding,
                    edge?.Detail,
                    edge?.LinkAttributeId)));
            }
            if (!incoming.TryAdd(edge.Detail, edge))
                return new(null, BindingError(new(
                    MasterDetailIssue.AmbiguousBinding,
                    edge.Detail)));
            if (!slots.TryGetValue(edge.Master, out var masterClass) ||
                !index.Classes.TryGetValue(masterClass, out var masterSchema))
            {
                return new(null, BindingError(new(
                    MasterDetailIssue.BindingNotPublished,
                    edge.Master,
                    edge.LinkAttributeId)));
            }
            if (!slots.TryGetValue(edge.Detail, out var detailClass) ||
                !index.Classes.TryGetValue(detailClass, out var detailSchema))
            {
                return new(null, BindingError(new(
                    MasterDetailIssue.BindingNotPublished,
                    edge.Detail,
                    edge.LinkAttributeId)));
            }
            MasterDetailDiagnostic? relationship =
                MasterDetailRefreshPlanner.ValidateRelationship(
                    index,
                    edge,
                    masterSchema,
                    detailSchema);
            if (relationship is not null)
                return new(null, BindingError(relationship));
        }

        // Follows each detail up its master chain. A chain of four edges passes; a fifth edge
        // makes visited reach 5 and fails. A cycle also keeps looping until it exceeds the limit,
        // so cycles are rejected too.
        foreach (var slot in incoming.Keys)
        {
            var cursor = slot;
            for (var visited = 0;
                 incoming.TryGetValue(cursor, out var edge);
                 cursor = edge.Master)
            {
                if (++visited > 4)
                    return new(null, BindingError(new(
                        MasterDetailIssue.DepthExceeded,
                        slot)));
            }
        }
        // Roots are the slots that no edge names as a detail.
        var roots = slots.Keys.Where(slot => !incoming.ContainsKey(slot)).ToArray();
        QueryCondition? initialFilter = null;
        if (form.InitialFilter is { } initialElement)
        {
            try
            {
                // The initial filter is accepted only if the form's class is the class of some
                // root slot and SavedFilter.Capture accepts the deserialized condition.
                if (form.ClassId is not { } selectedClass ||
                    !roots.Any(slot => slots[slot] == selectedClass) ||
                    SavedFilter.Capture(
                        publication,
                        selectedClass,
                        initialElement.Deserialize<QueryCondition>(
                            PublishedFormCatalog.JsonFormat)) is not { Filter: { } filter })
                {
                    return new(
                        null,
                        new(PublishedFormViewIssue.InvalidInitialFilter, null));
                }
                initialFilter = filter.OriginalCondition!;
            }
            catch (JsonException)
            {
                return new(null, new(
                    PublishedFormViewIssue.InvalidInitialFilter,
                    null));
            }
        }
        var datasets = new Dictionary<FormBindingSlot, DatasetBinding>();
        foreach (var (slot, classId) in slots)
        {
            // Field names must be non-blank and distinct under ordinal comparison, so the name
            // lookups in CapturePage and in field edits are unambiguous.
            if (!index.Classes.TryGetValue(classId, out var schema) ||
                schema.Fields.Any(field => string.IsNullOrWhiteSpace(field.Name)) ||
                schema.Fields.Select(field => field.Name).Distinct(StringComparer.Ordinal).Count() !=
                schema.Fields.Count)
                return new(null, new(PublishedFormViewIssue.InvalidPublication, slot));
            datasets.Add(slot, new(
                classId,
                schema.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal),
                form.ClassId == classId ? initialFilter : null));
        }
        var tabs = new HashSet<string>(opening.TabPages ?? [], StringComparer.Ordinal);
        var containers = components.Where(component =>
            component.IsContainer && tabs.Contains(component.Id)).ToArray();
        // The set removes duplicate ids. A count mismatch therefore means some named tab page is
        // not a container component of the form.
        if (tabs.Count != containers.Length)
            return new(null, new(PublishedFormViewIssue.InvalidTab, null));
        var parentById = components.ToDictionary(
            component => component.Id,
            component => component.ParentId,
            StringComparer.Ordinal);
        // Walks from each slot's component up through ParentId and records every ancestor that is
        // a tab page, nearest first, for IsBindingVisible.
        foreach (var slot in slots.Keys)
        {
            var containing = ImmutableArray.CreateBuilder<string>();
            var parent = slot.ComponentId;
            while (parent is not null)
            {
                if (tabs.Contains(parent)) containing.Add(parent);
                parent = parentById[parent];
            }
            datasets[slot] = datasets[slot] with
            {
                ContainingTabs = containing.ToImmutable(),
            };
        }
        var parameters = ImmutableDictionary.CreateBuilder<string, JsonElement>(
            StringComparer.Ordinal);
        try
        {
            // Parameters are cloned so the view holds copies independent of the caller's
            // documents. An element from a disposed document raises ObjectDisposedException and is
            // reported as invalid.
            foreach (var (name, parameter) in opening.Parameters ??
                ImmutableDictionary<string, JsonElement>.Empty)
            {
                if (string.IsNullOrWhiteSpace(name) || parameter.ValueKind == JsonValueKind.Undefined)
                    return new(
                        null,
                        new(PublishedFormViewIssue.InvalidParameters, null));
                parameters.Add(name, parameter.Clone());
            }
        }
        catch (ObjectDisposedException)
        {
            return new(null, new(
                PublishedFormViewIssue.InvalidParameters,
                null));
        }
        // The stored model takes its class list from the compatibility index, with field and
        // reference arrays copied.
        var publishedModel = model with
        {
            Classes = index.Classes.Values.Select(item => item with
            {
                Fields = item.Fields.ToArray(),
                References = item.References?.ToArray(),
                ReverseReferences = item.ReverseReferences?.ToArray(),
            }).ToArray(),
        };
        // These are the attributes the form uses, which ValidateCurrent checks against each
        // current publication.
        var fields = catalog.DescribeAttributeUsage(
                revision.FormId,
                revision.FormRevision)!.Attributes
            .ToImmutableArray();
        var view = new PublishedFormView(
            opening,
            publishedModel,
            bindings with { Bindings = edges.ToArray() },
            datasets,
            roots,
            containers,
            fields,
            parameters.ToImmutable(),
            reader);
        // The opening publication goes through the same check later applied to callers' current
        // publications.
        PublishedFormViewDiagnostic? mismatch = view.ValidateCurrent(publication);
        if (mismatch is not null)
            return new(null, mismatch);
        var loaded = view.state.Datasets.ToBuilder();
        // Initial pages are accepted only for roots and pass through CapturePage with the pinned
        // root query. They enter start.Datasets with no master, so the first load reuses them
        // instead of reading those roots.
        foreach (var (slot, initialPage) in opening.InitialPages ??
            ImmutableDictionary<FormBindingSlot, QueryPage>.Empty)
        {
            PublishedFormViewDataset? page;
            if (!roots.Contains(slot) ||
                (page = view.CapturePage(
                    slot,
                    initialPage,
                    null,
                    view.PinPageRequest(view.RootQuery(slot, view.state)),
                    null)) is null)
            {
                return new(null, new(PublishedFormViewIssue.InvalidPage, slot));
            }
            loaded.Add(slot, page);
        }
        var loadedView = await view.LoadAsync(
            view.state with { Datasets = loaded.ToImmutable() },
            false,
            cancellationToken).ConfigureAwait(false);
        // On failure the constructed view is dropped and only the diagnostic is returned.
        return loadedView.Diagnostic is null
            ? new(view, null)
            : new(null, loadedView.Diagnostic);
    }

    /// <summary>
    /// Checks run in order: identity, then context and database, then session field access, then
    /// model revision, then that every dataset class still exists in the current model. The first
    /// conflict found is returned.
    /// </summary>
    private PublishedFormViewDiagnostic? ValidateCurrent(SavedFilterPublication? current)
    {
        if (current?.Model is not { } publicationModel ||
            string.IsNullOrWhiteSpace(current.ModelContext))
        {
            return new(PublishedFormViewIssue.RevisionConflict, null)
            {
                FieldConflict = PublishedSessionFields.Reject(
                    PublishedSessionFieldIssue.MissingIdentity,
                    "/currentPublication",
                    requiresRefresh: true).Conflict,
            };
        }
        if (current.ModelContext != Revision.ModelContext ||
            current.Database != Database)
            return new(PublishedFormViewIssue.RevisionConflict, null)
            {
                FieldConflict = PublishedSessionFields.Reject(
                    PublishedSessionFieldIssue.ContextMismatch,
                    "/currentPublication/modelContext",
                    requiresRefresh: true).Conflict,
            };

        // Attributes are validated in chunks of at most MaxFields, and the first chunk with a
        // conflict ends the check.
        foreach (var chunk in fields.Chunk(PublishedSessionFieldIntent.MaxFields))
        {
            var fieldValidation = catalog.ValidateSessionFields(
                Revision,
                current,
                new(
                    PublishedSessionFieldAccess.View,
                    ImmutableCollectionsMarshal.AsImmutableArray(chunk.ToArray())));
            if (fieldValidation.Conflict is { } conflict)
                return new(
                    PublishedFormViewIssue.RevisionConflict,
                    null)
                {
                    CurrentModelRevision = fieldValidation.CurrentModelRevision,
                    FieldConflict = conflict,
                };
        }

        if (publicationModel.ModelRevision != Revision.ModelRevision)
            return new(
                PublishedFormViewIssue.RevisionConflict,
                null)
            {
                CurrentModelRevision = publicationModel.ModelRevision,
            };
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            publicationModel,
            PublishedModelEvidenceSource.CurrentHttpModel,
            new List<PublishedModelCompatibilityIssue>());
        if (index is null || datasets.Values.Any(binding => !index.Classes.ContainsKey(binding.ClassId)))
            return new(PublishedFormViewIssue.RevisionConflict, null)
            {
                FieldConflict = PublishedSessionFields.Reject(
                    PublishedSessionFieldIssue.AccessDeclarationMissing,
                    "/currentPublication/model",
                    requiresRefresh: true).Conflict,
            };
        return null;
    }

    private static PublishedFormViewDiagnostic BindingError(MasterDetailDiagnostic diagnostic)
        => new(PublishedFormViewIssue.InvalidBindings, diagnostic.Binding)
        {
            DetailConflict = diagnostic,
        };

    /// <summary>
    /// Runs one load for start.Generation. reading tracks the slot being read so that a failure can
    /// name it. For a full load, loaded and selected are rebuilt from scratch.
    /// </summary>
    private async Task<PublishedFormViewUpdate> LoadAsync(
        PublishedFormViewSnapshot start,
        bool reload,
        CancellationToken cancellationToken,
        FormBindingSlot? continueBinding = null,
        FormBindingSlot? filterBinding = null)
    {
        FormBindingSlot? reading = null;
        var loaded = ImmutableDictionary.CreateBuilder<FormBindingSlot, PublishedFormViewDataset>();
        var selected = ImmutableDictionary.CreateBuilder<FormBindingSlot, int>();
        try
        {
            // Continuation path: reads only the next page of one dataset, using its stored
            // continuation request, and merges the result into a copy of start.Datasets.
            // Selections are left as they are.
            if (continueBinding is not null)
            {
                FormBindingSlot next = continueBinding;
                reading = next;
                cancellationToken.ThrowIfCancellationRequested();
                var dataset = start.Datasets[next];
                var request = dataset.Continuation!.Request;
                var page = await ReadPageAsync(next, request, cancellationToken)
                    .ConfigureAwait(false);
                // After each await, a newer generation means this result must not be captured.
                if (!IsCurrent(start.Generation))
                    return Finish(start.Generation, new(PublishedFormViewIssue.Superseded, null));
                cancellationToken.ThrowIfCancellationRequested();
                var captured = CapturePage(next, page, dataset.Master, request, dataset);
                return captured is null
                    ? Finish(
                        start.Generation,
                        new(PublishedFormViewIssue.InvalidPage, next),
                        cancellationToken: cancellationToken)
                    : Finish(
                        start.Generation,
                        null,
                        start.Datasets.SetItem(next, captured),
                        cancellationToken: cancellationToken);
            }

            // Roots are loaded in order, and the first diagnostic stops the load. Finish is then
            // given no datasets, so state keeps its previous data.
            foreach (var slot in roots)
            {
                var diagnostic = await LoadSlotAsync(
                    slot,
                    RootQuery(slot, start),
                    ImmutableArray<MasterDetailKey>.Empty).ConfigureAwait(false);
                if (diagnostic is not null) return Finish(start.Generation, diagnostic);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // On success, loaded and selected replace state's maps wholesale. Any dataset not
            // reached, such as a detail whose master selection vanished, is dropped.
            return Finish(
                start.Generation,
                null,
                loaded.ToImmutable(),
                selected.ToImmutable(),
                cancellationToken,
                filterBinding,
                start.AppliedFilters);
        }
        catch (LegacyApiRequestException exception)
        {
            // The server code MODEL_REVISION_MISMATCH is reported as RevisionConflict; every other
            // API code is reported as ReadFailed.
            return Finish(
                start.Generation,
                new(
                    exception.Code == "MODEL_REVISION_MISMATCH"
                        ? PublishedFormViewIssue.RevisionConflict
                        : PublishedFormViewIssue.ReadFailed,
                    reading)
                {
                    ApiCode = exception.Code,
                    TraceId = exception.TraceId,
                },
                filterBinding: filterBinding);
        }
        catch (HttpRequestException error)
        {
            return Finish(
                start.Generation,
                new(PublishedFormViewIssue.ReadFailed, reading)
                {
                    TraceId = (error as LegacyApiHttpException)?.TraceId,
                });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by this call's token is recorded as Cancelled and then rethrown. A
            // cancellation from any other source falls to the final catch.
            Finish(start.Generation, new(PublishedFormViewIssue.Cancelled, reading));
            throw;
        }
        catch
        {
            // Any other exception is recorded as ReadFailed. It is swallowed only when the
            // generation has already moved on (Superseded or Closed); otherwise it is rethrown
            // after state is updated.
            var failure = Finish(
                start.Generation,
                new(PublishedFormViewIssue.ReadFailed, reading));
            if (failure.Diagnostic?.Issue is PublishedFormViewIssue.Superseded
                or PublishedFormViewIssue.Closed)
                return failure;
            throw;
        }

        // Loads one slot and then, recursively, the details of its selected record. parents is the
        // chain of selected keys above the slot, and its last entry is the slot's master.
        async Task<PublishedFormViewDiagnostic?> LoadSlotAsync(
            FormBindingSlot slot,
            QueryRequest query,
            ImmutableArray<MasterDetailKey> parents)
        {
            if (!IsCurrent(start.Generation))
                return new(PublishedFormViewIssue.Superseded, null);
            cancellationToken.ThrowIfCancellationRequested();
            var dataset = datasets[slot];
            MasterDetailKey? master = parents.IsEmpty ? null : parents[^1];
            PublishedFormViewDataset? captured;
            // A captured dataset is reused only when this is not a reload and it was read for the
            // same master key. For example, after a master selection change, ChangeAsync removed
            // the detail, so it is read again from the first page.
            if (reload || !start.Datasets.TryGetValue(slot, out captured) ||
                captured.Master != master)
            {
                reading = slot;
                var boundedQuery = PinPageRequest(query);
                var page = await ReadPageAsync(slot, boundedQuery, cancellationToken)
                    .ConfigureAwait(false);
                if (!IsCurrent(start.Generation))
                    return new(PublishedFormViewIssue.Superseded, null);
                cancellationToken.ThrowIfCancellationRequested();
                captured = CapturePage(slot, page, master, boundedQuery);
                if (captured is null)
                    return new(PublishedFormViewIssue.InvalidPage, slot);
            }
            loaded.Add(slot, captured);
            // The walk goes below a slot only if its previous selection is still among the new
            // rows. Otherwise the selection is dropped and no details load.
            if (!start.Selections.TryGetValue(slot, out var selectedId) ||
                !ContainsRecord(captured, selectedId))
                return null;
            selected.Add(slot, selectedId);
            var key = new MasterDetailKey(slot, dataset.ClassId, selectedId);
            var selection = new MasterDetailSelection(
                Revision.ModelContext,
                Revision.ModelRevision,
                Revision.FormId,
                Revision.FormRevision,
                start.Generation,
                key,
                parents);
            // The planner turns the selected key and its ancestors into one request per detail
            // binding. Details without a request are skipped.
            MasterDetailRefreshPlan plan = MasterDetailRefreshPlanner.Plan(
                catalog,
                bindings,
                model,
                selection);
            MasterDetailDiagnostic? planIssue = plan.Diagnostic;
            if (planIssue is not null) return BindingError(planIssue);
            var childParents = parents.Add(key);
            foreach (DetailRefreshDescriptor detail in plan.Details)
            {
                QueryRequest? child = detail.Request;
                if (child is not null &&
                    await LoadSlotAsync(detail.Binding.Detail, child, childParents)
                        .ConfigureAwait(false) is { } error) return error;
            }
            return null;
        }
    }

    /// <summary>
    /// An applied saved filter's effective condition takes precedence over the slot's root filter.
    /// PinPageRequest then sets the page size, record ids and model revision.
    /// </summary>
    private QueryRequest RootQuery(FormBindingSlot slot, PublishedFormViewSnapshot snapshot)
        => new(100)
        {
            Where = snapshot.AppliedFilters.GetValueOrDefault(slot)?.EffectiveCondition ??
                datasets[slot].RootFilter,
        };

    private QueryRequest PinPageRequest(QueryRequest query)
        => query with
        {
            PageSize = pageSize,
            IncludeRecordIds = true,
            ModelRevision = Revision.ModelRevision,
        };

    /// <summary>
    /// Every read sends the pinned revision, database, slot, class and the parameters captured at
    /// opening.
    /// </summary>
    private Task<QueryPage> ReadPageAsync(
        FormBindingSlot slot,
        QueryRequest request,
        CancellationToken cancellationToken)
        => reader(
            new(
                Revision,
                Database,
                slot,
                datasets[slot].ClassId,
                request,
                Parameters),
            cancellationToken);

    /// <summary>
    /// Validates one page and returns the dataset to store, or null if the page is unusable.
    /// Reasons include: no rows; a total count; more rows than pageSize; an invalid snapshot token;
    /// a snapshot change between continuation pages; a next cursor on an empty page or with an
    /// invalid token; unexpected record ids.
    /// </summary>
    private PublishedFormViewDataset? CapturePage(
        FormBindingSlot slot,
        QueryPage? page,
        MasterDetailKey? master,
        QueryRequest request,
        PublishedFormViewDataset? previous = null)
    {
        if (page?.Rows is not { } returned || page.TotalCount is not null ||
            returned.Count > pageSize ||
            !OpaqueQueryToken.IsValid(page.SnapshotRevision) ||
            previous is not null && page.SnapshotRevision != previous.SnapshotRevision ||
            page.NextCursor is not null &&
            (returned.Count == 0 || !OpaqueQueryToken.IsValid(page.NextCursor)) ||
            !page.HasExpectedRecordIds(true))
        {
            return null;
        }
        var binding = datasets[slot];
        // Seen cursors accumulate across continuation pages. A cursor that comes back a second
        // time rejects the page, which stops cursor loops.
        var seenCursors = previous?.Continuation?.SeenCursors ??
            ImmutableHashSet.Create<string>(StringComparer.Ordinal);
        var committedCursor = page.NextCursor;
        if (committedCursor is not null && seenCursors.Contains(committedCursor))
            return null;
        var previousIds = previous?.Rows.Select(row => row.Id).ToHashSet();
        // Only continuation pages carrying a reverse link are checked, and every row's link field
        // must then name the master record.
        var link = previous is null ? null : request.ReverseLink;
        var linkName = link is null ? null : binding.Fields.Values
            .Single(field => field.AttributeId == link.LinkAttributeId)
            .Name;
        var rows = ImmutableArray.CreateBuilder<QueryRow>(returned.Count);
        foreach (var row in returned)
        {
            // Grouped or aggregate rows, rows without values, and ids already loaded each reject
            // the whole page.
            if (row is null || row.GroupCount is not null || row.Aggregates is not null ||
                row.Values is not { } values || previousIds?.Contains(row.Id) == true)
                return null;
            if (linkName is not null &&
                !(values.TryGetValue(linkName, out var linkValue) &&
                  linkValue.GetInteger() is { } target &&
                  target == link!.TargetRecordId))
                return null;
            var converted = ImmutableDictionary.CreateBuilder<string, LegacyValue>(
                StringComparer.Ordinal);
            // Every value must name a published field of the slot and match that field's type.
            foreach (var (name, value) in values)
            {
                if (!binding.Fields.TryGetValue(name, out var field) ||
                    !ExchangeFieldProjection.MatchesField(field, value)) return null;
                converted.Add(name, value);
            }
            rows.Add(row with { Values = converted.ToImmutable() });
        }
        var readRows = rows.MoveToImmutable();
        // A continuation page appends its rows after the previous rows. HasMore follows whether a
        // next cursor came back.
        var dataset = new PublishedFormViewDataset(
            binding.ClassId,
            master,
            page.SnapshotRevision,
            page.NextCursor is not null,
            previous is null ? readRows : previous.Rows.AddRange(readRows));
        var nextCursor = page.NextCursor;
        // The continuation keeps the same request but pins the new cursor and the snapshot
        // revision, so the next page must come from the same snapshot.
        dataset = dataset with { Continuation = nextCursor is null ? null
            : new(
                request with
                {
                    Cursor = nextCursor,
                    SnapshotRevision = page.SnapshotRevision,
                },
                seenCursors.Add(nextCursor)) };
        return dataset;
    }
}
