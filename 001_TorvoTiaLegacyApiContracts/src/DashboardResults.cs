/*
 * Immutable contracts for dashboard output: a result pairs a scope with element observations, and
 * an assembly adds one diagnostic giving an issue and a pointer. Point observations hold slot
 * bindings, each optionally carrying an attribute, a field value or an aggregate.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardPointObservation(ImmutableArray<DashboardBindingObservation> Bindings)
{
    /// <summary>
    /// A null Id is left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; init; }
}

public sealed record DashboardBindingObservation(
    string Slot,
    PublishedAttributeId? Attribute = null,
    LegacyValue? FieldValue = null,
    DashboardAggregateResult? Aggregate = null
);

public sealed record DashboardResult(
    DashboardResultScope Scope,
    ImmutableArray<DashboardElementObservation> Elements
);

public sealed record DashboardResultDiagnostic(
    DashboardResultIssue Issue,
    string Pointer,
    string? Subject = null,
    DashboardMeasureDiagnostic? MeasureDiagnostic = null
);

public sealed record DashboardResultAssembly(
    DashboardResult Result,
    DashboardResultDiagnostic Diagnostic
);
