using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Declaration compatibility scope for relation change requests.</summary>
public sealed record RelationChangeScope(
    ExchangePublicationPin Publication,
    LegacyDatabaseVersion DbVersion,
    string AdapterVersion,
    int AdapterContractVersion);

/// <summary>Closed relation selected by a change declaration and request.</summary>
public readonly record struct RelationChangeLink(
    PublishedAttributeId Reference,
    int TargetClassId);

/// <summary>Caller-supplied concrete record target locator.</summary>
public sealed record RelationChangeRecord(
    ExchangePublicationPin Publication,
    int ClassId,
    int RecordId);

/// <summary>Schema declaration for a relation whose target set may be changed.</summary>
public sealed record RelationChangeDeclaration(
    RelationChangeScope Scope,
    RelationChangeLink Link,
    string Revision,
    RelationDeletePolicy DeletePolicy);

/// <summary>One requested change to an already declared relation: its revision and the
/// target records.</summary>
public sealed record RelationChangeSet(
    string Revision,
    ImmutableArray<RelationChangeRecord> Targets);

/// <summary>Complete caller input for building a relation change request.</summary>
public sealed record RelationChangeSelection(
    RelationChangeScope Scope,
    RelationChangeLink Link,
    RelationChangeDirection Direction,
    RelationChangeRecord Anchor);
