using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One audited source→target comparison.
/// </summary>
public sealed record CrmConversionFieldBinding(
    int LeadAttributeId,
    int TargetAttributeId,
    CrmConversionFieldCheck Check);

/// <summary>
/// Per-target declaration.
/// </summary>
public sealed record CrmConversionTargetMapping(
    CrmConversionRole Role,
    int ClassId,
    bool Optional,
    bool AllowExisting,
    ImmutableArray<CrmConversionFieldBinding> Fields);

/// <summary>
/// Versioned, audited checker identity.
/// </summary>
public sealed record CrmConversionMapping(
    CrmConversionScope Scope,
    string Key,
    string Revision,
    int LeadClassId,
    ImmutableArray<CrmConversionTargetMapping> Targets);
