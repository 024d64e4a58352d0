/*
 * Holds the result of comparing two published model revisions: the class, attribute and
 * display-label changes, plus the issues found in the evidence. The internal constructor takes
 * these lists and builds one aggregate list of operation ids from the per-attribute changes.
 * Status is derived from that aggregate and the issue list, so it cannot disagree with them.
 */
using System.Runtime.CompilerServices;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedClassChange(
    int ClassId,
    PublishedClassChangeKind Kind,
    string PreviousName,
    string CurrentName);

public enum PublishedAttributeChangeKind
{
    Added,
    Removed,
    TypeChanged,
    NameChanged,
}

public enum PublishedOperationImpact
{
    Candidate,
    NotReferenced,

    Affected,

    None,

    UnavailableBecauseModelOrDependencyInvalid

}

/// <summary>
/// The AffectedOperationIds of every attribute change are merged on PublishedModelCompatibility, so
/// a non-empty list here is enough to make the whole comparison Breaking.
/// </summary>
public sealed record PublishedAttributeChange(
    PublishedAttributeId Attribute,
    PublishedAttributeChangeKind Kind,
    LegacyFieldType? PreviousType,
    LegacyFieldType? CurrentType,
    PublishedOperationImpact Impact,
    IReadOnlyList<string> AffectedOperationIds);

public sealed record PublishedDisplayLabelChange(
    int ClassId,
    int? AttributeId,
    string PreviousLabel,
    string CurrentLabel);

public enum PublishedModelCompatibilityIssueCode
{
    PreviousRevisionIncomplete,
    CurrentRevisionIncomplete,
    OperationDependenciesIncomplete,

    ClassInventoryMissing,

    ClassRevisionMismatch,

    ContractVersionMissing,

    DependencyContractVersionMismatch,

    DependencyDeclarationsMissing,

    DependencyMapMissing,

    DependencyRevisionMismatch,

    DuplicateAttributeId,

    DuplicateClassId,

    DuplicateDependencyAttribute,

    DuplicateOperationDeclaration,

    DuplicateOperationId,

    FieldInventoryMissing,

    IncompleteOperationDeclaration,

    InvalidAttributeId,

    InvalidAttributeType,

    InvalidClassId,

    InvalidDependencyAttribute,

    InvalidOperationId,

    MissingOperationDeclaration,

    OperationInventoryMissing,

    SnapshotMissing,

    UnexpectedOperationDeclaration,

    UnknownDependencyAttribute,

    UnsupportedDependencyMapVersion

}

/// <summary>
/// ClassId, AttributeId and OperationId default to null, so an issue can be raised without pointing
/// at a specific class, attribute or operation.
/// </summary>
public sealed record PublishedModelCompatibilityIssue(
    PublishedModelEvidenceSource Source,
    PublishedModelCompatibilityIssueCode Code,
    int? ClassId = null,
    int? AttributeId = null,
    string? OperationId = null);

public sealed class PublishedModelCompatibility
{
    internal PublishedModelCompatibility(
        string previousRevision,
        string currentRevision,
        string contractVersion,
        IReadOnlyList<PublishedClassChange> classChanges,
        IReadOnlyList<PublishedAttributeChange> attributeChanges,
        IReadOnlyList<PublishedDisplayLabelChange> labelChanges,
        IReadOnlyList<PublishedModelCompatibilityIssue> issues)
    {
        PreviousRevision = previousRevision;
        CurrentRevision = currentRevision;
        ContractVersion = contractVersion;
        ClassChanges = classChanges;
        AttributeChanges = attributeChanges;
        DisplayLabelChanges = labelChanges;
        Issues = issues;
        // Distinct and Order both use ordinal comparison, so ids are case-sensitive and sorted by
        // char code. For example, changes listing ["b","a"] and ["a"] give ["a","b"], while "B"
        // and "b" stay separate entries with "B" first.
        AffectedOperationIds = Array.AsReadOnly(attributeChanges
            .SelectMany(change => change.AffectedOperationIds)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray());
    }

    public string PreviousRevision { get; }

    public string CurrentRevision { get; }

    public string ContractVersion { get; }

    public IReadOnlyList<PublishedClassChange> ClassChanges { get; }

    public IReadOnlyList<PublishedAttributeChange> AttributeChanges { get; }

    public IReadOnlyList<PublishedDisplayLabelChange> DisplayLabelChanges { get; }

    public IReadOnlyList<string> AffectedOperationIds { get; }

    public IReadOnlyList<PublishedModelCompatibilityIssue> Issues { get; }

    /// <summary>
    /// Any issue at all counts here, whatever its source or code.
    /// </summary>
    public bool IsEvidenceComplete => Issues.Count == 0;

    /// <summary>
    /// True as soon as one attribute change names at least one operation id.
    /// </summary>
    public bool RequiresMajorVersionOrDeclaredOverlap => AffectedOperationIds.Count > 0;

    /// <summary>
    /// Breaking is checked first, so an affected operation wins over incomplete evidence. Without
    /// affected operations, any issue gives Indeterminate rather than Compatible.
    /// </summary>
    public PublishedModelCompatibilityStatus Status => RequiresMajorVersionOrDeclaredOverlap
        ? PublishedModelCompatibilityStatus.Breaking
        : IsEvidenceComplete
            ? PublishedModelCompatibilityStatus.Compatible
            : PublishedModelCompatibilityStatus.Indeterminate;
}
