using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Per-target audited outcome.
/// </summary>
public sealed record CrmConversionTargetReceipt(
    CrmConversionRole Role,
    CrmConversionDisposition Disposition,
    CrmConversionRecordRef? Record);

/// <summary>
/// Authored receipt and its per-target outcomes.
/// </summary>
public sealed record CrmConversionReceipt(
    CrmConversionReadPin Pin,
    bool IsComplete,
    ImmutableArray<CrmConversionTargetReceipt> Targets);
