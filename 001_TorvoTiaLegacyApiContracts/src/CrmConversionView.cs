/*
 * Carries a read pin, the entities read, and the roles listed as omitted, both in immutable
 * arrays.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionView(
    CrmConversionReadPin Pin,
    ImmutableArray<CrmConversionEntity> Entities,
    ImmutableArray<CrmConversionRole> OmittedRoles);
