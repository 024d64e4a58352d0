using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Closed, language-independent fact classification for an admitted preview attempt.</summary>
public enum ReportPreviewIssue
{
    /// <summary>No renderer/storage evidence was supplied.</summary>
    MissingEvidence,

    /// <summary>Renderer evidence was scoped to a different report-run attempt.</summary>
    ScopeMismatch,

    /// <summary>Renderer evidence used an engine or media type rejected at admission.</summary>
    FormatMismatch,

    /// <summary>The retention deadline was not an exact UTC instant.</summary>
    InvalidRetentionDeadline,

    /// <summary>The retention deadline is not in the future.</summary>
    Expired,

    /// <summary>The supplied page-count boundary is negative.</summary>
    InvalidPageCount,

    /// <summary>Rendered pages do not exactly match the attested page count.</summary>
    IncompletePages,

    /// <summary>A required page number is missing from the supplied set.</summary>
    MissingPage,

    /// <summary>A page number falls outside the attested one-based range.</summary>
    InvalidPageNumber,

    /// <summary>Two pages claim the same page number.</summary>
    DuplicatePageNumber,

    /// <summary>A page id violates the shared request-token contract.</summary>
    InvalidPageId,

    /// <summary>Two supplied pages claim the same stable media id.</summary>
    DuplicatePageId,

    /// <summary>A renderer reported a page without measured content bytes.</summary>
    MissingPageContent,

    /// <summary>Dataset evidence is missing, extra, null, or duplicated.</summary>
    IncompleteDatasetEvidence,

    /// <summary>Two pieces of dataset evidence claim the same dataset.</summary>
    DuplicateDatasetEvidence,

    /// <summary>A statistical dataset denominator is unavailable.</summary>
    InsufficientSample,

    /// <summary>Dataset evidence does not match the frozen admission.</summary>
    DatasetMismatch,

    /// <summary>Applied filter evidence does not match the frozen filter fingerprint.</summary>
    DatasetFilterMismatch,

    /// <summary>The preview storage is unavailable (the Host's LocalReportArtifactStore).</summary>
    Unavailable,
}

/// <summary>Scoped page identity and digest clients may fetch through a capability route.</summary>
/// <param name="Number">The one-based page number.</param>
/// <param name="Id">The opaque ordered-media id.</param>
/// <param name="ByteLength">The exact content length.</param>
/// <param name="Sha256">The lowercase SHA-256 of the content.</param>
public sealed record ReportPreviewPage(int Number, string Id, long ByteLength, string Sha256);

/// <summary>Immutable ordered preview manifest. It never embeds page content.</summary>
/// <param name="Scope">The originating report-run scope.</param>
/// <param name="Format">The closed renderer family and media type.</param>
/// <param name="RetainUntilUtc">The ephemeral-preview retention deadline in UTC.</param>
/// <param name="Pages">Immutable pages indexed by page number minus one.</param>
public sealed record ReportPreviewManifest(
    ReportRunScope Scope,
    ReportPreviewFormat Format,
    DateTimeOffset RetainUntilUtc,
    ImmutableArray<ReportPreviewPage> Pages)
{
    /// <summary>Gets frozen-selection dataset attestations in admission order.</summary>
    public ImmutableArray<ReportPreviewDatasetEvidence> Datasets { get; init; } =
        ImmutableArray<ReportPreviewDatasetEvidence>.Empty;
}

/// <summary>Diagnostic with a deterministic canonical JSON pointer.</summary>
/// <param name="Issue">The closed fact.</param>
/// <param name="Pointer">The RFC 6901 evidence target.</param>
public sealed record ReportPreviewDiagnostic(ReportPreviewIssue Issue, string Pointer);

/// <summary>Exactly one manifest or one diagnostic is present.</summary>
/// <param name="Manifest">The immutable full manifest when accepted.</param>
/// <param name="Diagnostic">The terminal rejection when evidence is incomplete or misscoped.</param>
public sealed record ReportPreviewAssembly(
    ReportPreviewManifest? Manifest, ReportPreviewDiagnostic? Diagnostic);

