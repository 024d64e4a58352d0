/*
 * Pairs a quotation scope with a legacy record as one immutable value.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationItemEvidence(ErpQuotationScope Scope, LegacyRecord Record);
