using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Result of reviewing a CRM status change, with InvalidEvidence as the zero value.
/// </summary>
public enum CrmStatusReviewDisposition { InvalidEvidence, Allowed, Unchanged, Unsupported, Stale }
