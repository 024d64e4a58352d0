/*
 * Carries a line's quantity as a legacy value, plus unit and currency text.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationLine(LegacyValue Quantity, string Unit, string Currency);
