/*
 * Checks a selected ERP posting receipt, and an optional reversal of it, against a published
 * model, a declared list of balances, and observed receipts that carry before and after balance
 * snapshots. It returns either the matched receipts or a single diagnostic naming an issue and a
 * path. Reconcile checks in a fixed order: the selection pins, then the publication against the
 * document scope, then the declared balance keys, then each observation in turn. ReadValues and
 * ReadSnapshot turn rows into dictionaries keyed by BalanceIdentity. Across observations,
 * Reconcile keeps the receipts seen, the posting's effects and the balances per revision, so later
 * observations must agree with earlier ones. The first failure ends the run with empty matches.
 */
using System.Collections.Immutable;
using System.Text;

namespace TorvoTia.LegacyApi.Contracts;

public static class ErpPostingReconciliation
{
    /// <summary>
    /// Caps both the declared balance list and every row list that ReadValues reads; exceeding it
    /// gives InvalidDeclaration or InvalidReceipt respectively.
    /// </summary>
    public const int MaxBalances = 256;
    public const int MaxObservations = 16;

    /// <summary>
    /// On success, matches are returned in observation order with a null diagnostic; on any
    /// failure, matches are empty and exactly one diagnostic is returned.
    /// </summary>
    public static ErpPostingReconciliationResult Reconcile(
        ErpDocumentPublication publication,
        ErpPostingDeclaration declaration,
        ErpPostingSelection selection,
        ImmutableArray<ErpPostingObservation> observations)
    {
        // The pattern both null-checks the chain down to the scope and captures it; every later
        // publication and document comparison uses this scope.
        if (selection is not { Posting.Receipt.Document.Scope: { } scope } ||
            !ValidPin(selection.Posting)) return Reject(ErpPostingIssue.InvalidSelection, "/selection/posting");
        var original = selection.Posting.Receipt;
        var document = original.Document;
        // A reversal must be a valid pin on the identical document, with a different receipt id
        // and a strictly later order, e.g. posting order 3 allows reversal order 4 or more.
        if (selection.Reversal is { } reversed && (!ValidPin(reversed) ||
            reversed.Receipt.Document != document || reversed.Receipt.ReceiptId == original.ReceiptId ||
            reversed.Receipt.Order <= original.Order))
            return Reject(ErpPostingIssue.InvalidSelection, "/selection/reversal");

        // Model context, model revision, profile id, profile revision and header class must all
        // equal the values pinned in the selection's scope.
        if (publication is not { Model: { Model: { } model } modelPublication, Profile: { } profile } ||
            modelPublication.ModelContext != scope.ModelContext ||
            model.ModelRevision != scope.ModelRevision || profile.Id != scope.ProfileId ||
            profile.Revision != scope.ProfileRevision || profile.HeaderClassId != scope.HeaderClassId)
            return Reject(ErpPostingIssue.PublicationMismatch, "/publication");
        // Issues collected by the indexer are discarded; only a null index or a missing header or
        // organization class counts as an invalid publication.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            model, PublishedModelEvidenceSource.CurrentModel,
            new List<PublishedModelCompatibilityIssue>());
        if (index is null || !index.Classes.ContainsKey(scope.HeaderClassId) ||
            !index.Classes.ContainsKey(profile.OrganizationClassId))
            return Reject(ErpPostingIssue.InvalidPublication, "/publication/model");
        if (declaration is null || declaration.Balances.IsDefaultOrEmpty)
            return Reject(ErpPostingIssue.IncompleteEvidence, "/declaration/balances");
        if (CompareDocuments(document, declaration.Document) is { } declarationDocumentIssue)
            return Reject(declarationDocumentIssue, "/declaration/document");
        if (declaration.Balances.Length > MaxBalances)
            return Reject(ErpPostingIssue.InvalidDeclaration, "/declaration/balances");
        // Identity is scope key, item class and item only, so two keys that differ only in unit or
        // currency collide and are rejected as duplicates.
        var keys = new Dictionary<BalanceIdentity, ErpPostingBalanceKey>(declaration.Balances.Length);
        for (var balanceIndex = 0; balanceIndex < declaration.Balances.Length; balanceIndex++)
        {
            var key = declaration.Balances[balanceIndex];
            var balancePath = $"/declaration/balances/{balanceIndex}";
            // Each key must be a currency balance (no item class, item or unit, with a valid
            // currency) or an item balance (a nonzero class present in the model, a nonzero item
            // and a valid unit, with no currency).
            if (key is null || !ValidId(key.ScopeKey) ||
                !(key.ItemClassId is null && key.ItemId is null && key.Unit is null && ValidId(key.Currency) ||
                  key.ItemClassId is { } itemClassId && itemClassId != 0 && key.ItemId is { } itemId && itemId != 0 &&
                    index.Classes.ContainsKey(itemClassId) && ValidId(key.Unit) && key.Currency is null) ||
                !keys.TryAdd(Identity(key), key))
                return Reject(ErpPostingIssue.InvalidDeclaration, balancePath);
        }
        if (observations.IsDefaultOrEmpty) return Reject(ErpPostingIssue.IncompleteEvidence, "/observations");
        if (observations.Length > MaxObservations)
            return Reject(ErpPostingIssue.InvalidReceipt, "/observations");

