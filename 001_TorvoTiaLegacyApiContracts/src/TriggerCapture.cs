using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;
/// <summary>A complete capture of trigger calls. Transaction and post-commit call coverage are tracked separately.</summary>
public sealed record TriggerCapture(TriggerCapturePin Pin, TriggerTransactionEvidence Transaction, TriggerCaptureCoverage TransactionCallCoverage, TriggerCaptureCoverage PostCommitCallCoverage, ImmutableArray<TriggerInvocationEvidence> Calls);
