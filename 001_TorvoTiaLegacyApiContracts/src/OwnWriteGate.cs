/*
 * Immutable records describing the record mutations declared for a legacy class scope, with each
 * operation's status and required fields, and the shape of a single mutation request: its inputs,
 * target and precondition.
 */
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;
public sealed record RecordMutationScope(ExchangePublicationPin Publication, int ClassId, LegacyDatabaseVersion DbVersion, string AdapterVersion, int AdapterContractVersion);
public sealed record RecordMutationOperation(
    RecordMutationKind Kind,
    LegacyCapabilityStatus Status,
    ImmutableArray<PublishedAttributeId> RequiredFields,
    string? ExternalKeyConstraint = null);
public sealed record RecordMutationDeclaration(
    RecordMutationScope Scope,
    string Revision,
    ImmutableArray<RecordMutationOperation> Operations);

public sealed record RecordMutationInput(PublishedAttributeId Attribute, LegacyValue Value);
public sealed record RecordMutationExternalKey(string Constraint, ImmutableArray<RecordMutationInput> Values);
/// <summary>
/// Both members default to null, and this record does not itself require either one to be set.
/// </summary>
public sealed record RecordMutationTarget(int? RecordId = null, RecordMutationExternalKey? ExternalKey = null);
public sealed record RecordMutationPrecondition(RecordMutationMatch Match, string? Revision = null);
