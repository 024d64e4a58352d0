namespace TorvoTia.LegacyApi.Sdk;

using TorvoTia.LegacyApi.Contracts;
using System.Text.Json;

/// <summary>Published business-intelligence OData projection. Capabilities describe independent static and instance facets.</summary>
public abstract record ODataBiReadResult(LegacyApiReadResult<DatabaseCapabilities> Capabilities);

/// <summary>Complete or omitted BI resources selected from one atomic capabilities value.</summary>
public sealed record ODataBiUnavailable(LegacyApiReadResult<DatabaseCapabilities> Capabilities)
    : ODataBiReadResult(Capabilities);

/// <summary>A lossless cryptographic page window plus adapted records.</summary>
public sealed record ODataBiWindow(
    LegacyApiReadResult<DatabaseCapabilities> Capabilities,
    LegacyApiReadResult<JsonElement> Service,
    LegacyApiReadResult<string> Csdl,
    LegacyApiReadResult<ClassModel> Model,
    IReadOnlyList<ODataBiColumn> Columns,
    IReadOnlyList<LegacyRecord> Records,
    IReadOnlyList<ODataBiPageEvidence> Pages,
    string? NextLink,
    ODataBiContinuation Continuation)
    : ODataBiReadResult(Capabilities);
