using System;
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ModelPackageTarget(string ModelRevision, Version ModelVersion);

public sealed record ModelPackageRelease(string Id, Version Version);

public sealed record ModelPackageMember(string Id, string Sha256);

/// <summary>
/// Both Content and Sha256 default to null, so a piece of evidence can carry raw bytes, a hash,
/// both or neither alongside the member id and kind it describes.
/// </summary>
public sealed record ModelPackageMemberEvidence(
    string MemberId,
    ModelPackageMemberEvidenceKind Kind,
    ReadOnlyMemory<byte>? Content = null,
    string? Sha256 = null);

/// <summary>
/// PlanMemberId is a plain string, so it points at a member by id rather than holding the plan
/// itself.
/// </summary>
public sealed record ModelPackageRollback(
    ModelPackageDataImpact DataImpact,
    ModelPackageRollbackMethod Method,
    string PlanMemberId);

public sealed record ModelPackageManifest(
    int SchemaVersion,
    ModelPackageRelease Release,
    Version MinimumModelVersion,
    IReadOnlyList<ModelPackageRelease> Dependencies,
    IReadOnlyList<ModelPackageMember> Members,
    ModelPackageRollback Rollback)
{
    /// <summary>
    /// Schema version 1 is the only one this record names.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// Evidence is a separate list from the manifest's members.
/// </summary>
public sealed record ModelPackageInput(
    ModelPackageManifest Manifest,
    IReadOnlyList<ModelPackageMemberEvidence> Evidence);

/// <summary>
/// The raw member payload bound to its declared identifier.
/// </summary>
public sealed record ModelPackageMemberContent(string MemberId, ReadOnlyMemory<byte> Content);
