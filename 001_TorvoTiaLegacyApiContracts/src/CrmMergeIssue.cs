using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Issue codes for checking CRM record merges against merge evidence, snapshots, references and
/// history, including survivor conflicts, merge cycles and absorbed records that are still present.
/// </summary>
public enum CrmMergeIssue
{
    InvalidRequest, PublicationMismatch, InvalidPublication, ClassNotPublished,
    MissingMergeEvidence, MergeEvidenceMismatch, InvalidMerge, ContradictoryMergeEvidence,
    ConflictingSurvivor, MergeCycle, MissingSnapshot, SnapshotMismatch, InvalidRecord,
    ContradictoryRecord, InvalidReference, ContradictoryReference,
    InvalidHistory, ContradictoryHistory, MissingBeforeRecord, MissingSurvivor,
    AbsorbedRecordStillPresent, MissingRetainedReference, ConflictingRetainedReference,
    MissingRetainedHistory, ConflictingRetainedHistory,

    /// <summary>
    /// Placed last, so it takes the next number, 25, and leaves earlier values as they were.
    /// </summary>
    ConflictingMergeEvidence

}
