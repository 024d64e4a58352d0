/*
 * Pairs a local and an external attribute id within one line scope.
 */
namespace TorvoTia.LegacyApi.Contracts;

public readonly record struct ExchangeConflictFieldAddress(
    ExchangeReconciliationLineScope LineScope,
    PublishedAttributeId Local,
    PublishedAttributeId External);
