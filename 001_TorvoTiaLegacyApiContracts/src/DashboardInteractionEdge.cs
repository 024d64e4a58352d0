/*
 * Record linking a source element's slot to a target element's slot by id.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardInteractionEdge(
    string SourceElementId,
    string SourceSlot,
    string TargetElementId,
    string TargetSlot);
