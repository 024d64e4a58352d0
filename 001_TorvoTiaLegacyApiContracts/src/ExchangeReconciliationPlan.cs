/*
 * Records hold a reconciliation key for a destination class, and the source and destination parent
 * attributes that scope a line.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeReconciliationKey(
    int DestinationClassId,
    ExchangeProjectedKey Definition,
    ImmutableArray<ExchangeProjectedField> Parts);

public sealed record ExchangeReconciliationLineScope(
    PublishedAttributeId SourceParent,
    PublishedAttributeId DestinationParent);
