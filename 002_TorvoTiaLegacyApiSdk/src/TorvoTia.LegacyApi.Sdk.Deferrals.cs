/*
 * Declares the SDK's public delegates for reading a published form view and for continuing OData
 * BI paging, and the exception raised when a saved filter is rejected. Also declares issue and
 * status enums for admin directory files and for published form views and their edits. Only the
 * exception carries logic.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public delegate Task<QueryPage> PublishedFormViewReader(
    PublishedFormViewRead read, CancellationToken cancellationToken);

public sealed class SavedFilterQueryException : InvalidOperationException
{
    /// <summary>
    /// Code is the issue's enum name. AffectedAttributes lists the attributes of validation
    /// expressions that carry an issue, and is empty when the diagnostic has no validation.
    /// </summary>
    internal SavedFilterQueryException(SavedFilterCatalogDiagnostic diagnostic)
        : base($"Saved filter rejected ({diagnostic.Issue}).")
    {
        Code = diagnostic.Issue.ToString();
        Diagnostic = diagnostic;
        AffectedAttributes = diagnostic.Validation?.Expressions
            .Where(item => item.Issue is not null).Select(item => item.Attribute).ToArray() ?? [];
    }

    public string Code { get; }
    public SavedFilterCatalogDiagnostic? Diagnostic { get; }
    public IReadOnlyList<PublishedAttributeId> AffectedAttributes { get; }
}

public enum AdminDirectoryFileIssue
{
    UnsupportedPlatform,
    InvalidPath,
    NotFound,
    IoFailure,
    InputChanged,
    FileTooLarge,
    InvalidDigest,
    DigestMismatch,
    InvalidFormat,
    UnsupportedVersion,
    DirectoryRejected,
}

/// <summary>
/// maxPages defaults to 2.
/// </summary>
public delegate Task<ODataBiWindow> ODataBiContinuation(
    LegacyApiClient client, string database, int classId, int maxPages = 2,
    CancellationToken cancellationToken = default);

public enum PublishedFormEditConflict
{
    Refreshed,
    SelectionUpdated,
    PublicationChanged,
    BindingHidden,
    FilterUpdated,
}

public enum PublishedFormEditIssue
{
    Closed,
    ViewNotReady,
    GenerationMismatch,
    RecordNotSelected,
    BindingHidden,
    DraftAlreadyOpen,
    DraftSnapshotChanged,
    FieldNotDeclared,
    ReadOnlyField,
    FieldNotLoaded,
    InvalidFieldValue,
    DraftStale,
    NoChanges,
    EvidenceRequired,
    EvidenceMismatch,
    ComparisonUnavailable,
    MutationReviewRejected,
}

public enum PublishedFormViewIssue
{
    InvalidPublication,
    InvalidBindings,
    InvalidParameters,
    InvalidInitialFilter,
    InvalidSelection,
    InvalidTab,
    InvalidPage,
    ReadFailed,
    RevisionConflict,
    Cancelled,
    Superseded,
    Closed,
    ReadInProgress,
    InvalidRootBinding,
    InvalidSavedFilter,
    InvalidCombinedFilter,
}

public enum PublishedFormViewStatus
{
    Loading,
    Ready,
    ReadFailed,
    RequiresRefresh,
    Closed,
}
