/*
 * Works out whether changing a published legacy attribute to another field type would lose any
 * stored values. Evaluate checks its inputs in a fixed order: the request shape, the publication
 * pin, the dependency scope, whether attribute usage is complete, the conversion policy, and the
 * projection's scope and coverage. It stops at the first failed check and returns a diagnostic.
 * Otherwise it walks every projected record value, counting nulls and values the target type
 * cannot hold, and keeps a capped list of offending examples. The counts and the attribute usage
 * are combined into one report.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// ConvertibleCount is ExaminedCount minus NonrepresentableCount, so nulls that the target accepts
/// count as convertible.
/// </summary>
public sealed record FieldTypeImpactReport(
    FieldTypeImpactRequest Request,
    LegacyFieldType SourceType,
    bool SourceNullable,
    FieldValueCoverage Coverage,
    int ExaminedCount,
    int ConvertibleCount,
    int NonrepresentableCount,
    int NullCount,
    ImmutableArray<FieldTypeImpactExample> OffendingExamples,
    PublishedAttributeUsage Usage)
{
    /// <summary>
    /// A Sample projection never yields a complete report, even if it has no failures.
    /// </summary>
    public bool IsComplete =>
        Coverage == FieldValueCoverage.CompleteSnapshot && Usage.IsComplete;

    /// <summary>
    /// For example, 14 nonrepresentable values with 10 stored examples gives 4.
    /// </summary>
    public int OmittedExampleCount => NonrepresentableCount - OffendingExamples.Length;

    public IEnumerable<string> AffectedOperationIds =>
        Usage.Matches
            .Where(match => match.Artifact.Kind == PublishedArtifactKind.Operation)
            .Select(match => match.Artifact.Id);
}

/// <summary>
/// Evaluate fills IncompleteUsage only when it returns the IncompleteDependencies diagnostic.
/// </summary>
public sealed record FieldTypeImpactResult(
    FieldTypeImpactReport? Report,
    FieldTypeImpactDiagnostic? Diagnostic,
    PublishedAttributeUsage? IncompleteUsage = null);

public static class PublishedFieldTypeImpact
{
    /// <summary>
    /// Caps how many offending examples the report keeps; the count of nonrepresentable values is
    /// not capped.
    /// </summary>
    public const int MaxExamples = 10;
    /// <summary>
    /// Longer example text is cut to this many characters and flagged as truncated.
    /// </summary>
    public const int MaxExampleValueLength = 96;

    public static FieldTypeImpactResult Evaluate(
        SavedFilterPublication publication,
        FieldTypeImpactRequest? request,
        FieldTypeValueProjection? projection,
        PublishedArtifactDependencySnapshot? dependencies)
    {
        // Zero class and attribute ids are rejected along with unset or invalid pin tokens.
        if (request?.Scope is not { } scope
            || scope.Publication is not { } pin
            || scope.Attribute.ClassId == 0
            || scope.Attribute.AttributeId == 0
            || !OpaqueQueryToken.IsValid(pin.ModelContext)
            || !OpaqueQueryToken.IsValid(pin.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.DataSnapshotRevision)
            || !Enum.IsDefined(request.TargetType))
            return Reject(FieldTypeImpactIssue.InvalidRequest);

        if (publication?.Model?.Classes is not { } modelClasses
            || publication.ModelContext != pin.ModelContext
            || publication.Model.ModelRevision != pin.ModelRevision)
            return Reject(FieldTypeImpactIssue.PublicationMismatch);

        // A null dependency snapshot skips this check entirely.
        if (dependencies is not null
            && (dependencies.ModelContext != pin.ModelContext
                || dependencies.Model?.Classes is not { } dependencyClasses
                || dependencies.Model.ModelRevision != pin.ModelRevision
                || !PublishedModelCompatibilityAnalyzer.MatchesProjection(modelClasses, dependencyClasses)))
            return Reject(FieldTypeImpactIssue.DependencyScopeMismatch);

        var usage = PublishedAttributeUsageLookup.Find(dependencies, scope.Attribute);
        // The usage is returned alongside the diagnostic so the caller can see which dependencies
        // are missing.
        if (!usage.IsComplete)
            return new FieldTypeImpactResult(null,
                new FieldTypeImpactDiagnostic(FieldTypeImpactIssue.IncompleteDependencies), usage);

        // With no matching class or field, First throws InvalidOperationException instead of
        // returning a diagnostic.
        var field = modelClasses.First(modelClass => modelClass.Id == scope.Attribute.ClassId)
            .Fields.First(field => field.AttributeId == scope.Attribute.AttributeId);

        if (request.Policy is not { } policy || !Supports(policy, field.Type, request.TargetType))
            return Reject(FieldTypeImpactIssue.UnsupportedPolicy);

        if (projection is null || projection.Scope != scope)
            return Reject(FieldTypeImpactIssue.ProjectionScopeMismatch);

        var values = projection.Values;
        if (values.IsDefault)
            return Reject(FieldTypeImpactIssue.MissingValue);
        // A Sample must carry no expected count, and a CompleteSnapshot must have exactly its
        // expected count of values. Any other coverage value is rejected.
        if (!(projection.Coverage switch
            {
                FieldValueCoverage.Sample => projection.ExpectedRecordCount is null,
                FieldValueCoverage.CompleteSnapshot =>
                    projection.ExpectedRecordCount == values.Length,
                _ => false
            }))
            return Reject(FieldTypeImpactIssue.MissingValue);

        var identifiers = new HashSet<int>();
        var examples = ImmutableArray.CreateBuilder<FieldTypeImpactExample>();
        int nullCount = 0, nonrepresentable = 0;
        // A rejection inside the loop drops all counts gathered so far and reports only the
        // offending record id.
        foreach (var item in values)
        {
            if (item.RecordId is 0)
                return Reject(FieldTypeImpactIssue.InvalidRecordId, item.RecordId);
            if (!identifiers.Add(item.RecordId))
                return Reject(FieldTypeImpactIssue.DuplicateRecord, item.RecordId);
            if (item.Value is not { } value)
                return Reject(FieldTypeImpactIssue.MissingValue, item.RecordId);

            FieldTypeValueFailure? failure;
            // A null is invalid when the source field is not nullable. Otherwise it always counts
            // toward NullCount and fails only when the target is not nullable.
            if (value.IsNull)
            {
                if (!field.Nullable)
                    return Reject(FieldTypeImpactIssue.InvalidSourceValue, item.RecordId);
                nullCount++;
                failure = request.TargetNullable
                    ? null
                    : FieldTypeValueFailure.NullNotAllowed;
            }
            else if (policy.Rule is FieldTypeConversionRule.IntegerToFixedDecimal)
            {
                if (value.GetInteger() is not { } integer)
                    return Reject(FieldTypeImpactIssue.InvalidSourceValue, item.RecordId);
                // Counts the digits without the sign, so -12345 gives 5. With precision 7 and
                // scale 2 there is room for 7 - 2 = 5 integer digits: 12345 fits, but 123456 (6
                // digits) fails.
                int magnitude = integer is 0 ? 0
                    : integer.ToString(CultureInfo.InvariantCulture).Length - (integer < 0 ? 1 : 0);
                failure = magnitude
                    > policy.DecimalPrecision!.Value - policy.DecimalScale!.Value
                    ? FieldTypeValueFailure.DecimalPrecisionExceeded
                    : null;
            }
            else
            {
                // Decimal sources are read as invariant text; anything else rejects the whole
                // evaluation.
                if (value.GetString() is not { } text
                    || !NativeReadPayload.IsInvariantDecimal(text.AsSpan()))
                    return Reject(FieldTypeImpactIssue.InvalidSourceValue, item.RecordId);
                failure = CheckDecimalToInteger(text.AsSpan());
            }

            if (failure is not { } reason)
                continue;
            nonrepresentable++;
            if (examples.Count < MaxExamples)
            {
                // Only values with text longer than MaxExampleValueLength are cut and flagged; all
                // other values are kept as they are.
                var text = value.GetString();
                examples.Add(
                    text?.Length is > MaxExampleValueLength
                        ? new FieldTypeImpactExample(
                            item.RecordId,
                            LegacyValue.FromText(text[..MaxExampleValueLength]),
                            reason,
                            true)
                        : new FieldTypeImpactExample(item.RecordId, value, reason, false));
            }
        }

        // ExaminedCount includes nulls and every value that passed validation.
        var report = new FieldTypeImpactReport(
            request,
            field.Type,
            field.Nullable,
            projection.Coverage,
            values.Length,
            values.Length - nonrepresentable,
            nonrepresentable,
            nullCount,
            examples.ToImmutable(),
            usage);
        return new FieldTypeImpactResult(report, null);
    }

    /// <summary>
    /// Only policy version 1 is accepted. The fixed-decimal rule needs precision above zero and a
    /// scale from 0 up to the precision; the integer rule needs both of them unset.
    /// </summary>
    private static bool Supports(
        FieldTypeConversionPolicy policy,
        LegacyFieldType source,
        LegacyFieldType target) =>
        policy.Version == 1 && policy.Rule switch
        {
            FieldTypeConversionRule.IntegerToFixedDecimal =>
                source == LegacyFieldType.Integer
                && target == LegacyFieldType.Decimal
                && policy.DecimalPrecision is > 0
                && policy.DecimalScale is >= 0
                && policy.DecimalScale.Value <= policy.DecimalPrecision.Value,
            FieldTypeConversionRule.IntegralDecimalToInt64 =>
                source == LegacyFieldType.Decimal
                && target == LegacyFieldType.Integer
                && policy.DecimalPrecision is null
                && policy.DecimalScale is null,
            _ => false
        };

    /// <summary>
    /// Expects non-empty text that has already passed IsInvariantDecimal. For example, "-12.500"
    /// fails because the fraction trims to "5", while "12.000" passes because its fraction trims
    /// away.
    /// </summary>
    private static FieldTypeValueFailure? CheckDecimalToInteger(ReadOnlySpan<char> number)
    {
        bool negative = number[0] is '-';
        var unsigned = negative ? number[1..] : number;
        int separator = unsigned.IndexOf('.');
        if (separator >= 0
            && !unsigned[(separator + 1)..].TrimEnd('0').IsEmpty)
            return FieldTypeValueFailure.FractionalPartWouldBeLost;

        // Leading zeros are dropped, so "0.0" or "-000" leave no digits and convert to zero.
        var integerDigits = (separator < 0 ? unsigned : unsigned[..separator])
            .TrimStart('0');
        if (integerDigits.IsEmpty)
            return null;
        // Negative values may reach 9223372036854775808, which is the magnitude of long.MinValue.
        ulong limit = long.MaxValue + (negative ? 1UL : 0UL);
        // NumberStyles.None allows digits only. A digit string too long for ulong makes TryParse
        // fail, which is reported as a range overflow.
        return ulong.TryParse(
            integerDigits,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out ulong magnitude)
            && magnitude <= limit
            ? null
            : FieldTypeValueFailure.IntegerRangeExceeded;
    }

    /// <summary>
    /// Wraps the issue and the optional record id in a result that has no report.
    /// </summary>
    private static FieldTypeImpactResult Reject(
        FieldTypeImpactIssue issue,
        int? recordId = null) =>
        new(null, new FieldTypeImpactDiagnostic(issue, recordId));
}
