using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>The database, adapter, and immutable Model consumed together by one plan.</summary>
public sealed record MigrationPublicationPin(
    string PublicationId,
    string SnapshotRevision,
    LegacyDatabaseVersion DbVersion,
    string AdapterVersion,
    ModelPackageTarget Model);

/// <summary>A schema route plus its revision.</summary>
public sealed record MigrationRoutePin(
    string Id,
    string Revision);

/// <summary>One versioned direct edge between a source and a target side.</summary>
public sealed record MigrationRouteDeclaration(
    MigrationRoutePin Route,
    LegacyDatabaseVersion SourceVersion,
    string SourceAdapterVersion,
    LegacyDatabaseVersion TargetVersion,
    string TargetAdapterVersion);

/// <summary>Every independently changing publication axis in one route selection.</summary>
public sealed record DatabaseMigrationPlanPin(
    MigrationRoutePin Route,
    MigrationPublicationPin Source,
    MigrationPublicationPin Target);

/// <summary>
/// Kind of a MigrationPublicId. ClassId, RecordId and FileId default to 0, 0 and null, so any the
/// caller does not pass stay at those values.
/// </summary>
public enum MigrationPublicIdKind
{
    /// <summary>
    /// Database is the zero value, so default(MigrationPublicId) is a Database identity with no
    /// class, record or file. Reordering these members changes that default and each member's
    /// numeric value.
    /// </summary>
    Database,
    Class,
    Record,
    File
}

/// <summary>Database-independent identity under a published Model.</summary>
public readonly record struct MigrationPublicId(
    MigrationPublicIdKind Kind,
    int ClassId = 0,
    int RecordId = 0,
    string? FileId = null);

/// <summary>Immutable schema plus the published identities visible to one snapshot.</summary>
public sealed record MigrationPublication(
    MigrationPublicationPin Pin,
    PublishedModelRevision Model,
    bool IsComplete,
    IReadOnlyList<MigrationPublicId>? RecordsAndFiles,
    IReadOnlyList<MigrationExternalLink>? ExternalLinks);

/// <summary>A namespace/value pair.</summary>
public sealed record MigrationExternalKey(
    string Namespace,
    string Value);
