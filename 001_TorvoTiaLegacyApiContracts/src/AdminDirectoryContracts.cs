using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>The caller-facing locator identifying one database's administration directory, independent of its materialised revision, with its observed imported-site scope and applied visibility scope.</summary>
/// <param name="DatabaseAlias">The configured database alias this directory is reconciled against.</param>
/// <param name="DbVersion">The DBVersion value of the owning database.</param>
/// <param name="AdapterVersion">The adapter-metadata version of the owning database.</param>
/// <param name="DirectoryScope">The observed imported-site scope the directory was materialised from.</param>
/// <param name="VisibilityScope">The applied visibility scope that bounds the directory's readable surface.</param>
public sealed record AdminDirectoryContext(string DatabaseAlias, LegacyDatabaseVersion DbVersion, string AdapterVersion, string DirectoryScope, string VisibilityScope);

/// <summary>A &lt;context, revision&gt; pair that identifies one admin-directory snapshot.</summary>
/// <param name="Context">The caller-facing context locator, carrying the observed and applied site scopes as part of the pin.</param>
/// <param name="Revision">The opaque revision token of the snapshot.</param>
public sealed record AdminDirectoryPin(AdminDirectoryContext Context, string Revision);

/// <summary>One admin principal or group in a directory snapshot, carrying its identity, display name, and declared validation status.</summary>
/// <param name="Identity">The category and id of the principal or group.</param>
/// <param name="DisplayName">The admin-facing name of the principal or group.</param>
/// <param name="DeclaredStatus">The opaque admin-declared validation status.</param>
public sealed record AdminDirectoryDeclaration(AdminDirectoryIdentity Identity, string DisplayName, string DeclaredStatus);

/// <summary>One pinned admin-directory snapshot with its entries and membership edges.</summary>
/// <param name="Pin">The pin identifying the snapshot.</param>
/// <param name="Entries">The principal and group declarations of the snapshot.</param>
/// <param name="Memberships">The group-to-member edges of the snapshot.</param>
public sealed record AdminDirectorySnapshot(AdminDirectoryPin Pin, ImmutableArray<AdminDirectoryDeclaration> Entries, ImmutableArray<AdminDirectoryMembership> Memberships);

/// <summary>The reference of an administrator naming one directory entity.</summary>
/// <param name="Pin">The pin the reference is resolved against.</param>
/// <param name="Identity">The identity of the admin principal or group the reference names.</param>
public sealed record AdminDirectoryReference(AdminDirectoryPin Pin, AdminDirectoryIdentity Identity);
