/*
 * Immutable record contracts for a record mutation: an intent with its inputs, an observed state,
 * a diagnostic, and a plan whose fields each carry an attribute id, name, type and value.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Target and Precondition default to null, so callers may leave them out.
/// </summary>
public sealed record RecordMutationIntent(
    RecordMutationScope Scope,
    string DeclarationRevision,
    RecordMutationKind Kind,
    System.Collections.Immutable.ImmutableArray<RecordMutationInput> Fields,
    RecordMutationTarget? Target = null,
    RecordMutationPrecondition? Precondition = null);

public sealed record RecordMutationObservation(RecordMutationScope Scope, RecordMutationTarget? Target, RecordMutationPrecondition State);
/// <summary>
/// Attribute defaults to null, so a diagnostic can give only a pointer.
/// </summary>
public sealed record RecordMutationDiagnostic(RecordMutationIssue Issue, string Pointer, PublishedAttributeId? Attribute = null);
public sealed record RecordMutationField(PublishedAttributeId Attribute, string Name, LegacyFieldType Type, LegacyValue Value);
public sealed record RecordMutationKeyPlan(string Constraint, System.Collections.Immutable.ImmutableArray<RecordMutationField> Values);
/// <summary>
/// Unlike the intent, Precondition is required here, and both RecordId and ExternalKey may be null.
/// </summary>
public sealed record RecordMutationInputPlan(RecordMutationScope Scope, string DeclarationRevision, RecordMutationKind Kind, int? RecordId, RecordMutationKeyPlan? ExternalKey, RecordMutationPrecondition Precondition, System.Collections.Immutable.ImmutableArray<RecordMutationField> Fields);