/// <summary>Deterministically assembles renderer attempt evidence into the exact manifest shape.</summary>
public static class ReportPreviewAssembler
{
    /// <summary>
    /// Checks run in a fixed order and the first failure is the only diagnostic returned, so
    /// reordering them changes which issue and pointer a caller sees. A null plan or clock throws
    /// instead of producing a diagnostic.
    /// </summary>
    public static ReportPreviewAssembly Assemble(
        ReportRunPlan plan, ReportPreviewEvidence? evidence, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(clock);
        if (evidence is null)
        {
            // The empty pointer targets the whole evidence document under RFC 6901.
            return Reject(ReportPreviewIssue.MissingEvidence, "");
        }
        if (evidence.Scope != plan.Scope)
        {
            return Reject(ReportPreviewIssue.ScopeMismatch, "/scope");
        }

        var format = new ReportPreviewFormat(plan.Output.Engine, plan.Output.OutputFormat);
        if (evidence.Format != format)
        {
            return Reject(ReportPreviewIssue.FormatMismatch, "/format");
        }

        // Only a zero offset is accepted. The same instant written with a +02:00 offset is still
        // rejected, even though the comparison below would handle it.
        var retentionOffset = evidence.RetainUntilUtc.Offset;
        if (retentionOffset != TimeSpan.Zero)
        {
            return Reject(ReportPreviewIssue.InvalidRetentionDeadline, "/retainUntilUtc");
        }
        // A deadline equal to the current time counts as expired.
        if (evidence.RetainUntilUtc <= clock.GetUtcNow())
        {
            return Reject(ReportPreviewIssue.Expired, "/retainUntilUtc");
        }
        if (evidence.PageCount < 0)
        {
            return Reject(ReportPreviewIssue.InvalidPageCount, "/pageCount");
        }

        var suppliedPages = evidence.Pages;
        var pageCount = evidence.PageCount;
        // IsDefault is tested first because reading Length on a default ImmutableArray throws. A
        // PageCount of zero with an empty array passes and yields a manifest with no pages.
        if (suppliedPages.IsDefault || suppliedPages.Length != pageCount)
        {
            return Reject(ReportPreviewIssue.IncompletePages, "/pages");
        }

        // Dataset evidence is checked before any page, so a dataset fault is reported ahead of a
        // page fault.
        var datasetFact =
            ValidateDatasets(plan, evidence.Datasets, out var datasets);
        if (datasetFact is not null)
        {
            return new ReportPreviewAssembly(null, datasetFact);
        }

        var ordered = ImmutableArray.CreateBuilder<ReportPreviewPage>(pageCount);
        // Setting Count fills every slot with null, so pages can be placed by number in any
        // supplied order. MoveToImmutable needs Count to equal capacity, which holds here.
        ordered.Count = pageCount;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < pageCount; index++)
        {
            var page = suppliedPages[index];
            // The pointer uses the position in the supplied array, not the page number. Index 2
            // gives "/pages/2" with invariant digits.
            var pointer = "/pages/" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (page is null)
            {
                return Reject(ReportPreviewIssue.MissingPage, pointer);
            }
            if (page.Scope != plan.Scope)
            {
                return Reject(ReportPreviewIssue.ScopeMismatch, pointer + "/scope");
            }
            if (page.Format != format)
            {
                return Reject(ReportPreviewIssue.FormatMismatch, pointer + "/format");
            }
            if (page.Number < 1 || page.Number > pageCount)
            {
                return Reject(ReportPreviewIssue.InvalidPageNumber, pointer + "/number");
            }

            var targetIndex = page.Number - 1;
            // There are exactly pageCount pages, each with a distinct number in 1..pageCount, so
            // every slot is filled once. The loop therefore never ends with a null slot.
            if (ordered[targetIndex] is not null)
            {
                return Reject(ReportPreviewIssue.DuplicatePageNumber, pointer + "/number");
            }
            // NUL characters are rejected here on top of the shared token rule.
            if (!OpaqueQueryToken.IsValid(page.Id) || page.Id.Contains('\0'))
            {
                return Reject(ReportPreviewIssue.InvalidPageId, pointer + "/id");
            }
            if (!ids.Add(page.Id))
            {
                return Reject(ReportPreviewIssue.DuplicatePageId, pointer + "/id");
            }

            if (page.Content.IsEmpty)
            {
                return Reject(ReportPreviewIssue.MissingPageContent, pointer + "/content");
            }
            // ByteLength and the hash both come from the same span. Three bytes give ByteLength 3
            // and a 64-character lowercase hex digest.
            var content = page.Content.Span;
            ordered[targetIndex] = new ReportPreviewPage(
                page.Number,
                page.Id,
                content.Length,
                Convert.ToHexStringLower(SHA256.HashData(content)));
        }

