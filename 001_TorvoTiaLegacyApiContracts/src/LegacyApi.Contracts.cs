using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;
/// <summary>
/// Precision and scale default to null, so a policy may omit them; Version is not checked against
/// CurrentVersion here.
/// </summary>
public sealed record FieldTypeConversionPolicy(
    int Version,
    FieldTypeConversionRule Rule,
    int? DecimalPrecision = null,
    int? DecimalScale = null) {
    /// <summary>
    /// As a const, this value is compiled into callers, so changing it needs them rebuilt.
    /// </summary>
    public const int CurrentVersion = 1;
}
/// <summary>Identifies the scope and target representation being considered.</summary>
public sealed record FieldTypeImpactRequest(
    FieldTypeImpactScope Scope,
    LegacyFieldType TargetType,
    bool TargetNullable,
    FieldTypeConversionPolicy Policy);
/// <summary>Maps one record id to a target value, or to an absent value for a NULL.</summary>
public readonly record struct FieldTypeProjectedValue(int RecordId, LegacyValue? Value);
public sealed record FieldTypeValueProjection(
    FieldTypeImpactScope Scope,
    FieldValueCoverage Coverage,
    int? ExpectedRecordCount,
    ImmutableArray<FieldTypeProjectedValue> Values);
/// <summary>Reports whether one scope-level target requirement is unmet.</summary>
public sealed record FieldTypeImpactDiagnostic(
    FieldTypeImpactIssue Issue,
    int? RecordId = null);
public sealed record FieldTypeImpactExample(
    int RecordId,
    LegacyValue Value,
    FieldTypeValueFailure Reason,
    bool IsValueTruncated);
