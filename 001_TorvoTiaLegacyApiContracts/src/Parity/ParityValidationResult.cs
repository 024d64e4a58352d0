/*
 * Pairs validation error messages with per-version coverage results.
 */
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts.Parity;

public sealed record ParityValidationResult(
    IReadOnlyList<string> Errors,
    IReadOnlyList<ParityVersionCoverage> Coverage)
{
    /// <summary>
    /// Validity depends only on Errors being empty, so Coverage never affects it.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
