/*
 * Immutable records that describe a published command graph: its scope and versions, its atomic
 * capability and operation catalog, and the typed parameters and result fields of each command.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record CommandGraphScope(
    string PublicationScope,
    PublishedModelContractRevision Revision,
    LegacyDatabaseVersion DbVersion,
    int AdapterContractVersion,
    string AdapterVersion);

public sealed record CommandGraphPublication(
    CommandGraphScope Scope,
    OperationCapability AtomicCapability,
    PublishedOperationContractCatalog Operations);

/// <summary>
/// The value type is not nullable unless set, and has no reference class by default.
/// </summary>
public sealed record CommandValueType(
    LegacyFieldType Type,
    bool Nullable = false,
    int? ReferenceClassId = null);

public sealed record PublishedCommandParameter(string Name, CommandValueType ValueType, bool Required);

public sealed record PublishedCommandResultField(string Name, CommandValueType ValueType);
