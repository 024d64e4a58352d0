/*
 * Pairs a record reference with its values, stored in an immutable dictionary keyed by integer.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionRecord(
    CrmConversionRecordRef Record,
    ImmutableDictionary<int, LegacyValue> Values);
