/*
 * Pairs a role and disposition with one record reference and its mapped values, kept in an
 * immutable array.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionEntity(
    CrmConversionRole Role,
    CrmConversionDisposition Disposition,
    CrmConversionRecordRef Record,
    ImmutableArray<CrmConversionMappedValue> Values);
