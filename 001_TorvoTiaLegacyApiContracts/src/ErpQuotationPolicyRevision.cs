/*
 * Identifies a policy by an id string and a revision string.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationPolicyRevision(string Id, string Revision);
