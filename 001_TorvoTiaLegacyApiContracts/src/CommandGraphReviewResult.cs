using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

//------------------------------------------------------------------------------
/// <summary>Validated reviewable command graph and withheld execution capability.</summary>
/// <param name="Plan">Reviewed transaction plan. No DB transaction object.</param>
/// <param name="Diagnostic">Fail-closed review rejection.</param>
public sealed record CommandGraphReviewResult(
  CommandGraphPlan?       Plan,
  CommandGraphDiagnostic? Diagnostic)
  {
  /// <summary>Always unavailable; a reviewed plan carries no execution capability.</summary>
  public OperationCapability ExecutionCapability { get; } =
    new(
      LegacyCapabilityStatus.Unavailable,
      "COMMAND_EXECUTION_UNAVAILABLE",
      false);
  }
