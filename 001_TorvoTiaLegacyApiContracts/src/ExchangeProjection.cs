/*
 * Immutable records describe a projected exchange document: each record carries its source and
 * destination class ids, a named key and attribute-valued fields, and line rows are grouped under
 * a parent attribute. The result pairs an optional document with an optional diagnostic code and
 * pointer.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeProjectedField(int AttributeId, string Name, LegacyFieldType Type, LegacyValue Value);

public sealed record ExchangeProjectedKey(string Name, ImmutableArray<int> AttributeIds);

public sealed record ExchangeProjectedRecord(int SourceClassId, int SourceRecordId,
    int DestinationClassId, ExchangeProjectedKey Key, ImmutableArray<ExchangeProjectedField> Fields);

/// <summary>
/// Rows are projected records nested under the header.
/// </summary>
public sealed record ExchangeProjectedLines(PublishedAttributeId ParentAttribute, ImmutableArray<ExchangeProjectedRecord> Rows);

public sealed record ExchangeProjectedDocument(ExchangePublicationPin Source, ExchangePublicationPin Destination,
    ExchangeProjectedRecord Header, ImmutableArray<ExchangeProjectedLines> Lines);

public sealed record ExchangeProjectionDiagnostic(string Code, string Pointer);

/// <summary>
/// Both members are nullable.
/// </summary>
public sealed record ExchangeProjectionResult(ExchangeProjectedDocument? Document, ExchangeProjectionDiagnostic? Diagnostic);
