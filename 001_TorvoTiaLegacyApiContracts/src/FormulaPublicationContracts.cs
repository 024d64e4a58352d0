/*
 * Immutable records describe a published formula catalog: a scope ties it to an exchange
 * publication, database version, adapter contract and catalog revision, and each declaration
 * carries a kind, a typed parameter-and-result signature, an optional locale, and dependencies on
 * other items and attributes.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record FormulaPublicationScope(ExchangePublicationPin Publication, LegacyDatabaseVersion DbVersion, int AdapterContractVersion, string AdapterVersion, string CatalogRevision);
/// <summary>
/// Only Type is required; a value is non-nullable unless Nullable is set, and the reference class,
/// precision and scale stay null when not given.
/// </summary>
public sealed record PublishedFormulaValueType(LegacyFieldType Type, bool Nullable = false, int? ReferenceClassId = null, int? Precision = null, int? Scale = null);
public sealed record PublishedFormulaParameter(string Name, PublishedFormulaValueType ValueType);
public sealed record PublishedFormulaSignature(ImmutableArray<PublishedFormulaParameter> Parameters, PublishedFormulaValueType Result);
public sealed record PublishedFormulaDeclaration(string Id, PublishedFormulaKind Kind, PublishedFormulaSignature Signature, string? Locale, ImmutableArray<string> ItemDependencies, ImmutableArray<PublishedAttributeId> AttributeDependencies);
public sealed record FormulaCatalogPublication(FormulaPublicationScope Scope, ImmutableArray<PublishedFormulaDeclaration> Items);
