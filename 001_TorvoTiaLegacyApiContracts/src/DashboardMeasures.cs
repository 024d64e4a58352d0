/*
 * Binds a dashboard measure definition to a saved-filter publication, then checks scalar aggregate
 * results and reconciles card, table footer and chart readings against a provider result. Bind
 * runs its checks in a fixed order and returns the first failure as a diagnostic with a pointer
 * into the definition. On success it builds a DashboardMeasure that holds the definition, with its
 * filters replaced by the captured ones, and the looked-up source field. ValidateResult and
 * CompareObservations run only on that bound instance and rely on its Definition and SourceField.
 * Validation of any single result goes through ValidateInScope.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A runtime connection between a sealed measure definition and its exact publication scope.
/// </summary>
public sealed class DashboardMeasure
{
    /// <summary>
    /// Private, so instances come only from Bind after every check has passed; for count measures
    /// sourceField is null because BindAggregate never looks up a field for them.
    /// </summary>
    private DashboardMeasure(DashboardMeasureDefinition definition, ClassField sourceField)
    {
        Definition = definition;
        SourceField = sourceField;
    }

    /// <summary>Gets the publication-scoped measure definition.</summary>
    public DashboardMeasureDefinition Definition { get; }

    /// <summary>Gets the immutable field reference captured for an aggregate measure.</summary>
    public ClassField SourceField { get; }

    /// <summary>Binds a definition to a publication, or returns an exact diagnostic.</summary>
    public static DashboardMeasureBinding Bind(DashboardMeasureDefinition definition, SavedFilterPublication publication) =>
        Bind(definition, publication, null);

    /// <summary>
    /// Accepts an already indexed model so callers can skip re-indexing; when it is null the model
    /// is indexed here. Each step returns at its first failure, so a diagnostic reports only the
    /// earliest problem in this order: identity, publication, scope, class, aggregate, empty set,
    /// selection.
    /// </summary>
    internal static DashboardMeasureBinding Bind(
        DashboardMeasureDefinition definition,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex? model)
    {
        if (definition is null || !OpaqueQueryToken.IsValid(definition.Id) || !OpaqueQueryToken.IsValid(definition.Revision))
        {
            return new DashboardMeasureBinding(null, new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidDefinition, string.Empty));
        }

        // The property pattern both rejects a null Model and captures it as publishedModel, which
        // the revision check and indexing use below.
        if (publication is null || publication.Model is not { } publishedModel || !OpaqueQueryToken.IsValid(publication.ModelContext))
        {
            return new DashboardMeasureBinding(null, new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidPublication, string.Empty));
        }

        if (definition.ModelContext != publication.ModelContext)
        {
            return new DashboardMeasureBinding(
                null,
                new DashboardMeasureDiagnostic(DashboardMeasureIssue.ModelScopeMismatch, "/modelContext"));
        }

        // Context and revision are reported separately so the pointer shows which half of the
        // model scope differs.
        if (definition.ModelRevision != publishedModel.ModelRevision)
        {
            return new DashboardMeasureBinding(
                null,
                new DashboardMeasureDiagnostic(DashboardMeasureIssue.ModelScopeMismatch, "/modelRevision"));
        }

        // Issues are collected only when this method builds the index; a supplied model leaves the
        // list empty.
        var modelIssues = new List<PublishedModelCompatibilityIssue>();
        model ??= PublishedModelCompatibilityAnalyzer.IndexModel(
            publishedModel,
            PublishedModelEvidenceSource.CurrentModel,
            modelIssues);
        // A model that cannot be indexed is reported as an invalid publication, and the indexing
        // issues are attached so the cause is kept.
        if (model is null)
        {
            return new DashboardMeasureBinding(
                null,
                new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidPublication, string.Empty)
                {
                    ModelIssues = [.. modelIssues]
                });
        }

        // The class must be checked before the aggregate, because field lookups are keyed by this
        // class id.
        if (!model.Classes.ContainsKey(definition.ClassId))
        {
            return new DashboardMeasureBinding(
                null,
                new DashboardMeasureDiagnostic(DashboardMeasureIssue.ClassNotPublished, "/classId"));
        }

        var aggregateDiagnostic = BindAggregate(definition, model, out var boundField);
        if (aggregateDiagnostic is not null)
        {
            return new DashboardMeasureBinding(null, aggregateDiagnostic);
        }

        // Only the two named values pass; any other value of the enum, including an undeclared
        // one, counts as a missing declaration.
        if (definition.EmptySet is not (DashboardEmptySetValue.Null or DashboardEmptySetValue.Zero))
        {
            return new DashboardMeasureBinding(
                null,
                new DashboardMeasureDiagnostic(DashboardMeasureIssue.EmptySetDeclarationMissing, "/emptySet"));
        }

        var selectionDiagnostic = BindSelection(definition, publication, model, out var boundSelection);
        if (selectionDiagnostic is not null)
        {
            return new DashboardMeasureBinding(null, selectionDiagnostic);
        }

        // The with-expression stores a copy whose selection holds the captured filters and leaves
        // the caller's definition unchanged; boundField is null for count measures.
        return new DashboardMeasureBinding(
            new DashboardMeasure(definition with { Selection = boundSelection! }, boundField!),
            null);
    }

    /// <summary>Validates a scalar result without reference or topology context.</summary>
    public DashboardMeasureDiagnostic? ValidateResult(
        DashboardMeasureScope expectedScope,
        DashboardAggregateResult result)
    {
        // A scope that does not name this exact measure and selection is rejected before the
        // result is read.
        if (!IsExpectedScope(expectedScope))
        {
            return new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.InvalidExpectedScope,
                "/scope");
        }

        return ValidateInScope(expectedScope, result);
    }

    /// <summary>Compares observations only when all carry the expected immutable scope.</summary>
    public DashboardMeasureDiagnostic? CompareObservations(
        DashboardMeasureScope expectedScope,
        DashboardAggregateResult providerResult,
        IReadOnlyList<DashboardMeasureObservation> observations)
    {
        // The provider result is checked first; if it fails, its diagnostic is returned without an
        // observation index.
        var providerDiagnostic = ValidateResult(expectedScope, providerResult);
        if (providerDiagnostic is not null)
        {
            return providerDiagnostic;
        }

        if (observations is null || observations.Count == 0)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidObservation, string.Empty);
        }

        // Stops at the first failing observation, and the zero-based index in the diagnostic
        // points at it.
        for (var index = 0; index < observations.Count; index++)
        {
            var observation = observations[index];
            if (observation is null
                || observation.Surface is not (DashboardMeasureSurface.Card or DashboardMeasureSurface.TableFooter or DashboardMeasureSurface.Chart))
            {
                return new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.InvalidObservation,
                    "/surface",
                    index);
            }

            var result = observation.Result;
            var scopeDiagnostic = ValidateInScope(expectedScope, result);
            if (scopeDiagnostic is not null)
            {
                // ValidateInScope does not know the index, so it is added to a copy of its
                // diagnostic here.
                return scopeDiagnostic with { ObservationIndex = index };
            }

            // Both counts have already been checked as non-null and non-negative, so this compares
            // real counts.
            if (result.SelectedRowCount != providerResult.SelectedRowCount)
            {
                return new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.RowCountMismatch,
                    "/selectedRowCount",
                    index);
            }

            // Value is non-null for both results here because ValidateInScope returned null for
            // each.
            if (!SameValue(providerResult.Value!.Value, result.Value!.Value))
            {
                return new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.ValueMismatch,
                    "/value",
                    index);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the operation's shape against the model and sets field only for non-count operations;
    /// on success with count, field stays null.
    /// </summary>
    private static DashboardMeasureDiagnostic? BindAggregate(
        DashboardMeasureDefinition definition,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        out ClassField? field)
    {
        field = null;
        // A count takes no source attribute or type, yields an integer and has no precision.
        if (definition.Operation is "count")
        {
            if (definition.SourceAttributeId is not null || definition.SourceType is not null)
            {
                return new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.InvalidAggregate,
                    "/sourceAttributeId");
            }

            if (definition.ResultType != LegacyFieldType.Integer)
            {
                return new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.InvalidAggregate,
                    "/resultType");
            }

            return definition.Precision is null
                ? null
                : new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidPrecision, "/precision");
        }

        // Non-count operations need a source attribute published on the measure's class; the
        // lookup key pairs the class id with the attribute id.
        if (definition.SourceAttributeId is not { } attributeId
            || !model.Fields.TryGetValue(
                new PublishedAttributeId(definition.ClassId, attributeId),
                out field))
        {
            return new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.UnknownSourceField,
                "/sourceAttributeId");
        }

        // The declared source type must still equal the published field type, so a changed field
        // kind stops the binding.
        if (definition.SourceType != field.Type)
        {
            return new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.SourceFieldChanged,
                "/sourceType");
        }

        // Only integer or decimal fields are accepted, and the operation must form a valid
        // QueryAggregate with the field's name.
        if (field.Type is not (LegacyFieldType.Integer or LegacyFieldType.Decimal)
            || !new QueryAggregate(definition.Operation, field.Name).IsValid())
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidAggregate, "/operation");
        }

        // Every non-count aggregate must declare a decimal result.
        if (definition.ResultType != LegacyFieldType.Decimal)
        {
            return new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.InvalidAggregate,
                "/resultType");
        }

        // Needs Digits above zero, Scale zero or more, and Scale no larger than Digits; for
        // example Digits 5 with Scale 2 passes, while Digits 5 with Scale 6 fails.
        if (definition.Precision is not { Digits: > 0, Scale: >= 0 } precision
            || precision.Scale > precision.Digits)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidPrecision, "/precision");
        }

        return null;
    }

    /// <summary>
    /// Captures the row filter, global filter and each local exclusion against the publication, and
    /// on success sets bound to a copy of the selection that holds the captured conditions.
    /// </summary>
    private static DashboardMeasureDiagnostic? BindSelection(
        DashboardMeasureDefinition definition,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        out DashboardRowSelection? bound)
    {
        bound = null;
        var selection = definition.Selection;
        // A default ImmutableArray is rejected, while an empty one is allowed.
        if (selection is null
            || !OpaqueQueryToken.IsValid(selection.Id)
            || selection.LocalExclusions.IsDefault)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidSelection, "/selection");
        }

        // A null row or global filter stays null and is not an error.
        var rowFilter = CaptureFilter(selection.RowFilter, "/selection/rowFilter", out var filterError);
        if (filterError is not null)
        {
            return filterError;
        }

        var globalFilter = CaptureFilter(selection.GlobalFilter, "/selection/globalFilter", out var globalError);
        if (globalError is not null)
        {
            return globalError;
        }

        // The capacity equals the exclusion count, which MoveToImmutable requires when the builder
        // is drained below.
        var exclusions = ImmutableArray.CreateBuilder<QueryCondition>(selection.LocalExclusions.Length);
        for (var index = 0; index < selection.LocalExclusions.Length; index++)
        {
            // Builds pointers such as "/selection/localExclusions/2" using invariant digits.
            var capturePath = "/selection/localExclusions/" + index.ToString(CultureInfo.InvariantCulture);
            var exclusion = CaptureFilter(selection.LocalExclusions[index], capturePath, out var exclusionError);
            // Unlike the two filters above, a null exclusion is an error: CaptureFilter returns
            // null with no error, so the fallback diagnostic names the exclusion's path.
            if (exclusion is null)
            {
                return exclusionError ?? new DashboardMeasureDiagnostic(
                    DashboardMeasureIssue.InvalidFilter,
                    capturePath);
            }

            exclusions.Add(exclusion);
        }

        bound = selection with
        {
            RowFilter = rowFilter,
            GlobalFilter = globalFilter,
            LocalExclusions = exclusions.MoveToImmutable()
        };
        return null;

        // Uses the enclosing publication, definition and model, so each condition is captured
        // against the same class and index.
        QueryCondition? CaptureFilter(
            QueryCondition? condition,
            string path,
            out DashboardMeasureDiagnostic? error)
        {
            error = null;
            if (condition is null)
            {
                return null;
            }

            // Captures with an empty string-to-type map and the flag false, reusing the index
            // built or passed in by Bind.
            var capture = SavedFilter.CaptureTemplate(publication, definition.ClassId, condition, ImmutableDictionary<string, LegacyFieldType>.Empty, false, model);
            if (capture.Filter is { } filter)
            {
                // On success the filter's original condition is kept, not the capture wrapper.
                return filter.OriginalCondition;
            }

            // The capture's validation is attached so the nested filter failure is kept.
            error = new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.InvalidFilter,
                path,
                FilterValidation: capture.Validation);
            return null;
        }
    }

    /// <summary>
    /// Ids and revisions of the model, measure and selection must match the bound definition, but
    /// the selection revision and data snapshot revision are only checked as valid tokens.
    /// Selection is non-null here because Bind replaced it with the bound one.
    /// </summary>
    private bool IsExpectedScope(DashboardMeasureScope scope) =>
        scope is not null
        && scope.ModelContext == Definition.ModelContext
        && scope.ModelRevision == Definition.ModelRevision
        && scope.MeasureId == Definition.Id
        && scope.MeasureRevision == Definition.Revision
        && scope.SelectionId == Definition.Selection!.Id
        && OpaqueQueryToken.IsValid(scope.SelectionRevision)
        && OpaqueQueryToken.IsValid(scope.DataSnapshotRevision);

    /// <summary>
    /// Checks run in this order: presence, scope, row count, value presence, null handling, type
    /// and precision, then the empty-set rule.
    /// </summary>
    private DashboardMeasureDiagnostic? ValidateInScope(
        DashboardMeasureScope scope,
        DashboardAggregateResult result)
    {
        if (result is null)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.MissingResult, string.Empty);
        }

        // The result must carry a scope equal to the expected one under the scope type's !=
        // operator.
        if (result.Scope != scope)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.IncomparableScope, "/scope");
        }

        if (result.SelectedRowCount is not { } rowCount || rowCount < 0)
        {
            return new DashboardMeasureDiagnostic(
                DashboardMeasureIssue.InvalidRowCount,
                "/selectedRowCount");
        }

        if (result.Value is not { } value)
        {
            return new DashboardMeasureDiagnostic(DashboardMeasureIssue.MissingResult, "/value");
        }

        bool zero;
        // A null value with zero rows passes only when the empty-set declaration is Null. With
        // rows, it passes only when the source field is nullable, so it always fails for count
        // measures, whose SourceField is null.
        if (value.IsNull)
        {
            if (rowCount == 0)
            {
                return Definition.EmptySet != DashboardEmptySetValue.Null
                    ? new DashboardMeasureDiagnostic(DashboardMeasureIssue.EmptySetMismatch, "/value")
                    : null;
            }

            return SourceField?.Nullable == true
                ? null
                : new DashboardMeasureDiagnostic(DashboardMeasureIssue.ResultTypeMismatch, "/value");
        }

        // Integer results belong to count measures: with rows the value must equal the row count,
        // for example 3 rows with value 3 passes but value 4 fails; zero rows are left to the
        // empty-set check.
        if (Definition.ResultType == LegacyFieldType.Integer)
        {
            if (value.GetInteger() is not { } integer)
            {
                return new DashboardMeasureDiagnostic(DashboardMeasureIssue.ResultTypeMismatch, "/value");
            }

            if (rowCount > 0 && integer != rowCount)
            {
                return new DashboardMeasureDiagnostic(DashboardMeasureIssue.CountMismatch, "/value");
            }

            zero = integer == 0;
        }
        else
        {
            // Decimal results arrive as strings and must pass the invariant decimal format check
            // before any digit counting.
            if (value.GetString() is not { } decimalValue
                || !NativeReadPayload.IsInvariantDecimal(decimalValue))
            {
                return new DashboardMeasureDiagnostic(DashboardMeasureIssue.ResultTypeMismatch, "/value");
            }

            if (!MatchesPrecision(decimalValue, Definition.Precision!))
            {
                return new DashboardMeasureDiagnostic(DashboardMeasureIssue.PrecisionMismatch, "/value");
            }

            zero = IsDecimalZero(decimalValue);
        }

        // With zero rows a non-null value passes only if the declaration is Zero and the value is
        // zero; for example "0.00" passes under Zero, while "1.00" or any value under Null fails.
        return rowCount == 0 && (Definition.EmptySet != DashboardEmptySetValue.Zero || !zero)
            ? new DashboardMeasureDiagnostic(DashboardMeasureIssue.EmptySetMismatch, "/value")
            : null;
    }

    /// <summary>
    /// Counts digits after the dot for the scale and whole digits left after sign and leading zeros
    /// are stripped. For "-012.50" the magnitude is "12.50", giving scale 2 and whole "12", which
    /// fits Digits 5 and Scale 2 because 2 is at most 5 minus 2.
    /// </summary>
    private static bool MatchesPrecision(string value, DashboardDecimalPrecision precision)
    {
        var magnitude = DecimalMagnitude(value);
        var dot = magnitude.IndexOf('.');
        var scale = dot < 0 ? 0 : magnitude.Length - dot - 1;
        var whole = dot < 0 ? magnitude : magnitude[..dot];
        return scale == precision.Scale && whole.Length <= precision.Digits - scale;
    }

    /// <summary>
    /// Two nulls are equal and one null is not. Integers are compared as numbers, and decimals by
    /// magnitude text; both decimals already passed the same scale check, so their text lines up.
    /// </summary>
    private bool SameValue(LegacyValue left, LegacyValue right)
    {
        if (left.IsNull || right.IsNull)
        {
            return left.IsNull && right.IsNull;
        }

        if (Definition.ResultType == LegacyFieldType.Integer)
        {
            return left.GetInteger() == right.GetInteger();
        }

        var leftValue = left.GetString()!;
        var rightValue = right.GetString()!;
        // Signs may differ only when the value is zero, so "-0.00" equals "0.00".
        var sameSign = leftValue[0] == '-' == (rightValue[0] == '-');
        return DecimalMagnitude(leftValue).SequenceEqual(DecimalMagnitude(rightValue))
            && (sameSign || IsDecimalZero(leftValue));
    }

    /// <summary>
    /// Strips one leading minus and then leading zeros, so "-007.5" gives "7.5" and "0" gives an
    /// empty span.
    /// </summary>
    private static ReadOnlySpan<char> DecimalMagnitude(string value) =>
        value.AsSpan(value[0] == '-' ? 1 : 0).TrimStart('0');

    /// <summary>
    /// True when nothing but zeros and the dot remain, including an empty magnitude, so "0.000" and
    /// "-0" count as zero.
    /// </summary>
    private static bool IsDecimalZero(string value) =>
        DecimalMagnitude(value).IndexOfAnyExcept('0', '.') < 0;
}

/// <summary>
/// Identifies whether a scalar observation came from a card, table footer, or chart plot.
/// </summary>
public enum DashboardMeasureSurface
{
    /// <summary>Observed from the card scalar read path.</summary>
    Card = 1,

    /// <summary>Observed from the table footer scalar read path.</summary>
    TableFooter = 2,

    /// <summary>Observed from the chart plot scalar read path.</summary>
    Chart = 3
}

/// <summary>An explicitly scope-qualified scalar observation for reconciliation.</summary>
public sealed record DashboardMeasureObservation(
    DashboardMeasureSurface Surface,
    DashboardAggregateResult Result);

/// <summary>Exact measure validation or reconciliation failure.</summary>
public enum DashboardMeasureIssue
{
    /// <summary>The measure definition is malformed.</summary>
    InvalidDefinition = 1,

    /// <summary>The publication identity is malformed.</summary>
    InvalidPublication = 2,

    /// <summary>Definition and publication model scopes differ.</summary>
    ModelScopeMismatch = 3,

    /// <summary>The measure class is not present in the publication.</summary>
    ClassNotPublished = 8,

    /// <summary>The aggregate is unsupported.</summary>
    InvalidAggregate = 5,

    /// <summary>The referenced source attribute is not published.</summary>
    UnknownSourceField = 4,

    /// <summary>The source attribute kind changed.</summary>
    SourceFieldChanged = 6,

    /// <summary>The declared output family is unsupported.</summary>
    ResultTypeMismatch = 9,

    /// <summary>The decimal precision declaration is invalid.</summary>
    InvalidPrecision = 7,

    /// <summary>The empty-set placeholder declaration is missing or unsupported.</summary>
    EmptySetDeclarationMissing = 11,

    /// <summary>The referenced or supplied selection frontier is malformed.</summary>
    InvalidSelection = 12,

    /// <summary>A saved filter could not be captured against the publication.</summary>
    InvalidFilter = 10,

    /// <summary>No expected result scope was supplied.</summary>
    InvalidExpectedScope = 13,

    /// <summary>No result was supplied.</summary>
    MissingResult,

    /// <summary>Results from another immutable evaluation cell were supplied.</summary>
    IncomparableScope,

    /// <summary>The selected-row count is malformed.</summary>
    InvalidRowCount,

    /// <summary>A count value differs from its selected-row count.</summary>
    CountMismatch,

    /// <summary>A decimal value differs from its declared precision.</summary>
    PrecisionMismatch,

    /// <summary>A placeholder value contradicts selected-row presence.</summary>
    EmptySetMismatch,

    /// <summary>The observation wrapper is absent or from an unsupported surface.</summary>
    InvalidObservation,

    /// <summary>Compatible same-scope rows disagreed about selected-row count.</summary>
    RowCountMismatch,

    /// <summary>Compatible same-scope rows disagreed about the scalar value.</summary>
    ValueMismatch
}

/// <summary>Structured derived-measure diagnostics with no provider evidence.</summary>
public sealed record DashboardMeasureDiagnostic
{
    /// <summary>Initializes a measure diagnostic.</summary>
    public DashboardMeasureDiagnostic(
        DashboardMeasureIssue Issue,
        string Pointer,
        int? ObservationIndex = null,
        SavedFilterValidation? FilterValidation = null)
    {
        // Assigns the four constructor values; ModelIssues is not a constructor argument and is
        // set only through its initializer.
        this.Issue = Issue;
        this.Pointer = Pointer;
        this.ObservationIndex = ObservationIndex;
        this.FilterValidation = FilterValidation;
    }

    /// <summary>Gets the diagnostic class.</summary>
    public DashboardMeasureIssue Issue { get; init; }

    /// <summary>Gets the contract pointer; empty means whole definition or scope.</summary>
    public string Pointer { get; init; }

    /// <summary>Gets the zero-based observation index for reconciliation failures.</summary>
    public int? ObservationIndex { get; init; }

    /// <summary>Gets nested saved-filter diagnostics, if applicable.</summary>
    public SavedFilterValidation? FilterValidation { get; init; }

    /// <summary>Gets nested model diagnostics, if applicable.</summary>
    public ImmutableArray<PublishedModelCompatibilityIssue> ModelIssues { get; init; } = [];

    /// <summary>Deconstructs the diagnostic into its constructor values.</summary>
    public void Deconstruct(
        out DashboardMeasureIssue Issue,
        out string Pointer,
        out int? ObservationIndex,
        out SavedFilterValidation? FilterValidation)
    {
        // Deconstruction returns the four constructor values; ModelIssues is not among them.
        Issue = this.Issue;
        Pointer = this.Pointer;
        ObservationIndex = this.ObservationIndex;
        FilterValidation = this.FilterValidation;
    }
}

/// <summary>Either a correctly scoped measure runtime or pointer-exact diagnostics.</summary>
public sealed record DashboardMeasureBinding(
    DashboardMeasure? Measure,
    DashboardMeasureDiagnostic? Diagnostic);
