/*
 * Immutable records that carry trigger observation data; the diagnostic publications and capture
 * pins embed one publication scope naming the adapter, published model revision and database
 * boundary.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Identifies one complete adapter, publication, schema and database boundary.</summary>
public sealed record TriggerPublicationScope(
    string PublicationScope,
    PublishedModelContractRevision Revision,
    string DatabaseRevision,
    LegacyDatabaseVersion DbVersion,
    int AdapterContractVersion,
    string AdapterVersion);

public sealed record PublishedTriggerEvent(string EventId, TriggerEventPhase Phase);

public sealed record TriggerDiagnosticPublication(
    TriggerPublicationScope Scope,
    string OperationId,
    ImmutableArray<PublishedTriggerEvent> Events);

/// <summary>
/// As a record, two pins are equal only when their scope, operation id, transaction id and source
/// id all match.
/// </summary>
public sealed record TriggerCapturePin(
    TriggerPublicationScope Scope,
    string OperationId,
    Guid TransactionId,
    Guid SourceId);

/// <summary>
/// A call is identified by its capture pin together with its own call id.
/// </summary>
public sealed record TriggerCallReference(TriggerCapturePin Capture, Guid CallId);

/// <summary>
/// Order is nullable here, unlike in rollback evidence, so an outcome can be recorded without one.
/// </summary>
public sealed record TriggerTransactionEvidence(TriggerTransactionOutcome Outcome, long? Order);

public sealed record TriggerRollbackEvidence(long Order, TriggerRollbackEffect Effect);
