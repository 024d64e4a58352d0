/*
 * Pairs a CRM merge view with the diagnostics from reading it.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmMergeReadResult(
    CrmMergeView View,
    ImmutableArray<CrmMergeDiagnostic> Diagnostics)
{
    /// <summary>
    /// Any diagnostic makes this false, even when a view exists.
    /// </summary>
    public bool IsComplete => View is not null && Diagnostics.IsEmpty;
}