        return new ReportPreviewAssembly(
            new ReportPreviewManifest(
                plan.Scope,
                format,
                evidence.RetainUntilUtc,
                ordered.MoveToImmutable())
            {
                Datasets = datasets,
            },
            null);
    }

    /// <summary>
    /// Reorders supplied evidence into the plan's admission order. On success each selection has
    /// exactly one matching piece of evidence.
    /// </summary>
    private static ReportPreviewDiagnostic? ValidateDatasets(
        ReportRunPlan plan,
        ImmutableArray<ReportPreviewDatasetEvidence> supplied,
        out ImmutableArray<ReportPreviewDatasetEvidence> datasets)
    {
        // The out value is Empty rather than default, so the manifest's Datasets can always be
        // enumerated, even after an early return.
        datasets = ImmutableArray<ReportPreviewDatasetEvidence>.Empty;
        // A plan with no selections accepts either a default or an empty array.
        if (plan.DatasetSelections.IsEmpty && supplied.IsDefaultOrEmpty)
        {
            return null;
        }
        if (supplied.IsDefault || supplied.Length != plan.DatasetSelections.Length)
        {
            return new ReportPreviewDiagnostic(
                ReportPreviewIssue.IncompleteDatasetEvidence, "/datasets");
        }

        // ToDictionary throws if two selections share a dataset id under ordinal comparison.
        var expected = plan.DatasetSelections
            .Select(static (selection, index) => (Selection: selection, Index: index))
            .ToDictionary(
                static entry => entry.Selection.Dataset.Id,
                StringComparer.Ordinal);
        var ordered =
            ImmutableArray.CreateBuilder<ReportPreviewDatasetEvidence>(supplied.Length);
        ordered.Count = supplied.Length;
        for (var index = 0; index < supplied.Length; index++)
        {
            var evidence = supplied[index];
            var pointer = "/datasets/" +
                index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (evidence is null)
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.IncompleteDatasetEvidence, pointer);
            }
            if (evidence.Scope != plan.Scope)
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.ScopeMismatch, pointer + "/scope");
            }
            // The null id is tested first because a Dictionary lookup with a null key throws.
            if (evidence.DatasetId is null ||
                !expected.TryGetValue(evidence.DatasetId, out var selection))
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.DatasetMismatch, pointer + "/datasetId");
            }
            // The lengths are equal and every id maps to a distinct slot, so rejecting repeats
            // guarantees each slot is filled exactly once.
            if (ordered[selection.Index] is not null)
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.DuplicateDatasetEvidence, pointer + "/datasetId");
            }
            if (evidence.ClassId != selection.Selection.Dataset.ClassId)
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.DatasetMismatch, pointer + "/classId");
            }
            if (evidence.AppliedFilterFingerprint != selection.Selection.FilterFingerprint)
            {
                return new ReportPreviewDiagnostic(
                    ReportPreviewIssue.DatasetFilterMismatch,
                    pointer + "/appliedFilterFingerprint");
            }
            ordered[selection.Index] = evidence;
        }

        datasets = ordered.MoveToImmutable();
        return null;
    }

    private static ReportPreviewAssembly Reject(
        ReportPreviewIssue issue, string pointer) =>
        new(null, new ReportPreviewDiagnostic(issue, pointer));
}
