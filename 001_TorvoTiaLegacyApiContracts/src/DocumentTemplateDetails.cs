/*
 * Immutable records describe the data a document template run works on. Raw detail datasets pair a
 * refresh descriptor with its rows. Prepared datasets tie rows to a form binding slot, detail
 * class id and reverse link. The run plan joins a source, template and context, with optional
 * prepared details.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DocumentTemplateDetailContext(MasterDetailSelection Selection, System.Collections.Immutable.ImmutableArray<DocumentTemplateDetailDataset> Datasets);

public sealed record DocumentTemplateDetailDataset(DetailRefreshDescriptor Refresh, System.Collections.Immutable.ImmutableArray<LegacyRecord> Rows);

public sealed record DocumentTemplatePreparedDetails(
    MasterDetailSelection Selection,
    System.Collections.Immutable.ImmutableArray<DocumentTemplatePreparedDetailDataset> Datasets);

public sealed record DocumentTemplatePreparedDetailDataset(
    FormBindingSlot Binding,
    int DetailClassId,
    QueryReverseLink ReverseLink,
    System.Collections.Immutable.ImmutableArray<LegacyRecord> Rows)
{
    /// <summary>
    /// Defaults to an empty array when not set; being internal, System.Text.Json skips it by
    /// default.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<ClassField> PublishedFields { get; init; } = System.Array.Empty<ClassField>();
}

public sealed record DocumentTemplateRunPlan(
    DocumentTemplateSource Source,
    DocumentTemplateDescriptor Template,
    DocumentTemplateRunContext Context)
{
    /// <summary>
    /// A null Details is left out of the written JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentTemplatePreparedDetails? Details { get; init; }

    internal DocumentTemplatePreparedSelection? PreparedSelection { get; init; }
}

internal sealed record DocumentTemplatePreparedSelection(
    DocumentTemplateSource Source,
    DocumentTemplateDescriptor Template,
    DocumentTemplateRunContext Context,
    System.Collections.Generic.IReadOnlyList<ClassField> Fields)
{
    internal DocumentTemplatePreparedDetails? Details { get; init; }
}
