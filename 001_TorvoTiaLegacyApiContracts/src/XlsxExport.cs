/*
 * Builds SpreadsheetML workbooks as zip packages, either from legacy records or from pre-bound row
 * arrays, and writes text as inline strings rather than through a shared string table. The public
 * Write and WriteWorkbook overloads buffer into memory through WriteBuffered, and WriteWorkbookTo
 * streams into a caller's stream. All three go through WriteExport, which validates every
 * selection and the publication, binds each request to a BoundProjection, and streams worksheets
 * through WriteSheet and WriteSheetData. A selection that exceeds the per-sheet row limit
 * continues on suffixed sheets. Named ranges are checked before writing but bound afterwards, once
 * final sheet names and row counts exist. WritePackageParts runs last because its parts list every
 * sheet and every number format gathered in the shared numericStyles map.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class XlsxExport
{
    /// <summary>
    /// Main SpreadsheetML namespace, used for the workbook, worksheet, table and styles parts and
    /// for every element the XmlWriter emits.
    /// </summary>
    private const string SpreadsheetNamespace =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    private static readonly XNamespace Spreadsheet = SpreadsheetNamespace;

    private static readonly XNamespace ContentTypes =
        "http://schemas.openxmlformats.org/package/2006/content-types";

    private static readonly XNamespace PackageRelationships =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    private static readonly XNamespace OfficeRelationships =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Entitize writes new-line characters that a normalizing XML reader would otherwise alter as
    /// character references, so line breaks in cell text and headings survive being read back.
    /// </summary>
    private static readonly XmlWriterSettings WriterSettings = new()
    {
        NewLineHandling = NewLineHandling.Entitize
    };

    /// <summary>
    /// Serial numbers follow the 1900 date system that the workbook declares (date1904="0"). Day 1
    /// is 1900-01-01, counted from Epoch, and dates from FirstDateAfterLeapGap on get one extra day
    /// because that system counts a nonexistent 29 February 1900. EncodeTemporal has a worked
    /// value.
    /// </summary>
    private static readonly DateTime FirstDate = new(1900, 1, 1);
    private static readonly DateTime FirstDateAfterLeapGap = new(1900, 3, 1);
    private static readonly DateTime Epoch = new(1899, 12, 31);

    private static readonly XNamespace Drawing =
        "http://schemas.openxmlformats.org/drawingml/2006/main";

    private static readonly XNamespace SheetDrawing =
        "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    private static readonly XNamespace Charts =
        "http://schemas.openxmlformats.org/drawingml/2006/chart";

    /// <summary>
    /// Column count of one sheet, ending at column XFD; ColumnLetters relies on three letters being
    /// enough for this many columns.
    /// </summary>
    internal const int MaxColumns = 16_384;
    /// <summary>
    /// A sheet has 1,048,576 rows and row 1 always holds the headings, which leaves this many for
    /// data; a totals row takes one more (see DataRowLimit).
    /// </summary>
    internal const int MaxDataRows = 1_048_575;
    private const int MaxSheetNameLength = 31;
    /// <summary>
    /// Characters a sheet name may not contain; IsSheetName rejects them and NormalizeSheetName
    /// replaces each with an underscore.
    /// </summary>
    private const string InvalidSheetNameCharacters = "[]:*?/\\";

    private const int MaxWorkbookNameLength = 255;
    private const int MaxTableColumnNameLength = 255;
    /// <summary>
    /// Longest text one cell may hold; IsCellText applies it to headings and text, and
    /// IsSupportedNumber applies it to decimal text.
    /// </summary>
    private const int MaxCellTextLength = 32_767;
    /// <summary>
    /// Indexes into the cellXfs list that CreateStyles builds. Index 0 is the general style, 1 to 3
    /// point at number formats 164 to 166, and custom formats take 4 onward, so style
    /// FirstNumericStyle + n always pairs with format FirstNumericFormatId + n.
    /// </summary>
    private const int DateStyle = 1;
    private const int TimeStyle = 2;
    private const int DateTimeStyle = 3;
    private const int FirstNumericStyle = 4;
    private const int FirstNumericFormatId = 167;

    private const string WorkbookPart = "xl/workbook.xml";
    private const string StylesPart = "xl/styles.xml";
    /// <summary>
    /// Relationship ids are local to their own relationship part, so the table's rId1 in the sheet
    /// relationships and the chart's rId1 in the drawing relationships do not clash; the drawing
    /// takes rId2 next to the table.
    /// </summary>
    private const string TableRelationshipId = "rId1";
    private const string DrawingRelationshipId = "rId2";
    private const string ChartRelationshipId = "rId1";

    /// <summary>
    /// Single-sheet entry point with no per-sheet limit: a row list too long for one sheet is
    /// rejected rather than split, and diagnostics carry no sheet name.
    /// </summary>
    public static XlsxExportResult Write(
        XlsxExportRequest request,
        SavedFilterPublication publication,
        IReadOnlyList<LegacyRecord> rows) =>
        Write(request, publication, rows, null);

    public static XlsxExportResult Write(
        XlsxExportRequest request,
        SavedFilterPublication publication,
        IReadOnlyList<LegacyRecord> rows,
        IReadOnlyList<XlsxNamedRange>? namedRanges)
    {
        // publication is not checked here; WriteExport reports a null one as InvalidPublication.
        if (request is null || rows is null)
            return Fail(XlsxExportIssue.InvalidRequest);

        return WriteBuffered(
            [new XlsxStreamingExportSelection(request, rows)],
            publication,
            null,
            namedRanges);
    }

    /// <summary>
    /// Buffered multi-sheet entry point; a selection with more rows than maxDataRowsPerSheet
    /// continues on suffixed sheets.
    /// </summary>
    public static XlsxExportResult WriteWorkbook(
        IReadOnlyList<XlsxExportSelection>? selections,
        SavedFilterPublication? publication,
        int maxDataRowsPerSheet = MaxDataRows) =>
        WriteWorkbook(selections, publication, maxDataRowsPerSheet, null);

    public static XlsxExportResult WriteWorkbook(
        IReadOnlyList<XlsxExportSelection>? selections,
        SavedFilterPublication? publication,
        int maxDataRowsPerSheet,
        IReadOnlyList<XlsxNamedRange>? namedRanges)
    {
        // WriteExport never range-checks the limit itself, so each entry point that takes one
        // rejects values outside 1 to MaxDataRows before any work starts.
        if (maxDataRowsPerSheet is < 1 or > MaxDataRows)
            return Fail(XlsxExportIssue.SheetLimitExceeded);

        // A null selection is carried through as null so WriteExport reports it as InvalidRequest
        // instead of this projection throwing on it.
        return WriteBuffered(selections?.Select(selection =>
            selection is null
                ? null!
                : new XlsxStreamingExportSelection(selection.Request, selection.Rows)).ToArray(),
            publication,
            maxDataRowsPerSheet,
            namedRanges);
    }

    public static XlsxExportDiagnostic? WriteWorkbookTo(
        Stream destination,
        IReadOnlyList<XlsxStreamingExportSelection>? selections,
        SavedFilterPublication? publication,
        int maxDataRowsPerSheet = MaxDataRows) =>
        WriteWorkbookTo(destination, selections, publication, maxDataRowsPerSheet, null);

    /// <summary>
    /// Writes the package into destination and leaves the stream open. Problems with the stream
    /// itself throw; every other failure comes back as a diagnostic, and null means success.
    /// </summary>
    public static XlsxExportDiagnostic? WriteWorkbookTo(
        Stream destination,
        IReadOnlyList<XlsxStreamingExportSelection>? selections,
        SavedFilterPublication? publication,
        int maxDataRowsPerSheet,
        IReadOnlyList<XlsxNamedRange>? namedRanges)
    {
        ArgumentNullException.ThrowIfNull(destination);

        if (!destination.CanWrite)
            throw new ArgumentException("The destination stream must be writable.", nameof(destination));

        return maxDataRowsPerSheet is < 1 or > MaxDataRows
            ? new XlsxExportDiagnostic(XlsxExportIssue.SheetLimitExceeded)
            : WriteExport(destination, selections, publication, maxDataRowsPerSheet, namedRanges);
    }

    /// <summary>
    /// Collects the whole package in a MemoryStream and returns its bytes only on success; when a
    /// diagnostic comes back, whatever was already written is dropped with the stream.
    /// </summary>
    private static XlsxExportResult WriteBuffered(
        IReadOnlyList<XlsxStreamingExportSelection>? selections,
        SavedFilterPublication? publication,
        int? maxDataRowsPerSheet,
        IReadOnlyList<XlsxNamedRange>? namedRanges)
    {
        using var stream = new MemoryStream();
        var diagnostic = WriteExport(stream, selections, publication, maxDataRowsPerSheet, namedRanges);

        return diagnostic is null
            ? new XlsxExportResult(stream.ToArray())
            : new XlsxExportResult(null, diagnostic);
    }

    /// <summary>
    /// A null maxDataRowsPerSheet marks the single-sheet Write path: buffered row counts are
    /// checked up front and diagnostics omit the sheet name. Once the archive exists, a returned
    /// diagnostic leaves destination holding a partial package.
    /// </summary>
    private static XlsxExportDiagnostic? WriteExport(
        Stream destination,
        IReadOnlyList<XlsxStreamingExportSelection>? selections,
        SavedFilterPublication? publication,
        int? maxDataRowsPerSheet,
        IReadOnlyList<XlsxNamedRange>? namedRanges)
    {
        // Adds the sheet name only when a per-sheet limit was given, which is the workbook entry
        // points.
        XlsxExportDiagnostic FailureAtSheet(
            XlsxExportDiagnostic issue,
            string name) => maxDataRowsPerSheet.HasValue ? issue with { SheetName = name } : issue;

        // Every check before the ZipArchive is created fails without writing a byte to
        // destination.
        if (selections is null || selections.Count == 0)
            return new(XlsxExportIssue.InvalidRequest);

        foreach (var selection in selections)
        {
            // First pass checks only the shape of each selection, so a malformed selection
            // anywhere in the list is reported before any publication or model lookup.
            if (selection?.Request is not { } request ||
                selection.Rows is null ||
                !OpaqueQueryToken.IsValid(request.ModelContext) ||
                !OpaqueQueryToken.IsValid(request.ModelRevision) ||
                request.ClassId == 0 ||
                request.Columns.IsDefaultOrEmpty)
            {
                return new(XlsxExportIssue.InvalidRequest);
            }
        }

        if (publication?.Model is not { } publishedModel ||
            publishedModel.Classes is null ||
            !OpaqueQueryToken.IsValid(publication.ModelContext) ||
            !OpaqueQueryToken.IsValid(publishedModel.ModelRevision))
        {
            return new(XlsxExportIssue.InvalidPublication);
        }

        // names gets every requested sheet name before writing starts, so generated continuation
        // names never take a name that a later selection asks for. Both sets compare names
        // ignoring case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A slot stays null for selections that are bound later, inside the writing loop.
        var projections = new BoundProjection[selections.Count];
        // Maps each custom number format code to its cellXfs index. It is shared by all sheets, so
        // a code used in several columns gets one style, and CreateStyles later emits the formats
        // in index order.
        var numericStyles = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var index = 0; index < selections.Count; index++)
        {
            var (request, _) = selections[index];

            // Every request must name exactly the publication's model context and model revision.
            if (request.ModelContext != publication.ModelContext ||
                request.ModelRevision != publishedModel.ModelRevision)
            {
                return new(XlsxExportIssue.ModelScopeMismatch);
            }

            if (!IsSheetName(request.SheetName))
                return new(XlsxExportIssue.InvalidSheetName);

            // The buffered row check runs only for the single-sheet path, where overflow cannot
            // spill onto another sheet. Example: with totals the limit is 1,048,574, so a list of
            // 1,048,575 records fails here.
            if (request.Columns.Length > MaxColumns ||
                (maxDataRowsPerSheet is null &&
                 selections[index].Rows is IReadOnlyList<LegacyRecord> buffered &&
                 buffered.Count > DataRowLimit(request, null)))
            {
                return new(XlsxExportIssue.SheetLimitExceeded);
            }

            // Repeated sheet names are allowed here; the writing loop gives each later use a
            // continuation name such as "Data (2)".
            names.Add(request.SheetName);

            // Totals require a table. A table name must be a valid workbook identifier and unique
            // across the workbook, ignoring case.
            switch (request.TableName)
            {
                case null when request.Totals is { Count: > 0 }:
                    return FailureAtSheet(new(XlsxExportIssue.TotalsRequireTable) { IsTotal = true }, request.SheetName);
                case { } tableName when !IsWorkbookIdentifier(tableName):
                    return FailureAtSheet(new(XlsxExportIssue.InvalidTableName), request.SheetName);
                case { } tableName when !tableNames.Add(tableName):
                    return FailureAtSheet(new(XlsxExportIssue.DuplicateTableName), request.SheetName);
            }

            // Selections with a table or chart are bound now so their errors surface before
            // anything is written; the rest are bound lazily below, after earlier sheets may
            // already be in the archive.
            if (request.TableName is not null || request.Chart is not null)
            {
                var issue = BindProjection(request, publishedModel.Classes, numericStyles, out projections[index]);
                if (issue is not null)
                    return FailureAtSheet(issue, request.SheetName);
            }
        }

        // Copied once so validation and binding see the same array.
        var ranges = namedRanges is { Count: > 0 }
            ? namedRanges.ToArray()
            : null;

        // extents records each written sheet's final name, last used row and column count, for
        // BindNamedRanges.
        Dictionary<string, SheetExtent>? extents = null;
        if (ranges is not null)
        {
            var validationFailure = ValidateNamedRanges(ranges, tableNames);
            if (validationFailure is not null)
                return validationFailure;

            extents = new Dictionary<string, SheetExtent>(StringComparer.OrdinalIgnoreCase);
        }

        var sheets = new List<WorksheetPart>();
        // Holds, per base name, the next number ContinuationName will try. TryAdd with 2 both
        // claims a name on first use and primes its counter; two selections named "Data" become
        // "Data" and "Data (2)".
        var nextSheetSuffix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // leaveOpen keeps the caller's stream usable after the archive writes its central
        // directory on dispose. An early return inside this block still disposes the archive.
        using (var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true))
        {
            for (var selectionIndex = 0; selectionIndex < selections.Count; selectionIndex++)
            {
                var (request, rows) = selections[selectionIndex];
                var currentName = nextSheetSuffix.TryAdd(request.SheetName, 2L)
                    ? request.SheetName
                    : ContinuationName(request.SheetName, names, nextSheetSuffix);
                var currentTableName = request.TableName;
                var projection = projections[selectionIndex];

                if (projection is null)
                {
                    var bindingIssue = BindProjection(request, publishedModel.Classes, numericStyles, out projection);
                    if (bindingIssue is not null)
                        return FailureAtSheet(bindingIssue, currentName);
                }

                var values = new LegacyValue?[projection.Columns.Length];
                // The cap is computed once per selection and applied to each of its sheets, not
                // decremented across them.
                var remainingRows = DataRowLimit(request, maxDataRowsPerSheet);
                // One enumerator spans all sheets of the selection; hasRow and Current carry the
                // first unwritten row from one sheet to the next.
                using var rowEnumerator = rows.GetEnumerator();
                var hasRow = rowEnumerator.MoveNext();
                // Continuation tables of each selection are numbered from _2 onward.
                long nextTableSuffix = 2;

                // Runs at least once, so a selection without rows still yields a sheet holding
                // only its heading row.
                do
                {
                    // Sheet numbers are 1-based positions in the package and fix every part path
                    // and relationship id. A chart goes only on a sheet that starts with at least
                    // one row.
                    var sheet = new WorksheetPart(
                        sheets.Count + 1,
                        currentName,
                        currentTableName,
                        hasRow && projection.Chart is not null);

                    var diagnostic = WriteSheet(
                        archive,
                        sheet,
                        rowEnumerator,
                        ref hasRow,
                        remainingRows,
                        projection,
                        values,
                        BindRecordRow,
                        out var count);

                    if (diagnostic is not null)
                        return FailureAtSheet(diagnostic, currentName);

                    // Totals belong only to the last sheet of a selection, the one on which the
                    // rows ran out.
                    var totals = hasRow ? null : projection.Totals;
                    sheets.Add(sheet);
                    // Example: 10 data rows without totals use rows 1 to 11; with totals the
                    // totals row is row 12, which becomes the extent.
                    extents?.Add(
                        sheet.Name,
                        new SheetExtent(
                            sheet.Name,
                            totals is null ? count + 1 : TotalsRowNumber(count),
                            projection.Columns.Length));

                    if (!hasRow)
                        break;

                    // Continuation names always derive from the requested name, not from the
                    // previous continuation, so "Data" goes on to "Data (2)", "Data (3)".
                    currentName = ContinuationName(request.SheetName, names, nextSheetSuffix);
                    if (request.TableName is { } baseTableName)
                        currentTableName = ContinuationTableName(baseTableName, tableNames, ref nextTableSuffix);
                } while (true);
            }

            XElement? definedNames = null;
            if (ranges is not null)
            {
                // Bound only now because a named range may point at a continuation sheet and must
                // fit its final row count; tableNames by now also holds continuation table names,
                // so the collision check is repeated.
                var rangeIssue = BindNamedRanges(ranges, extents!, tableNames, out definedNames);
                if (rangeIssue is not null)
                    return rangeIssue;
            }

            // Written last because these parts list every sheet and every number format collected
            // while writing.
            WritePackageParts(archive, sheets, definedNames, numericStyles);
        }

        return null;
    }

    /// <summary>
    /// Example: a limit of 500 with totals stays 500; no limit with totals gives 1,048,574 so the
    /// totals row still fits in the sheet's last row.
    /// </summary>
    private static int DataRowLimit(
        XlsxExportRequest request,
        int? configuredLimit) =>
        Math.Min(
            configuredLimit ?? MaxDataRows,
            request.Totals is { Count: > 0 } ? MaxDataRows - 1 : MaxDataRows);

    /// <summary>
    /// Resolves the request's class in the published model and turns each requested attribute into
    /// a BoundColumn with heading, column letters and style, then binds totals and chart against
    /// those columns. Diagnostics give 1-based column numbers; on failure projection stays null.
    /// </summary>
    private static XlsxExportDiagnostic? BindProjection(
        XlsxExportRequest request,
        IReadOnlyList<ClassModel> publishedClasses,
        Dictionary<string, int> numericStyles,
        out BoundProjection projection)
    {
        projection = null!;

        // Take(2) is enough to tell none, one and several matches apart; several matches are
        // treated as not published.
        var matches = publishedClasses.Where(item => item?.Id == request.ClassId).Take(2).ToArray();
        if (matches.Length == 0)
            return new(XlsxExportIssue.ClassNotFound);

        if (matches is not [{ } model] ||
            model.ModelRevision != request.ModelRevision ||
            !NativeReadPayload.IsValidClass(model, request.ClassId))
        {
            return new(XlsxExportIssue.ClassNotPublished);
        }

        // Keyed by attribute id, so a class with two fields on one id is rejected; fields without
        // an attribute id can never be requested.
        var fields = new Dictionary<int, ClassField>(model.Fields.Count);
        foreach (var field in model.Fields)
        {
            if (field.AttributeId is { } attributeId && !fields.TryAdd(attributeId, field))
                return new(XlsxExportIssue.ClassNotPublished);
        }

        var columns = new BoundColumn[request.Columns.Length];
        // Keyed by field name because BindRecordRow looks row values up by attribute name; asking
        // for the same field twice fails here.
        var columnByName = new Dictionary<string, int>(columns.Length, StringComparer.Ordinal);
        // Only tables need unique headings, compared ignoring case and at most 255 characters; a
        // plain sheet may repeat headings.
        var headings = request.TableName is null
            ? null
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < columns.Length; index++)
        {
            var requested = request.Columns[index];
            if (requested is null || requested.AttributeId == 0)
                return new(XlsxExportIssue.InvalidAttribute, Column: index + 1, AttributeId: requested?.AttributeId);

            if (!fields.TryGetValue(requested.AttributeId, out var field))
                return new(XlsxExportIssue.AttributeNotInClass, Column: index + 1, AttributeId: requested.AttributeId);

            if (!columnByName.TryAdd(field.Name, index))
                return new(XlsxExportIssue.DuplicateAttribute, Column: index + 1, AttributeId: requested.AttributeId);

            // An explicit heading wins over the localized label, which wins over the field name.
            var heading = requested.Heading ?? field.LocalizedLabel ?? field.Name;

            if (string.IsNullOrWhiteSpace(heading) ||
                !IsCellText(heading) ||
                (headings is not null && heading.Length > MaxTableColumnNameLength))
            {
                return new(XlsxExportIssue.InvalidHeading, Row: 1, Column: index + 1, field.AttributeId);
            }

            if (headings is not null && !headings.Add(heading))
                return new(XlsxExportIssue.DuplicateTableColumnName, Row: 1, Column: index + 1, field.AttributeId);

            // Style 0 is the general format, used when no format or "General" is requested.
            var numericStyle = 0;

            if (requested.NumberFormat is { } format)
            {
                if (field.Type is not (LegacyFieldType.Integer or LegacyFieldType.Decimal))
                {
                    return new(
                        XlsxExportIssue.UnsupportedNumberFormat,
                        Column: index + 1,
                        AttributeId: field.AttributeId);
                }

                // "General" in any letter case keeps style 0; any other code must match
                // NumericFormatCode.
                if (!string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
                {
                    if (!NumericFormatCode().IsMatch(format))
                        return new(XlsxExportIssue.InvalidNumberFormat, Column: index + 1, AttributeId: field.AttributeId);

                    // A new code takes the next index after all codes collected so far across
                    // sheets: the first gets 4, the second 5, so indexes stay contiguous for
                    // CreateStyles.
                    if (!numericStyles.TryGetValue(format, out numericStyle))
                    {
                        numericStyle = FirstNumericStyle + numericStyles.Count;
                        numericStyles.Add(format, numericStyle);
                    }
                }
            }

            columns[index] = new BoundColumn(
                field.AttributeId,
                field.Type,
                field.Nullable,
                heading,
                ColumnLetters(index + 1),
                numericStyle);
        }

        EncodedCell?[]? totals = null;
        var suppliedTotals = request.Totals;
        if (suppliedTotals is { Count: > 0 })
        {
            var totalIssue = BindTotals(suppliedTotals, columns, out totals);
            if (totalIssue is not null)
                return totalIssue;
        }

        BoundChart? chart = null;
        var requestedChart = request.Chart;
        if (requestedChart is not null)
        {
            var chartIssue = BindChart(requestedChart, columns, out chart);
            if (chartIssue is not null)
                return chartIssue;
        }

        projection = new BoundProjection(columns, columnByName, totals, chart);
        return null;
    }

    /// <summary>
    /// Encodes supplied totals into one slot per bound column; columns without a total stay null
    /// and are left empty in the totals row. Each supplied attribute must be a bound column.
    /// </summary>
    private static XlsxExportDiagnostic? BindTotals(
        ImmutableDictionary<int, LegacyValue> supplied,
        BoundColumn[] columns,
        out EncodedCell?[] totals)
    {
        totals = new EncodedCell?[columns.Length];
        // Attribute ids are unique here because BindProjection rejected duplicate ids and
        // duplicate fields, so Add cannot collide.
        var columnByAttribute = new Dictionary<int, int>(columns.Length);

        for (var index = 0; index < columns.Length; index++)
        {
            if (columns[index].AttributeId is { } attributeId)
                columnByAttribute.Add(attributeId, index);
        }

        foreach (var (attributeId, value) in supplied)
        {
            if (!columnByAttribute.TryGetValue(attributeId, out var index))
            {
                return new XlsxExportDiagnostic(
                    XlsxExportIssue.TotalAttributeNotBound,
                    AttributeId: attributeId) { IsTotal = true };
            }

            // Totals follow the same encoding rules as data cells; text totals also become the
            // table column's totalsRowLabel.
            var issue = EncodeCell(columns[index], value, out totals[index]);
            if (issue is not null)
            {
                return new XlsxExportDiagnostic(
                    issue.Value,
                    Column: index + 1,
                    AttributeId: attributeId) { IsTotal = true };
            }
        }

        return null;
    }

    /// <summary>
    /// Writes pre-bound row arrays into one buffered package without tables or totals. With a
    /// limit, extra rows continue on suffixed sheets; with null, rows beyond 1,048,575 fail as
    /// SheetLimitExceeded.
    /// </summary>
    internal static XlsxExportResult WriteBoundSheet(
        string name,
        IReadOnlyList<BoundSheetColumn> projection,
        IEnumerable<LegacyValue?[]> rows,
        BoundChart? chart,
        int? maxDataRowsPerSheet,
        bool preserveNumericPrecision = false)
    {
        var bindingFailure = BindSheetColumns(name, projection, maxDataRowsPerSheet, preserveNumericPrecision, out var columns);
        if (bindingFailure is not null)
            return new XlsxExportResult(null, bindingFailure);

        var bound = new BoundProjection(
            columns,
            new Dictionary<string, int>(StringComparer.Ordinal),
            null,
            chart);
        var values = new LegacyValue?[columns.Length];
        var sheets = new List<WorksheetPart>();
        // Both collections are seeded with the base name so the first continuation sheet is "name
        // (2)".
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
        var nextSuffix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) { [name] = 2 };
        var sheetName = name;

        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var rowEnumerator = rows.GetEnumerator())
        {
            var hasRow = rowEnumerator.MoveNext();
            do
            {
                var sheet = new WorksheetPart(sheets.Count + 1, sheetName, null, hasRow && chart is not null);
                var diagnostic = WriteSheet(
                    archive,
                    sheet,
                    rowEnumerator,
                    ref hasRow,
                    maxDataRowsPerSheet ?? MaxDataRows,
                    bound,
                    values,
                    (row, _, cells, _) =>
                    {
                        // Row arrays map onto columns by position and are copied into the shared
                        // buffer.
                        row.CopyTo(cells, 0);
                        return null;
                    },
                    out _);

                // Without a limit, rows left over after a full sheet fail instead of spilling onto
                // another sheet.
                if (hasRow && maxDataRowsPerSheet is null && diagnostic is null)
                    diagnostic = new XlsxExportDiagnostic(XlsxExportIssue.SheetLimitExceeded);

                if (diagnostic is not null)
                    return new XlsxExportResult(null, diagnostic with { SheetName = sheetName });
                sheets.Add(sheet);
                if (hasRow)
                    sheetName = ContinuationName(name, names, nextSuffix);
            } while (hasRow);

            WritePackageParts(archive, sheets, null, new(StringComparer.Ordinal));
        }

        return new XlsxExportResult(stream.ToArray());
    }

    /// <summary>
    /// Streams rows from an async source into destination one sheet at a time, with no tables,
    /// totals or charts and with numeric precision preserved. It writes sheet XML itself because
    /// WriteSheet takes a synchronous enumerator; cancellation is checked before binding, on each
    /// row and before the package parts.
    /// </summary>
    internal static async Task<XlsxExportDiagnostic?> WriteBoundWorkbookToAsync(
        Stream destination,
        string name,
        IReadOnlyList<BoundSheetColumn> projection,
        IAsyncEnumerable<LegacyValue?[]> rows,
        int maxDataRowsPerSheet,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var bindingFailure = BindSheetColumns(name, projection, maxDataRowsPerSheet, true, out var columns);
        if (bindingFailure is not null)
            return bindingFailure;

        var sheets = new List<WorksheetPart>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
        var nextSuffix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) { [name] = 2 };
        var sheetName = name;

        // The archive writes synchronously into destination while rows are awaited from the
        // source.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        await using var source = rows.GetAsyncEnumerator(cancellationToken);
        var hasRow = await source.MoveNextAsync().ConfigureAwait(false);
        do
        {
            var sheet = new WorksheetPart(sheets.Count + 1, sheetName, null, false);
            XlsxExportDiagnostic? diagnostic;
            using (var stream = archive.CreateEntry(sheet.Path).Open())
            using (var writer = XmlWriter.Create(stream, WriterSettings))
            {
                StartSheetData(writer, columns);
                var rowNumber = 2;
                while (hasRow)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    diagnostic = WriteDataRow(writer, columns, source.Current, rowNumber);
                    if (diagnostic is not null)
                        return diagnostic with { SheetName = sheetName };

                    // After writing the last allowed row the loop stops without advancing, and the
                    // next row is fetched below. Example: with a limit of 2, rows 2 and 3 are
                    // written and the break happens at row number 3.
                    if (rowNumber == maxDataRowsPerSheet + 1)
                        break;

                    hasRow = await source.MoveNextAsync().ConfigureAwait(false);
                    rowNumber++;
                }

                // Closes sheetData, then worksheet.
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            sheets.Add(sheet);
            // Advances only after a full sheet; when the source ran dry, hasRow is already false
            // and the loop ends.
            hasRow = hasRow && await source.MoveNextAsync().ConfigureAwait(false);
            if (hasRow)
                sheetName = ContinuationName(name, names, nextSuffix);
        } while (hasRow);

        cancellationToken.ThrowIfCancellationRequested();
        WritePackageParts(archive, sheets, null, new(StringComparer.Ordinal));
        return null;
    }

    /// <summary>
    /// Checks only column count, limit range and headings; headings may repeat since no table is
    /// written. A null limit passes the range test.
    /// </summary>
    private static XlsxExportDiagnostic? BindSheetColumns(
        string name,
        IReadOnlyList<BoundSheetColumn> projection,
        int? maxDataRowsPerSheet,
        bool preserveNumericPrecision,
        out BoundColumn[] columns)
    {
        columns = [];
        if (projection.Count > MaxColumns || maxDataRowsPerSheet is < 1 or > MaxDataRows)
            return new XlsxExportDiagnostic(XlsxExportIssue.SheetLimitExceeded) { SheetName = name };

        columns = new BoundColumn[projection.Count];
        for (var index = 0; index < columns.Length; index++)
        {
            var column = projection[index];
            if (string.IsNullOrWhiteSpace(column.Heading) || !IsCellText(column.Heading))
            {
                return new XlsxExportDiagnostic(
                    XlsxExportIssue.InvalidHeading,
                    Row: 1,
                    Column: index + 1,
                    column.AttributeId) { SheetName = name };
            }

            columns[index] = new BoundColumn(
                column.AttributeId,
                column.Type,
                column.Nullable,
                column.Heading,
                ColumnLetters(index + 1),
                0,
                preserveNumericPrecision);
        }

        return null;
    }

    /// <summary>
    /// Reports whether value would encode for field with precision preservation on, without keeping
    /// the cell.
    /// </summary>
    internal static XlsxExportIssue? CheckExactValue(ClassField field, LegacyValue value)
    {
        return EncodeCell(
            new BoundColumn(field.AttributeId, field.Type, field.Nullable, field.Name, "", 0, true),
            value,
            out _);
    }

    /// <summary>
    /// Same encoding as CheckExactValue, but an Integer or Decimal value that would fall back to
    /// inline text is reported as NumberOutOfRange, so only real numeric cells pass.
    /// </summary>
    internal static XlsxExportIssue? EncodeTemplateValue(ClassField field, LegacyValue value, out EncodedCell? cell)
    {
        var issue = EncodeCell(new BoundColumn(field.AttributeId, field.Type, field.Nullable, field.Name, "", 0, true), value, out cell);
        return issue is null && cell is { Type: "inlineStr" } && field.Type is LegacyFieldType.Integer or LegacyFieldType.Decimal
            ? XlsxExportIssue.NumberOutOfRange
            : issue;
    }

    /// <summary>
    /// Spreads one record's values into the column buffer by attribute name. Names not in the
    /// projection are skipped, a name met twice is AmbiguousValue, and a column left unfilled is
    /// reported later by WriteDataRow as MissingValue.
    /// </summary>
    private static XlsxExportDiagnostic? BindRecordRow(
        LegacyRecord row,
        BoundProjection projection,
        LegacyValue?[] values,
        int rowNumber)
    {
        if (row?.Values is not { } rowValues)
            return new XlsxExportDiagnostic(XlsxExportIssue.InvalidRow, Row: rowNumber);

        // values is reused for every row, so clearing keeps a value from the previous record from
        // standing in for one that is missing.
        Array.Clear(values);
        foreach (var (attributeName, value) in rowValues)
        {
            if (!projection.ColumnByName.TryGetValue(attributeName, out var index))
                continue;

            if (values[index] is not null)
            {
                return new XlsxExportDiagnostic(
                    XlsxExportIssue.AmbiguousValue,
                    Row: rowNumber,
                    Column: index + 1,
                    projection.Columns[index].AttributeId);
            }

            values[index] = value;
        }

        return null;
    }

    /// <summary>
    /// Writes one worksheet part and then its table, chart and relationship parts. Each part's
    /// entry stream is closed before the next opens, as create-mode ZipArchive allows only one open
    /// entry at a time.
    /// </summary>
    private static XlsxExportDiagnostic? WriteSheet<TRow>(
        ZipArchive archive,
        WorksheetPart sheet,
        IEnumerator<TRow> rows,
        ref bool hasRow,
        int maxDataRows,
        BoundProjection projection,
        LegacyValue?[] values,
        Func<TRow, BoundProjection, LegacyValue?[], int, XlsxExportDiagnostic?> bindRow,
        out int count)
    {
        var diagnostic = WriteSheetData(
            archive,
            sheet,
            rows,
            ref hasRow,
            maxDataRows,
            projection,
            values,
            bindRow,
            out count);

        if (diagnostic is not null)
            return diagnostic;

        // A continuation table gets totals only when it is the selection's last sheet.
        if (sheet.TableName is { } tableName)
            WriteTable(archive, sheet, tableName, count, projection.Columns,
                hasRow ? null : projection.Totals);
        if (sheet.HasChart)
            WriteChartParts(archive, sheet, projection.Chart!, projection.Columns, count);
        if (sheet.TableName is not null || sheet.HasChart)
            WriteWorksheetRelationships(archive, sheet);

        return null;
    }

    /// <summary>
    /// Writes the heading row and up to maxDataRows data rows, starting at row 2, then a totals row
    /// if the rows ran out. hasRow returns with the enumerator on the first unwritten row so the
    /// next sheet can continue from it; count is the number of data rows written.
    /// </summary>
    private static XlsxExportDiagnostic? WriteSheetData<TRow>(
        ZipArchive archive,
        WorksheetPart sheet,
        IEnumerator<TRow> rows,
        ref bool hasRow,
        int maxDataRows,
        BoundProjection projection,
        LegacyValue?[] values,
        Func<TRow, BoundProjection, LegacyValue?[], int, XlsxExportDiagnostic?> bindRow,
        out int count)
    {
        var (columns, _, totals, _) = projection;
        // Disposed in the finally block, writer first so its buffered output reaches the entry
        // before the entry stream closes, even when a diagnostic returns early.
        var stream = archive.CreateEntry(sheet.Path).Open();
        var writer = XmlWriter.Create(stream, WriterSettings);
        try
        {
        StartSheetData(writer, columns);
        count = 0;
        while (hasRow && count < maxDataRows)
        {
            var rowNumber = count + 2;
            var bindFailure = bindRow(rows.Current, projection, values,
                rowNumber);
            if (bindFailure is not null)
                return bindFailure;

            var diagnostic = WriteDataRow(
                writer,
                columns,
                values,
                rowNumber);

            if (diagnostic is not null)
                return diagnostic;
            
            count++;
            hasRow = rows.MoveNext();
        }

        // Example: 5 data rows put the totals in row 7, leaving row 7's predecessor as the last
        // data row 6; with 0 rows the totals go to row 3.
        if (!hasRow && totals is { } totalCells)
        {
            var row = TotalsRowNumber(count).ToString(CultureInfo.InvariantCulture);
            StartRow(writer, row);
            for (var index = 0; index < totalCells.Length; index++)
            {
                if (totalCells[index] is { } total)
                    WriteCell(writer, columns[index].Letters, row, total);
            }
            writer.WriteEndElement();
        }

        // Closes sheetData; drawing and tableParts must follow it in that order to fit the
        // worksheet schema.
        writer.WriteEndElement();
        if (sheet.HasChart)
        {
            writer.WriteStartElement("drawing", Spreadsheet.NamespaceName);
            writer.WriteAttributeString(
                "r",
                "id",
                OfficeRelationships.NamespaceName,
                DrawingRelationshipId);
            writer.WriteEndElement();
        }
        if (sheet.TableName is not null)
        {
            writer.WriteStartElement("tableParts", Spreadsheet.NamespaceName);
            writer.WriteAttributeString("count", "1");
            writer.WriteStartElement("tablePart", Spreadsheet.NamespaceName);
            writer.WriteAttributeString(
                "r",
                "id",
                OfficeRelationships.NamespaceName,
                TableRelationshipId);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        // Closes worksheet.
        writer.WriteEndElement();
        return null;
        }
        finally
        {
            writer.Dispose();
            stream.Dispose();
        }
    }

    /// <summary>
    /// Opens worksheet and sheetData and writes the headings as inline strings in row 1, leaving
    /// sheetData open for data rows.
    /// </summary>
    private static void StartSheetData(XmlWriter writer, BoundColumn[] columns)
    {
        writer.WriteStartDocument();
        writer.WriteStartElement("worksheet", Spreadsheet.NamespaceName);
        writer.WriteStartElement("sheetData", Spreadsheet.NamespaceName);
        StartRow(writer, "1");
        foreach (var column in columns)
        {
            StartCell(writer, column.Letters, "1");
            WriteText(writer, column.Heading);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes one data row from the value buffer. A null slot means the column had no value at all
    /// and is MissingValue; a value whose IsNull is true becomes an empty cell when the column is
    /// nullable.
    /// </summary>
    private static XlsxExportDiagnostic? WriteDataRow(
        XmlWriter writer,
        BoundColumn[] columns,
        LegacyValue?[] values,
        int rowNumber)
    {
        var row = rowNumber.ToString(CultureInfo.InvariantCulture);
        StartRow(writer, row);

        for (var index = 0; index < columns.Length; index++)
        {
            var column = columns[index];
            if (values[index] is not { } value)
                return new XlsxExportDiagnostic(
                    XlsxExportIssue.MissingValue,
                    Row: rowNumber,
                    Column: index + 1,
                    column.AttributeId);

            var encodingIssue = EncodeCell(column, value, out var cell);
            if (encodingIssue is not null)
                return new XlsxExportDiagnostic(
                    encodingIssue.Value,
                    Row: rowNumber,
                    Column: index + 1,
                    column.AttributeId);

            WriteCell(writer, column.Letters, row, cell);
        }

        writer.WriteEndElement();
        return null;
    }

    /// <summary>
    /// The totals row sits right after the data, but never above row 3: 0 data rows give row 3,
    /// keeping row 2 as the table's empty insert row, and 8 data rows give row 10.
    /// </summary>
    private static int TotalsRowNumber(int dataRowCount) =>
        Math.Max(dataRowCount, 1) + 2;

    /// <summary>
    /// Writes the table part covering the headings, data and any totals row. The table id is the
    /// sheet number, unique because each sheet holds at most one table.
    /// </summary>
    private static void WriteTable(
        ZipArchive archive,
        WorksheetPart sheet,
        string name,
        int count,
        BoundColumn[] columns,
        EncodedCell?[]? totals)
    {
        // Example: 8 rows with totals give A1:?10; without totals ?9; with no rows and no totals
        // ?2, which is the insert row.
        var lastRow = (TotalsRowNumber(count) - (totals is null ? 1 : 0))
            .ToString(CultureInfo.InvariantCulture);
        var escaped = EscapeText(name);
        var table = new XElement(
            Spreadsheet + "table",
            new XAttribute("id", sheet.Number),
            new XAttribute("name", escaped),
            new XAttribute("displayName", escaped),
            new XAttribute("ref", "A1:" + columns[^1].Letters + lastRow),
            new XAttribute("headerRowCount", 1),
            new XAttribute("totalsRowShown", totals is null ? 0 : 1),
            totals is null ? null : new XAttribute("totalsRowCount", 1),
            count == 0 ? new XAttribute("insertRow", 1) : null,
            new XElement(
                Spreadsheet + "tableColumns",
                new XAttribute("count", columns.Length),
                columns.Select((column, index) => new XElement(
                    Spreadsheet + "tableColumn",
                    new XAttribute("id", index + 1),
                    new XAttribute("name", EscapeText(column.Heading)),
                    totals is null ? null : new XAttribute("totalsRowFunction", "none"),
                    totals?[index] is { Type: "inlineStr" } total
                        ? new XAttribute("totalsRowLabel", EscapeText(total.Value))
                        : null))));
        WritePart(archive, sheet.TablePath, table);
    }

    /// <summary>
    /// Lists the sheet's table and drawing under the fixed ids its XML already refers to.
    /// </summary>
    private static void WriteWorksheetRelationships(ZipArchive archive, WorksheetPart sheet) =>
        WritePart(archive, sheet.RelationshipPath, new XElement(
            PackageRelationships + "Relationships",
            sheet.TableName is null
                ? null
                : Relationship(TableRelationshipId, "table", "../tables/" + sheet.TableFileName),
            sheet.HasChart
                ? Relationship(
                    DrawingRelationshipId,
                    "drawing",
                    "../drawings/" + sheet.DrawingFileName)
                : null));

    private static XlsxExportIssue? EncodeCell(
        BoundColumn column,
        LegacyValue value,
        out EncodedCell? cell) =>
        EncodeCell(
            column.Type,
            column.Nullable,
            column.PreserveNumericPrecision,
            column.NumericStyle,
            value,
            out cell);

    /// <summary>
    /// Turns one value into a cell type, text and style, or returns the issue. A null value yields
    /// no cell when nullable. A type mismatch, a Text value with non-XML characters and a zero
    /// Reference all fall to InvalidValue.
    /// </summary>
    private static XlsxExportIssue? EncodeCell(
        LegacyFieldType type,
        bool nullable,
        bool preserveNumericPrecision,
        int numericStyle,
        LegacyValue value,
        out EncodedCell? cell)
    {
        cell = null;

        if (value.IsNull)
            return nullable ? null : XlsxExportIssue.NullNotAllowed;

        switch (type)
        {
            case LegacyFieldType.Text
                when value.GetString() is { } text && IsCellText(text):
                cell = new EncodedCell("inlineStr", text);
                return null;

            // Integers are written as numbers, except when precision is preserved and more than 15
            // significant digits would be lost, where they become text and lose the number style.
            case LegacyFieldType.Integer
                when value.GetInteger() is { } integer:
                var integerText = integer.ToString(CultureInfo.InvariantCulture);
                cell = preserveNumericPrecision && HasExcessPrecision(integerText)
                    ? new EncodedCell("inlineStr", integerText)
                    : new EncodedCell("n", integerText, numericStyle);
                return null;

            // References are written as plain numbers without a style and only for nonzero values
            // within the int range.
            case LegacyFieldType.Reference
                when value.GetInteger() is { } reference &&
                     reference is >= int.MinValue and <= int.MaxValue and not 0:
                cell = new EncodedCell("n", reference.ToString(CultureInfo.InvariantCulture));
                return null;

            case LegacyFieldType.Boolean
                when value.GetBoolean() is { } boolean:
                cell = new EncodedCell("b", boolean ? "1" : "0");
                return null;

            // Decimal text that parses to a normal double or to zero becomes a number. With
            // precision preserved, text past 15 significant digits or out of double range becomes
            // an inline string; without it, such values fail.
            case LegacyFieldType.Decimal when
                value.GetString() is { } decimalText &&
                NativeReadPayload.IsInvariantDecimal(decimalText):
                if (IsSupportedNumber(decimalText) &&
                    (!preserveNumericPrecision || !HasExcessPrecision(decimalText)))
                {
                    cell = new EncodedCell("n", decimalText, numericStyle);
                    return null;
                }

                if (preserveNumericPrecision && IsCellText(decimalText))
                {
                    cell = new EncodedCell("inlineStr", decimalText);
                    return null;
                }

                return XlsxExportIssue.NumberOutOfRange;

            case LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime
                when value.GetString() is { } temporal:
                return EncodeTemporal(type, temporal, out cell);

            default:
                return XlsxExportIssue.InvalidValue;
        }
    }

    /// <summary>
    /// Converts invariant date, time or date-time text to a serial number with the matching date or
    /// time style. Time is a day fraction, so 12:00:00.000 becomes 0.5.
    /// </summary>
    private static XlsxExportIssue? EncodeTemporal(
        LegacyFieldType type,
        string value,
        out EncodedCell? cell)
    {
        cell = null;

        if (!NativeReadPayload.IsInvariantTemporal(type, value))
            return XlsxExportIssue.InvalidValue;

        if (type == LegacyFieldType.Time)
        {
            // ParseExact throws on text outside this layout, so it depends on the
            // IsInvariantTemporal check above.
            var time = TimeOnly.ParseExact(value, "HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var fraction = (decimal)time.Ticks / TimeSpan.TicksPerDay;
            cell = new EncodedCell("n", fraction.ToString(CultureInfo.InvariantCulture), TimeStyle);
            return null;
        }

        var format = type == LegacyFieldType.Date
            ? "yyyy-MM-dd"
            : "yyyy-MM-dd'T'HH:mm:ss.fff";
        var dateTime = DateTime.ParseExact(
            value,
            format,
            CultureInfo.InvariantCulture);
        // The 1900 date system has no day before 1900-01-01.
        if (dateTime < FirstDate)
            return XlsxExportIssue.DateOutOfRange;

        // Example: 1900-02-28 gives 59 and stays; 1900-03-01 gives 60, then 61;
        // 2000-01-01T12:00:00.000 gives 36525.5, then 36526.5.
        var serial = (decimal)(dateTime - Epoch).Ticks / TimeSpan.TicksPerDay;
        if (dateTime >= FirstDateAfterLeapGap)
            serial++;

        cell = new EncodedCell(
            "n",
            serial.ToString(CultureInfo.InvariantCulture),
            type == LegacyFieldType.Date ? DateStyle : DateTimeStyle);
        return null;
    }

    /// <summary>
    /// Checks named ranges before any part is written: each name must be a workbook identifier not
    /// starting with _xl, unique ignoring case, and not a requested table name, with a 1-based
    /// first cell no greater than the last. Upper bounds wait for BindNamedRanges.
    /// </summary>
    private static XlsxExportDiagnostic? ValidateNamedRanges(
        XlsxNamedRange[] ranges,
        HashSet<string> tableNames)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var range in ranges)
        {
            if (range is null ||
                range.Name is not { } name ||
                !IsWorkbookIdentifier(name) ||
                name.StartsWith("_xl", StringComparison.OrdinalIgnoreCase))
            {
                return RangeFailure(XlsxExportIssue.InvalidNamedRangeName, range);
            }

            if (!names.Add(name))
                return RangeFailure(XlsxExportIssue.DuplicateNamedRangeName, range);

            if (tableNames.Contains(name))
                return RangeFailure(XlsxExportIssue.NamedRangeTableNameCollision, range);

            if (range.FirstRow < 1 ||
                range.FirstColumn < 1 ||
                range.FirstRow > range.LastRow ||
                range.FirstColumn > range.LastColumn)
            {
                return RangeFailure(
                    XlsxExportIssue.NamedRangeOutOfBounds,
                    range,
                    row: range.FirstRow,
                    column: range.FirstColumn);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks each range against the final sheets and builds the workbook's definedNames element.
    /// Sheet lookup ignores case but the reference uses the sheet's own spelling from the extent.
    /// </summary>
    private static XlsxExportDiagnostic? BindNamedRanges(
        XlsxNamedRange[] ranges,
        Dictionary<string, SheetExtent> sheets,
        HashSet<string> tableNames,
        out XElement? definedNames)
    {
        definedNames = new XElement(Spreadsheet + "definedNames");
        foreach (var range in ranges)
        {
            if (tableNames.Contains(range.Name!))
                return RangeFailure(XlsxExportIssue.NamedRangeTableNameCollision, range);

            if (range.SheetName is null ||
                !sheets.TryGetValue(range.SheetName, out var extent))
            {
                return RangeFailure(XlsxExportIssue.NamedRangeSheetNotFound, range);
            }

            // Ranges may cover headings and the totals row, but nothing past the last used row or
            // column.
            if (range.LastRow > extent.RowCount || range.LastColumn > extent.ColumnCount)
            {
                return RangeFailure(
                    XlsxExportIssue.NamedRangeOutOfBounds,
                    range,
                    row: range.LastRow,
                    column: range.LastColumn,
                    sheetName: extent.Name);
            }

            var first = AbsoluteCell(range.FirstColumn, range.FirstRow);
            var last = AbsoluteCell(range.LastColumn, range.LastRow);
            // A single cell is written alone; example: columns 1 to 2 and rows 1 to 3 on sheet
            // Data give 'Data'!$A$1:$B$3.
            var reference = first == last ? first : first + ":" + last;
            definedNames.Add(new XElement(
                Spreadsheet + "definedName",
                new XAttribute("name", EscapeText(range.Name!)),
                SheetReferencePrefix(extent.Name) + reference));
        }

        return null;
    }

    /// <summary>
    /// The explicit sheet name wins over the range's own one, so bounds failures name the sheet as
    /// written.
    /// </summary>
    private static XlsxExportDiagnostic RangeFailure(
        XlsxExportIssue issue,
        XlsxNamedRange? range,
        int? row = null,
        int? column = null,
        string? sheetName = null) =>
        new(issue, Row: row, Column: column)
        {
            SheetName = sheetName ?? range?.SheetName,
            NamedRangeName = range?.Name
        };

    /// <summary>
    /// Absolute reference; column 3, row 7 gives "$C$7".
    /// </summary>
    private static string AbsoluteCell(int column, int row) =>
        "$" + ColumnLetters(column) + "$" + row.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sheet names are always quoted, with apostrophes doubled: "O'Neil" gives 'O''Neil'!.
    /// </summary>
    private static string SheetReferencePrefix(string name) =>
        "'" + name.Replace("'", "''", StringComparison.Ordinal) + "'!";

    /// <summary>
    /// Writes the package-level parts: content types for every part, the root relationship to the
    /// workbook, the workbook relationships, the workbook with its sheet list and defined names,
    /// and the styles.
    /// </summary>
    private static void WritePackageParts(
        ZipArchive archive,
        List<WorksheetPart> sheets,
        XElement? definedNames,
        Dictionary<string, int> numericStyles)
    {
        WritePart(archive, "[Content_Types].xml", new XElement(
            ContentTypes + "Types",
            new XElement(
                ContentTypes + "Default",
                new XAttribute("Extension", "rels"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(
                ContentTypes + "Default",
                new XAttribute("Extension", "xml"),
                new XAttribute("ContentType", "application/xml")),
            ContentTypeOverride(WorkbookPart, "sheet.main+xml", "application/vnd.openxmlformats-officedocument.spreadsheetml."),
            ContentTypeOverride(StylesPart, "styles+xml", "application/vnd.openxmlformats-officedocument.spreadsheetml."),
            sheets.Select(sheet => ContentTypeOverride(sheet.Path, "worksheet+xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.")),
            sheets
                .Where(sheet => sheet.TableName is not null)
                .Select(sheet => ContentTypeOverride(sheet.TablePath, "table+xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.")),
            sheets
                .Where(sheet => sheet.HasChart)
                .SelectMany(sheet =>
                    new[]
                    {
                        ContentTypeOverride(sheet.DrawingPath, "drawing+xml", "application/vnd.openxmlformats-officedocument."),
                        ContentTypeOverride(sheet.ChartPath, "drawingml.chart+xml", "application/vnd.openxmlformats-officedocument.")
                    })));

        WritePart(archive, "_rels/.rels", new XElement(
            PackageRelationships + "Relationships",
            Relationship("rId1", "officeDocument", WorkbookPart)));

        // Sheet N has relationship rIdN, so styles take the next id: with 3 sheets, styles is
        // rId4.
        WritePart(archive, "xl/_rels/workbook.xml.rels", new XElement(
            PackageRelationships + "Relationships",
            sheets.Select(sheet => Relationship(
                sheet.RelationshipId,
                "worksheet",
                sheet.WorkbookTarget)),
            Relationship(
                RelationshipId(sheets.Count + 1L),
                "styles",
                "styles.xml")));

        // date1904 is 0 to match the serials EncodeTemporal produces; definedNames, when present,
        // follows the sheet list as the workbook schema orders it.
        WritePart(archive, WorkbookPart, new XElement(
            Spreadsheet + "workbook",
            new XAttribute(XNamespace.Xmlns + "r", OfficeRelationships.NamespaceName),
            new XElement(Spreadsheet + "workbookPr", new XAttribute("date1904", "0")),
            new XElement(
                Spreadsheet + "sheets",
                sheets.Select(sheet => new XElement(
                    Spreadsheet + "sheet",
                    new XAttribute("name", EscapeText(sheet.Name)),
                    new XAttribute("sheetId", sheet.Number),
                    new XAttribute(OfficeRelationships + "id", sheet.RelationshipId)))),
            definedNames));

        WritePart(archive, StylesPart, CreateStyles(numericStyles));
    }

    private static XElement Relationship(string id, string type, string target) =>
        new(
            PackageRelationships + "Relationship",
            new XAttribute("Id", id),
            new XAttribute("Type", OfficeRelationships.NamespaceName + "/" + type),
            new XAttribute("Target", target));

    /// <summary>
    /// Builds the styles part. Formats 164 to 166 serve dates and times; custom codes follow from
    /// 167 in style-index order, and the cellXfs list repeats that order so style n points at the
    /// right format.
    /// </summary>
    private static XElement CreateStyles(Dictionary<string, int> numericStyles)
    {
        var formats = numericStyles
            .OrderBy(style => style.Value)
            .Select(style => style.Key)
            .ToArray();

        return new(
            Spreadsheet + "styleSheet",
            StyleList(
                "numFmts",
                [.. new[]
                {
                    NumberFormat(164, "yyyy-mm-dd"),
                    NumberFormat(165, "hh:mm:ss.000"),
                    NumberFormat(166, "yyyy-mm-dd hh:mm:ss.000")
                }.Concat(formats.Select((code, index) =>
                    NumberFormat(FirstNumericFormatId + index, code)))]),
            StyleList(
                "fonts",
                new XElement(
                    Spreadsheet + "font",
                    new XElement(Spreadsheet + "sz", new XAttribute("val", 11)),
                    new XElement(Spreadsheet + "name", new XAttribute("val", "Calibri")))),
            StyleList(
                "fills",
                Fill("none"),
                Fill("gray125")),
            StyleList("borders", new XElement(
                Spreadsheet + "border",
                new XElement(Spreadsheet + "left"),
                new XElement(Spreadsheet + "right"),
                new XElement(Spreadsheet + "top"),
                new XElement(Spreadsheet + "bottom"),
                new XElement(Spreadsheet + "diagonal"))),
            StyleList("cellStyleXfs", Format(0)),
            StyleList(
                "cellXfs",
                [.. new[] { Format(0, true), Format(164, true), Format(165, true), Format(166, true) }
                    .Concat(formats.Select((_, index) =>
                        Format(FirstNumericFormatId + index, true)))]),
            StyleList(
                "cellStyles",
                new XElement(
                    Spreadsheet + "cellStyle",
                    new XAttribute("name", "Normal"),
                    new XAttribute("xfId", 0),
                    new XAttribute("builtinId", 0))));
    }

    /// <summary>
    /// The count attribute always equals the number of items passed in.
    /// </summary>
    private static XElement StyleList(string name, params XElement[] items) =>
        new(
            Spreadsheet + name,
            new XAttribute("count", items.Length),
            items);

    private static XElement NumberFormat(int id, string code) =>
        new(
            Spreadsheet + "numFmt",
            new XAttribute("numFmtId", id),
            new XAttribute("formatCode", code));

    private static XElement Fill(string pattern) =>
        new(
            Spreadsheet + "fill",
            new XElement(
                Spreadsheet + "patternFill",
                new XAttribute("patternType", pattern)));

    /// <summary>
    /// Cell formats link to the single cell style through xfId; any non-general format sets
    /// applyNumberFormat.
    /// </summary>
    private static XElement Format(int numberFormat, bool cellFormat = false) =>
        new(
            Spreadsheet + "xf",
            new XAttribute("numFmtId", numberFormat),
            new XAttribute("fontId", 0),
            new XAttribute("fillId", 0),
            new XAttribute("borderId", 0),
            cellFormat ? new XAttribute("xfId", 0) : null,
            numberFormat == 0 ? null : new XAttribute("applyNumberFormat", 1));

    /// <summary>
    /// Writes one whole part and closes its entry before returning.
    /// </summary>
    private static void WritePart(ZipArchive archive, string name, XElement root)
    {
        using var stream = archive.CreateEntry(name).Open();
        using var writer = XmlWriter.Create(stream, WriterSettings);
        root.Save(writer);
    }

    private static void StartRow(XmlWriter writer, string number)
    {
        writer.WriteStartElement("row", Spreadsheet.NamespaceName);
        writer.WriteAttributeString("r", number);
    }

    private static void StartCell(XmlWriter writer, string letters, string row)
    {
        writer.WriteStartElement("c", Spreadsheet.NamespaceName);
        writer.WriteAttributeString("r", letters + row);
    }

    /// <summary>
    /// A null cell, from a nullable null value or an empty totals slot, is written as an empty c
    /// element with only its reference.
    /// </summary>
    private static void WriteCell(XmlWriter writer, string letters, string row, EncodedCell? cell)
    {
        StartCell(writer, letters, row);
        if (cell is { Type: "inlineStr" } text)
            WriteText(writer, text.Value);
        else if (cell is { } encoded)
            WriteScalar(writer, encoded.Type, encoded.Value, encoded.Style);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Style 0 is omitted since it is the default.
    /// </summary>
    private static void WriteScalar(XmlWriter writer, string type, string value, int style = 0)
    {
        if (style != 0)
            writer.WriteAttributeString("s", style.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("t", type);
        writer.WriteElementString("v", Spreadsheet.NamespaceName, value);
    }

    /// <summary>
    /// xml:space="preserve" keeps leading and trailing spaces in the text.
    /// </summary>
    private static void WriteText(XmlWriter writer, string text)
    {
        writer.WriteAttributeString("t", "inlineStr");
        writer.WriteStartElement("is", Spreadsheet.NamespaceName);
        writer.WriteStartElement("t", Spreadsheet.NamespaceName);
        writer.WriteAttributeString("xml", "space", XNamespace.Xml.NamespaceName, "preserve");
        writer.WriteString(EscapeText(text));
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Accepts digits with an optional sign and decimal point only, no exponent or group
    /// separators. A value that parses to zero counts only if the text has no nonzero digit, so
    /// "0.000" passes while a tiny value that does not parse to a normal double fails.
    /// </summary>
    private static bool IsSupportedNumber(string value)
    {
        if (value.Length > MaxCellTextLength ||
            !double.TryParse(
                value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return false;
        }

        return double.IsNormal(parsed) ||
               (parsed == 0 && value.AsSpan().IndexOfAnyInRange('1', '9') < 0);
    }

    /// <summary>
    /// Counts digits from the first to the last nonzero digit, ignoring the decimal point; more
    /// than 15 exceed what a double keeps. Example: "1234567890.1234567" spans 17 digits, while
    /// "1000000000000000000" counts 1.
    /// </summary>
    private static bool HasExcessPrecision(string value)
    {
        var digits = value.AsSpan();
        var first = digits.IndexOfAnyInRange('1', '9');
        if (first < 0)
            return false;

        var last = digits.LastIndexOfAnyInRange('1', '9');
        var span = digits.Slice(first, last + 1 - first);
        return span.Length - (span.Contains('.') ? 1 : 0) > 15;
    }

    /// <summary>
    /// A sheet name has 1 to 31 characters, is not blank, neither starts nor ends with an
    /// apostrophe, is not the reserved name History in any case, and has no forbidden, control or
    /// non-XML characters.
    /// </summary>
    internal static bool IsSheetName(string? value) =>
        value is not null &&
        value.Length is > 0 and <= MaxSheetNameLength &&
        !string.IsNullOrWhiteSpace(value) &&
        value[0] != '\'' &&
        value[^1] != '\'' &&
        !value.Equals("History", StringComparison.OrdinalIgnoreCase) &&
        value.AsSpan().IndexOfAny(InvalidSheetNameCharacters) < 0 &&
        !value.Any(char.IsControl) &&
        IsCellText(value);

    /// <summary>
    /// Returns an unused sheet name for a title: the title itself when valid, otherwise its
    /// normalized form, then a numbered variant if that is taken. TryAdd keeps an existing counter
    /// so repeated titles keep counting upward.
    /// </summary>
    internal static string ReserveSheetName(
        string title,
        HashSet<string> usedNames,
        Dictionary<string, long> nextSuffix)
    {
        var candidate = IsSheetName(title) ? title : NormalizeSheetName(title);
        if (usedNames.Add(candidate))
            return candidate;

        nextSuffix.TryAdd(candidate, 2);
        return ContinuationName(candidate, usedNames, nextSuffix);
    }

    /// <summary>
    /// Example: "Q1: Sales/Costs" becomes "Q1_ Sales_Costs".
    /// </summary>
    private static string NormalizeSheetName(string title)
    {
        var builder = new StringBuilder(MaxSheetNameLength);
        foreach (var rune in title.EnumerateRunes())
        {
            // Stops before a whole character would pass 31 UTF-16 units, so a surrogate pair is
            // never cut in half.
            if (builder.Length + rune.Utf16SequenceLength > MaxSheetNameLength)
                break;

            if (rune.IsBmp &&
                (char.IsControl((char)rune.Value) ||
                 !XmlConvert.IsXmlChar((char)rune.Value) ||
                 InvalidSheetNameCharacters.Contains((char)rune.Value)))
            {
                builder.Append('_');
            }
            else
            {
                builder.Append(rune.ToString());
            }
        }

        if (builder.Length > 0 && builder[0] == '\'')
            builder[0] = '_';
        if (builder.Length > 0 && builder[^1] == '\'')
            builder[^1] = '_';

        var normalized = builder.ToString();
        // Blank input, or input that normalizes to blank, falls back to "Dataset".
        if (string.IsNullOrWhiteSpace(normalized))
            return "Dataset";
        return normalized.Equals("History", StringComparison.OrdinalIgnoreCase)
            ? normalized + "_"
            : normalized;
    }

    /// <summary>
    /// Appends " (n)" and shortens the base so the result fits 31 characters, trying higher numbers
    /// until one is unused; the counter is saved for the next call. Example: a 31-character base
    /// with " (2)" keeps its first 27 characters.
    /// </summary>
    private static string ContinuationName(
        string baseName,
        HashSet<string> usedNames,
        Dictionary<string, long> nextSuffix)
    {
        var suffix = nextSuffix[baseName];
        string candidate;
        do
        {
            var marker = " (" + (suffix++).ToString(CultureInfo.InvariantCulture) + ")";
            var prefixLength = Math.Min(baseName.Length, MaxSheetNameLength - marker.Length);
            // Steps back one character so a surrogate pair is never split.
            if (char.IsHighSurrogate(baseName[prefixLength - 1]))
                prefixLength--;
            candidate = baseName[..prefixLength] + marker;
        } while (!usedNames.Add(candidate));

        nextSuffix[baseName] = suffix;
        return candidate;
    }

    /// <summary>
    /// Accepts table and range names that match WorkbookIdentifier, fit 255 characters, and cannot
    /// be read as a cell reference. R and C forms are refused; an A1-shaped name is allowed only if
    /// it falls outside the grid.
    /// </summary>
    private static bool IsWorkbookIdentifier(string name)
    {
        if (name.Length > MaxWorkbookNameLength ||
            !WorkbookIdentifier().IsMatch(name) ||
            RowColumnReference().IsMatch(name))
        {
            return false;
        }

        // Example: "AB12" is column 28, row 12 and is refused; "XFE1" is column 16,385 and passes;
        // "ABCD1" does not fit the A1 shape and passes.
        var reference = A1Reference().Match(name);
        if (!reference.Success ||
            !int.TryParse(reference.Groups[2].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var row) ||
            row is < 1 or > 1_048_576)
        {
            return true;
        }

        var column = 0;
        var letters = reference.Groups[1].ValueSpan;
        for (var index = 0; index < letters.Length; index++)
            column = column * 26 + char.ToUpperInvariant(letters[index]) - 'A' + 1;
        return column > MaxColumns;
    }

    /// <summary>
    /// Starts with a letter, underscore or backslash, followed by letters, digits, underscores or
    /// dots.
    /// </summary>
    [GeneratedRegex(@"\A[\p{L}_\\][\p{L}\p{Nd}_.]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex WorkbookIdentifier();

    /// <summary>
    /// Matches "R", "C" and row-column forms such as "R1C1", "RC2" or "R3C", in either case.
    /// </summary>
    [GeneratedRegex(@"\A(?:[RrCc]|[Rr][0-9]*[Cc][0-9]*)\z", RegexOptions.CultureInvariant)]
    private static partial Regex RowColumnReference();

    [GeneratedRegex(@"\A([A-Za-z]{1,3})([0-9]+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex A1Reference();

    /// <summary>
    /// Appends "_n" to the base, shortened so the result fits 255 characters, until a name not yet
    /// used is found. Example: "Sales" gives "Sales_2", or "Sales_3" when "Sales_2" is taken.
    /// </summary>
    private static string ContinuationTableName(
        string baseName,
        HashSet<string> usedNames,
        ref long nextSuffix)
    {
        string candidate;
        do
        {
            var suffix = "_" + nextSuffix++.ToString(CultureInfo.InvariantCulture);
            candidate = baseName[..Math.Min(
                baseName.Length,
                MaxWorkbookNameLength - suffix.Length)] + suffix;
        } while (!usedNames.Add(candidate));

        return candidate;
    }

    /// <summary>
    /// Text is usable in a cell when it fits the cell length limit and holds only valid XML
    /// characters.
    /// </summary>
    private static bool IsCellText(string value)
    {
        if (value.Length > MaxCellTextLength)
            return false;

        try
        {
            XmlConvert.VerifyXmlChars(value);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Matches an underscore only when an _xHHHH_ escape follows it.
    /// </summary>
    [GeneratedRegex("_(?=x[0-9a-fA-F]{4}_)", RegexOptions.CultureInvariant)]
    private static partial Regex EscapeMarker();

    private static XlsxExportResult Fail(XlsxExportIssue issue) =>
        new(null, new XlsxExportDiagnostic(issue));

    private static string RelationshipId(long number) => "rId" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts "0" or "#,##0", then up to 30 decimal zeros and an optional percent sign: "#,##0.00"
    /// and "0%" pass, "0.0#" does not.
    /// </summary>
    [GeneratedRegex("\\A(?:0|#,##0)(?:\\.0{1,30})?%?\\z", RegexOptions.CultureInvariant)]
    private static partial Regex NumericFormatCode();
    /// <summary>
    /// SpreadsheetML reads _xHHHH_ as an escaped character, so a literal one is protected by
    /// escaping its underscore: "a_x0041_b" becomes "a_x005F_x0041_b".
    /// </summary>
    internal static string EscapeText(string value) =>
        EscapeMarker().Replace(value, "_x005F_");

    /// <summary>
    /// Maps the chart request onto zero-based column indexes. The category must be a bound column,
    /// and each value column must be bound, Integer or Decimal, and used once; the main value comes
    /// first, then the additional ones in order.
    /// </summary>
    private static XlsxExportDiagnostic? BindChart(
        XlsxColumnChart request,
        BoundColumn[] columns,
        out BoundChart? chart)
    {
        chart = null;
        var columnByAttribute = new Dictionary<int, int>(columns.Length);
        for (var index = 0; index < columns.Length; index++)
            columnByAttribute.Add(columns[index].AttributeId!.Value, index);
        if (!columnByAttribute.TryGetValue(request.CategoryAttributeId, out var category))
            return new(
                XlsxExportIssue.ChartCategoryNotBound,
                default, default, request.CategoryAttributeId);
        var additional = request.AdditionalValueAttributeIds.IsDefault
            ? ImmutableArray<int>.Empty
            : request.AdditionalValueAttributeIds;
        var values = ImmutableArray.CreateBuilder<int>(1 + additional.Length);
        var seen = new HashSet<int>();
        var failure = AddChartValue(request.ValueAttributeId, values, columns,
            columnByAttribute, seen);
        if (failure is not null)
            return failure;
        foreach (var attribute in additional)
        {
            failure = AddChartValue(attribute, values, columns,
                columnByAttribute, seen);
            if (failure is not null)
                return failure;
        }
        chart = new BoundChart(category, values.MoveToImmutable());
        return null;
    }

    private static XlsxExportDiagnostic? AddChartValue(
        int attributeId,
        ImmutableArray<int>.Builder values,
        BoundColumn[] columns,
        Dictionary<int, int> columnByAttribute,
        HashSet<int> seen)
    {
        if (!columnByAttribute.TryGetValue(attributeId, out var index))
            return new(XlsxExportIssue.ChartCategoryNotBound, AttributeId: attributeId);
        if (!IsChartValueType(columns[index].Type))
            return new(XlsxExportIssue.ChartValueNotNumeric, Column: index + 1, AttributeId: attributeId);
        if (!seen.Add(index))
            return new(XlsxExportIssue.DuplicateChartValue, Column: index + 1, AttributeId: attributeId);
        values.Add(index);
        return null;
    }

    internal static bool IsChartValueType(LegacyFieldType type) =>
        type is LegacyFieldType.Integer or LegacyFieldType.Decimal;

    /// <summary>
    /// Writes the drawing, its relationships and the clustered column chart for one sheet. Series
    /// read only this sheet's data rows, 2 to count + 1.
    /// </summary>
    private static void WriteChartParts(
        ZipArchive archive,
        WorksheetPart sheet,
        BoundChart chart,
        BoundColumn[] columns,
        int count)
    {
        WritePart(
            archive,
            sheet.DrawingPath,
            CreateChartDrawing(columns.Length));
        WritePart(
            archive,
            sheet.DrawingRelationshipPath,
            new XElement(
                PackageRelationships + "Relationships",
                Relationship(
                    ChartRelationshipId,
                    "chart",
                    "../charts/" + sheet.ChartFileName)));
        // Text and Boolean categories are read as string references; other types as numbers.
        var categoryReference = columns[chart.CategoryColumn].Type is
            LegacyFieldType.Text or LegacyFieldType.Boolean ? "strRef" : "numRef";
        var sheetReference = SheetReferencePrefix(sheet.Name);
        XElement Series(int valueColumn, int index)
        {
            var name = EscapeText(columns[valueColumn].Heading)
                .Replace("\r", "_x000D_", StringComparison.Ordinal);
            return new XElement(
                Charts + "ser",
                ChartSetting("idx", index),
                ChartSetting("order", index),
                new XElement(Charts + "tx", new XElement(Charts + "v", name)),
                Reference("cat", categoryReference, chart.CategoryColumn),
                Reference("val", "numRef", valueColumn));
        }
        // Example: 10 data rows and column index 2 on sheet Data give 'Data'!$C$2:$C$11.
        XElement Reference(string role, string type, int column) => new(
            Charts + role,
            new XElement(
                Charts + type,
                new XElement(
                    Charts + "f",
                    sheetReference +
                        AbsoluteCell(column + 1, 2) + ":" +
                        AbsoluteCell(column + 1, count + 1))));
        XElement Scaling() => new(
            Charts + "scaling",
            ChartSetting("orientation", "minMax"));
        var plotArea = new XElement(
            Charts + "plotArea",
            new XElement(Charts + "layout"),
            new XElement(
                Charts + "barChart",
                ChartSetting("barDir", "col"),
                ChartSetting("grouping", "clustered"),
                chart.ValueColumns.Select(Series),
                ChartSetting("axId", 1),
                ChartSetting("axId", 2)),
            new XElement(
                Charts + "catAx",
                ChartSetting("axId", 1),
                Scaling(),
                ChartSetting("axPos", "b"),
                ChartSetting("tickLblPos", "nextTo"),
                ChartSetting("crossAx", 2),
                ChartSetting("crosses", "autoZero")),
            new XElement(
                Charts + "valAx",
                ChartSetting("axId", 2),
                Scaling(),
                ChartSetting("axPos", "l"),
                ChartSetting("tickLblPos", "nextTo"),
                ChartSetting("crossAx", 1),
                ChartSetting("crosses", "autoZero"),
                ChartSetting("crossBetween", "between")));
        WritePart(
            archive,
            sheet.ChartPath,
            new XElement(
                Charts + "chartSpace",
                new XAttribute(XNamespace.Xmlns + "c", Charts.NamespaceName),
                new XElement(
                    Charts + "chart",
                    plotArea,
                    new XElement(
                        Charts + "legend",
                        ChartSetting("legendPos", "b")),
                    ChartSetting("dispBlanksAs", "gap"))));
    }

    /// <summary>
    /// Anchors the chart at zero-based column columnCount + 1, leaving one empty column after the
    /// data, with a size of 4572000 by 2743200 EMU, which is 5 by 3 inches at 914,400 EMU per inch.
    /// The left column is capped at 16,376.
    /// </summary>
    private static XElement CreateChartDrawing(int columnCount)
    {
        var left = Math.Min(columnCount + 1, 16_376);
        var frame = new XElement(
            SheetDrawing + "graphicFrame",
            new XElement(
                SheetDrawing + "nvGraphicFramePr",
                new XElement(
                    SheetDrawing + "cNvPr",
                    new XAttribute("id", 1),
                    new XAttribute("name", "Column chart")),
                new XElement(SheetDrawing + "cNvGraphicFramePr")),
            new XElement(
                SheetDrawing + "xfrm",
                new XElement(
                    Drawing + "off",
                    new XAttribute("x", 0),
                    new XAttribute("y", 0)),
                new XElement(
                    Drawing + "ext",
                    new XAttribute("cx", 0),
                    new XAttribute("cy", 0))),
            new XElement(
                Drawing + "graphic",
                new XElement(
                    Drawing + "graphicData",
                    new XAttribute("uri", Charts.NamespaceName),
                    new XElement(
                        Charts + "chart",
                        new XAttribute(
                            OfficeRelationships + "id",
                            ChartRelationshipId)))));
        return new(
            SheetDrawing + "wsDr",
            new XAttribute(XNamespace.Xmlns + "xdr", SheetDrawing.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "a", Drawing.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "c", Charts.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "r", OfficeRelationships.NamespaceName),
            new XElement(
                SheetDrawing + "oneCellAnchor",
                new XElement(
                    SheetDrawing + "from",
                    new XElement(SheetDrawing + "col", left),
                    new XElement(SheetDrawing + "colOff", 0),
                    new XElement(SheetDrawing + "row", 0),
                    new XElement(SheetDrawing + "rowOff", 0)),
                new XElement(
                    SheetDrawing + "ext",
                    new XAttribute("cx", 4572000),
                    new XAttribute("cy", 2743200)),
                frame,
                new XElement(SheetDrawing + "clientData")));
    }

    /// <summary>
    /// Writes one buffered sheet from ready-made cells, with no heading row, so grid rows are
    /// numbered from 1. Every cell is treated as nullable with precision preserved, and each new
    /// number format takes the next style index.
    /// </summary>
    internal static XlsxExportResult WriteBoundGrid(
        string name,
        int columnCount,
        IEnumerable<IEnumerable<BoundGridCell>> rows)
    {
        var letters = new string[columnCount];
        for (var index = 0; index < letters.Length; index++)
            letters[index] = ColumnLetters(index + 1);
        var numericStyles = new Dictionary<string, int>(StringComparer.Ordinal);
        var sheet = new WorksheetPart(1, name, null, false);
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var partStream = archive.CreateEntry(sheet.Path).Open())
            using (var writer = XmlWriter.Create(partStream, WriterSettings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("worksheet", Spreadsheet.NamespaceName);
                writer.WriteStartElement("sheetData", Spreadsheet.NamespaceName);
                var rowNumber = 0;
                foreach (var cells in rows)
                {
                    var row = (++rowNumber)
                        .ToString(CultureInfo.InvariantCulture);
                    StartRow(writer, row);
                    foreach (var cell in cells)
                    {
                        var numericStyle = 0;
                        if (cell.NumberFormat is { } format &&
                            !numericStyles.TryGetValue(format, out numericStyle))
                        {
                            numericStyle = FirstNumericStyle + numericStyles.Count;
                            numericStyles.Add(format, numericStyle);
                        }
                        if (EncodeCell(
                                cell.Type,
                                true,
                                true,
                                numericStyle,
                                cell.Value,
                                out var encoded) is { } issue)
                        {
                            return new XlsxExportResult(
                                null,
                                new(
                                    issue,
                                    rowNumber,
                                    cell.Column,
                                    cell.AttributeId)
                                {
                                    SheetName = name
                                });
                        }
                        // cell.Column is 1-based and must lie within columnCount.
                        WriteCell(writer, letters[cell.Column - 1], row, encoded);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            WritePackageParts(archive, [sheet], null, numericStyles);
        }
        return new XlsxExportResult(stream.ToArray());
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. Example: 28 gives "AB",
    /// and 16,384 gives "XFD".
    /// </summary>
    internal static string ColumnLetters(int column)
    {
        Span<char> buffer = stackalloc char[3];
        var end = buffer.Length;
        while (column > 0)
        {
            column--;
            buffer[--end] = (char)('A' + column % 26);
            column /= 26;
        }
        return new string(buffer[end..]);
    }

    private static XElement ChartSetting(string name, object value) =>
        new(Charts + name, new XAttribute("val", value));

    internal static XElement ContentTypeOverride(
        string part,
        string type,
        string prefix = "application/vnd.openxmlformats-officedocument.spreadsheetml.") =>
        new(
            ContentTypes + "Override",
            new XAttribute("PartName", "/" + part),
            new XAttribute("ContentType", prefix + type));

    /// <summary>
    /// A column described directly by heading and type, used by the bound-row writers.
    /// </summary>
    internal sealed record BoundSheetColumn(
        string Heading,
        LegacyFieldType Type,
        bool Nullable,
        int? AttributeId = null);

    /// <summary>
    /// A column ready for writing: Letters is its column label, NumericStyle its cellXfs index, and
    /// PreserveNumericPrecision lets numbers that a double cannot hold fall back to text.
    /// </summary>
    private sealed record BoundColumn(
        int? AttributeId,
        LegacyFieldType Type,
        bool Nullable,
        string Heading,
        string Letters,
        int NumericStyle,
        bool PreserveNumericPrecision = false);

    /// <summary>
    /// ColumnByName maps field names to column indexes; Totals has one slot per column, null
    /// meaning no total.
    /// </summary>
    private sealed record BoundProjection(
        BoundColumn[] Columns,
        Dictionary<string, int> ColumnByName,
        EncodedCell?[]? Totals,
        BoundChart? Chart);

    /// <summary>
    /// Type is the cell's t value ("inlineStr", "n" or "b"), Value its text or number, and Style
    /// its cellXfs index, omitted when 0.
    /// </summary>
    internal readonly record struct EncodedCell(
        string Type,
        string Value,
        int Style = 0);

    /// <summary>
    /// RowCount is the last used row, counting the heading row and any totals row.
    /// </summary>
    private readonly record struct SheetExtent(
        string Name,
        int RowCount,
        int ColumnCount);

    /// <summary>
    /// One worksheet of the package; every part path and relationship id derives from Number, so
    /// each sheet's table, drawing and chart parts never collide.
    /// </summary>
    private sealed record WorksheetPart(
        int Number,
        string Name,
        string? TableName,
        bool HasChart)
    {
        internal string RelationshipId => XlsxExport.RelationshipId(Number);

        internal string WorkbookTarget =>
            "worksheets/sheet" + Number.ToString(CultureInfo.InvariantCulture) + ".xml";

        internal string Path => "xl/" + WorkbookTarget;

        internal string RelationshipPath =>
            "xl/worksheets/_rels/sheet" +
            Number.ToString(CultureInfo.InvariantCulture) + ".xml.rels";

        internal string TableFileName =>
            "table" + Number.ToString(CultureInfo.InvariantCulture) + ".xml";

        internal string TablePath => "xl/tables/" + TableFileName;

        internal string DrawingFileName =>
            "drawing" + Number.ToString(CultureInfo.InvariantCulture) + ".xml";

        internal string DrawingPath => "xl/drawings/" + DrawingFileName;

        internal string DrawingRelationshipPath =>
            "xl/drawings/_rels/" + DrawingFileName + ".rels";

        internal string ChartFileName =>
            "chart" + Number.ToString(CultureInfo.InvariantCulture) + ".xml";

        internal string ChartPath => "xl/charts/" + ChartFileName;
    }

    /// <summary>
    /// Zero-based column indexes for the category and for each value series, in series order.
    /// </summary>
    internal sealed record BoundChart(
        int CategoryColumn,
        ImmutableArray<int> ValueColumns);

    /// <summary>
    /// Column is 1-based; NumberFormat, when set, gets its own style in WriteBoundGrid.
    /// </summary>
    internal readonly record struct BoundGridCell(
        int Column,
        LegacyFieldType Type,
        LegacyValue Value,
        int? AttributeId = null,
        string? NumberFormat = null);
}
