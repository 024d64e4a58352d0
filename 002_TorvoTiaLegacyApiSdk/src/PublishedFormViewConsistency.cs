/*
 * Declares immutable records for opening a published form view, describing one bound read against
 * a database and class, and reporting an issue with it. The opening pairs a session revision,
 * catalog, saved-filter publication and master-detail bindings with optional settings, and each
 * diagnostic pairs an issue with an optional binding slot and conflict details.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed record PublishedFormViewOpening(
    PublishedFormSessionRevision Revision, PublishedFormCatalog Catalog,
    SavedFilterPublication Publication, PublishedMasterDetailBindings Bindings)
{
    /// <summary>
    /// Defaults to 100 unless set at initialization.
    /// </summary>
    public int PageSize { get; init; } = 100;
    public IReadOnlyDictionary<string, JsonElement>? Parameters { get; init; }
    public IReadOnlyDictionary<FormBindingSlot, QueryPage>? InitialPages { get; init; }
    public IReadOnlyList<string>? TabPages { get; init; }
}

public sealed record PublishedFormViewRead(PublishedFormSessionRevision Revision,
    string Database, FormBindingSlot Binding, int ClassId, QueryRequest Query,
    ImmutableDictionary<string, JsonElement> Parameters);

public sealed record PublishedFormViewDiagnostic(PublishedFormViewIssue Issue,
    FormBindingSlot? Binding = null)
{
    /// <summary>
    /// True only for RevisionConflict; every other issue reports false.
    /// </summary>
    public bool RequiresRefresh => Issue == PublishedFormViewIssue.RevisionConflict;
    public string? CurrentModelRevision { get; init; }
    public PublishedSessionFieldConflict? FieldConflict { get; init; }
    public MasterDetailDiagnostic? DetailConflict { get; init; }
    public SavedFilterCatalogDiagnostic? FilterConflict { get; init; }
    public string? ApiCode { get; init; }
    public string? TraceId { get; init; }
}
