/*
 * Checks a report run plan and its captured dataset snapshots, then passes each dataset's
 * attribute columns and rows to XlsxExport to build an Excel workbook. It returns either the
 * workbook bytes or a diagnostic whose path string, such as /datasetIds/0, points at the input
 * that failed. Write handles one dataset on a fixed "Data" sheet. WriteWorkbook matches an ordered
 * list of dataset ids to snapshots by id and reserves a distinct sheet name for each. Both check
 * the output format first, then identity agreement through ValidateSelection, then workbook
 * limits. A success records the plan scope, snapshot time and SHA-256 of the bytes.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Describes why a dataset could not be admitted to an Excel artifact.</summary>
public sealed record ReportDatasetXlsxDiagnostic(
    ReportDatasetXlsxIssue Issue,
    string Pointer,
    XlsxExportDiagnostic? WorkbookDiagnostic = null);

/// <summary>Names the safe worksheet chosen for one projected dataset.</summary>
public sealed record ReportDatasetXlsxSheet(
    string DatasetId,
    int ClassId,
    string SheetName);

/// <summary>Carries bounded Excel bytes and their exact provenance diagnostic.</summary>
public sealed record ReportDatasetXlsxResult(byte[]? Xlsx, ReportDatasetXlsxDiagnostic? Diagnostic)
{
    /// <summary>
    /// Set only by the internal constructor, so results built through the public positional
    /// constructor carry no generated identity.
    /// </summary>
    private readonly (ReportRunScope Scope, DateTimeOffset? SnapshotAtUtc, byte[] Bytes, string Sha256)? _generated;

    /// <summary>
    /// Chains to the positional constructor with a null diagnostic, so Xlsx holds the same array
    /// that is hashed below.
    /// </summary>
    internal ReportDatasetXlsxResult(
        ReportRunScope scope,
        DateTimeOffset? snapshotAtUtc,
        byte[] bytes,
        System.Collections.Immutable.ImmutableArray<ReportDatasetXlsxSheet> sheets = default)
        : this(bytes, null)
    {
        // Null bytes record no identity, so GeneratedIdentity stays null.
        _generated = bytes is null
            ? null
            : (scope, snapshotAtUtc, bytes, ReportArtifact.ComputeSha256(bytes));
        // A default ImmutableArray throws when enumerated; normalizing to empty keeps Sheets
        // usable when Write passes no sheets.
        Sheets = sheets.IsDefault ? [] : sheets;
    }

    /// <summary>The projected dataset worksheet mapping for a successful workbook.</summary>
    public System.Collections.Immutable.ImmutableArray<ReportDatasetXlsxSheet> Sheets { get; } = [];

    /// <summary>
    /// Compares arrays by reference. A `with` copy keeps the private field, but if Xlsx is swapped
    /// for another array, even one with equal contents, this returns null instead of vouching for
    /// bytes it did not hash.
    /// </summary>
    internal (ReportRunScope Scope, DateTimeOffset? SnapshotAtUtc, string Sha256)? GeneratedIdentity =>
        _generated is { } identity && identity.Bytes == Xlsx
            ? (identity.Scope, identity.SnapshotAtUtc, identity.Sha256)
            : null;
}

/// <summary>
/// Writes captured dataset snapshots to the bounded projected worksheet contract.
/// </summary>
public static class ReportDatasetXlsxExport
{
    /// <summary>Writes one projected dataset without deriving any value from presentation names.</summary>
    public static ReportDatasetXlsxResult Write(
        ReportRunPlan plan,
        string datasetId,
        ReportDatasetSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The format check runs before any lookup, so a non-xlsx plan is reported at /outputFormat
        // whatever the other arguments are.
        if (plan.Output.OutputFormat != "xlsx")
        {
            return Reject(ReportDatasetXlsxIssue.OutputFormatMismatch, "/outputFormat");
        }

        // String == is ordinal, so ids differing only in case do not match; the first matching
        // definition wins.
        var dataset = plan.Report.Definition.Datasets
            .FirstOrDefault(item => item.Id == datasetId);
        if (dataset is null)
        {
            return Reject(ReportDatasetXlsxIssue.UnknownDataset, "/datasetId");
        }

        if (snapshot is null)
        {
            return Reject(ReportDatasetXlsxIssue.MissingSnapshot, "/snapshot");
        }

        // Mismatches are reported against the single-value inputs /datasetId and /snapshot.
        var selectionDiagnostic = ValidateSelection(plan, dataset, snapshot, "/datasetId", "/snapshot");
        if (selectionDiagnostic is not null)
        {
            return new ReportDatasetXlsxResult(null, selectionDiagnostic);
        }
        const string sheetName = "Data";
        // Unlike WriteWorkbook, no row or column limit is checked here; XlsxExport.Write enforces
        // its own limits and reports them in its diagnostic.
        var exported = XlsxExport.Write(CreateRequest(plan, dataset, sheetName), plan.Publication, snapshot.Rows);
        var workbookDiagnostic = exported.Diagnostic;
        if (workbookDiagnostic is null)
        {
            // No sheets are passed, so Sheets is empty for single-dataset results.
            return new ReportDatasetXlsxResult(plan.Scope, snapshot.SnapshotAtUtc, exported.Xlsx);
        }

        // A row-limit rejection is attributable to the singular v1 sheet, but the pinned
        // column-limit contract intentionally has no sheet field to invent.
        if (workbookDiagnostic.SheetName is null && workbookDiagnostic.Row is not null)
        {
            workbookDiagnostic = workbookDiagnostic with { SheetName = sheetName };
        }

        // Every workbook-level failure is reported against /snapshot, with the writer's diagnostic
        // nested unchanged apart from the sheet-name fill-in.
        return Reject(
            ReportDatasetXlsxIssue.WorkbookRejected,
            "/snapshot",
            workbookDiagnostic);
    }

    /// <summary>Writes caller-selected projected datasets into plan-selected worksheets.</summary>
    public static ReportDatasetXlsxResult WriteWorkbook(
        ReportRunPlan plan,
        IReadOnlyList<string>? datasetIds,
        IReadOnlyList<ReportDatasetSnapshot>? snapshots)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Output.OutputFormat != "xlsx")
        {
            return Reject(ReportDatasetXlsxIssue.OutputFormatMismatch, "/outputFormat");
        }

        // A null or empty id list is rejected, but an empty snapshot list is not; missing
        // snapshots surface later as MissingSnapshot at the selection's pointer.
        if (datasetIds is null || datasetIds.Count == 0)
        {
            return Reject(ReportDatasetXlsxIssue.MissingDatasets, "/datasetIds");
        }

        if (snapshots is null)
        {
            return Reject(ReportDatasetXlsxIssue.MissingSnapshot, "/datasets");
        }

        // Ordinal keys mirror the lookup in Write, so "Sales" and "sales" are distinct datasets.
        var datasets = plan.Report.Definition.Datasets
            .ToDictionary(dataset => dataset.Id, StringComparer.Ordinal);

        // The same dataset twice would allocate two distinct sanitized tab names
        // onto one projected source, so duplicates are an explicit caller error.
        var requested = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < datasetIds.Count; index++)
        {
            var datasetId = datasetIds[index];
            // The first failing index is reported, so a list with an unknown id at 2 and a
            // duplicate at 3 yields /datasetIds/2.
            if (datasetId is null || !datasets.ContainsKey(datasetId))
            {
                return Reject(
                    ReportDatasetXlsxIssue.UnknownDataset,
                    $"/datasetIds/{index}");
            }

            if (!requested.Add(datasetId))
            {
                return Reject(
                    ReportDatasetXlsxIssue.DuplicateDataset,
                    $"/datasetIds/{index}");
            }
        }

        // Keeps each snapshot's original /datasets/{index} pointer so later checks report the
        // caller's position, not the selection order.
        var suppliedSnapshots = new Dictionary<string, (ReportDatasetSnapshot Snapshot, string Pointer)>(
            StringComparer.Ordinal);
        for (var index = 0; index < snapshots.Count; index++)
        {
            var pointer = $"/datasets/{index}";
            var snapshot = snapshots[index];
            if (snapshot is null)
            {
                return Reject(ReportDatasetXlsxIssue.MissingSnapshot, pointer);
            }

            // Snapshots for ids that were not requested are errors rather than being silently
            // dropped.
            if (snapshot.DatasetId is null || !requested.Contains(snapshot.DatasetId))
            {
                return Reject(
                    ReportDatasetXlsxIssue.UnexpectedDataset,
                    pointer + "/datasetId");
            }

            // When two snapshots carry one dataset id, the second one's pointer is reported.
            if (!suppliedSnapshots.TryAdd(snapshot.DatasetId, (snapshot, pointer)))
            {
                return Reject(
                    ReportDatasetXlsxIssue.DuplicateDataset,
                    pointer + "/datasetId");
            }
        }

        var sheets = System.Collections.Immutable.ImmutableArray.CreateBuilder<ReportDatasetXlsxSheet>(
            datasetIds.Count);
        var selections = new List<XlsxExportSelection>(datasetIds.Count);
        // These sets compare case-insensitively, as Excel compares tab names. Ids "Sales" and
        // "sales" are distinct datasets here but still need distinct tabs, which the shared
        // reservations and suffix counters passed to ReserveSheetName provide.
        var reservedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nextSheetSuffix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var sheetPointers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds the first non-null snapshot time seen; it becomes the workbook's recorded time.
        DateTimeOffset? snapshotAt = null;

        // Iterating the caller's id order makes worksheet order and Sheets order follow
        // datasetIds.
        for (var index = 0; index < datasetIds.Count; index++)
        {
            var datasetId = datasetIds[index];
            var selectionPointer = $"/datasetIds/{index}";
            if (!suppliedSnapshots.TryGetValue(datasetId, out var supplied))
            {
                return Reject(ReportDatasetXlsxIssue.MissingSnapshot, selectionPointer);
            }

            var (snapshot, path) = supplied;
            var dataset = datasets[datasetId];
            var selectionDiagnostic = ValidateSelection(plan, dataset, snapshot, selectionPointer, path);
            if (selectionDiagnostic is not null)
            {
                return new ReportDatasetXlsxResult(null, selectionDiagnostic);
            }

            // Snapshots without a time are skipped. Times T, null, T pass with snapshotAt T, while
            // T then U fails at the second snapshot's /snapshotAtUtc.
            if (snapshot.SnapshotAtUtc is { } currentSnapshotAt)
            {
                if (snapshotAt is not null && snapshotAt != currentSnapshotAt)
                {
                    return Reject(
                        ReportDatasetXlsxIssue.SnapshotTimeMismatch,
                        path + "/snapshotAtUtc");
                }

                snapshotAt ??= currentSnapshotAt;
            }

            // The name is reserved before the limit check so the limit diagnostic can name this
            // sheet.
            var sheetName = XlsxExport.ReserveSheetName(
                datasetId,
                reservedSheetNames,
                nextSheetSuffix);
            // Checking each sheet's limits here ties a failure to this dataset's snapshot path
            // instead of leaving attribution to the workbook writer.
            if (snapshot.Rows.Length > XlsxExport.MaxDataRows
                || dataset.AttributeIds.Length > XlsxExport.MaxColumns)
            {
                return Reject(
                    ReportDatasetXlsxIssue.WorkbookRejected,
                    path,
                    new XlsxExportDiagnostic(XlsxExportIssue.SheetLimitExceeded)
                    {
                        SheetName = sheetName,
                    });
            }

            sheets.Add(new ReportDatasetXlsxSheet(datasetId, dataset.ClassId, sheetName));
            selections.Add(new XlsxExportSelection(
                CreateRequest(plan, dataset, sheetName),
                snapshot.Rows));
            // Maps the sheet name back to its snapshot path so a writer failure naming a sheet can
            // be located.
            sheetPointers.Add(sheetName, path);
        }

        var exported = XlsxExport.WriteWorkbook(
            selections,
            plan.Publication,
            XlsxExport.MaxDataRows);
        var workbookDiagnostic = exported.Diagnostic;
        if (workbookDiagnostic is null)
        {
            // MoveToImmutable needs the count to equal the capacity; exactly one sheet was added
            // per requested id on this path, so the counts match.
            return new ReportDatasetXlsxResult(
                plan.Scope,
                snapshotAt,
                exported.Xlsx,
                sheets.MoveToImmutable());
        }

        // Falls back to /datasets when the writer names no sheet or one not in the map.
        var failurePointer = workbookDiagnostic.SheetName is null
            || !sheetPointers.TryGetValue(workbookDiagnostic.SheetName, out var sheetPointer)
            ? "/datasets"
            : sheetPointer;
        return Reject(ReportDatasetXlsxIssue.WorkbookRejected, failurePointer, workbookDiagnostic);
    }

    /// <summary>
    /// Checks scope, dataset id, class id, rows and projection in that order and returns the first
    /// failure. Only EmptyProjection uses datasetPath, because it faults the chosen definition
    /// rather than the snapshot.
    /// </summary>
    private static ReportDatasetXlsxDiagnostic? ValidateSelection(
        ReportRunPlan plan,
        ReportDataset dataset,
        ReportDatasetSnapshot snapshot,
        string datasetPath,
        string path)
    {
        if (snapshot.Scope != plan.Scope)
        {
            return new ReportDatasetXlsxDiagnostic(
                ReportDatasetXlsxIssue.ScopeMismatch,
                path + "/scope");
        }

        if (snapshot.DatasetId != dataset.Id)
        {
            return new ReportDatasetXlsxDiagnostic(
                ReportDatasetXlsxIssue.DatasetMismatch,
                path + "/datasetId");
        }

        // ClassId belongs to the pinned compatible revision, while dataset.Id is
        // only an admitted presentation name. If both present, their source must agree.
        if (snapshot.ClassId != dataset.ClassId)
        {
            return new ReportDatasetXlsxDiagnostic(
                ReportDatasetXlsxIssue.DatasetMismatch,
                path + "/classId");
        }

        // A default (uninitialized) row array is rejected, but an empty one is accepted.
        if (snapshot.Rows.IsDefault)
        {
            return new ReportDatasetXlsxDiagnostic(ReportDatasetXlsxIssue.MissingRows, path + "/rows");
        }

        if (dataset.AttributeIds.IsEmpty)
        {
            return new ReportDatasetXlsxDiagnostic(ReportDatasetXlsxIssue.EmptyProjection, datasetPath);
        }

        return null;
    }

    /// <summary>
    /// Pins the request to the plan's model context and revision and turns each attribute id into a
    /// column, in projection order, with a null second argument.
    /// </summary>
    private static XlsxExportRequest CreateRequest(
        ReportRunPlan plan,
        ReportDataset dataset,
        string sheetName) =>
        new(
            plan.Revision.ModelContext,
            plan.Revision.ModelRevision,
            dataset.ClassId,
            sheetName,
            [.. dataset.AttributeIds.Select(id => new XlsxExportColumn(id, null))]);

    /// <summary>
    /// Every rejection returns null bytes, so a failed result never carries a generated identity.
    /// </summary>
    private static ReportDatasetXlsxResult Reject(
        ReportDatasetXlsxIssue issue,
        string pointer,
        XlsxExportDiagnostic? workbookDiagnostic = null) =>
        new(null, new ReportDatasetXlsxDiagnostic(issue, pointer, workbookDiagnostic));
}
