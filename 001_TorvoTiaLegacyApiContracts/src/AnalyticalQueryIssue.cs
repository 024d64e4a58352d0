/*
 * Issue codes for analytical queries, covering invalid inputs, limits on depth, scan, output and
 * time, and cancellation.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public enum AnalyticalQueryIssue
{
    InvalidBudget, InvalidPublication, ProjectionScopeMismatch, InvalidQuery,
    FieldNotPublished, InvalidParameter, InvalidRow, DepthLimitExceeded,
    ScanLimitExceeded, OutputLimitExceeded, TimeLimitExceeded, Cancelled
}
