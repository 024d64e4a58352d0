namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Represents the complete result of one committed change window request.</summary>
/// <param name="Window">The immutable committed change window, or <see langword="null" /> when inspection failed.</param>
/// <param name="Diagnostic">The authoritative outcome for the requested window.</param>
public sealed record CommittedChangeWindowResult(
    CommittedChangeWindow? Window,
    CommittedChangeDiagnostic Diagnostic);
