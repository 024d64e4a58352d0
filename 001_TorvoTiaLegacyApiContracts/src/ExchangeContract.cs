/*
 * Declares the exchange vocabularies for batch and conflict handling, differences, field
 * ownership, profiles, reconciliation and transfer outcomes. Enums tagged with
 * JsonStringEnumConverter<T> are written to and read from JSON as their member names, so renaming
 * a member changes the wire text.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeBatchDisposition>))]
public enum ExchangeBatchDisposition
{
    New,
    ExactDuplicate,
    Replay,
    OutOfOrder,
    Conflict
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeConflictDecisionChoice>))]
public enum ExchangeConflictDecisionChoice
{
    Defer,
    Local,
    External
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeConflictDisposition>))]
public enum ExchangeConflictDisposition
{
    ReviewProposedLocalValue,
    ReviewProposedExternalValue,
    OwnershipUnknown,
    OwnershipAmbiguous,
    BaselineMissing,
    SharedOwnership,
    ValueOutsideLocalDomain,
    AmbiguousLocalTarget
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeConflictReceiptSide>))]
public enum ExchangeConflictReceiptSide
{
    Local,
    External
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeDifferenceKind>))]
public enum ExchangeDifferenceKind
{
    MissingAtDestination,
    AdditionalAtDestination,
    DifferingValues
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeFieldOwner>))]
public enum ExchangeFieldOwner
{
    /// <summary>
    /// Unknown is 0, so an ExchangeFieldOwner left unset reads as Unknown.
    /// </summary>
    Unknown,
    Local,
    External,
    Shared
}

/// <summary>
/// This enum and the two after it carry no converter attribute, so they follow whatever enum
/// handling the serializer options supply.
/// </summary>
public enum ExchangeProfileKind
{
    LegacyConnectionFormat,
    PublishedRestOData,
    Export,
    Import
}

public enum ExchangeProfileReviewStatus
{
    Missing,
    Unsupported,
    ReadyForReview
}

public enum ExchangeProfileSide
{
    Source,
    Destination
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeReconciliationIssue>))]
public enum ExchangeReconciliationIssue
{
    IncompleteInput,
    IncompatibleInput,
    AmbiguousIdentity
}

[JsonConverter(typeof(JsonStringEnumConverter<ExchangeTransferOutcome>))]
public enum ExchangeTransferOutcome
{
    /// <summary>
    /// Unknown is the zero default here as well, and it is distinct from an explicit Failed.
    /// </summary>
    Unknown,
    Failed,
    Transferred
}
