using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>A local catalog-binding failure. No HTTP request is sent.</summary>
public sealed class NamedQueryBindingException : System.InvalidOperationException
{
    /// <summary>
    /// The message shows only the diagnostic's Issue; everything else in it is reachable only
    /// through Diagnostic.
    /// </summary>
    internal NamedQueryBindingException(NamedQueryDiagnostic diagnostic) : base($"Named query rejected ({diagnostic.Issue}).")
    {
        Diagnostic = diagnostic;
    }

    /// <summary>Gets the stable named-query diagnostic.</summary>
    public NamedQueryDiagnostic Diagnostic { get; }
}

/// <summary>A guardrail-passing response that still violated the public result contract.</summary>
public sealed class NamedQueryResultException : System.Net.Http.HttpRequestException
{
    /// <summary>
    /// StatusCode is always OK because the HTTP exchange succeeded; callers catching
    /// HttpRequestException see 200 and must read Diagnostic for the contract violation.
    /// </summary>
    internal NamedQueryResultException(NamedQueryResultDiagnostic diagnostic, string? traceId) : base($"Invalid named query result ({diagnostic.Issue}).", null, System.Net.HttpStatusCode.OK)
    {
        Diagnostic = diagnostic;
        TraceId = traceId;
    }

    /// <summary>Gets the stable result diagnostic.</summary>
    public NamedQueryResultDiagnostic Diagnostic { get; }

    /// <summary>Gets the response trace identifier when it was a safe ASCII token.</summary>
    public string? TraceId { get; }
}
