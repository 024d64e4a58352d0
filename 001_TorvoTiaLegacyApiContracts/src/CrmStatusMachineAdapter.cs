/*
 * Value records that pin a class under a publication, then one record with its revision.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmStatusScope(
    ExchangePublicationPin Publication,
    int ClassId);

public sealed record CrmStatusRecordPin(
    CrmStatusScope Scope,
    int RecordId,
    string Revision);
