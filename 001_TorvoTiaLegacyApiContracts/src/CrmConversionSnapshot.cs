/*
 * Groups records for a scope under a revision string, with a flag saying whether the set is
 * complete.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionSnapshot(
    CrmConversionScope Scope,
    string Revision,
    bool IsComplete,
    ImmutableArray<CrmConversionRecord> Records);
