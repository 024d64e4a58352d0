using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One record from a TorvoTia class search result. The Id is the value of
/// the Class_&lt;N&gt;_id field. Values is keyed by attribute Name.
/// </summary>
/// <param name="Id">Record number from <code>Class_&lt;N&gt;_id</code>.</param>
/// <param name="Values">
/// Field values keyed by attribute Name.
/// </param>
public sealed record LegacyRecord(
    int Id,
    IReadOnlyDictionary<string, LegacyValue> Values);