        // Capacity is the exact match count on every success path, which MoveToImmutable requires
        // at the end.
        var matches = ImmutableArray.CreateBuilder<ErpPostingMatchedReceipt>(selection.Reversal is null ? 1 : 2);
        // Receipt ids seen so far, with their parsed effects, so a repeated id can be classed as a
        // duplicate or a contradiction.
        var seen = new Dictionary<string, (ErpPostingReceipt Receipt, Dictionary<BalanceIdentity, Amount> Values)>(StringComparer.Ordinal);
        // Stays null until the posting is accepted; after that it marks the posting as seen and
        // holds the effects that a reversal must cancel.
        Dictionary<BalanceIdentity, Amount>? postedEffects = null;
        // Balances by revision id. The first observation to pin a revision records it, and any
        // later observation pinning the same revision must show equal numbers.
        var revisions = new Dictionary<string, Dictionary<BalanceIdentity, Amount>>(StringComparer.Ordinal);
        for (var observationIndex = 0; observationIndex < observations.Length; observationIndex++)
        {
            var observation = observations[observationIndex];
            var path = $"/observations/{observationIndex}";
            if (observation is not { Receipt: { Reference: { } reference } receipt } || reference.Order <= 0 ||
                !ValidId(reference.ReceiptId) || !Enum.IsDefined(receipt.Kind) ||
                !Enum.IsDefined(receipt.Outcome))
                return Reject(ErpPostingIssue.InvalidReceipt, path + "/receipt");
            if (CompareDocuments(document, reference.Document) is { } receiptDocumentIssue)
                return Reject(receiptDocumentIssue, path + "/receipt/reference/document");
            // Unknown means evidence is missing; any other outcome that is not Completed
            // contradicts the selection.
            if (receipt.Outcome == ErpPostingReceiptOutcome.Unknown)
                return Reject(ErpPostingIssue.IncompleteEvidence, path + "/receipt/outcome");
            if (receipt.Outcome != ErpPostingReceiptOutcome.Completed)
                return Reject(ErpPostingIssue.ContradictoryReceipt, path + "/receipt/outcome");
            // Effects must supply exactly one value for every declared key, so later lookups by
            // identity cannot miss.
            if (ReadValues(receipt.Effects, keys, path + "/receipt/effects", out var observedEffects) is { } effectsDiagnostic)
                return new ErpPostingReconciliationResult(ImmutableArray<ErpPostingMatchedReceipt>.Empty, effectsDiagnostic);
            // Both receipts passed ReadValues against the same keys, so each observed key exists
            // in the previous values. Equal numbers, even if written differently, still count as a
            // duplicate.
            if (seen.TryGetValue(reference.ReceiptId, out var previous))
            {
                var same = previous.Receipt.Reference == reference && previous.Receipt.Kind == receipt.Kind &&
                    previous.Receipt.Reverses == receipt.Reverses && observedEffects.All(pair =>
                        pair.Value.Number.CompareTo(previous.Values[pair.Key].Number) == 0);
                return Reject(same ? ErpPostingIssue.DuplicateReceipt
                        : ErpPostingIssue.ContradictoryReceipt,
                    path + "/receipt/reference");
            }
            // Once a posting and a reversal are matched, any further distinct receipt is an extra
            // reversal.
            if (matches.Count == 2) return Reject(ErpPostingIssue.DocumentAlreadyReversed, path + "/receipt");
            ErpPostingReceiptPin pin;
            if (receipt.Kind == ErpPostingReceiptKind.Posting)
            {
                if (receipt.Reverses is not null) return Reject(ErpPostingIssue.ContradictoryReceipt, path + "/receipt/reverses");
                if (postedEffects is not null) return Reject(ErpPostingIssue.DuplicateDocumentPosting, path + "/receipt/reference");
                pin = selection.Posting;
            }
            else
            {
                // The reversal must name the original receipt exactly and come after it in order.
                if (receipt.Reverses is not { } targetReference) return Reject(ErpPostingIssue.InvalidReversalReference, path + "/receipt/reverses");
                if (CompareDocuments(document, targetReference.Document) is { } targetDocumentIssue)
                    return Reject(targetDocumentIssue, path + "/receipt/reverses/document");
                if (targetReference != original || targetReference.Order >= reference.Order)
                    return Reject(ErpPostingIssue.InvalidReversalReference, path + "/receipt/reverses");
                // The posting must appear earlier in the list. If it appears later, the chain is
                // out of order; if it is absent, the evidence is incomplete.
                if (postedEffects is null)
                    return Reject(observations.Any(item => item?.Receipt?.Reference == original)
                        ? ErpPostingIssue.InvalidDocumentReceiptChain : ErpPostingIssue.IncompleteEvidence,
                        path + "/receipt/reverses");
                if (selection.Reversal is null) return Reject(ErpPostingIssue.ReceiptMismatch, path + "/receipt/reference");
                pin = selection.Reversal;
            }
            // Fails if the kind-selected pin names a different receipt id or order than the
            // observation.
            if (reference.ReceiptId != pin.Receipt.ReceiptId)
                return Reject(ErpPostingIssue.ReceiptMismatch, path + "/receipt/reference");
            if (reference.Order != pin.Receipt.Order)
                return Reject(ErpPostingIssue.ReceiptOrderMismatch, path + "/receipt/reference/order");

            // Both snapshots must be complete, tied to this pin's receipt, and at the pin's own
            // before and after revisions.
            if (ReadSnapshot(observation.Before, pin, pin.BeforeRevision, keys, path + "/before", out var before) is { } beforeDiagnostic)
                return new ErpPostingReconciliationResult(ImmutableArray<ErpPostingMatchedReceipt>.Empty, beforeDiagnostic);
            if (ReadSnapshot(observation.After, pin, pin.AfterRevision, keys, path + "/after", out var after) is { } afterDiagnostic)
                return new ErpPostingReconciliationResult(ImmutableArray<ErpPostingMatchedReceipt>.Empty, afterDiagnostic);
            // Revision lookups link observations, e.g. when the posting's after revision equals
            // the reversal's before revision, those balances must match number for number.
            revisions.TryGetValue(pin.BeforeRevision, out var previousBefore);
            revisions.TryGetValue(pin.AfterRevision, out var previousAfter);
            var effects = ImmutableArray.CreateBuilder<ErpPostingMatchedEffect>(keys.Count);
            // Iterating the declaration keeps the effect order equal to the declared order. All
            // three lookups succeed because ReadValues requires every key.
            foreach (var key in declaration.Balances)
            {
                var identity = Identity(key);
                var effect = observedEffects[identity];
                var beforeValue = before[identity];
                var afterValue = after[identity];
                if (previousBefore is not null && previousBefore[identity].Number.CompareTo(beforeValue.Number) != 0)
                    return Reject(ErpPostingIssue.ContradictoryBalance, ValuePath(path + "/before/balances", beforeValue));
                if (previousAfter is not null && previousAfter[identity].Number.CompareTo(afterValue.Number) != 0)
                    return Reject(ErpPostingIssue.ContradictoryBalance, ValuePath(path + "/after/balances", afterValue));
                // For example, before 10 and after 7 gives a delta of -3, so the receipt's effect
                // must be exactly -3.
                var delta = afterValue.Number.Subtract(beforeValue.Number);
                if (delta.CompareTo(effect.Number) != 0)
                    return Reject(ErpPostingIssue.BalanceMismatch, ValuePath(path + "/after/balances", afterValue));
                // Only for the reversal: its effect plus the posting's must be zero, e.g. a
                // posting of -3 needs a reversal of +3.
                if (postedEffects is not null &&
                    !postedEffects[identity].Number.Add(effect.Number).Coefficient.IsZero)
                    return Reject(ErpPostingIssue.ReversalEffectMismatch,
                        ValuePath(path + "/receipt/effects", effect));
                effects.Add(new ErpPostingMatchedEffect(key, effect.Observed, beforeValue.Observed, afterValue.Observed));
            }
            // State is recorded only after every balance passes, so a rejected observation leaves
            // nothing behind.
            if (receipt.Kind == ErpPostingReceiptKind.Posting) postedEffects = observedEffects;
            revisions.TryAdd(pin.BeforeRevision, before);
            revisions.TryAdd(pin.AfterRevision, after);
            seen.Add(reference.ReceiptId, (receipt, observedEffects));
            matches.Add(new ErpPostingMatchedReceipt(reference, receipt.Kind, receipt.Reverses, pin.BeforeRevision,
                pin.AfterRevision, effects.MoveToImmutable()));
        }
        // A selected reversal that was never observed leaves one match and is reported as missing
        // evidence.
        return selection.Reversal is not null && matches.Count == 1
            ? Reject(ErpPostingIssue.IncompleteEvidence, "/selection/reversal")
            : new ErpPostingReconciliationResult(matches.MoveToImmutable(), null);
    }

    /// <summary>
    /// The out value is set to empty first so it is assigned on every early return. The document is
    /// compared before receipt equality so that a scope or revision difference gets its specific
    /// issue.
    /// </summary>
    private static ErpPostingDiagnostic? ReadSnapshot(ErpPostingBalanceSnapshot? snapshot,
        ErpPostingReceiptPin pin, string revision,
        Dictionary<BalanceIdentity, ErpPostingBalanceKey> keys, string path,
        out Dictionary<BalanceIdentity, Amount> values)
    {
        values = [];
        if (snapshot is not { IsComplete: true, Receipt: { } receipt })
            return new ErpPostingDiagnostic(ErpPostingIssue.IncompleteEvidence, path);
        if (CompareDocuments(pin.Receipt.Document, receipt.Document) is { } documentIssue)
            return new ErpPostingDiagnostic(documentIssue, path + "/receipt/document");
        if (receipt != pin.Receipt)
            return new ErpPostingDiagnostic(ErpPostingIssue.ReceiptMismatch, path + "/receipt");
        if (snapshot.Revision != revision)
            return new ErpPostingDiagnostic(ErpPostingIssue.RevisionMismatch, path + "/revision");
        return ReadValues(snapshot.Balances, keys, path + "/balances", out values);
    }

    /// <summary>
    /// Each row must name a declared key, with the declared unit and currency and a non-null
    /// decimal value. There may be no duplicates, and together the rows must cover every declared
    /// key.
    /// </summary>
    private static ErpPostingDiagnostic? ReadValues(ImmutableArray<ErpPostingValue> rows,
        Dictionary<BalanceIdentity, ErpPostingBalanceKey> keys, string path,
        out Dictionary<BalanceIdentity, Amount> values)
    {
        values = new Dictionary<BalanceIdentity, Amount>(keys.Count);
        if (rows.IsDefaultOrEmpty) return new ErpPostingDiagnostic(ErpPostingIssue.IncompleteEvidence, path);
        if (rows.Length > MaxBalances) return new ErpPostingDiagnostic(ErpPostingIssue.InvalidReceipt, path);
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var row = rows[rowIndex];
            var rowPath = $"{path}/{rowIndex}";
            // The identity lookup ignores unit and currency, so a wrong unit or currency on a
            // known key is reported as its own mismatch rather than as undeclared.
            if (row is not { Key: { } key } || !ValidId(key.ScopeKey) ||
                !keys.TryGetValue(Identity(key), out var expected))
                return new ErpPostingDiagnostic(ErpPostingIssue.UndeclaredBalance, rowPath + "/key");
            if (key.Unit != expected.Unit) return new ErpPostingDiagnostic(ErpPostingIssue.UnitMismatch, rowPath + "/key/unit");
            if (key.Currency != expected.Currency) return new ErpPostingDiagnostic(ErpPostingIssue.CurrencyMismatch, rowPath + "/key/currency");
            if (row.Value.IsNull) return new ErpPostingDiagnostic(ErpPostingIssue.IncompleteEvidence, rowPath + "/value");
            // The raw value is kept next to the parsed number so results can echo what was
            // observed.
            if (!AnalyticalNumber.TryParse(row.Value.GetString(), out var number))
                return new ErpPostingDiagnostic(ErpPostingIssue.InvalidDecimal, rowPath + "/value");
            if (!values.TryAdd(Identity(key), new Amount(row.Value, number, rowIndex)))
                return new ErpPostingDiagnostic(ErpPostingIssue.DuplicateBalance, rowPath + "/key");
        }
        return values.Count == keys.Count ? null : new ErpPostingDiagnostic(ErpPostingIssue.IncompleteEvidence, path);
    }

    /// <summary>
    /// A null observation, or a difference in any of the five identifying scope fields, is a scope
    /// mismatch. A difference anywhere else in the pin, such as revisions or versions, is a
    /// revision mismatch.
    /// </summary>
    internal static ErpPostingIssue? CompareDocuments(ErpPostingDocumentPin expected, ErpPostingDocumentPin? observed)
    {
        var scope = expected.Scope;
        if (observed?.Scope is not { } actual || actual.ModelContext != scope.ModelContext ||
            actual.ProfileId != scope.ProfileId || actual.HeaderClassId != scope.HeaderClassId ||
            actual.HeaderRecordId != scope.HeaderRecordId || actual.OrganizationId != scope.OrganizationId)
            return ErpPostingIssue.ScopeMismatch;
        return observed == expected ? null : ErpPostingIssue.RevisionMismatch;
    }

    /// <summary>
    /// Requires a positive order, a valid document and ids, and distinct before and after
    /// revisions, since a receipt must move the balances between two states.
    /// </summary>
    internal static bool ValidPin(ErpPostingReceiptPin pin) =>
        pin.Receipt is { Order: > 0, Document: { } document } && ValidDocumentPin(document) &&
        ValidId(pin.Receipt.ReceiptId) && ValidId(pin.BeforeRevision) && ValidId(pin.AfterRevision) &&
        pin.BeforeRevision != pin.AfterRevision;

    /// <summary>
    /// Header class, header record and organization must be nonzero, the adapter contract version
    /// must be positive, and the database version must be a defined enum value.
    /// </summary>
    internal static bool ValidDocumentPin(ErpPostingDocumentPin pin) =>
        pin is { Scope.HeaderClassId: not 0, Scope.HeaderRecordId: not 0, Scope.OrganizationId: not 0 } &&
        pin.AdapterContractVersion > 0 &&
        Enum.IsDefined(pin.DbVersion) && ValidId(pin.AdapterVersion) && ValidId(pin.DocumentRevision) &&
        ValidId(pin.Scope.ModelContext) && ValidId(pin.Scope.ModelRevision) &&
        ValidId(pin.Scope.SnapshotRevision) && ValidId(pin.Scope.ProfileId) && ValidId(pin.Scope.ProfileRevision);

    private static bool ValidId(string? value) => OpaqueQueryToken.IsValid(value);

    /// <summary>
    /// Unit and currency are left out on purpose, so they are checked separately against the
    /// declared key.
    /// </summary>
    private static BalanceIdentity Identity(ErpPostingBalanceKey key) =>
        new(key.ScopeKey, key.ItemClassId, key.ItemId);

    /// <summary>
    /// Uses the row's original index within its snapshot or effects list, not the declaration
    /// index, so the path points at the offending row.
    /// </summary>
    private static string ValuePath(string path, Amount amount) => $"{path}/{amount.Index}/value";

    /// <summary>
    /// Shared failure shape: empty matches plus one diagnostic.
    /// </summary>
    private static ErpPostingReconciliationResult Reject(ErpPostingIssue issue, string pointer) =>
        new(ImmutableArray<ErpPostingMatchedReceipt>.Empty, new ErpPostingDiagnostic(issue, pointer));

    private readonly record struct BalanceIdentity(string ScopeKey, int? ClassId, int? ItemId);
    /// <summary>
    /// Index is the row position the amount was parsed from, used only for diagnostic paths.
    /// </summary>
    private readonly record struct Amount(LegacyValue Observed, AnalyticalNumber Number, int Index);
}
