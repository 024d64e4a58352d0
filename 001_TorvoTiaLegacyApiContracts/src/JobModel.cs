/*
 * Declares the job states and change statuses, plus the message consent, asset and provider
 * command vocabularies; the three enums tagged with JsonStringEnumConverter<T> travel in JSON as
 * their member names.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public enum JobState
{
    Queued,
    Running,
    Paused,
    Succeeded,
    Partial,
    Failed,
    Canceled,
    SucceededWithErrors
}

public enum JobChangeStatus
{
    Applied,
    Replayed,
    WrongJob,
    InvalidRequest,
    IdempotencyConflict,
    StaleRevision,
    InvalidTransition,
    CheckpointMismatch,
    LeaseLost,
    DuplicateOutcome,
    InvalidEvidence,
    CapacityExceeded
}

/// <summary>
/// Granted is 1, so Denied and Revoked follow implicitly as 2 and 3, and zero names no consent.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageConsent>))]
public enum MessageConsent
{
    Granted = 1,
    Denied,
    Revoked
}

public enum MessagePreparationAssetKind
{
    Sender = 1,
    AddressBook,
    Attachment,
    Language,
    Topic
}

[JsonConverter(typeof(JsonStringEnumConverter<ProviderCommandOutcome>))]
public enum ProviderCommandOutcome
{
    Unknown,
    Accepted,
    Confirmed,
    Conflicting
}

[JsonConverter(typeof(JsonStringEnumConverter<ProviderCommandProposal>))]
public enum ProviderCommandProposal
{
    None,
    ReviewStatus,
    RetrySameKey,
    Quarantine
}
