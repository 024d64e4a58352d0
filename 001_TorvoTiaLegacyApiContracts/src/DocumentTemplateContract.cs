/*
 * Declares the document template context support flags, the template and ERP document issue codes,
 * and the ERP reservation, settlement, quotation and posting vocabularies. Most of these enums are
 * numbered implicitly from zero, so their default is the first member. Several start at 1 instead,
 * which leaves zero without a name. DocumentTemplateContextSupport is a [Flags] set whose members
 * combine bitwise.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Each member owns one bit (1, 2, 4, 8), so Filter | Grouping is 5, and a test such as (value
/// &amp; Details) != 0 picks out one capability; None is the empty set, and the next member would
/// need 1 &lt;&lt; 4.
/// </summary>
[Flags]
public enum DocumentTemplateContextSupport
{
    None = 0,
    Filter = 1 << 0,
    Ordering = 1 << 1,
    Grouping = 1 << 2,
    Details = 1 << 3
}

public enum DocumentTemplateIssue
{
    InvalidPublication,
    InvalidCatalog,
    ModelContextMismatch,
    ModelRevisionMismatch,
    IncompatibleAdapter,
    InvalidTemplate,
    DuplicateTemplateRevision,
    ClassNotPublished,
    SourceMismatch,
    SourceRevisionMismatch,
    InvalidSelector,
    TemplateNotFound,
    TemplateRevisionMismatch,
    AmbiguousTemplate,
    TemplateUnavailable,
    InvalidSelection,
    InvalidFilter,
    InvalidOrdering,
    InvalidGrouping,
    FieldNotPublished,
    UnsupportedContext,
    DetailSelectionMismatch,
    InvalidDetailDataset,
    AmbiguousDetailDataset,
    InvalidDetailRelationship,
    InvalidDetailRow,
    InvalidDetailValue,
    DetailRowMasterMismatch,
    FilterRejected,
    DetailRefreshRevisionMismatch
}

public enum ErpDocumentReadIssue
{
    InvalidRequest,
    PublicationMismatch,
    InvalidPublication,
    InvalidProfile,
    MissingHeader,
    ScopeMismatch,
    InvalidHeader,
    OrganizationMismatch,
    MissingPage,
    ContinuationMismatch,
    InvalidQuerySnapshot,
    QuerySnapshotMismatch,
    InvalidCursor,
    InvalidPage,
    InvalidTotalCount,
    MissingContinuation,
    NonProgressingPage,
    InvalidLine,
    ParentMismatch,
    DuplicateLine,
    DuplicateLineKey,
    TraversalComplete
}

public enum ErpFulfilmentIssue
{
    IncompleteEvidence,
    InvalidProfile,
    PublicationMismatch,
    InvalidCoverage,
    ScopeMismatch,
    UnexpectedDocument,
    ConflictingReplay,
    AmbiguousLineage,
    InvalidQuantity,
    InvalidUnit,
    UnitMismatch
}

/// <summary>
/// Starts at 1, so default(ErpReservationAction) is 0 and matches no member.
/// </summary>
public enum ErpReservationAction
{
    Reserve = 1,
    Release = 2
}

/// <summary>
/// Also numbered from 1: FullOnly is 1, AllowPartial is 2, and 0 has no name.
/// </summary>
public enum ErpReservationAllocation
{
    FullOnly = 1,
    AllowPartial = 2
}

public enum ErpReservationIssue
{
    InvalidRequest,
    PublicationMismatch,
    InvalidPublication,
    ItemClassNotPublished,
    InvalidPolicy,
    IncompleteEvidence,
    InvalidEvidence,
    EvidenceLimitExceeded,
    ScopeMismatch,
    StaleEvidence,
    UnitMismatch,
    InvalidQuantity,
    DuplicateReservation,
    ContradictoryDemand
}

public enum ErpReservationReason
{
    FullAllocation,
    PartialAllocation,
    InsufficientStock,
    FullRelease,
    ReservationNotFound,
    InsufficientReservation,
    DuplicateDemand
}

public enum ErpSettlementAllocationStatus
{
    Applied,
    Reversed,
    NotApplied,
    Unconfirmed
}

/// <summary>
/// Unspecified is 0, so a policy left unset reads as Unspecified rather than as either explicit
/// choice.
/// </summary>
public enum ErpSettlementCreditPolicy
{
    Unspecified,
    AllowCreditBalance,
    LeaveExcessUnresolved
}

public enum ErpSettlementIssue
{
    InvalidSelection,
    PublicationMismatch,
    InvalidPublication,
    InvalidAmount,
    CurrencyMismatch,
    InvalidAllocation,
    DuplicateAllocation,
    AllocationOrderMismatch,
    InvalidReversal,
    ReceiptMismatch,
    DuplicateReceipt,
    ScopeMismatch,
    CutMismatch,
    ExcessReversal,
    ContradictoryReversal
}

/// <summary>
/// Incomplete has value 0, so it is the default of an unset status.
/// </summary>
public enum ErpSettlementStatus
{
    Incomplete,
    Unpaid,
    Partial,
    Settled,
    Credit,
    UnresolvedOverpayment
}

/// <summary>
/// Its only member is 1 and zero is not a named rule; the currency, pricing and unit rule enums
/// below follow the same pattern.
/// </summary>
public enum ErpQuotationAvailabilityRule
{
    NonnegativeOnHandLessReservations = 1
}

public enum ErpQuotationCurrencyRule
{
    ExactMatch = 1
}

public enum ErpQuotationDocumentIssue
{
    InvalidRequest,
    PublicationMismatch,
    MissingPolicy,
    AmbiguousPolicy,
    InvalidPolicy,
    MissingEvidence,
    ScopeMismatch,
    CurrencyMismatch,
    DuplicateLine,
    InvalidLine
}

/// <summary>
/// SumRoundedLines is 1 and RoundExactTotal is 2; zero is unnamed.
/// </summary>
public enum ErpQuotationDocumentRounding
{
    SumRoundedLines = 1,
    RoundExactTotal = 2
}

public enum ErpQuotationIssue
{
    InvalidRequest,
    PublicationMismatch,
    InvalidPublication,
    MissingPolicy,
    AmbiguousPolicy,
    InvalidPolicy,
    MissingEvidence,
    ScopeMismatch,
    InvalidItem,
    InvalidQuantity,
    InvalidStockEvidence,
    UnitMismatch,
    CurrencyMismatch
}

public enum ErpQuotationPricing
{
    UnitPriceTimesQuantity = 1
}

public enum ErpQuotationQuantityKind
{
    GrossOnHand = 1,
    Reserved = 2
}

public enum ErpQuotationUnitRule
{
    ExactMatch = 1
}

/// <summary>
/// Members are numbered implicitly, so InvalidDocumentReceiptChain, the last one, is 23, and
/// inserting a code before it renumbers it.
/// </summary>
public enum ErpPostingIssue
{
    InvalidSelection,
    PublicationMismatch,
    InvalidPublication,
    InvalidDeclaration,
    IncompleteEvidence,
    ScopeMismatch,
    RevisionMismatch,
    InvalidReceipt,
    ReceiptMismatch,
    ReceiptOrderMismatch,
    ContradictoryReceipt,
    DuplicateReceipt,
    DuplicateDocumentPosting,
    InvalidReversalReference,
    DocumentAlreadyReversed,
    UndeclaredBalance,
    DuplicateBalance,
    UnitMismatch,
    CurrencyMismatch,
    InvalidDecimal,
    BalanceMismatch,
    ReversalEffectMismatch,
    ContradictoryBalance,

    InvalidDocumentReceiptChain

}

/// <summary>
/// Posting is 1 and Reversal is 2, so 0 names no receipt kind.
/// </summary>
public enum ErpPostingReceiptKind
{
    Posting = 1,
    Reversal = 2
}

/// <summary>
/// The values 0 to 3 are explicit, so reordering the members keeps each number; Unknown is the
/// default.
/// </summary>
public enum ErpPostingReceiptOutcome
{
    Unknown = 0,
    Completed = 1,
    Failed = 2,
    RolledBack = 3
}
