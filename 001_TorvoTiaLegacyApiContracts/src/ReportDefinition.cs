/*
 * Immutable records describing a report: its datasets, parameters, bands and optional relations
 * between datasets, serialized with System.Text.Json. Datasets and relations refer to each other
 * through string ids. Calculated fields point to a formula by scope and id, and bind attribute ids
 * to named formula parameters.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportDefinition(
    string Id,
    string Revision,
    string Name,
    string FolderId,
    ImmutableArray<ReportDataset> Datasets,
    ImmutableArray<ReportParameter> Parameters,
    ImmutableArray<ReportBand> Bands)
{
    /// <summary>
    /// If this is left unset, it keeps a default ImmutableArray and is left out of the JSON. An
    /// explicitly empty array is not default, so it is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<ReportDatasetRelation> Relations { get; init; }
}

public sealed record ReportDataset(
    string Id,
    int ClassId,
    ImmutableArray<int> AttributeIds,
    QueryCondition? Filter = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<int> GroupByAttributeIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<ReportCalculatedField> CalculatedFields { get; init; }
}

public sealed record ReportCalculatedField(
    string Id,
    FormulaPublicationScope FormulaScope,
    string FormulaId)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<ReportCalculatedFieldInput> Inputs { get; init; }
}

public sealed record ReportCalculatedFieldInput(
    string ParameterName,
    int AttributeId);

public sealed record ReportDatasetRelation(
    string SourceDatasetId,
    int LinkAttributeId,
    string TargetDatasetId);
