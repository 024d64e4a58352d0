/*
 * Immutable records that pick a document template by class, group, type and engine, and describe
 * the rows a run works on.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DocumentTemplateSelector(
    int ClassId,
    string Group,
    string DocumentType,
    string Engine,
    string? TemplateId = null,
    string? TemplateRevision = null);

/// <summary>
/// Filter, ordering and grouping are null when not given.
/// </summary>
public sealed record DocumentTemplateRunContext(
    int? CurrentRowId,
    ImmutableArray<int> SelectedRowIds,
    QueryCondition? Filter = null,
    IReadOnlyList<QueryOrder>? OrderBy = null,
    IReadOnlyList<string>? GroupBy = null);
