/*
 * Bundles a policy's identity, model context and revision, item class and attribute ids, and its
 * pricing, unit, currency and availability rules.
 */
using System;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationPolicy(
    ErpQuotationPolicyRevision Identity,
    string ModelContext,
    string ModelRevision,
    int ItemClassId,
    int PriceAttributeId,
    int UnitAttributeId,
    int CurrencyAttributeId,
    ErpQuotationPricing Pricing,
    ErpQuotationUnitRule Units,
    ErpQuotationCurrencyRule Currency,
    ErpQuotationAvailabilityRule Availability,
    int? LineScale,
    MidpointRounding? Rounding);
