namespace TorvoTia.LegacyApi.Sdk;

/// <summary>A successful read response plus the endpoint-specific trace and ETag evidence.</summary>
/// <typeparam name="T">The response contract type.</typeparam>
public sealed record LegacyApiReadResult<T>(T Value, string? TraceId, string? ETag);

/// <summary>A conditional read response, including Not Modified and Too Early results.</summary>
/// <typeparam name="T">The response contract type.</typeparam>
/// <param name="StatusCode">HTTP status reported by the read endpoint.</param>
/// <param name="Value">The body value, or <see langword="null"/> when <paramref name="StatusCode"/> is <see cref="System.Net.HttpStatusCode.NotModified"/> or <see cref="System.Net.HttpStatusCode.TooEarly"/>.</param>
/// <param name="TraceId">Correlation evidence returned by the endpoint.</param>
/// <param name="ETag">Freshness evidence returned by the endpoint.</param>
public sealed record LegacyApiConditionalReadResult<T>(
    System.Net.HttpStatusCode StatusCode,
    T? Value,
    string? TraceId,
    string? ETag)
    where T : class;
