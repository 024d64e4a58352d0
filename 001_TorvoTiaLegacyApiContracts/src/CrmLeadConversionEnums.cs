/*
 * Enumerations for converting a lead into account, contact and deal targets: each target's role
 * and whether it was created, already existed or was omitted, how mapped fields are checked, and
 * the issues found against mappings, receipts and before and after snapshots.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public enum CrmConversionRole { Account, Contact, Deal }
public enum CrmConversionDisposition { Created, Existing, Omitted }
public enum CrmConversionFieldCheck { ExactCopy, Observe }

/// <summary>
/// Members are numbered implicitly, from InvalidPin at 0 to NoResultingEntity at 25.
/// </summary>
public enum CrmLeadConversionIssue
{
    InvalidPin, PublicationMismatch, InvalidPublication, MappingMismatch,
    InvalidMapping, AmbiguousMapping, InvalidFieldMapping, MissingReceipt,
    ReceiptMismatch, IncompleteReceipt, InvalidTargetReceipt, AmbiguousTarget,
    MissingSnapshot, SnapshotMismatch, InvalidRecord, AmbiguousRecord,
    MissingLead, MissingTargetReceipt, UnexpectedOmission,
    ExistingTargetNotAllowed, MissingExistingTarget,
    CreatedTargetAlreadyPresent, MissingAfterTarget,
    MissingMappedValue, ContradictoryMappedValue, NoResultingEntity
}
