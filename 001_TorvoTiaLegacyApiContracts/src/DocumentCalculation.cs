/*
 * Prices one quotation line and checks its stock availability against a published legacy model,
 * using exact decimal arithmetic. Calculate validates its inputs in a fixed order: scope, line,
 * publication, policy, field bindings, item record, then stock and reservations. It returns at the
 * first failure with a diagnostic that names the issue and a path-style pointer to the failing
 * input. When every check passes, the price and availability figures are computed with the nested
 * ExactDecimal type, and no floating-point conversion is used. The helper methods share no state;
 * each one reads only its arguments.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Holds the identity of a quotation document: its id, the model context and revisions, the
/// currency, and the policy revision.
/// </summary>
public sealed record ErpQuotationDocumentScope(
    string DocumentId,
    string ModelContext,
    string ModelRevision,
    string SnapshotRevision,
    string Currency,
    ErpQuotationPolicyRevision Policy);

/// <summary>
/// Holds a document-level policy: a rounding rule plus an optional scale and midpoint mode, tied to
/// one model revision and one currency.
/// </summary>
public sealed record ErpQuotationDocumentPolicy(
    ErpQuotationPolicyRevision Identity, string ModelContext,
    string ModelRevision, string Currency,
    ErpQuotationDocumentRounding Rule, int? DocumentScale, MidpointRounding? Rounding);

public static class ErpQuotationCalculation
{
    /// <summary>
    /// Serves two limits: the longest raw decimal string that TryRead accepts, and the upper bound
    /// on a policy's line scale.
    /// </summary>
    private const int MaxDecimalCharacters = 512;

    public static ErpQuotationCalculationResult Calculate(
        SavedFilterPublication publication, ErpQuotationScope scope,
        ErpQuotationLine line, ImmutableArray<ErpQuotationPolicy> applicablePolicies,
        ErpQuotationItemEvidence item, ErpQuotationStockEvidence stock,
        ErpQuotationStockEvidence reservations)
    {
        // The scope needs nonzero item class and item ids, a non-null policy identity, and valid
        // tokens for every key it carries.
        if (scope is not { ItemClassId: not 0, ItemId: not 0, Policy: { } policyId } ||
            !OpaqueQueryToken.IsValid(scope.ModelContext) || !OpaqueQueryToken.IsValid(scope.ModelRevision) ||
            !OpaqueQueryToken.IsValid(scope.SnapshotRevision) || !OpaqueQueryToken.IsValid(scope.StockScopeKey) ||
            !OpaqueQueryToken.IsValid(policyId.Id) || !OpaqueQueryToken.IsValid(policyId.Revision))
            return Reject(ErpQuotationIssue.InvalidRequest, "/scope");

        if (line is null || !OpaqueQueryToken.IsValid(line.Unit) || !OpaqueQueryToken.IsValid(line.Currency))
            return Reject(ErpQuotationIssue.InvalidRequest, "/line");
        // A quantity of zero or below is rejected, so later steps can rely on a strictly positive
        // quantity.
        if (!ExactDecimal.TryRead(line.Quantity, out var lineQuantity) || lineQuantity.Sign <= 0)
            return Reject(ErpQuotationIssue.InvalidQuantity, "/line/quantity");

        if (publication?.Model is not { } model || publication.ModelContext != scope.ModelContext ||
            model.ModelRevision != scope.ModelRevision)
            return Reject(ErpQuotationIssue.PublicationMismatch, "/publication");

        // Issues reported during indexing are collected in a list that is then discarded; only a
        // null index counts as failure.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            model, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());
        if (index is null)
            return Reject(ErpQuotationIssue.InvalidPublication, "/publication/model");
        // IsDefaultOrEmpty also covers an uninitialized array. Exactly one policy must apply; two
        // or more are reported as ambiguous, not resolved.
        if (applicablePolicies.IsDefaultOrEmpty)
            return Reject(ErpQuotationIssue.MissingPolicy, "/policies");
        if (applicablePolicies.Length > 1)
            return Reject(ErpQuotationIssue.AmbiguousPolicy, "/policies");

        var policy = applicablePolicies[0];
        // Only one combination of pricing, unit, currency and availability rules is supported. The
        // policy must match the scope's identity, model and item class, and its line scale must
        // lie between 0 and 512. Midpoint modes other than ToEven and AwayFromZero are rejected.
        if (policy is not { Pricing: ErpQuotationPricing.UnitPriceTimesQuantity,
                Units: ErpQuotationUnitRule.ExactMatch, Currency: ErpQuotationCurrencyRule.ExactMatch,
                Availability: ErpQuotationAvailabilityRule.NonnegativeOnHandLessReservations } ||
            policy.Identity != policyId || policy.ModelContext != scope.ModelContext ||
            policy.ModelRevision != scope.ModelRevision || policy.ItemClassId != scope.ItemClassId ||
            policy.LineScale is not { } lineScale || lineScale < 0 || lineScale > MaxDecimalCharacters ||
            policy.Rounding is not { } rounding ||
            rounding is not (MidpointRounding.ToEven or MidpointRounding.AwayFromZero))
            return Reject(ErpQuotationIssue.InvalidPolicy, "/policies/0");
        // Each attribute must resolve to a field of the expected type on the item's class. Unit
        // and currency must bind to different field names.
        if (!index.Classes.TryGetValue(scope.ItemClassId, out var itemClass) ||
            !TryBindField(index, itemClass, policy.PriceAttributeId, LegacyFieldType.Decimal, out var priceName) ||
            !TryBindField(index, itemClass, policy.UnitAttributeId, LegacyFieldType.Text, out var unitName) ||
            !TryBindField(index, itemClass, policy.CurrencyAttributeId, LegacyFieldType.Text, out var currencyName) ||
            unitName == currencyName)
            return Reject(ErpQuotationIssue.InvalidPolicy, "/policies/0");

        if (item?.Record is not { Values: { } values })
            return Reject(ErpQuotationIssue.MissingEvidence, "/item");
        // The scope is compared with record value equality, and the record id must be the scoped
        // item.
        if (item.Scope != scope || item.Record.Id != scope.ItemId)
            return Reject(ErpQuotationIssue.ScopeMismatch, "/item");
        // A price of zero is allowed. The raw priceValue is kept so the result can echo the text
        // exactly as it was read.
        if (!ReadField(values, priceName, out var priceValue) || !ExactDecimal.TryRead(priceValue, out var price) || price.Sign < 0)
            return Reject(ErpQuotationIssue.InvalidItem, "/item/price");
        if (!ReadField(values, unitName, out var unit) || !OpaqueQueryToken.IsValid(unit.GetString()))
            return Reject(ErpQuotationIssue.InvalidItem, "/item/unit");
        // String != is ordinal, so the item unit and the line unit must match exactly, including
        // case.
        if (unit.GetString() != line.Unit)
            return Reject(ErpQuotationIssue.UnitMismatch, "/line/unit");
        if (!ReadField(values, currencyName, out var currency) || !OpaqueQueryToken.IsValid(currency.GetString()))
            return Reject(ErpQuotationIssue.InvalidItem, "/item/currency");
        if (currency.GetString() != line.Currency)
            return Reject(ErpQuotationIssue.CurrencyMismatch, "/line/currency");

        // Incomplete evidence is rejected before CheckStock runs. Reservations are checked only
        // after on-hand stock passes.
        if (stock is not { IsComplete: true })
            return Reject(ErpQuotationIssue.MissingEvidence, "/stock");
        if (CheckStock(stock, ErpQuotationQuantityKind.GrossOnHand, scope, line.Unit, "/stock", out var onHand) is { } onHandDiagnostic)
            return new ErpQuotationCalculationResult(null, onHandDiagnostic);
        if (reservations is not { IsComplete: true })
            return Reject(ErpQuotationIssue.MissingEvidence, "/reservations");
        if (CheckStock(reservations, ErpQuotationQuantityKind.Reserved, scope, line.Unit,
                "/reservations", out var reserved) is { } reservedDiagnostic)
            return new ErpQuotationCalculationResult(null, reservedDiagnostic);

        // Price is at least 0 and quantity above 0, so the subtotal is never negative. Multiplying
        // adds the scales: 2.50 (250, scale 2) times 3 (scale 0) gives 750 at scale 2, which is
        // 7.50.
        var subtotal = price.Multiply(lineQuantity);
        var roundedTotal = subtotal.Round(lineScale, rounding);
        // Example: on hand 10, reserved 4, quantity 8 gives available 6 and shortage 2, so the
        // fully-available flag is false. Reservations above on-hand stock clamp available to 0.
        var available = onHand.Subtract(reserved).FloorAtZero();
        var shortage = lineQuantity.Subtract(available).FloorAtZero();
        return new ErpQuotationCalculationResult(new ErpQuotationResult(scope, policy, line,
            new ErpQuotationPrice(priceValue, subtotal.ToValue(), roundedTotal.ToValue()),
            new ErpQuotationAvailability(stock.Quantity, stock.SourceKey, reservations.Quantity,
                reservations.SourceKey, available.ToValue(), shortage.ToValue(), shortage.Sign == 0)), null);
    }

    private static bool TryBindField(
        PublishedModelCompatibilityAnalyzer.ModelIndex index, ClassModel itemClass,
        int attributeId, LegacyFieldType type, out string name)
    {
        name = "";
        // A field name that appears more than once on the class is refused, because the lookup by
        // name in ReadField would be ambiguous.
        if (!index.Fields.TryGetValue(new PublishedAttributeId(itemClass.Id, attributeId), out var field) ||
            field.Type != type || string.IsNullOrWhiteSpace(field.Name) ||
            itemClass.Fields.Count(candidate => candidate.Name == field.Name) != 1)
            return false;
        name = field.Name;
        return true;
    }

    private static bool ReadField(IReadOnlyDictionary<string, LegacyValue> values, string name, out LegacyValue value) =>
        values.TryGetValue(name, out value) && values.Keys.Contains(name, StringComparer.Ordinal);

    private static ErpQuotationDiagnostic? CheckStock(
        ErpQuotationStockEvidence evidence, ErpQuotationQuantityKind kind,
        ErpQuotationScope scope, string unit, string pointer, out ExactDecimal value)
    {
        value = default!;
        // Checks run in this order: scope, then kind and source key, then unit, then quantity. On
        // failure, value stays default and must not be used.
        if (evidence.Scope != scope)
            return new(ErpQuotationIssue.ScopeMismatch, pointer + "/scope");
        if (evidence.Kind != kind || !OpaqueQueryToken.IsValid(evidence.SourceKey))
            return new(ErpQuotationIssue.InvalidStockEvidence, pointer);
        if (evidence.Unit != unit)
            return new(ErpQuotationIssue.UnitMismatch, pointer + "/unit");
        if (!ExactDecimal.TryRead(evidence.Quantity, out value) || value.Sign < 0)
            return new(ErpQuotationIssue.InvalidQuantity, pointer + "/quantity");
        return null;
    }

    private static ErpQuotationCalculationResult Reject(ErpQuotationIssue issue, string pointer) =>
        new(null, new ErpQuotationDiagnostic(issue, pointer));

    /// <summary>
    /// Represents Coefficient times 10 to the power of minus Scale. TryRead never produces a
    /// negative Scale.
    /// </summary>
    private readonly record struct ExactDecimal(BigInteger Coefficient, int Scale)
    {
        internal int Sign => Coefficient.Sign;
        internal static bool TryRead(LegacyValue value, out ExactDecimal number)
        {
            number = default;
            var raw = value.GetString();
            if (raw is null || raw.Length > MaxDecimalCharacters || !NativeReadPayload.IsInvariantDecimal(raw.AsSpan()))
                return false;
            // Example: "12.50" becomes digits "1250" with scale 2. Text with no point gets scale
            // 0.
            var point = raw.IndexOf('.');
            var digits = point < 0 ? raw : raw.Remove(point, 1);
            number = new(BigInteger.Parse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
                point < 0 ? 0 : raw.Length - point - 1);
            return true;
        }

        internal ExactDecimal Multiply(ExactDecimal right) => new(Coefficient * right.Coefficient, Scale + right.Scale);
        internal ExactDecimal Subtract(ExactDecimal right)
        {
            // Aligns both operands to the larger scale. Example: 1.5 (15, scale 1) minus 0.25 (25,
            // scale 2) becomes 150 minus 25, which is 125 at scale 2, or 1.25.
            var scale = Math.Max(Scale, right.Scale);
            return new(AtScale(scale) - right.AtScale(scale), scale);
        }

        internal ExactDecimal FloorAtZero() => Sign < 0 ? new(BigInteger.Zero, Scale) : this;

        internal ExactDecimal Round(int scale, MidpointRounding mode)
        {
            // When the target scale is not smaller, the value is only padded with zeros, and no
            // rounding happens.
            if (scale >= Scale) return new(AtScale(scale), scale);
            var divisor = BigInteger.Pow(10, Scale - scale);
            var quotient = BigInteger.DivRem(Coefficient, divisor, out var remainder);
            // Doubling the remainder compares it to half the divisor. Example: 12.345 to scale 2
            // gives divisor 10, quotient 1234 and remainder 5, which is an exact midpoint. ToEven
            // keeps 12.34 and AwayFromZero gives 12.35.
            var comparison = (remainder * 2).CompareTo(divisor);
            if (comparison > 0 || comparison == 0 && (mode == MidpointRounding.AwayFromZero || !quotient.IsEven))
                quotient += BigInteger.One;
            return new(quotient, scale);
        }

        internal LegacyValue ToValue()
        {
            // Padding to Scale + 1 digits leaves at least one digit before the point. Example:
            // coefficient 5 at scale 3 pads to "0005" and becomes "0.005".
            var integer = Coefficient.ToString(CultureInfo.InvariantCulture).PadLeft(Scale + 1, '0');
            return LegacyValue.FromText(Scale == 0 ? integer : integer.Insert(integer.Length - Scale, "."));
        }

        /// <summary>
        /// Callers pass only a scale at least as large as Scale; a smaller scale would give
        /// BigInteger.Pow a negative exponent, which it does not accept.
        /// </summary>
        private BigInteger AtScale(int scale) => Coefficient * BigInteger.Pow(10, scale - Scale);
    }
}
