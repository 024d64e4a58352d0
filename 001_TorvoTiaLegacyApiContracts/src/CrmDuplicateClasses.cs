/*
 * Pair and record statuses from CRM duplicate searching, plus the issues that can stop a search;
 * the two status enums share names, but the record enum adds MissingEvidence and NoMatch.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public enum CrmDuplicatePairStatus { Candidate, Ambiguous }
public enum CrmDuplicateRecordStatus { Candidate, Ambiguous, MissingEvidence, NoMatch }

public enum CrmDuplicateSearchIssue
{
    InvalidScope, PublicationMismatch, InvalidPublication, ClassNotPublished,
    PolicyMismatch, InvalidRules, InvalidMatchingField, MissingProjections,
    ProjectionScopeMismatch, InvalidRecord, AmbiguousRecordIdentity,
    IncompatibleFieldValue, LimitExceeded
}
