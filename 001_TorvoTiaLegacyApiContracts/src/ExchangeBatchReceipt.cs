/*
 * Batch receipt over per-item receipts, with a format version fixed at 1.
 */
using System.Collections.Immutable;
using System.Linq;
 
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeBatchReceipt(
    ExchangeBatchIdentity Batch,
    ImmutableArray<ExchangeBatchItemReceipt> Items)
{
    public int FormatVersion => 1;

    /// <summary>
    /// A default array counts as incomplete; an empty array counts as complete.
    /// </summary>
    public bool IsComplete => !Items.IsDefault &&
        Items.All(item => item.IsResolved);
}
