/*
 * Reconciles an inventory transfer between two warehouses by checking stock evidence for its issue
 * leg and its receipt leg. Reconcile first validates the movement and checks that the publication
 * matches the document's scope. It then runs ReadLeg once per leg. ReadLeg checks the leg's
 * receipt event and, through ReadSnapshot, its before and after balances, and yields a leg status
 * plus per-line delivered quantities. Compare then pairs the sent and received quantity for each
 * selected line. The first problem found ends the run with a single diagnostic carrying a
 * slash-separated path to the offending input. No state is shared between calls.
 */
namespace TorvoTia.LegacyApi.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Numerics;

    /// <summary>
    /// Pure malformed-safe comparison of paired legacy transfer movements and typed receipt events.
    /// </summary>
    public static class ErpTransferReconciliation
    {
        /// <summary>
        /// Maximum selected transfer lines.
        /// </summary>
        public const int MaxLines = 256;

        /// <summary>
        /// Maximum stock rows per receipt event.
        /// </summary>
        public const int MaxEvidenceRows = 1024;

        /// <summary>
        /// Reconciles selected movement lines with optional two-leg stock evidence.
        /// </summary>
        public static ErpTransferResult Reconcile(ErpDocumentPublication publication, ErpTransferMovement movement, ErpTransferLegEvidence issue, ErpTransferLegEvidence receipt)
        {
            // The movement needs a document scope, two distinct warehouses and a valid document
            // pin. It must select between 1 and MaxLines lines; a default or empty array counts as
            // no selection.
            if (movement?.Document?.Scope is not { } documentScope || movement.SourceWarehouse is not { } sourceWarehouse || movement.DestinationWarehouse is not { } destinationWarehouse || !ErpPostingReconciliation.ValidDocumentPin(movement.Document) || sourceWarehouse == destinationWarehouse || movement.Lines.IsDefaultOrEmpty || movement.Lines.Length > MaxLines)
            {
                return Reject(ErpTransferIssue.InvalidSelection, "/movement");
            }

            PublishedModelRevision? revision;
            ErpDocumentProfile? profile;
            // The publication must agree with the document scope on model context, model revision,
            // profile id, profile revision and header class. The inline assignments capture
            // revision and profile for the steps below.
            if (publication?.Model is not { } model || model.Model is not { } publishedRevision || (revision = publishedRevision) is null || (profile = publication.Profile) is null || model.ModelContext != documentScope.ModelContext || revision.ModelRevision != documentScope.ModelRevision || profile.Id != documentScope.ProfileId || profile.Revision != documentScope.ProfileRevision || profile.HeaderClassId != documentScope.HeaderClassId)
            {
                return Reject(ErpTransferIssue.PublicationMismatch, "/publication");
            }

            // The issue list passed here is not read afterwards. Acceptance depends only on an
            // index being returned and on it holding the profile's header, line and organization
            // classes.
            var index = PublishedModelCompatibilityAnalyzer.IndexModel(revision, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());
            if (index is not { } || !index.Classes.ContainsKey(profile.HeaderClassId) || !index.Classes.ContainsKey(profile.LineClassId) || !index.Classes.ContainsKey(profile.OrganizationClassId))
            {
                return Reject(ErpTransferIssue.InvalidPublication, "/publication/model");
            }

            if (!ValidRecord(sourceWarehouse, index) || !ValidRecord(destinationWarehouse, index))
            {
                return Reject(ErpTransferIssue.InvalidSelection, "/movement/warehouses");
            }

            // Lines are keyed by LineId. LineId 0 is rejected, and TryAdd rejects a repeated id,
            // so the dictionary ends up with exactly one entry per selected line.
            var lines = new Dictionary<int, ErpTransferItem>(movement.Lines.Length);
            for (var i = 0; i < movement.Lines.Length; i++)
            {
                var line = movement.Lines[i];
                // Unit must always be a valid token. Lot and serial are optional, but when present
                // they must also be valid tokens.
                if (line is not { LineId: not 0 } || line.Item is not { } item || !ValidRecord(item.Record, index) || !OpaqueQueryToken.IsValid(item.Unit) || item.Lot is not null && !OpaqueQueryToken.IsValid(item.Lot) || item.Serial is not null && !OpaqueQueryToken.IsValid(item.Serial) || !lines.TryAdd(line.LineId, item))
                {
                    return Reject(ErpTransferIssue.InvalidSelection, Indexed("/movement/lines", i));
                }
            }

            // A null pin passes this check. It only causes a failure later, in ReadLeg, if that
            // leg supplies a receipt.
            if (!ValidLegPin(movement.IssuePin, movement.Document, index))
            {
                return Reject(ErpTransferIssue.InvalidSelection, "/movement/issuePin");
            }

            if (!ValidLegPin(movement.ReceiptPin, movement.Document, index))
            {
                return Reject(ErpTransferIssue.InvalidSelection, "/movement/receiptPin");
            }

            // The issue leg is checked against the source warehouse and the receipt leg against
            // the destination warehouse. An error in the issue leg stops the run before the
            // receipt leg is read.
            var outgoingError = ReadLeg(movement.Document, movement.IssuePin, sourceWarehouse, ErpTransferDirection.Issue, lines, issue, "/issue", out var outgoing);
            if (outgoingError is { })
            {
                return new ErpTransferResult(null, outgoingError);
            }

            var incomingError = ReadLeg(movement.Document, movement.ReceiptPin, destinationWarehouse, ErpTransferDirection.Receive, lines, receipt, "/receipt", out var incoming);
            if (incomingError is { })
            {
                return new ErpTransferResult(null, incomingError);
            }

            var rows = ImmutableArray.CreateBuilder<ErpTransferLineResult>(lines.Count);
            // Result rows follow the order of movement.Lines. Duplicates were rejected above, so
            // lines.Count equals the row count, which MoveToImmutable requires.
            foreach (var line in movement.Lines)
            {
                rows.Add(Compare(line, outgoing.Quantity(line.LineId), incoming.Quantity(line.LineId)));
            }

            return new ErpTransferResult(new ErpTransferReport(movement, outgoing.Status, incoming.Status, rows.MoveToImmutable()), null);
        }

        /// <summary>
        /// Index keeps the position of the first snapshot row for a stock, so a balance mismatch
        /// can point at that row.
        /// </summary>
        private readonly record struct Balance(AnalyticalNumber Quantity, int Index);

        /// <summary>
        /// Quantities stays null unless the leg reached the balance check. Quantity returns null
        /// for any line without a delivered amount, which Compare reports as Incomplete.
        /// </summary>
        private readonly record struct Leg(ErpTransferLegStatus Status, Dictionary<int, AnalyticalNumber>? Quantities = null)
        {
            internal AnalyticalNumber? Quantity(int lineId)
            {
                return Quantities is { } values && values.TryGetValue(lineId, out var value) ? value : null;
            }
        }

        private static ErpTransferDiagnostic? ReadLeg(
            ErpPostingDocumentPin movement,
            ErpPostingReceiptPin? pin,
            ErpTransferRecord warehouse,
            ErpTransferDirection direction,
            Dictionary<int, ErpTransferItem> lines,
            ErpTransferLegEvidence? evidence,
            string path,
            out Leg result)
        {
            // Absent evidence is not an error; the leg is reported as MissingLeg.
            result = new Leg(ErpTransferLegStatus.MissingLeg);
            if (evidence is null)
            {
                return null;
            }

            if (evidence.Receipt is not { } receipt)
            {
                result = new Leg(ErpTransferLegStatus.MissingReceipt);
                return null;
            }

            // Once a receipt is present, the leg must have a pin, because the reference and both
            // snapshot revisions are checked against it.
            if (pin is null)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.InvalidSelection, path + "/receipt/reference");
            }

            if (CheckDocument(receipt.Movement, movement, path + "/receipt/movement") is { } documentError)
            {
                return documentError;
            }

            if (CheckReference(receipt.Reference, pin.Receipt, path + "/receipt/reference") is { } referenceError)
            {
                return referenceError;
            }

            if (receipt.Direction != direction)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.DirectionMismatch, path + "/receipt/direction");
            }

            // A default Lines array is allowed and read as no rows. Only an undefined outcome or
            // more than MaxEvidenceRows rows is rejected.
            if (!Enum.IsDefined(receipt.Outcome)
                || !receipt.Lines.IsDefault && receipt.Lines.Length > MaxEvidenceRows)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.InvalidEvidence, path + "/receipt");
            }

            // A receipt that did not complete gives a status rather than an error, and its rows
            // are not read.
            if (receipt.Outcome != ErpPostingReceiptOutcome.Completed)
            {
                result = new Leg(ErpTransferLegStatus.ReceiptNotCompleted);
                return null;
            }

            // delivered holds one quantity per line. totals sums quantities per stock key
            // (warehouse plus item), because several lines can share one stock.
            var delivered = new Dictionary<int, AnalyticalNumber>(lines.Count);
            var totals = new Dictionary<ErpTransferStock, AnalyticalNumber>();
            if (!receipt.Lines.IsDefault)
            {
                for (var i = 0; i < receipt.Lines.Length; i++)
                {
                    var row = receipt.Lines[i];
                    var rowPath = Indexed(path + "/receipt/lines", i);
                    if (row is null
                        || !lines.TryGetValue(row.LineId, out var item))
                    {
                        return new ErpTransferDiagnostic(ErpTransferIssue.UndeclaredLine, rowPath + "/lineId");
                    }

                    var stock = new ErpTransferStock(warehouse, item);
                    if (CheckStock(row.Stock, stock, rowPath + "/stock") is { } stockError)
                    {
                        return stockError;
                    }
                    // Zero quantities are accepted; only unparsable or negative ones are rejected.
                    if (!AnalyticalNumber.TryParse(row.Quantity.GetString(), out var quantity)
                        || quantity.Coefficient.Sign < 0)
                    {
                        return new ErpTransferDiagnostic(ErpTransferIssue.InvalidQuantity, rowPath + "/quantity");
                    }
                    if (delivered.TryGetValue(row.LineId, out var previous))
                    {
                        if (quantity.CompareTo(previous) != 0)
                        {
                            return new ErpTransferDiagnostic(ErpTransferIssue.ConflictingReplay, rowPath + "/quantity");
                        }
                    }
                    else
                    {
                        delivered.Add(row.LineId, quantity);
                        totals[stock] = totals.GetValueOrDefault(stock).Add(quantity);
                    }
                }
            }

            // Selected lines are grouped by their expected stock in this leg's warehouse. The set
            // of group keys is the exact set of balances each snapshot must cover.
            var selected = lines.ToLookup(
                line => new ErpTransferStock(warehouse, line.Value),
                line => line.Key);
            var stocks = selected.Select(group => group.Key).ToHashSet();
            if (ReadSnapshot(evidence.Before, pin.Receipt, pin.BeforeRevision, stocks, path + "/before", out var beforeBalances) is { } beforeError)
            {
                return beforeError;
            }

            if (ReadSnapshot(evidence.After, pin.Receipt, pin.AfterRevision, stocks, path + "/after", out var afterBalances) is { } afterError)
            {
                return afterError;
            }

            // A missing or incomplete snapshot, or one that does not cover every stock, leaves the
            // leg at MissingStockSnapshot rather than failing.
            if (beforeBalances is null || afterBalances is null)
            {
                result = new Leg(ErpTransferLegStatus.MissingStockSnapshot);
                return null;
            }

            foreach (var stockLines in selected)
            {
                // These indexers cannot miss. ReadSnapshot only returns balances that hold every
                // key in stocks.
                var before = beforeBalances[stockLines.Key].Quantity;
                var after = afterBalances[stockLines.Key].Quantity;
                // For an issue, stock falls, so the moved amount is before minus after; for a
                // receipt it is after minus before. For example, an issue leg going from 10 to 4
                // moved 6, which must equal the summed rows for that stock.
                var movementQuantity = direction == ErpTransferDirection.Issue
                    ? before.Subtract(after)
                    : after.Subtract(before);
                var compare = movementQuantity.CompareTo(totals.GetValueOrDefault(stockLines.Key));
                if (compare != 0)
                {
                    // Stock that moved less than the reported rows, or a mismatch where every line
                    // of the stock has a row, is a balance error. If stock moved more and some
                    // lines lack rows, the gap cannot be assigned to a line, so all lines of that
                    // stock are dropped. For example, two lines sharing a stock, one row of 3 and
                    // a movement of 5 leave both lines without a quantity.
                    if (compare < 0
                        || stockLines.All(delivered.ContainsKey))
                    {
                        return new ErpTransferDiagnostic(
                            ErpTransferIssue.BalanceMismatch,
                            Indexed(path + "/after/balances", afterBalances[stockLines.Key].Index) + "/onHand");
                    }
                    foreach (var line in stockLines)
                    {
                        delivered.Remove(line);
                    }
                }
            }

            // The leg is Reconciled only if every selected line still holds a delivered quantity
            // after the drops above.
            result = new Leg(delivered.Count == lines.Count ? ErpTransferLegStatus.Reconciled : ErpTransferLegStatus.MissingLine, delivered);
            return null;
        }

        private static ErpTransferDiagnostic? ReadSnapshot(
            ErpTransferStockSnapshot? snapshot,
            ErpPostingReceiptReference reference,
            string revision,
            HashSet<ErpTransferStock> stocks,
            string path,
            out Dictionary<ErpTransferStock, Balance>? balances)
        {
            // balances stays null without an error for a missing snapshot, an incomplete snapshot,
            // default balances, or incomplete coverage. The caller treats all four the same way.
            balances = null;
            if (snapshot is null)
            {
                return null;
            }

            if (CheckReference(snapshot.Receipt, reference, path + "/receipt") is { } referenceError)
            {
                return referenceError;
            }

            if (snapshot.Revision != revision)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.RevisionMismatch, path + "/revision");
            }

            if (!snapshot.IsComplete || snapshot.Balances.IsDefault)
            {
                return null;
            }

            if (snapshot.Balances.Length > MaxEvidenceRows)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.InvalidEvidence, path + "/balances");
            }

            var values = new Dictionary<ErpTransferStock, Balance>(stocks.Count);
            for (var i = 0; i < snapshot.Balances.Length; i++)
            {
                var row = snapshot.Balances[i];
                var rowPath = Indexed(path + "/balances", i);
                // A row needs a stock with an item; the warehouse is compared later through the
                // stock key.
                if (row?.Stock is not { Item: { } item } key)
                {
                    return new ErpTransferDiagnostic(ErpTransferIssue.InvalidEvidence, rowPath + "/stock");
                }

                if (!stocks.Contains(key))
                {
                    // Tuples of bools compare element by element with false below true. The chosen
                    // candidate is the closest match, preferring record, then unit, lot and
                    // serial. CheckStock then names the first differing field. stocks is never
                    // empty here because at least one line is selected.
                    var expected = stocks.MaxBy(candidate => (candidate.Item.Record == item.Record, candidate.Item.Unit == item.Unit, candidate.Item.Lot == item.Lot, candidate.Item.Serial == item.Serial));
                    return CheckStock(key, expected!, rowPath + "/stock");
                }
                // On-hand values are not sign-checked, unlike receipt quantities, so negative
                // balances are accepted.
                if (!AnalyticalNumber.TryParse(row.OnHand.GetString(), out var quantity))
                {
                    return new ErpTransferDiagnostic(ErpTransferIssue.InvalidQuantity, rowPath + "/onHand");
                }
                if (values.TryGetValue(key, out var previous))
                {
                    if (previous.Quantity.CompareTo(quantity) != 0)
                    {
                        return new ErpTransferDiagnostic(ErpTransferIssue.ConflictingReplay, rowPath + "/onHand");
                    }
                }
                else
                {
                    // Only the first row's index is kept for each stock; later equal rows are
                    // ignored as replays.
                    values.TryAdd(key, new Balance(quantity, i));
                }
            }

            // Rows for unknown stocks were already rejected, so an equal count means every
            // expected stock has a balance.
            if (values.Count == stocks.Count)
            {
                balances = values;
            }

            return null;
        }

        private static ErpTransferLineResult Compare(ErpTransferLine line, AnalyticalNumber? sent, AnalyticalNumber? received)
        {
            // If either side is missing, the line is Incomplete, but any quantity that is present
            // is still reported.
            if (sent is not { } outgoing || received is not { } incoming)
            {
                return new ErpTransferLineResult(line, ErpTransferLineStatus.Incomplete, Text(sent), Text(received), null);
            }
            // Difference is sent minus received. Sending 10 and receiving 8 gives 2, which is
            // ShortReceipt. Sending 8 and receiving 10 gives -2, which is ExcessReceipt. Equal
            // zeros give ZeroMovement.
            var difference = outgoing.Subtract(incoming);
            var status = difference.Coefficient.Sign > 0 ? ErpTransferLineStatus.ShortReceipt
                : difference.Coefficient.Sign < 0 ? ErpTransferLineStatus.ExcessReceipt
                : outgoing.Coefficient.IsZero ? ErpTransferLineStatus.ZeroMovement
                : ErpTransferLineStatus.Balanced;
            return new ErpTransferLineResult(line, status, Text(outgoing), Text(incoming), Text(difference));
        }

        /// <summary>
        /// Fields are checked in a fixed order: warehouse, record, unit, lot, serial. Only the
        /// first mismatch is reported, with its own issue and path.
        /// </summary>
        private static ErpTransferDiagnostic? CheckStock(ErpTransferStock? actual, ErpTransferStock expected, string path)
        {
            if (actual?.Item is not { } item)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.InvalidEvidence, path);
            }
            if (actual.Warehouse != expected.Warehouse)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.WarehouseMismatch, path + "/warehouse");
            }
            if (item.Record != expected.Item.Record)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.ItemMismatch, path + "/item/record");
            }
            if (item.Unit != expected.Item.Unit)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.UnitMismatch, path + "/item/unit");
            }
            if (item.Lot != expected.Item.Lot)
            {
                return new ErpTransferDiagnostic(ErpTransferIssue.LotMismatch, path + "/item/lot");
            }
            return item.Serial != expected.Item.Serial ? new ErpTransferDiagnostic(ErpTransferIssue.SerialMismatch, path + "/item/serial") : null;
        }

        /// <summary>
        /// The document pin is compared first, so a crossed document or a revision change gets its
        /// specific issue. Only after that is the whole reference compared for equality.
        /// </summary>
        private static ErpTransferDiagnostic? CheckReference(ErpPostingReceiptReference? actual, ErpPostingReceiptReference expected, string path)
        {
            if (CheckDocument(actual?.Document, expected.Document, path + "/document") is { } documentError)
            {
                return documentError;
            }

            return actual == expected ? null : new ErpTransferDiagnostic(ErpTransferIssue.ReceiptMismatch, path);
        }

        /// <summary>
        /// Only scope and revision mismatches are translated into transfer diagnostics. Any other
        /// comparison result yields null.
        /// </summary>
        private static ErpTransferDiagnostic? CheckDocument(ErpPostingDocumentPin? actual, ErpPostingDocumentPin expected, string path)
            => ErpPostingReconciliation.CompareDocuments(expected, actual) switch
            {
                ErpPostingIssue.ScopeMismatch => new ErpTransferDiagnostic(ErpTransferIssue.CrossedDocument, path),
                ErpPostingIssue.RevisionMismatch => new ErpTransferDiagnostic(ErpTransferIssue.RevisionMismatch, path),
                _ => null,
            };

        /// <summary>
        /// A non-null pin must be valid. Its receipt document must share the movement's model
        /// context and revision, database version and both adapter versions, and its header class
        /// must exist in the model.
        /// </summary>
        private static bool ValidLegPin(ErpPostingReceiptPin? pin, ErpPostingDocumentPin movement, PublishedModelCompatibilityAnalyzer.ModelIndex index)
            => pin is null
               || ErpPostingReconciliation.ValidPin(pin)
               && pin.Receipt.Document is { Scope: { } scope } received
               && scope.ModelContext == movement.Scope.ModelContext
               && scope.ModelRevision == movement.Scope.ModelRevision
               && index.Classes.ContainsKey(scope.HeaderClassId)
               && received.DbVersion == movement.DbVersion
               && received.AdapterContractVersion == movement.AdapterContractVersion
               && received.AdapterVersion == movement.AdapterVersion;

        private static bool ValidRecord(ErpTransferRecord record, PublishedModelCompatibilityAnalyzer.ModelIndex index)
            => record is not null && record.ClassId != 0 && record.RecordId != 0 && index.Classes.ContainsKey(record.ClassId);

        /// <summary>
        /// The number is written invariantly at its own scale; null stays null so Incomplete rows
        /// can omit a side.
        /// </summary>
        private static LegacyValue? Text(AnalyticalNumber? value)
            => value is { } number ? LegacyValue.FromText(number.ToInvariantString(number.Scale)) : null;

        /// <summary>
        /// Invariant formatting keeps the index digits independent of the current culture.
        /// </summary>
        private static string Indexed(string path, int index)
            => FormattableString.Invariant($"{path}/{index}");

        private static ErpTransferResult Reject(ErpTransferIssue issue, string pointer)
            => new ErpTransferResult(null, new ErpTransferDiagnostic(issue, pointer));
    }
}
