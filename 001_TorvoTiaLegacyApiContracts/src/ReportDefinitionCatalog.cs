/*
 * Validates report definitions against a published model, element and band schemas and formula
 * catalogs, and keeps the results in a catalog keyed by report id and revision. Load checks the
 * publication and snapshot, indexes the model, schemas, folders and formula catalogs, and runs
 * every report through ValidateReportContent. Layouts are resolved only after all revisions are
 * indexed. The catalog then serves revision and layout lookups, run preparation, session field
 * checks and draft opening. Publish and Rollback return a new catalog built from copied
 * dictionaries. Each validation step returns at the first problem, as a diagnostic with a
 * slash-separated path such as "/reports/2/datasets/0".
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Only Load and AppendRevision create instances, through the private constructor. Instance methods
/// read the stored dictionaries without writing to them, so publishing a revision yields a second
/// catalog and leaves this one as it was.
/// </summary>
public sealed class ReportDefinitionCatalog
{
    /// <summary>
    /// Validated revisions keyed by the (Id, Revision) tuple. Each entry holds the resolved report,
    /// its path in the snapshot, the LayoutValidator used to check it, and the attribute filter
    /// bindings collected from its dataset filters.
    /// </summary>
    private readonly Dictionary<(string Id, string Revision), CatalogEntry> revisions;
    /// <summary>
    /// Resolved layouts under the same keys as revisions. Load and AppendRevision add a layout for
    /// every entry they add, and OpenDraft relies on this by indexing the dictionary directly.
    /// </summary>
    private readonly Dictionary<(string Id, string Revision), ResolvedReportLayout> layouts;
    /// <summary>
    /// The publication as rebuilt by Load, whose model's classes are the normalized classes held in
    /// the model index.
    /// </summary>
    private readonly SavedFilterPublication publication;
    /// <summary>
    /// Index of the published model, used to look up classes and fields by id during validation and
    /// session field checks.
    /// </summary>
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
    /// <summary>
    /// Element schemas by kind, as indexed by IndexSchemas.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ElementSchema> schemas;
    /// <summary>
    /// Load passes null here when no band schemas were supplied. LayoutValidator then accepts any
    /// band kind.
    /// </summary>
    private readonly IReadOnlySet<string> bandKinds;
    /// <summary>
    /// Formula catalogs keyed by their publication scope. Calculated fields look up their catalog
    /// by the field's FormulaScope.
    /// </summary>
    private readonly IReadOnlyDictionary<FormulaPublicationScope, PublishedFormulaCatalog> formulaCatalogs;

    /// <summary>
    /// A null list is not an error: it gives an empty index, so any calculated field later fails
    /// with FormulaPublicationNotAvailable. Every catalog must be pinned to the snapshot's model
    /// context and revision. No two catalogs may share a scope. Example: if the catalogs at indexes
    /// 0 and 1 have equal scopes, the result is DuplicateFormulaCatalog at "/formulaCatalogs/1".
    /// </summary>
    private static ReportDefinitionDiagnostic? IndexFormulaCatalogs(
        IReadOnlyList<PublishedFormulaCatalog>? catalogs,
        ReportDefinitionSnapshot snapshot,
        out Dictionary<FormulaPublicationScope, PublishedFormulaCatalog> indexed)
    {
        indexed = [];
        if (catalogs is null)
            return null;

        // The pin each catalog's Scope.Publication must equal, built from the snapshot rather than
        // the publication. Load has already checked that the two agree on context and revision
        // before this runs.
        var expectedPublication = new ExchangePublicationPin(
            snapshot.ModelContext,
            snapshot.ModelRevision);
        for (var index = 0; index < catalogs.Count; index++)
        {
            var path = ItemPath("/formulaCatalogs", index);
            var catalog = catalogs[index];
            // A null catalog and a catalog for another model pin share one issue. The
            // null-conditional operator reports a null subject for the null case.
            if (catalog is null || catalog.Scope.Publication != expectedPublication)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidFormulaCatalog,
                    path,
                    catalog?.Scope.CatalogRevision);
            }
            // The scope is the key. A second catalog with the same scope is rejected, not merged.
            if (!indexed.TryAdd(catalog.Scope, catalog))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateFormulaCatalog,
                    path,
                    catalog.Scope.CatalogRevision);
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves every calculated field of one dataset. The field id must be a valid token and
    /// unique in the dataset. The formula scope must have a catalog, the formula must be a Value
    /// formula with a published result class, and it must have a recalculation plan. Its inputs
    /// must fit the signature. Each resolved field goes into the per-dataset dictionary, which
    /// bindings use, and into the report-wide ordered builder.
    /// </summary>
    private static ReportDefinitionDiagnostic? ResolveCalculatedFields(
        ReportDataset dataset,
        string path,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        DatasetFields projection,
        IReadOnlyDictionary<FormulaPublicationScope, PublishedFormulaCatalog> catalogs,
        ImmutableArray<ResolvedReportCalculatedField>.Builder ordered,
        out Dictionary<string, ResolvedReportCalculatedField> fields)
    {
        // A new dictionary for each call, so ids need only be unique within one dataset. The
        // shared ordered builder can hold equal ids from different datasets, told apart by the
        // dataset id stored on each resolved field.
        fields = new Dictionary<string, ResolvedReportCalculatedField>(
            StringComparer.Ordinal);
        for (var index = 0; index < dataset.CalculatedFields.Length; index++)
        {
            var field = dataset.CalculatedFields[index];
            var itemPath = ItemPath(path, index);
            if (field is null || !OpaqueQueryToken.IsValid(field.Id))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidCalculatedField,
                    itemPath + "/id",
                    field?.Id);
            }
            if (fields.ContainsKey(field.Id))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateCalculatedField,
                    itemPath + "/id",
                    field.Id);
            }
            // A missing scope and a scope with no loaded catalog give the same issue, with the
            // formula id as subject.
            if (field.FormulaScope is null ||
                !catalogs.TryGetValue(field.FormulaScope, out var catalog))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.FormulaPublicationNotAvailable,
                    itemPath + "/formulaScope",
                    field.FormulaId);
            }

            var formulaPath = itemPath + "/formulaId";
            // Read yields either a declaration or a diagnostic. The diagnostic is passed on
            // through FormulaDiagnostic when the declaration is null.
            var formulaRead = catalog.Read(field.FormulaScope, field.FormulaId);
            var declaration = formulaRead.Declaration;
            if (declaration is null)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidCalculatedFormula,
                    formulaPath,
                    field.FormulaId)
                {
                    FormulaDiagnostic = formulaRead.Diagnostic
                };
            }
            // Only Value formulas can back a calculated field. Other kinds are reported as an
            // invalid field rather than an invalid formula.
            if (declaration.Kind != PublishedFormulaKind.Value)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidCalculatedField,
                    formulaPath,
                    field.FormulaId);
            }
            // When the formula's result is a reference, its target class must be a class of the
            // published model.
            if (declaration.Signature.Result.ReferenceClassId is { } referenceClass &&
                !model.Classes.ContainsKey(referenceClass))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.ClassNotPublished,
                    formulaPath,
                    Identity(referenceClass));
            }
            // The plan is requested only after the declaration passes. A null plan carries both
            // the catalog diagnostic and any cycle path into the report diagnostic.
            var planResult = catalog.PlanRecalculation(
                field.FormulaScope,
                field.FormulaId);
            var plan = planResult.Plan;
            if (plan is null)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidCalculatedFormula,
                    formulaPath,
                    field.FormulaId)
                {
                    FormulaDiagnostic = planResult.Diagnostic,
                    FormulaCyclePath = planResult.CyclePath
                };
            }

            // Inputs are checked only after the formula and its plan are known, because the check
            // needs the declaration's signature.
            var inputDiagnostic = ValidateFormulaInputs(
                field,
                declaration.Signature,
                itemPath + "/inputs",
                model,
                projection);
            if (inputDiagnostic is not null)
                return inputDiagnostic;

            var dependencies = ImmutableArray.CreateBuilder<PublishedAttributeId>();
            var dependencySet = new HashSet<PublishedAttributeId>();
            // Walks every formula in the plan's order. The field's own formula reuses the
            // declaration already read. The others are read again from the same catalog, and the
            // null-forgiving operator relies on each planned id having a declaration there.
            foreach (var computedId in plan.Order)
            {
                var computed = computedId == declaration.Id
                    ? declaration
                    : catalog.Read(field.FormulaScope, computedId).Declaration!;
                foreach (var dependency in computed.AttributeDependencies)
                {
                    // Every attribute a planned formula depends on must be a published field.
                    // Otherwise the formula diagnostic names the planned formula that holds the
                    // dependency, which may differ from the field's own formula.
                    if (!model.Fields.ContainsKey(dependency))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.InvalidCalculatedFormula,
                            formulaPath,
                            field.FormulaId)
                        {
                            FormulaDiagnostic = new FormulaCatalogDiagnostic(
                                FormulaCatalogIssue.AttributeNotPublished,
                                computedId,
                                null,
                                dependency)
                        };
                    }
                    // The set removes duplicates and the builder keeps first-seen order. Example:
                    // plan [A, B], with A depending on x and y and B on y and z, gives
                    // dependencies x, y, z.
                    if (dependencySet.Add(dependency))
                        dependencies.Add(dependency);
                }
            }

            // Attributes bound as inputs are dependencies too. They are qualified with the
            // dataset's class and deduplicated against the formula dependencies.
            if (!field.Inputs.IsDefaultOrEmpty)
            {
                foreach (var input in field.Inputs)
                {
                    var id = new PublishedAttributeId(
                        dataset.ClassId,
                        input.AttributeId);
                    if (dependencySet.Add(id))
                        dependencies.Add(id);
                }
            }

            // The resolved field records the dataset id, so the report-wide list can tell fields
            // with equal ids apart.
            var resolved = new ResolvedReportCalculatedField(
                dataset.Id,
                field,
                declaration,
                plan,
                dependencies.ToImmutable());
            fields.Add(field.Id, resolved);
            ordered.Add(resolved);
        }
        return null;
    }

    /// <summary>
    /// Checks that each signature parameter is bound exactly once to an attribute of the dataset's
    /// projection with a compatible type. Example: a signature with parameters p and q and inputs
    /// [p] gives MissingCalculatedFieldInput for q, after every supplied input has passed.
    /// </summary>
    private static ReportDefinitionDiagnostic? ValidateFormulaInputs(
        ReportCalculatedField field,
        PublishedFormulaSignature signature,
        string path,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        DatasetFields projection)
    {
        // No inputs is valid only for a parameterless formula. Otherwise the first parameter is
        // reported missing, at the inputs path itself.
        if (field.Inputs.IsDefaultOrEmpty)
        {
            return signature.Parameters.IsEmpty
                ? null
                : new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.MissingCalculatedFieldInput,
                    path,
                    signature.Parameters[0].Name);
        }

        var parameters = signature.Parameters.ToDictionary(
            parameter => parameter.Name,
            StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < field.Inputs.Length; index++)
        {
            var input = field.Inputs[index];
            var itemPath = ItemPath(path, index);
            // One issue covers four cases: a null input, a null parameter name, a name the
            // signature lacks, and a name already bound.
            if (input is not
                {
                    ParameterName: { } parameterName
                }
                || !parameters.TryGetValue(parameterName, out var parameter)
                || !seen.Add(parameterName))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidCalculatedFieldInput,
                    itemPath + "/parameterName",
                    input?.ParameterName);
            }
            var attributePath = itemPath + "/attributeId";
            // The attribute must be published on the dataset's class and listed in the dataset's
            // AttributeIds. The out field id is not needed here.
            var projectionError = ResolveProjectedField(
                model,
                projection,
                input.AttributeId,
                attributePath,
                out _,
                out var attribute);
            if (projectionError is not null)
                return projectionError;
            var valueType = parameter.ValueType;
            // Because && binds tighter than ||, any one of three conditions fails the input. The
            // first is a different field type. The second is a nullable attribute feeding a
            // non-nullable parameter, while a non-nullable attribute may feed either kind. The
            // third applies when the parameter expects a reference class: the attribute must pass
            // ValidateRelationLink as a link from the dataset's class to that class.
            if (attribute.Type != valueType.Type ||
                attribute.Nullable && !valueType.Nullable ||
                valueType.ReferenceClassId is { } referencedClass &&
                ValidateRelationLink(
                    model.Classes[projection.ClassId],
                    referencedClass,
                    attribute,
                    input.AttributeId,
                    attributePath) is not null)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.CalculatedFieldInputTypeMismatch,
                    attributePath,
                    parameterName);
            }
        }

        // After all inputs are accepted, the parameters never bound are reported in signature
        // order, the first one only.
        foreach (var parameter in signature.Parameters)
        {
            if (!seen.Contains(parameter.Name))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.MissingCalculatedFieldInput,
                    path,
                    parameter.Name);
            }
        }

        return null;
    }

    /// <summary>
    /// Stores the given dictionaries as they are. AppendRevision passes new copies, so the catalog
    /// it came from keeps its own.
    /// </summary>
    private ReportDefinitionCatalog(
        ReportDefinitionSnapshot snapshot,
        Dictionary<(string Id, string Revision), CatalogEntry> revisions,
        Dictionary<(string Id, string Revision), ResolvedReportLayout> layouts,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        IReadOnlyDictionary<string, ElementSchema> schemas,
        IReadOnlySet<string> bandKinds,
        IReadOnlyDictionary<FormulaPublicationScope, PublishedFormulaCatalog> formulaCatalogs)
    {
        Snapshot = snapshot;
        this.revisions = revisions;
        this.layouts = layouts;
        this.publication = publication;
        this.model = model;
        this.schemas = schemas;
        this.bandKinds = bandKinds;
        this.formulaCatalogs = formulaCatalogs;
    }

    /// <summary>
    /// After Load, Reports holds the stored definitions in input order. AppendRevision appends to
    /// it, so a position stands for publication order, which Rollback depends on.
    /// </summary>
    public ReportDefinitionSnapshot Snapshot { get; }

    /// <summary>
    /// Exact match on id and revision. Returns null when the pair was never loaded or appended.
    /// </summary>
    public ResolvedReportRevision? ReadRevision(string id, string revision)
        => revisions.TryGetValue((id, revision), out var entry) ? entry.Report : null;

    /// <summary>
    /// A run revision for another model context or model revision gets null, just as an unknown
    /// report does. Callers cannot tell the two cases apart.
    /// </summary>
    public ResolvedReportLayout? ResolveLayout(ReportRunRevision revision)
    {
        if (revision is null ||
            revision.ModelContext != Snapshot.ModelContext ||
            revision.ModelRevision != Snapshot.ModelRevision ||
            !layouts.TryGetValue(
                (revision.ReportId, revision.ReportRevision),
                out var layout))
        {
            return null;
        }
        return layout;
    }

    /// <summary>
    /// Uses the same pin check as ResolveLayout. The evidence pairs the report with the rebuilt
    /// publication model and the filter bindings found while validating its datasets.
    /// </summary>
    public ReportAttributeUsageEvidence? DescribeAttributeUsage(
        ReportRunRevision revision)
    {
        if (revision is null ||
            revision.ModelContext != Snapshot.ModelContext ||
            revision.ModelRevision != Snapshot.ModelRevision ||
            !revisions.TryGetValue(
                (revision.ReportId, revision.ReportRevision),
                out var entry))
        {
            return null;
        }
        return new ReportAttributeUsageEvidence(
            revision,
            publication.Model,
            entry.Report,
            entry.FilterBindings);
    }

    /// <summary>
    /// Checks that the session's field intent is still valid for the attributes this report depends
    /// on. The publication opening check runs first and short-circuits. A known report is then
    /// required, and only then are the fields validated against the current publication.
    /// </summary>
    public PublishedSessionFieldValidation ValidateSessionFields(
        ReportRunRevision revision,
        SavedFilterPublication current,
        PublishedSessionFieldIntent intent)
    {
        // A null revision passes null context and revision to CheckOpening. Execution continues
        // only when that check returns null.
        var opening = PublishedSessionFields.CheckOpening(
            publication,
            revision?.ModelContext,
            revision?.ModelRevision);
        if (opening is not null)
            return opening;
        // DescribeAttributeUsage returns null for a null revision, a pin mismatch or an unknown
        // report. Each of these becomes the rejection below.
        var usage = DescribeAttributeUsage(revision!);
        if (usage is null)
        {
            // An unpublished report revision asks the caller to refresh rather than failing
            // outright.
            return PublishedSessionFields.Reject(
                PublishedSessionFieldIssue.OpeningArtifactNotPublished,
                "/revision/reportRevision",
                requiresRefresh: true);
        }
        // Validation uses the usage evidence's model context and attribute dependencies, with
        // readOnly set, against the caller's current publication.
        return PublishedSessionFields.Validate(
            model,
            usage.Revision.ModelContext,
            usage.Dependencies.Attributes,
            current,
            intent,
            readOnly: true);
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first failure. The order is request
    /// revision, model pin, published report, advertised outputs, capability revision, adapter, the
    /// requested output, locale, data snapshot token, selected record, then parameters. On success
    /// the plan binds one value to each declared parameter, in declaration order.
    /// </summary>
    public ReportRunPreparation PrepareRun(
        ReportRunRequest? request,
        ReportRunCapabilities? capabilities,
        AdapterDescriptor? adapter)
    {
        if (request?.Revision is not { } revision)
        {
            return RejectRun(ReportRunIssue.InvalidRequest, "/revision");
        }
        if (revision.ModelContext != Snapshot.ModelContext)
        {
            return RejectRun(
                ReportRunIssue.ModelContextMismatch,
                "/revision/modelContext");
        }
        if (revision.ModelRevision != Snapshot.ModelRevision)
        {
            return RejectRun(
                ReportRunIssue.ModelRevisionMismatch,
                "/revision/modelRevision");
        }
        var report = ReadRevision(revision.ReportId, revision.ReportRevision);
        if (report is null)
        {
            return RejectRun(
                ReportRunIssue.ReportRevisionNotPublished,
                "/revision",
                revision.ReportId);
        }
        // The capabilities must exist and carry a non-empty, initialized outputs array. Inside
        // this branch, capabilities is then known to be non-null.
        if (capabilities?.Outputs is not { IsDefaultOrEmpty: false })
        {
            return RejectRun(ReportRunIssue.CapabilitiesMissing, "/capabilities/outputs");
        }
        // The capabilities must have been produced for exactly the requested run revision.
        if (capabilities.Revision != revision)
        {
            return RejectRun(
                ReportRunIssue.CapabilityRevisionMismatch,
                "/capabilities/revision");
        }
        // The adapter must use the current contract version and have a valid run token as its
        // version. Its database version must be a defined enum value and its capabilities must be
        // valid. Its effective metadata status must be Supported or Emulated.
        if (adapter is null ||
            adapter.ContractVersion != ILegasyAdapter.CurrentContractVersion ||
            !IsRunToken(adapter.AdapterVersion) ||
            !Enum.IsDefined(adapter.DbVersion) ||
            !adapter.HasValidCapabilities() ||
            adapter.EffectiveMetadataStatus is
                not (LegacyCapabilityStatus.Supported or LegacyCapabilityStatus.Emulated))
        {
            return RejectRun(ReportRunIssue.IncompatibleAdapter, "/capabilities");
        }
        // The capabilities must describe the same adapter that is given, field by field. Otherwise
        // they are treated as incompatible, at the same pointer as the check above.
        if (capabilities.AdapterContractVersion != adapter.ContractVersion ||
            capabilities.AdapterVersion != adapter.AdapterVersion ||
            capabilities.DatabaseVersion != adapter.DbVersion)
        {
            return RejectRun(ReportRunIssue.IncompatibleAdapter, "/capabilities");
        }

        // Each (Engine, OutputFormat) pair may be advertised once. Every entry is validated even
        // after a match is found, so a malformed later entry still rejects the run. Because
        // duplicates are rejected, at most one entry can match the request.
        var outputs = new HashSet<(string Engine, string OutputFormat)>();
        ReportRunOutputCapability? selectedOutput = null;
        for (var index = 0; index < capabilities.Outputs.Length; index++)
        {
            var output = capabilities.Outputs[index];
            if (output is null ||
                !IsRunToken(output.Engine) ||
                !IsRunToken(output.OutputFormat) ||
                !Enum.IsDefined(output.Status) ||
                !outputs.Add((output.Engine, output.OutputFormat)))
            {
                return RejectRun(
                    ReportRunIssue.InvalidOutputCapability,
                    ItemPath("/capabilities/outputs", index));
            }
            if (output.Engine == request.Engine &&
                output.OutputFormat == request.OutputFormat)
            {
                selectedOutput = output;
            }
        }
        // No advertised pair equals the requested engine and format.
        if (selectedOutput is null)
        {
            return RejectRun(
                ReportRunIssue.OutputNotAdvertised,
                "/outputFormat",
                request.OutputFormat);
        }
        // The requested output is advertised but has another status. The diagnostic carries that
        // status so the caller can report it.
        if (selectedOutput.Status is not
            (LegacyCapabilityStatus.Supported or LegacyCapabilityStatus.Emulated))
        {
            return RejectRun(
                ReportRunIssue.OutputUnavailable,
                "/outputFormat",
                selectedOutput.OutputFormat,
                selectedOutput.Status);
        }
        // The locale must pass IsRunLocale.
        if (!IsRunLocale(request.Locale))
            return RejectRun(ReportRunIssue.InvalidLocale, "/locale");
        // The data snapshot revision must be an opaque query token. The selected record check
        // below compares against it.
        if (!OpaqueQueryToken.IsValid(request.DataSnapshotRevision))
        {
            return RejectRun(
                ReportRunIssue.InvalidSnapshotRevision,
                "/dataSnapshotRevision");
        }
        // A selected record is optional. When given, it must belong to the same model context,
        // model revision and data snapshot revision as the request. Its class must be published
        // and its record id non-zero.
        if (request.SelectedRecord is { } selectedRecord)
        {
            if (selectedRecord.ModelContext != revision.ModelContext ||
                selectedRecord.ModelRevision != revision.ModelRevision ||
                selectedRecord.DataSnapshotRevision !=
                    request.DataSnapshotRevision)
            {
                return RejectRun(
                    ReportRunIssue.SelectedRecordScopeMismatch,
                    "/selectedRecord");
            }
            if (!model.Classes.ContainsKey(selectedRecord.ClassId))
            {
                return RejectRun(
                    ReportRunIssue.SelectedRecordClassNotPublished,
                    "/selectedRecord/classId",
                    Identity(selectedRecord.ClassId));
            }
            if (selectedRecord.RecordId == 0)
            {
                return RejectRun(
                    ReportRunIssue.InvalidSelectedRecordId,
                    "/selectedRecord/recordId");
            }
        }
        // An uninitialized parameters array is rejected. An empty one is accepted and passes only
        // when the report declares no parameters.
        if (request.Parameters.IsDefault)
        {
            return RejectRun(ReportRunIssue.InvalidParameters, "/parameters");
        }

        // IndexParameters rejected duplicate parameter ids when the report was validated, so
        // building this dictionary cannot meet a repeated key.
        var declarations = report
            .Definition
            .Parameters
            .ToDictionary(parameter => parameter.Id, StringComparer.Ordinal);
        var suppliedValues = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        for (var index = 0; index < request.Parameters.Length; index++)
        {
            var supplied = request.Parameters[index];
            var itemPath = ItemPath("/parameters", index);
            // A null entry, a null or blank id, and an id the report does not declare all give
            // UnknownParameter. Supplied values therefore never include undeclared parameters.
            if (supplied?.Id is null ||
                string.IsNullOrWhiteSpace(supplied.Id) ||
                !declarations.TryGetValue(supplied.Id, out var declaration))
            {
                return RejectRun(
                    ReportRunIssue.UnknownParameter,
                    itemPath + "/id",
                    supplied?.Id);
            }
            if (suppliedValues.ContainsKey(supplied.Id))
            {
                return RejectRun(
                    ReportRunIssue.DuplicateParameter,
                    itemPath + "/id",
                    supplied.Id);
            }
            // MatchesType checks the JSON kind and format against the declared type. Example: a
            // Boolean parameter with the value "true" as a string is rejected.
            if (!MatchesType(supplied.Value, declaration.Type))
            {
                return RejectRun(
                    ReportRunIssue.InvalidParameterValue,
                    itemPath + "/value",
                    supplied.Id);
            }
            // Clone gives an element that no longer depends on the JsonDocument the request was
            // parsed from, so the plan can outlive that document.
            suppliedValues.Add(supplied.Id, supplied.Value.Clone());
        }

        // The capacity equals the number of declarations. Each declaration either adds one value
        // or returns, so MoveToImmutable below finds the count equal to the capacity, as it
        // requires.
        var boundParameters = ImmutableArray.CreateBuilder<ReportRunBoundParameter>(
            declarations.Count);
        foreach (var declaration in report
            .Definition
            .Parameters)
        {
            // Every declared parameter must be supplied, because there are no defaults. The
            // missing id is reported at "/parameters".
            if (!suppliedValues.TryGetValue(declaration.Id, out var value))
            {
                return RejectRun(
                    ReportRunIssue.MissingParameter,
                    "/parameters",
                    declaration.Id);
            }
            boundParameters.Add(new ReportRunBoundParameter(declaration, value));
        }

        return new ReportRunPreparation(
            new ReportRunPlan(
                request,
                report,
                adapter,
                selectedOutput,
                boundParameters.MoveToImmutable(),
                publication),
            null);
    }

    /// <summary>
    /// A failed preparation has a null plan and a diagnostic. The subject and status are filled in
    /// only where a check has them.
    /// </summary>
    private static ReportRunPreparation RejectRun(
        ReportRunIssue issue,
        string pointer,
        string? subject = null,
        LegacyCapabilityStatus? status = null)
        => new(
            null,
            new ReportRunDiagnostic(issue, pointer, subject, status));

    /// <summary>
    /// Null is rejected before the token check, and a token may not contain a NUL character.
    /// </summary>
    private static bool IsRunToken(string value)
        => value is not null &&
           OpaqueQueryToken.IsValid(value) &&
           !value.Contains('\0');

    /// <summary>
    /// Only ASCII letters, digits and hyphens are allowed before culture lookup. Example: "en-US"
    /// can pass, while "en_US" fails the character check. The culture must then be found and have a
    /// non-empty Name. A lookup failure counts as invalid instead of throwing.
    /// </summary>
    private static bool IsRunLocale(string? value)
    {
        if (string.IsNullOrEmpty(value) ||
            value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            return false;
        }
        try
        {
            return CultureInfo.GetCultureInfo(value).Name.Length > 0;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for an unknown pair. For a known pair the draft starts from the stored layout
    /// and the entry's validator, and holds a reference to this catalog, which
    /// ValidatePublicationBase later checks.
    /// </summary>
    public ReportDefinitionDraft? OpenDraft(string id, string revision)
        => revisions.TryGetValue((id, revision), out var entry)
            ? new ReportDefinitionDraft(
                this,
                layouts[(id, revision)],
                publication,
                model,
                entry.Layout)
            : null;
    /// <summary>
    /// Resolves a report's layout against this catalog's current revisions with an empty base path.
    /// The report itself is not added to the set the resolver can see.
    /// </summary>
    internal ReportDefinitionDiagnostic? ResolveDraftLayout(
        ResolvedReportRevision report,
        out ResolvedReportLayout layout)
        => CreateLayoutResolver(Snapshot, revisions).Resolve(report, "", out layout);

    /// <summary>
    /// Validates an edited definition with the same schemas, band kinds, formula catalogs and model
    /// as this catalog, using an empty path. On success it returns the new entry's validator and
    /// the layout resolved against the current revisions. Both out values stay null when content
    /// validation fails. The layout may be null when layout resolution fails.
    /// </summary>
    internal ReportDefinitionDiagnostic? ValidateDraftContent(
        ReportDefinition definition,
        out ResolvedReportLayout? layout,
        out LayoutValidator? validator)
    {
        layout = null;
        validator = null;
        var contentError = ValidateReportContent(
            definition,
            "",
            publication,
            model,
            schemas,
            bandKinds,
            formulaCatalogs,
            out var entry);
        if (contentError is not null)
            return contentError;
        validator = entry!.Layout;
        return ResolveDraftLayout(entry.Report, out layout);
    }

    /// <summary>
    /// Checks the draft and the expected revisions, then appends the draft's current definition
    /// under the new revision. Returns either a new catalog or a diagnostic, never both.
    /// </summary>
    public ReportDraftPublishResult Publish(
        ReportDefinitionDraft draft,
        string? expectedBaseReportRevision,
        string? expectedDraftRevision,
        string? newReportRevision)
    {
        var baseError = ValidatePublicationBase(
            draft,
            expectedBaseReportRevision,
            expectedDraftRevision,
            out _);
        // When baseError is null, ValidatePublicationBase has confirmed the draft is non-null,
        // which is what the null-forgiving operator relies on.
        return baseError is null
            ? AppendRevision(draft!.Report.Definition, newReportRevision)
            : new ReportDraftPublishResult(null, baseError);
    }

    /// <summary>
    /// Re-publishes an earlier revision of the same report under a new revision name. The base
    /// checks are the same as for Publish. The source must be published for the same report id and
    /// come before the base revision in Snapshot.Reports.
    /// </summary>
    public ReportDraftPublishResult Rollback(
        ReportDefinitionDraft? baseDraft,
        string? expectedBaseReportRevision,
        string? expectedDraftRevision,
        string? sourceReportRevision,
        string? newReportRevision)
    {
        var baseError = ValidatePublicationBase(
            baseDraft,
            expectedBaseReportRevision,
            expectedDraftRevision,
            out var currentEntry);
        if (baseError is not null)
            return new ReportDraftPublishResult(null, baseError);

        // The report id comes from the current base entry, so the source is looked up only among
        // revisions of that report.
        var id = currentEntry!.Report.Definition.Id;
        if (sourceReportRevision is null ||
            !revisions.TryGetValue((id, sourceReportRevision), out var sourceEntry))
        {
            return new ReportDraftPublishResult(
                null,
                new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.SourceReportRevisionNotPublished,
                    "/sourceReportRevision",
                    id));
        }
        // Positions in Snapshot.Reports act as publication order. Example: with reports [r1, r2,
        // r3] and base r3, source r1 is accepted, while source r3 gives
        // SourceReportRevisionNotEarlier.
        if (Snapshot.Reports.IndexOf(sourceEntry.Report.Definition) >=
            Snapshot.Reports.IndexOf(currentEntry.Report.Definition))
        {
            return new ReportDraftPublishResult(
                null,
                new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.SourceReportRevisionNotEarlier,
                    "/sourceReportRevision",
                    id));
        }
        return AppendRevision(sourceEntry.Report.Definition, newReportRevision);
    }

    /// <summary>
    /// Rejects a null draft and a draft opened from another catalog instance. It also rejects a
    /// draft whose revision differs from the caller's expectation, and a base revision that differs
    /// from the expected one or is no longer in this catalog. On success the out entry is the
    /// base's catalog entry.
    /// </summary>
    private ReportDefinitionDiagnostic? ValidatePublicationBase(
        ReportDefinitionDraft? draft,
        string? expectedBaseReportRevision,
        string? expectedDraftRevision,
        out CatalogEntry? baseEntry)
    {
        baseEntry = null;
        if (draft is null)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.InvalidDraft,
                "/draft");
        }
        if (!draft.OriginatesFrom(this))
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.DraftPublicationMismatch,
                "/draft");
        }
        if (draft.DraftRevision != expectedDraftRevision)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.DraftRevisionMismatch,
                "/draftRevision");
        }

        var baseReport = draft.Report.Definition;
        if (baseReport.Revision != expectedBaseReportRevision ||
            !revisions.TryGetValue(
                (baseReport.Id, baseReport.Revision),
                out var entry))
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.BaseReportRevisionMismatch,
                "/baseReportRevision",
                baseReport.Id);
        }
        baseEntry = entry;
        return null;
    }

    /// <summary>
    /// Validates a definition under a new revision name and returns a catalog that also contains
    /// it. The name must not be blank and must not already exist for the report id. Content is
    /// validated first, then the layout is resolved with the new entry visible to the resolver.
    /// </summary>
    private ReportDraftPublishResult AppendRevision(
        ReportDefinition definition,
        string? newReportRevision)
    {
        if (string.IsNullOrWhiteSpace(newReportRevision))
        {
            return new ReportDraftPublishResult(
                null,
                new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidReportRevision,
                    "/newReportRevision",
                    definition.Id));
        }
        // The key combines the definition's id with the new revision name, not with the
        // definition's current revision.
        var key = (definition.Id, newReportRevision);
        if (revisions.ContainsKey(key))
        {
            return new ReportDraftPublishResult(
                null,
                new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateRevision,
                    "/newReportRevision",
                    definition.Id));
        }

        // The path is the index the new report will take in Snapshot.Reports. Example: a snapshot
        // holding 3 reports validates the new one at "/reports/3".
        var path = ItemPath("/reports", Snapshot.Reports.Length);
        // Validation runs on a copy carrying the new revision, so the stored definition and the
        // key agree.
        var validationError = ValidateReportContent(
            definition with { Revision = newReportRevision },
            path,
            publication,
            model,
            schemas,
            bandKinds,
            formulaCatalogs,
            out var entry);
        if (validationError is not null)
            return new ReportDraftPublishResult(null, validationError);

        // New dictionaries, so this catalog's revisions and layouts stay unchanged whether or not
        // the append succeeds.
        var nextRevisions = new Dictionary<(string Id, string Revision), CatalogEntry>(revisions);
        nextRevisions[key] = entry!;
        // The stored, normalized definition is appended, keeping Snapshot.Reports in line with the
        // revision entries.
        var nextSnapshot = Snapshot with
        {
            Reports = Snapshot.Reports.Add(entry!.Report.Definition)
        };
        // The resolver sees the extended revisions and snapshot, so the new revision can be looked
        // up while its own layout is resolved.
        var layoutError = CreateLayoutResolver(nextSnapshot, nextRevisions)
            .Resolve(entry.Report, path, out var layout);
        if (layoutError is not null)
            return new ReportDraftPublishResult(null, layoutError);
        var nextLayouts = new Dictionary<(string Id, string Revision), ResolvedReportLayout>(layouts)
        {
            [key] = layout!
        };
        return new ReportDraftPublishResult(
            new ReportDefinitionCatalog(
                nextSnapshot,
                nextRevisions,
                nextLayouts,
                publication,
                model,
                schemas,
                bandKinds,
                formulaCatalogs),
            null);
    }

    /// <summary>
    /// The lookup delegate captures the given dictionary and reads it on each call. It returns the
    /// report with its path, or null for an unknown pair.
    /// </summary>
    private static ReportLayoutResolver CreateLayoutResolver(
        ReportDefinitionSnapshot snapshot,
        Dictionary<(string Id, string Revision), CatalogEntry> entries)
        => new(
            snapshot.ModelContext,
            snapshot.ModelRevision,
            (id, revision) => entries.TryGetValue((id, revision), out var entry)
                ? (entry.Report, entry.Path)
                : null);

    /// <summary>
    /// Loads without band schemas, so any band kind is accepted, and without formula catalogs.
    /// </summary>
    public static ReportDefinitionLoad Load(
        ReportDefinitionSnapshot? snapshot,
        SavedFilterPublication? publication,
        IReadOnlyList<ReportElementSchema>? elementSchemas)
        => Load(snapshot, publication, elementSchemas, null);

    /// <summary>
    /// Loads without formula catalogs, so datasets with calculated fields cannot be validated.
    /// </summary>
    public static ReportDefinitionLoad Load(
        ReportDefinitionSnapshot? snapshot,
        SavedFilterPublication? publication,
        IReadOnlyList<ReportElementSchema>? elementSchemas,
        IReadOnlyList<ReportBandSchema>? bandSchemas)
        => Load(snapshot, publication, elementSchemas, bandSchemas, null);

    /// <summary>
    /// Builds a catalog from a snapshot in stages, returning the first diagnostic found. It checks
    /// the publication and snapshot, indexes the model, schemas, folders and formula catalogs, and
    /// normalizes the model classes. It then validates each report in input order and finally
    /// resolves every layout.
    /// </summary>
    public static ReportDefinitionLoad Load(
        ReportDefinitionSnapshot? snapshot,
        SavedFilterPublication? publication,
        IReadOnlyList<ReportElementSchema>? elementSchemas,
        IReadOnlyList<ReportBandSchema>? bandSchemas,
        IReadOnlyList<PublishedFormulaCatalog>? formulaCatalogs)
    {
        // The publication needs a model and a non-blank model context. The pattern also binds
        // publishedModel for the revision check and the rebuild below.
        if (publication is not { Model: { } publishedModel } ||
            string.IsNullOrWhiteSpace(publication.ModelContext))
        {
            return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidPublication, ""));
        }
        // Folders and Reports must be initialized arrays. Either may be empty.
        if (snapshot is not { Folders.IsDefault: false, Reports.IsDefault: false })
        {
            return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidSnapshot, ""));
        }
        // The snapshot's context is compared with the publication's and its revision with the
        // model's, each with its own issue and pointer.
        if (snapshot.ModelContext != publication.ModelContext)
        {
            return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.ModelContextMismatch, "/modelContext"));
        }
        if (snapshot.ModelRevision != publishedModel.ModelRevision)
        {
            return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.ModelRevisionMismatch, "/modelRevision"));
        }

        var modelIssues = new List<PublishedModelCompatibilityIssue>();
        // Index failures are gathered into modelIssues. A null index returns them on an
        // InvalidPublication diagnostic.
        var model = PublishedModelCompatibilityAnalyzer.IndexModel(
            publishedModel,
            PublishedModelEvidenceSource.CurrentModel,
            modelIssues);
        if (model is null)
        {
            return new ReportDefinitionLoad(
                null,
                new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidPublication,
                    "")
                {
                    ModelIssues = modelIssues.ToImmutableArray()
                });
        }

        // Element schemas are required, and IndexSchemas rejects a null list. Band schemas are
        // optional: null leaves bandKinds null, which turns off the band kind check.
        var schemaError = IndexSchemas(elementSchemas, out var schemas);
        if (schemaError is not null)
            return new ReportDefinitionLoad(null, schemaError);
        HashSet<string>? bandKinds = null;
        if (bandSchemas is not null)
        {
            var bandSchemaError = IndexBandSchemas(bandSchemas, out bandKinds);
            if (bandSchemaError is not null)
            {
                return new ReportDefinitionLoad(null, bandSchemaError);
            }
        }
        var folderError = IndexFolders(snapshot.Folders, out var folders);
        if (folderError is not null)
            return new ReportDefinitionLoad(null, folderError);
        var catalogError = IndexFormulaCatalogs(
            formulaCatalogs,
            snapshot,
            out var keyedCatalogs);
        if (catalogError is not null)
            return new ReportDefinitionLoad(null, catalogError);
        // Replaces each class with a copy whose fields, references, reverse references, unique
        // constraints and extensions are ImmutableArrays. Constraints with null attribute ids are
        // kept as they are. The keys are copied to an array first because the loop writes back
        // into model.Classes.
        foreach (var classId in model.Classes.Keys.ToArray())
        {
            var published = model.Classes[classId];
            model.Classes[classId] = published with
            {
                Fields = published.Fields.ToImmutableArray(),
                References = published.References?.ToImmutableArray(),
                ReverseReferences = published.ReverseReferences?.ToImmutableArray(),
                UniqueConstraints = published.UniqueConstraints?
                    .Select(constraint => constraint?.AttributeIds is null
                        ? constraint
                        : constraint with
                        {
                            AttributeIds = constraint.AttributeIds.ToImmutableArray()
                        })
                    .ToImmutableArray(),
                Extensions = published.Extensions?.ToImmutableArray()
            };
        }
        // The publication passed to report validation, and stored in the catalog, carries the
        // normalized classes in the order of model.Classes.Values.
        publication = publication with
        {
            Model = publishedModel with { Classes = model.Classes.Values.ToImmutableArray() }
        };

        // Entries are added in snapshot order, and loadedReports keeps that order for
        // Snapshot.Reports.
        var entries = new Dictionary<(string Id, string Revision), CatalogEntry>();
        var loadedReports = ImmutableArray.CreateBuilder<ReportDefinition>(snapshot.Reports.Length);
        for (var reportIndex = 0; reportIndex < snapshot.Reports.Length; reportIndex++)
        {
            var path = ItemPath("/reports", reportIndex);
            var report = snapshot.Reports[reportIndex];
            // A report needs an id, a revision and a name, none of them blank, plus initialized
            // datasets, parameters and bands arrays.
            if (report is null ||
                string.IsNullOrWhiteSpace(report.Id) ||
                string.IsNullOrWhiteSpace(report.Revision) ||
                string.IsNullOrWhiteSpace(report.Name) ||
                report.Datasets.IsDefault ||
                report.Parameters.IsDefault ||
                report.Bands.IsDefault)
            {
                return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidReport, path, report?.Id));
            }
            // A folder id is optional, but when set it must name a folder that passed
            // IndexFolders.
            if (report.FolderId is not null && !folders.ContainsKey(report.FolderId))
            {
                return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnknownFolder, path + "/folderId", report.FolderId));
            }

            var identity = (report.Id, report.Revision);
            // The same report id may appear several times with different revisions, but an exact
            // (Id, Revision) pair only once.
            if (entries.ContainsKey(identity))
            {
                return new ReportDefinitionLoad(null, new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateRevision, path, report.Id));
            }
            // On success the entry holds a normalized copy of the report. That copy, not the
            // input, is stored in the catalog.
            var reportError = ValidateReportContent(
                report,
                path,
                publication,
                model,
                schemas,
                bandKinds,
                keyedCatalogs,
                out var entry);
            if (reportError is not null)
            {
                return new ReportDefinitionLoad(null, reportError);
            }

            entries.Add(identity, entry!);
            loadedReports.Add(entry!.Report.Definition);
        }

        // Layouts are resolved only after every report is indexed, so the resolver can see every
        // loaded revision whatever its position in the snapshot.
        var layoutResolver = CreateLayoutResolver(snapshot, entries);
        var resolvedLayouts = new Dictionary<(string Id, string Revision), ResolvedReportLayout>(entries.Count);
        foreach (var report in loadedReports)
        {
            var identity = (report.Id, report.Revision);
            var entry = entries[identity];
            // Each layout resolves with the report's own snapshot path, so its diagnostics point
            // into the right report.
            var layoutError = layoutResolver.Resolve(entry.Report, entry.Path, out var layout);
            if (layoutError is not null)
                return new ReportDefinitionLoad(null, layoutError);
            resolvedLayouts.Add(identity, layout!);
        }

        // The stored snapshot's reports are replaced by the normalized definitions. The count
        // equals the capacity because every report was added or Load returned.
        return new ReportDefinitionLoad(
            new ReportDefinitionCatalog(
                snapshot with { Reports = loadedReports.MoveToImmutable() },
                entries,
                resolvedLayouts,
                publication,
                model,
                schemas,
                bandKinds,
                keyedCatalogs),
            null);
    }

    /// <summary>
    /// Validates one report in dependency order. Datasets come first, together with filters,
    /// grouping and calculated fields. Relations follow, since they need the dataset projections,
    /// then parameters. Bands and elements come last, since they need datasets, calculated fields
    /// and parameters. On success the entry's definition has normalized datasets and bands.
    /// </summary>
    private static ReportDefinitionDiagnostic? ValidateReportContent(
        ReportDefinition report,
        string path,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        IReadOnlyDictionary<string, ElementSchema> schemas,
        IReadOnlySet<string>? bandKinds,
        IReadOnlyDictionary<FormulaPublicationScope, PublishedFormulaCatalog> formulaCatalogs,
        out CatalogEntry? entry)
    {
        entry = null;
        var datasetError = IndexDatasets(
            report,
            path,
            publication,
            model,
            formulaCatalogs,
            out var datasetFields,
            out var storedDatasets,
            out var groupingFields,
            out var filterBindings,
            out var calculatedFields);
        if (datasetError is not null)
            return datasetError;
        // Once IndexDatasets has succeeded, datasetFields holds an entry for every dataset, which
        // is why the null-forgiving operator is used.
        var relationError = ResolveRelations(
            report.Relations,
            path + "/relations",
            model,
            datasetFields!,
            out var relations);
        if (relationError is not null)
            return relationError;
        var parameterError = IndexParameters(
            report.Parameters,
            path + "/parameters",
            out var parameters);
        if (parameterError is not null)
            return parameterError;

        // The validator is kept in the catalog entry, so drafts can check edited bands against the
        // same datasets and parameters.
        var validator = new LayoutValidator(
            model,
            schemas,
            bandKinds,
            datasetFields!,
            parameters!);
        var bandError = validator.ValidateBands(
            report.Bands,
            path + "/bands",
            out var storedBands,
            out var bindings);
        if (bandError is not null)
            return bandError;

        // Only Datasets and Bands are replaced: datasets with their captured filters, and bands
        // with cloned property values.
        var definition = report with
        {
            Datasets = storedDatasets,
            Bands = storedBands
        };
        // The resolved revision carries the bindings, relations, grouping fields and calculated
        // fields found during validation. The entry also keeps the path, the validator and the
        // filter bindings.
        entry = new CatalogEntry(
            new ResolvedReportRevision(definition, bindings)
            {
                Relations = relations,
                GroupingFields = groupingFields,
                CalculatedFields = calculatedFields
            },
            path,
            validator,
            filterBindings);
        return null;
    }

    /// <summary>
    /// Indexes parameter declarations by id with ordinal comparison. An uninitialized array is
    /// rejected, while an empty one gives an empty index. Each declaration needs a non-blank id and
    /// a defined type, and ids must be unique.
    /// </summary>
    internal static ReportDefinitionDiagnostic? IndexParameters(
        ImmutableArray<ReportParameter> declarations,
        string path,
        out Dictionary<string, ReportParameter> parameters)
    {
        parameters = new Dictionary<string, ReportParameter>(StringComparer.Ordinal);
        if (declarations.IsDefault)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.InvalidParameter,
                path);
        }
        for (var index = 0; index < declarations.Length; index++)
        {
            var declaration = declarations[index];
            var itemPath = ItemPath(path, index);
            if (declaration is null ||
                string.IsNullOrWhiteSpace(declaration.Id) ||
                !Enum.IsDefined(declaration.Type))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidParameter,
                    itemPath,
                    declaration?.Id);
            }
            if (!parameters.TryAdd(declaration.Id, declaration))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateParameter,
                    itemPath,
                    declaration.Id);
            }
        }
        return null;
    }

    /// <summary>
    /// First pass: every folder needs a non-blank id and name, and ids must be unique. Second pass:
    /// each folder's parent chain must reach a root without meeting an unknown parent or a cycle.
    /// The validated set records folders whose chain already ended well, so later walks stop early
    /// on reaching one.
    /// </summary>
    private static ReportDefinitionDiagnostic? IndexFolders(
        ImmutableArray<ReportFolder> input,
        out Dictionary<string, (ReportFolder Folder, int Index)> folders)
    {
        folders = new Dictionary<string, (ReportFolder Folder, int Index)>(StringComparer.Ordinal);
        for (var index = 0; index < input.Length; index++)
        {
            var folder = input[index];
            if (folder is null || string.IsNullOrWhiteSpace(folder.Id) || string.IsNullOrWhiteSpace(folder.Name))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidFolder, ItemPath("/folders", index), folder?.Id);
            }
            if (!folders.TryAdd(folder.Id, (folder, index)))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateFolder, ItemPath("/folders", index), folder.Id);
            }
        }

        var validated = new HashSet<string>(StringComparer.Ordinal);
        // Folders are known to be non-null here, because the first pass returns on a null folder.
        foreach (var start in input)
        {
            // Folders on the chain being walked from this start. A parent already in this set
            // means the chain has looped back.
            var active = new HashSet<string>(StringComparer.Ordinal);
            var current = start.Id;
            while (!validated.Contains(current))
            {
                var entry = folders[current];
                var folder = entry.Folder;
                var index = entry.Index;
                var parentId = folder.ParentId;
                // A folder without a parent ends the chain as a root.
                if (parentId is null)
                {
                    validated.Add(current);
                    break;
                }
                if (!folders.ContainsKey(parentId))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.UnknownFolder,
                        ItemPath("/folders", index) + "/parentId",
                        parentId);
                }
                // The current folder is added before its parent is checked, so a folder that is
                // its own parent is caught. Example: A with parent B and B with parent A gives
                // FolderCycle at B's "/parentId", with subject A.
                active.Add(current);
                if (active.Contains(parentId))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.FolderCycle,
                        ItemPath("/folders", index) + "/parentId",
                        parentId);
                }
                current = parentId;
            }
            // The chain ended at a root or at an already validated folder, so every folder on it
            // is valid too.
            validated.UnionWith(active);
        }
        return null;
    }

    /// <summary>
    /// Each band schema needs a non-blank kind, and kinds must be unique under ordinal comparison.
    /// Only the kinds are kept.
    /// </summary>
    private static ReportDefinitionDiagnostic? IndexBandSchemas(
        IReadOnlyList<ReportBandSchema> input,
        out HashSet<string> kinds)
    {
        kinds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < input.Count; index++)
        {
            var path = ItemPath("/bandSchemas", index);
            var schema = input[index];
            if (schema is null || string.IsNullOrWhiteSpace(schema.Kind))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidBandSchema,
                    path,
                    schema?.Kind);
            }
            if (!kinds.Add(schema.Kind))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateBandKind,
                    path + "/kind",
                    schema.Kind);
            }
        }
        return null;
    }

    /// <summary>
    /// Converts element schemas into ElementSchema lookups. A null list is rejected, while an empty
    /// one leaves no element kind supported. Each schema needs a unique non-blank kind and
    /// initialized property and binding arrays. Properties need unique names and defined types.
    /// Bindings need a unique slot and non-empty lists of defined sources and types.
    /// </summary>
    private static ReportDefinitionDiagnostic? IndexSchemas(
        IReadOnlyList<ReportElementSchema>? input,
        out Dictionary<string, ElementSchema> schemas)
    {
        schemas = new Dictionary<string, ElementSchema>(StringComparer.Ordinal);
        if (input is null)
        {
            return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidElementSchema, "/elementSchemas");
        }
        for (var index = 0; index < input.Count; index++)
        {
            var path = ItemPath("/elementSchemas", index);
            var schema = input[index];
            if (schema is null ||
                string.IsNullOrWhiteSpace(schema.Kind) ||
                schema.Properties.IsDefault ||
                schema.Bindings.IsDefault)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidElementSchema, path, schema?.Kind);
            }
            if (schemas.ContainsKey(schema.Kind))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateElementKind, path + "/kind", schema.Kind);
            }

            var properties = new Dictionary<string, ReportPropertySchema>(StringComparer.Ordinal);
            for (var propertyIndex = 0; propertyIndex < schema.Properties.Length; propertyIndex++)
            {
                var property = schema.Properties[propertyIndex];
                // A duplicate property name fails through TryAdd with the same issue as a
                // malformed property, at the duplicate's path.
                if (property is null ||
                    string.IsNullOrWhiteSpace(property.Name) ||
                    !Enum.IsDefined(property.Type) ||
                    !properties.TryAdd(property.Name, property))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.InvalidElementSchema,
                        ItemPath(path + "/properties", propertyIndex),
                        property?.Name);
                }
            }

            var bindings = new Dictionary<string, ReportBindingSchema>(StringComparer.Ordinal);
            for (var bindingIndex = 0; bindingIndex < schema.Bindings.Length; bindingIndex++)
            {
                var binding = schema.Bindings[bindingIndex];
                // A slot must list at least one source and one type. Every listed value must be a
                // defined enum member, and slots must be unique within the schema.
                if (binding is null ||
                    string.IsNullOrWhiteSpace(binding.Slot) ||
                    binding.Sources.IsDefaultOrEmpty ||
                    binding.Types.IsDefaultOrEmpty ||
                    binding.Sources.Any(source => !Enum.IsDefined(source)) ||
                    binding.Types.Any(type => !Enum.IsDefined(type)) ||
                    !bindings.TryAdd(binding.Slot, binding))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.InvalidElementSchema,
                        ItemPath(path + "/bindings", bindingIndex),
                        binding?.Slot);
                }
            }
            schemas.Add(schema.Kind, new ElementSchema(properties, bindings, schema.RequiresNestedReport));
        }
        return null;
    }

    /// <summary>
    /// Validates a report's datasets in order and collects, across all of them, the grouping
    /// fields, filter bindings and calculated fields. It also builds the per-dataset projections
    /// that relations and bindings look up by id. The stored datasets are the copies returned by
    /// filter validation.
    /// </summary>
    private static ReportDefinitionDiagnostic? IndexDatasets(
        ReportDefinition report,
        string path,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        IReadOnlyDictionary<FormulaPublicationScope, PublishedFormulaCatalog> formulaCatalogs,
        out Dictionary<string, DatasetFields> datasets,
        out ImmutableArray<ReportDataset> stored,
        out ImmutableArray<ResolvedReportGroupingField> groupingFields,
        out ImmutableArray<ReportAttributeFilterBinding> filterBindings,
        out ImmutableArray<ResolvedReportCalculatedField> calculatedFields)
    {
        datasets = new Dictionary<string, DatasetFields>(StringComparer.Ordinal);
        stored = ImmutableArray<ReportDataset>.Empty;
        groupingFields = ImmutableArray<ResolvedReportGroupingField>.Empty;
        filterBindings = ImmutableArray<ReportAttributeFilterBinding>.Empty;
        calculatedFields = ImmutableArray<ResolvedReportCalculatedField>.Empty;
        var storedBuilder = ImmutableArray.CreateBuilder<ReportDataset>(report.Datasets.Length);
        var groupingFieldBuilder =
            ImmutableArray.CreateBuilder<ResolvedReportGroupingField>();
        var filterBindingBuilder =
            ImmutableArray.CreateBuilder<ReportAttributeFilterBinding>();
        var calculatedFieldBuilder =
            ImmutableArray.CreateBuilder<ResolvedReportCalculatedField>();
        for (var index = 0; index < report.Datasets.Length; index++)
        {
            var dataset = report.Datasets[index];
            var itemPath = ItemPath(path + "/datasets", index);
            // A dataset needs a non-blank id, a non-zero class id and an initialized attribute
            // list.
            if (dataset is null ||
                string.IsNullOrWhiteSpace(dataset.Id) ||
                dataset.ClassId == 0 ||
                dataset.AttributeIds.IsDefault)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidDataset, itemPath, dataset?.Id);
            }
            // The projection holds this same set, and the set is filled only after the projection
            // is registered. Later readers of the dictionary therefore see the complete attribute
            // list.
            var fields = new HashSet<int>();
            var projection = new DatasetFields(dataset.ClassId, fields);
            if (!datasets.TryAdd(dataset.Id, projection))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateDataset, itemPath + "/id", dataset.Id);
            }
            if (!model.Classes.ContainsKey(dataset.ClassId))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.ClassNotPublished, itemPath + "/classId", Identity(dataset.ClassId));
            }
            // Every projected attribute must be a published field of the dataset's class and may
            // appear once. A repeated attribute is reported as InvalidDataset.
            for (var fieldIndex = 0; fieldIndex < dataset.AttributeIds.Length; fieldIndex++)
            {
                var attribute = dataset.AttributeIds[fieldIndex];
                var fieldPath = ItemPath(itemPath + "/attributeIds", fieldIndex);
                if (!model.Fields.ContainsKey(new PublishedAttributeId(dataset.ClassId, attribute)))
                {
                    return new ReportDefinitionDiagnostic(ReportDefinitionIssue.FieldNotPublished, fieldPath, Identity(attribute));
                }
                if (!fields.Add(attribute))
                {
                    return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidDataset, fieldPath, Identity(attribute));
                }
            }
            var filterError = ValidateDatasetFilter(
                dataset,
                itemPath,
                publication,
                model,
                out var validatedDataset,
                out var filterExpressions);
            if (filterError is not null)
                return filterError;
            // Each filter expression becomes a binding between the dataset and an attribute. The
            // catalog later passes these bindings into usage evidence.
            foreach (var expression in filterExpressions)
            {
                filterBindingBuilder.Add(new ReportAttributeFilterBinding(
                    dataset.Id,
                    expression.Path,
                    expression.Attribute));
            }
            var groupingError = ResolveGroupingFields(
                dataset,
                itemPath + "/groupByAttributeIds",
                model,
                projection,
                groupingFieldBuilder);
            if (groupingError is not null)
                return groupingError;

            // Calculated fields are resolved only after the projection is complete, because their
            // inputs must be projected attributes.
            if (!dataset.CalculatedFields.IsDefaultOrEmpty)
            {
                var calculatedError = ResolveCalculatedFields(
                    dataset,
                    itemPath + "/calculatedFields",
                    model,
                    projection,
                    formulaCatalogs,
                    calculatedFieldBuilder,
                    out var calculated);
                if (calculatedError is not null)
                    return calculatedError;
                // The record copy keeps the same attribute set and adds the calculated field
                // dictionary, which calculated field bindings look up.
                datasets[dataset.Id] = projection with
                {
                    CalculatedFields = calculated
                };
            }

            storedBuilder.Add(validatedDataset);
        }
        // Every dataset was added or the method returned, so the builder's count equals the
        // capacity.
        stored = storedBuilder.MoveToImmutable();
        groupingFields = groupingFieldBuilder.ToImmutable();
        filterBindings = filterBindingBuilder.ToImmutable();
        calculatedFields = calculatedFieldBuilder.ToImmutable();
        return null;
    }

    /// <summary>
    /// Resolves a dataset's grouping attributes into the shared builder. Each must be published,
    /// projected by the dataset, and listed once. Projection is checked before duplication, so an
    /// unpublished repeated attribute reports FieldNotPublished.
    /// </summary>
    internal static ReportDefinitionDiagnostic? ResolveGroupingFields(
        ReportDataset dataset,
        string path,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        DatasetFields projection,
        ImmutableArray<ResolvedReportGroupingField>.Builder resolved)
    {
        if (dataset.GroupByAttributeIds.IsDefaultOrEmpty)
            return null;
        var attributes = new HashSet<int>();
        for (var index = 0; index < dataset.GroupByAttributeIds.Length; index++)
        {
            var attribute = dataset.GroupByAttributeIds[index];
            var itemPath = ItemPath(path, index);
            var error = ResolveProjectedField(
                model,
                projection,
                attribute,
                itemPath,
                out var attributeId,
                out var field);
            if (error is not null)
                return error;
            if (!attributes.Add(attribute))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateGroupingField,
                    itemPath,
                    Identity(attribute));
            }
            resolved.Add(new ResolvedReportGroupingField(
                dataset.Id,
                attributeId,
                field));
        }
        return null;
    }

    /// <summary>
    /// Resolves relations between datasets. The source and target must be known datasets. The link
    /// attribute must be projected by the source and be the source class's single published
    /// reference to the target class. An equal relation may not appear twice. A default or empty
    /// array gives no relations.
    /// </summary>
    private static ReportDefinitionDiagnostic? ResolveRelations(
        ImmutableArray<ReportDatasetRelation> input,
        string path,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        IReadOnlyDictionary<string, DatasetFields> datasets,
        out ImmutableArray<ResolvedReportDatasetRelation> resolved)
    {
        resolved = ImmutableArray<ResolvedReportDatasetRelation>.Empty;
        if (input.IsDefaultOrEmpty)
            return null;

        var builder = ImmutableArray.CreateBuilder<ResolvedReportDatasetRelation>(input.Length);
        // Duplicates are found by the relation's equality, and only after the link checks have
        // passed.
        var seen = new HashSet<ReportDatasetRelation>();
        for (var index = 0; index < input.Length; index++)
        {
            var relation = input[index];
            var relationPath = ItemPath(path, index);
            if (relation is null)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidRelation,
                    relationPath);
            }
            if (string.IsNullOrWhiteSpace(relation.SourceDatasetId) ||
                !datasets.TryGetValue(relation.SourceDatasetId, out var source))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.UnknownDataset,
                    relationPath + "/sourceDatasetId",
                    relation.SourceDatasetId);
            }
            if (string.IsNullOrWhiteSpace(relation.TargetDatasetId) ||
                !datasets.TryGetValue(relation.TargetDatasetId, out var target))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.UnknownDataset,
                    relationPath + "/targetDatasetId",
                    relation.TargetDatasetId);
            }

            var linkPath = relationPath + "/linkAttributeId";
            // The link attribute is resolved against the source dataset, so it must be projected
            // there, not only published.
            var projectionError = ResolveProjectedField(
                model,
                source,
                relation.LinkAttributeId,
                linkPath,
                out var linkFieldId,
                out var linkField);
            if (projectionError is not null)
                return projectionError;
            var linkError = ValidateRelationLink(
                model.Classes[source.ClassId],
                target.ClassId,
                linkField,
                relation.LinkAttributeId,
                linkPath);
            if (linkError is not null)
                return linkError;
            if (!seen.Add(relation))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.DuplicateRelation,
                    relationPath,
                    relation.SourceDatasetId);
            }
            builder.Add(new ResolvedReportDatasetRelation(
                relation,
                linkFieldId,
                linkField,
                target.ClassId));
        }
        resolved = builder.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// Checks that a field is the class's single published reference to a target class. The field
    /// must be a named Reference field. Exactly one published reference may match it by attribute
    /// id or field name, and no other field of the class may share its name. That reference must
    /// agree on attribute id, field name and target class.
    /// </summary>
    private static ReportDefinitionDiagnostic? ValidateRelationLink(
        ClassModel source,
        int targetClassId,
        ClassField field,
        int attributeId,
        string path)
    {
        if (field.Type != LegacyFieldType.Reference ||
            string.IsNullOrWhiteSpace(field.Name))
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.RelationLinkMismatch,
                path,
                Identity(attributeId));
        }
        // Take(2) is enough to tell none, one and more than one apart. Null references are
        // skipped, and a class with no reference list gives null.
        var references = source.References?
            .Where(reference => reference is not null &&
                (reference.AttributeId == attributeId ||
                 reference.FieldName == field.Name))
            .Take(2)
            .ToArray();
        if (references is null or { Length: 0 })
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.RelationLinkNotPublished,
                path,
                Identity(attributeId));
        }
        // Two matching references, or two fields with the same name, make the link ambiguous even
        // when one reference would match exactly.
        if (references.Length > 1 ||
            source.Fields.Count(candidate => candidate.Name == field.Name) > 1)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.AmbiguousRelationLink,
                path,
                Identity(attributeId));
        }
        var reference = references[0];
        // Example: the reference (attribute 5, "Owner", target class 9) accepts attribute 5 named
        // "Owner" linking to class 9. The same field linked to class 8 gives RelationLinkMismatch.
        if (reference.AttributeId != attributeId ||
            reference.FieldName != field.Name ||
            reference.TargetClassId != targetClassId)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.RelationLinkMismatch,
                path,
                Identity(attributeId));
        }
        return null;
    }

    /// <summary>
    /// The field must be published on the dataset's class and also listed in the dataset's
    /// attributes. Publication is checked first, so an unpublished attribute reports
    /// FieldNotPublished even if listed. The out id is always set. The out field is left at its
    /// default when the field is not published.
    /// </summary>
    private static ReportDefinitionDiagnostic? ResolveProjectedField(
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        DatasetFields dataset,
        int attribute,
        string path,
        out PublishedAttributeId fieldId,
        out ClassField field)
    {
        fieldId = new PublishedAttributeId(dataset.ClassId, attribute);
        if (!model.Fields.TryGetValue(fieldId, out field!))
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.FieldNotPublished,
                path,
                Identity(attribute));
        }
        if (!dataset.Attributes.Contains(attribute))
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.FieldNotInDataset,
                path,
                Identity(attribute));
        }
        return null;
    }

    /// <summary>
    /// A dataset without a filter passes unchanged and has no expressions. Otherwise the condition
    /// is captured as a template for the dataset's class, with no parameter types and false for the
    /// boolean option. On success the dataset keeps the captured filter's original condition, and
    /// the expressions are returned for filter bindings.
    /// </summary>
    internal static ReportDefinitionDiagnostic? ValidateDatasetFilter(
        ReportDataset dataset,
        string path,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        out ReportDataset validated,
        out IReadOnlyList<SavedFilterExpressionResult> filterExpressions)
    {
        validated = dataset;
        filterExpressions = [];
        var condition = dataset.Filter;
        if (condition is null)
            return null;
        var capture = SavedFilter.CaptureTemplate(
            publication,
            dataset.ClassId,
            condition,
            ImmutableDictionary<string, LegacyFieldType>.Empty,
            false,
            model);
        var filter = capture.Filter;
        if (filter is null)
        {
            return new ReportDefinitionDiagnostic(
                ReportDefinitionIssue.InvalidFilter,
                path + "/filter",
                dataset.Id,
                capture.Validation);
        }
        validated = dataset with { Filter = filter.OriginalCondition };
        filterExpressions = capture.Validation.Expressions;
        return null;
    }

    /// <summary>
    /// Ids and indexes are formatted with the invariant culture, so paths and subjects do not vary
    /// by locale.
    /// </summary>
    private static string Identity(int id)
        => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: ItemPath("/reports", 2) gives "/reports/2".
    /// </summary>
    internal static string ItemPath(string collectionPath, int index)
        => $"{collectionPath}/{Identity(index)}";

    /// <summary>
    /// Checks a JSON value against a field type. Integers must be numbers that fit in Int64, so 1.5
    /// fails. Decimals must be strings in the invariant decimal format. References must be non-zero
    /// numbers that fit in Int32, so 3000000000 fails. Every remaining type is treated as temporal:
    /// a string checked by IsInvariantTemporal.
    /// </summary>
    private static bool MatchesType(JsonElement value, LegacyFieldType type)
        => type switch
        {
            LegacyFieldType.Text => value.ValueKind == JsonValueKind.String,
            LegacyFieldType.Integer => value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt64(out _),
            LegacyFieldType.Boolean => value.ValueKind is
                JsonValueKind.True or JsonValueKind.False,
            LegacyFieldType.Decimal => value.ValueKind == JsonValueKind.String &&
                NativeReadPayload.IsInvariantDecimal(
                    value.GetString().AsSpan()),
            LegacyFieldType.Reference => value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var reference) &&
                reference != 0,
            _ => value.ValueKind == JsonValueKind.String &&
                NativeReadPayload.IsInvariantTemporal(type, value.GetString())
        };

    /// <summary>
    /// What the catalog keeps for each revision: the resolved report, its snapshot path, the
    /// validator used for its layout, and its filter bindings.
    /// </summary>
    private sealed record CatalogEntry(
        ResolvedReportRevision Report,
        string Path,
        LayoutValidator Layout,
        ImmutableArray<ReportAttributeFilterBinding> FilterBindings);

    /// <summary>
    /// A dataset's class and projected attribute ids, used to resolve relations, grouping fields,
    /// inputs and bindings.
    /// </summary>
    internal sealed record DatasetFields(
        int ClassId,
        IReadOnlySet<int> Attributes)
    {
        /// <summary>
        /// Empty until IndexDatasets replaces the projection for a dataset that has calculated
        /// fields.
        /// </summary>
        public IReadOnlyDictionary<string, ResolvedReportCalculatedField>
            CalculatedFields { get; init; } =
            ImmutableDictionary<string, ResolvedReportCalculatedField>.Empty;
    }

    /// <summary>
    /// An element kind's properties by name and binding slots by slot name. The flag says whether
    /// the element must carry a nested report or must not carry one.
    /// </summary>
    internal sealed record ElementSchema(
        IReadOnlyDictionary<string, ReportPropertySchema> Properties,
        IReadOnlyDictionary<string, ReportBindingSchema> Bindings,
        bool RequiresNestedReport);

    /// <summary>
    /// Validates bands, elements, properties and bindings against the state given at construction.
    /// It is kept in each catalog entry. ValidateBands shares one element id set across all bands,
    /// so element ids must be unique across the whole report, not only within a band.
    /// </summary>
    internal sealed class LayoutValidator
    {
        private PublishedModelCompatibilityAnalyzer.ModelIndex model;
        private IReadOnlyDictionary<string, ElementSchema> schemas;
        private IReadOnlySet<string>? bandKinds;
        private IReadOnlyDictionary<string, DatasetFields> datasets;
        private IReadOnlyDictionary<string, ReportParameter> parameters;

        public LayoutValidator(
            PublishedModelCompatibilityAnalyzer.ModelIndex model,
            IReadOnlyDictionary<string, ElementSchema> schemas,
            IReadOnlySet<string>? bandKinds,
            IReadOnlyDictionary<string, DatasetFields> datasets,
            IReadOnlyDictionary<string, ReportParameter> parameters)
        {
            this.model = model;
            this.schemas = schemas;
            this.bandKinds = bandKinds;
            this.datasets = datasets;
            this.parameters = parameters;
        }

        /// <summary>
        /// Validates bands in order into normalized copies and one report-wide list of resolved
        /// bindings. Band ids must be unique. The outputs stay empty when any band fails.
        /// </summary>
        public ReportDefinitionDiagnostic? ValidateBands(
            ImmutableArray<ReportBand> bands,
            string path,
            out ImmutableArray<ReportBand> stored,
            out ImmutableArray<ResolvedReportBinding> resolved)
        {
            stored = ImmutableArray<ReportBand>.Empty;
            resolved = ImmutableArray<ResolvedReportBinding>.Empty;
            var bindings = ImmutableArray.CreateBuilder<ResolvedReportBinding>();
            var bandIds = new HashSet<string>(StringComparer.Ordinal);
            var elementIds = new HashSet<string>(StringComparer.Ordinal);
            var storedBands = ImmutableArray.CreateBuilder<ReportBand>(bands.Length);
            for (var index = 0; index < bands.Length; index++)
            {
                var itemPath = ItemPath(path, index);
                var band = bands[index];
                // The duplicate flag is computed before the call. A null id is never added. A
                // blank id is added, but ValidateBand reports InvalidBand for it before it looks
                // at the flag.
                var bandError = ValidateBand(
                    band,
                    itemPath,
                    band?.Id is { } id && !bandIds.Add(id),
                    elementIds,
                    bindings,
                    out var storedBand);
                if (bandError is not null)
                    return bandError;
                storedBands.Add(storedBand!);
            }
            stored = storedBands.MoveToImmutable();
            resolved = bindings.ToImmutable();
            return null;
        }

        /// <summary>
        /// A band needs a non-blank id and kind and an initialized elements array. It must not
        /// repeat an earlier id, and its kind must be known when band kinds were given. Its
        /// elements are validated in order. The stored band is a copy holding the normalized
        /// elements.
        /// </summary>
        public ReportDefinitionDiagnostic? ValidateBand(
            ReportBand band,
            string path,
            bool duplicateId,
            HashSet<string> elementIds,
            ImmutableArray<ResolvedReportBinding>.Builder resolved,
            out ReportBand stored)
        {
            stored = null!;
            if (band is null ||
                string.IsNullOrWhiteSpace(band.Id) ||
                string.IsNullOrWhiteSpace(band.Kind) ||
                band.Elements.IsDefault)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidBand, path, band?.Id);
            }
            if (duplicateId)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateBand, path + "/id", band.Id);
            }
            if (bandKinds is not null && !bandKinds.Contains(band.Kind))
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.UnsupportedBandKind,
                    path + "/kind",
                    band.Kind);
            }

            var storedElements = ImmutableArray.CreateBuilder<ReportElement>(
                band.Elements.Length);
            for (var elementIndex = 0; elementIndex < band.Elements.Length; elementIndex++)
            {
                var elementPath = ItemPath(path + "/elements", elementIndex);
                var element = band.Elements[elementIndex];
                // A null element is passed on with the null-forgiving operator. ValidateElement
                // checks for null first and reports InvalidElement.
                var elementError = ValidateElement(
                    band.Id,
                    element!,
                    elementPath,
                    element?.Id is { } id && !elementIds.Add(id),
                    resolved,
                    out var storedElement);
                if (elementError is not null)
                    return elementError;
                storedElements.Add(storedElement!);
            }
            stored = band with { Elements = storedElements.MoveToImmutable() };
            return null;
        }

        /// <summary>
        /// An element needs a non-blank id and kind, initialized properties and bindings, a unique
        /// id and a known kind. It must carry a nested report exactly when its schema requires one.
        /// Its properties are then validated, followed by its bindings. The stored element holds
        /// the cloned property values.
        /// </summary>
        public ReportDefinitionDiagnostic? ValidateElement(
            string bandId,
            ReportElement element,
            string path,
            bool duplicateId,
            ImmutableArray<ResolvedReportBinding>.Builder resolved,
            out ReportElement stored)
        {
            stored = null!;
            if (element is null ||
                string.IsNullOrWhiteSpace(element.Id) ||
                string.IsNullOrWhiteSpace(element.Kind) ||
                element.Properties.IsDefault ||
                element.Bindings.IsDefault)
            {
                return new ReportDefinitionDiagnostic(
                    ReportDefinitionIssue.InvalidElement,
                    path,
                    element?.Id);
            }
            if (duplicateId)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.DuplicateElement, path + "/id", element.Id);
            }
            if (!schemas.TryGetValue(element.Kind, out var schema))
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnsupportedElementKind, path + "/kind", element.Kind);
            }
            if (schema.RequiresNestedReport && element.NestedReport is null)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.NestedReportRequired, path + "/nestedReport", element.Id);
            }
            if (!schema.RequiresNestedReport && element.NestedReport is not null)
            {
                return new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnexpectedNestedReport, path + "/nestedReport", element.Id);
            }
            var propertyError = ValidateProperties(
                element,
                schema,
                path + "/properties",
                out var properties);
            if (propertyError is not null)
                return propertyError;
            var bindingError = ValidateBindings(
                bandId,
                element,
                schema,
                path + "/bindings",
                resolved);
            if (bindingError is not null)
                return bindingError;
            stored = element with { Properties = properties };
            return null;
        }

        /// <summary>
        /// Each property must be declared by the schema, given once, and hold a value of the
        /// declared type. Required properties must all be present. Values are cloned into the
        /// stored copies. On failure the out array stays empty.
        /// </summary>
        private static ReportDefinitionDiagnostic? ValidateProperties(
            ReportElement element,
            ElementSchema schema,
            string path,
            out ImmutableArray<ReportElementProperty> stored)
        {
            stored = ImmutableArray<ReportElementProperty>.Empty;
            var builder = ImmutableArray.CreateBuilder<ReportElementProperty>(
                element.Properties.Length);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < element.Properties.Length; index++)
            {
                var property = element.Properties[index];
                var itemPath = ItemPath(path, index);
                if (property is null ||
                    string.IsNullOrWhiteSpace(property.Name) ||
                    !schema.Properties.TryGetValue(property.Name, out var declaration))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.UnknownProperty,
                        itemPath + "/name",
                        property?.Name);
                }
                if (!seen.Add(property.Name))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.DuplicateProperty,
                        itemPath + "/name",
                        property.Name);
                }
                if (!MatchesType(property.Value, declaration.Type))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.InvalidPropertyValue,
                        itemPath + "/value",
                        property.Name);
                }
                // Clone lets the stored value outlive the JsonDocument the definition was parsed
                // from.
                builder.Add(property with { Value = property.Value.Clone() });
            }
            // Required properties are checked only after every supplied property is valid. A
            // missing one is reported at the properties path itself.
            foreach (var declaration in schema.Properties.Values)
            {
                if (declaration.Required && !seen.Contains(declaration.Name))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.RequiredPropertyMissing,
                        path,
                        declaration.Name);
                }
            }
            stored = builder.MoveToImmutable();
            return null;
        }

        /// <summary>
        /// Each binding must name a declared slot once and take one of three shapes. A field shape
        /// has a dataset and attribute. A parameter shape has a parameter id. A calculated field
        /// shape has a dataset and calculated field id. The slot must allow the shape's source and
        /// the bound value's type. Resolved bindings go into the report-wide builder. Required
        /// slots are checked after every binding has passed.
        /// </summary>
        private ReportDefinitionDiagnostic? ValidateBindings(
            string bandId,
            ReportElement element,
            ElementSchema schema,
            string path,
            ImmutableArray<ResolvedReportBinding>.Builder resolved)
        {
            var slots = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < element.Bindings.Length; index++)
            {
                var binding = element.Bindings[index];
                var itemPath = ItemPath(path, index);
                if (binding is null || string.IsNullOrWhiteSpace(binding.Slot))
                {
                    return new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidBinding, itemPath, binding?.Slot);
                }
                if (!schema.Bindings.TryGetValue(binding.Slot, out var declaration))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.UnknownBindingSlot,
                        itemPath + "/slot",
                        binding.Slot);
                }
                if (!slots.Add(binding.Slot))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.DuplicateBindingSlot,
                        itemPath + "/slot",
                        binding.Slot);
                }

                // The field shape needs a non-zero attribute id and a non-blank dataset id, with
                // the parameter and calculated field ids both null.
                if (binding is
                    {
                        AttributeId: not null,
                        ParameterId: null,
                        CalculatedFieldId: null,
                        DatasetId: not null
                    } fieldBinding &&
                    fieldBinding.AttributeId != 0 &&
                    !string.IsNullOrWhiteSpace(fieldBinding.DatasetId))
                {
                    if (!declaration.Sources.Contains(ReportBindingSource.Field))
                    {
                        return new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnsupportedBindingSource, itemPath, binding.Slot);
                    }
                    if (!datasets.TryGetValue(binding.DatasetId!, out var dataset))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.UnknownDataset,
                            itemPath + "/datasetId",
                            binding.DatasetId);
                    }
                    // The attribute must be published on the dataset's class and projected by the
                    // dataset.
                    var projectionError = ResolveProjectedField(
                        model,
                        dataset,
                        fieldBinding.AttributeId.Value,
                        itemPath + "/attributeId",
                        out var attributeId,
                        out var field);
                    if (projectionError is not null)
                        return projectionError;
                    if (!declaration.Types.Contains(field.Type))
                    {
                        return new ReportDefinitionDiagnostic(ReportDefinitionIssue.BindingTypeMismatch, itemPath, binding.Slot);
                    }
                    // A field binding records its field id and published field, besides the band
                    // and element ids.
                    resolved.Add(new ResolvedReportBinding(
                        bandId,
                        element.Id,
                        binding,
                        attributeId,
                        field));
                }
                else if (binding is
                    {
                        // The parameter shape needs a non-blank parameter id and no dataset,
                        // attribute or calculated field.
                        AttributeId: null,
                        DatasetId: null,
                        CalculatedFieldId: null,
                        ParameterId: not null
                    } parameterBinding &&
                    !string.IsNullOrWhiteSpace(parameterBinding.ParameterId))
                {
                    if (!declaration.Sources.Contains(ReportBindingSource.Parameter))
                    {
                        return new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnsupportedBindingSource, itemPath, binding.Slot);
                    }
                    if (!parameters.TryGetValue(parameterBinding.ParameterId!, out var parameter))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.UnknownParameter,
                            itemPath + "/parameterId",
                            parameterBinding.ParameterId);
                    }
                    // The parameter's declared type must be one of the slot's accepted types.
                    if (!declaration.Types.Contains(parameter.Type))
                    {
                        return new ReportDefinitionDiagnostic(ReportDefinitionIssue.BindingTypeMismatch, itemPath, binding.Slot);
                    }
                    resolved.Add(new ResolvedReportBinding(
                        bandId,
                        element.Id,
                        binding,
                        null,
                        null,
                        parameter));
                }
                else if (binding is
                    {
                        // The calculated field shape needs a non-blank dataset id and a calculated
                        // field id that is a valid opaque token, with attribute and parameter
                        // null.
                        AttributeId: null,
                        ParameterId: null,
                        DatasetId: not null,
                        CalculatedFieldId: not null
                    } calculatedBinding &&
                    !string.IsNullOrWhiteSpace(calculatedBinding.DatasetId) &&
                    OpaqueQueryToken.IsValid(calculatedBinding.CalculatedFieldId))
                {
                    if (!declaration.Sources.Contains(
                        ReportBindingSource.CalculatedField))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.UnsupportedBindingSource,
                            itemPath,
                            binding.Slot);
                    }
                    if (!datasets.TryGetValue(calculatedBinding.DatasetId!, out var dataset))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.UnknownDataset,
                            itemPath + "/datasetId",
                            calculatedBinding.DatasetId);
                    }
                    // Only calculated fields declared on the named dataset can be found here. A
                    // field with the same id on another dataset does not match.
                    if (!dataset.CalculatedFields.TryGetValue(
                        calculatedBinding.CalculatedFieldId!,
                        out var calculated))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.UnknownCalculatedField,
                            itemPath + "/calculatedFieldId",
                            calculatedBinding.CalculatedFieldId);
                    }
                    // The slot's accepted types are compared with the calculated field's value
                    // type.
                    if (!declaration.Types.Contains(calculated.ValueType.Type))
                    {
                        return new ReportDefinitionDiagnostic(
                            ReportDefinitionIssue.BindingTypeMismatch,
                            itemPath,
                            binding.Slot);
                    }
                    resolved.Add(new ResolvedReportBinding(
                        bandId,
                        element.Id,
                        binding)
                    {
                        CalculatedField = calculated
                    });
                }
                else
                {
                    // Any other combination is rejected. Examples are an attribute with a
                    // parameter id, or a zero attribute id.
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.InvalidBinding,
                        itemPath,
                        binding.Slot);
                }
            }
            // Required slots are checked in schema order. The first slot with no binding is
            // reported at the bindings path.
            foreach (var declaration in schema.Bindings.Values)
            {
                if (declaration.Required && !slots.Contains(declaration.Slot))
                {
                    return new ReportDefinitionDiagnostic(
                        ReportDefinitionIssue.RequiredBindingMissing,
                        path,
                        declaration.Slot);
                }
            }
            return null;
        }
    }
}
