using System.Net.Http.Json;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>One bounded page from a named query.</summary>
public sealed record NamedQueryReadPage(
    NamedQueryPageScope Scope,
    IReadOnlyList<NamedQueryResultColumn> Columns,
    IReadOnlyList<QueryRow> Rows,
    string SnapshotRevision,
    long? TotalCount,
    bool IsComplete,
    string TraceId);

/// <summary>One page of raw OData records plus the continuation link.</summary>
public sealed record ODataRecordsPage(IReadOnlyList<JsonElement> Records, string? NextLink)
{
    /// <summary>Gets the optional total record count.</summary>
    public long? TotalCount { get; init; }
}

/// <summary>One bounded private-BI relation and its SDK-internal display mapping.</summary>
public sealed record ODataBiColumn(string Property, ClassField Field);

/// <summary>One bounded private-BI page plus correlation and freshness evidence.</summary>
public sealed record ODataBiPageEvidence(string TraceId, string ETag);
