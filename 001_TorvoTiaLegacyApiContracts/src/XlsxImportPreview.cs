/*
 * Reads one worksheet from an .xlsx package held in memory and turns its rows into values for the
 * fields of one published class. It collects problems per cell instead of stopping at the first
 * one. Read checks the request, and BindColumns with BindPublishedFields maps each sheet column to
 * a published field before the zip is opened. WorkbookPackage then finds parts through
 * relationships and loads each one as XML under size limits. An optional named range or table
 * narrows the rows and columns. ReadRows walks the row and cell elements, which must ascend, and
 * passes each mapped cell to ReadValue; ReadValue picks a string, boolean, ISO temporal or numeric
 * reader from the cell type. Structural problems are thrown as PreviewException and become a
 * single-diagnostic result in Read, while a cell problem only drops its own row.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class XlsxImportPreview
{
    /// <summary>
    /// These caps bound the work one request can cause: the compressed package, each part's stored
    /// uncompressed length, the entry count and the number of cells inspected. MaxPartBytes is also
    /// the character cap of the XML reader. MaxRows and MaxColumns are the worksheet grid,
    /// 1,048,576 rows by 16,384 columns (column XFD).
    /// </summary>
    private const int MaxPackageBytes = 32 * 1024 * 1024;
    private const int MaxPartBytes = 32 * 1024 * 1024;
    private const int MaxEntries = 4_096;
    private const int MaxTextLength = 32_767;
    private const int MaxRangeReferenceLength = 90;
    private const int MaxRows = 1_048_576;
    private const int MaxColumns = 16_384;
    private const int MaxPreviewCells = 250_000;
    /// <summary>
    /// 24 h × 60 min × 60 s × 1,000 ms; ReadSerial uses it to turn a day fraction into
    /// milliseconds.
    /// </summary>
    private const int MillisecondsPerDay = 86_400_000;
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace OfficeRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Serial 1 in the 1900 system is 1900-01-01, so the epoch sits one day earlier. In the 1904
    /// system, serial 0 is 1904-01-01.
    /// </summary>
    private static readonly DateTime Epoch1900 = new(1899, 12, 31);
    private static readonly DateTime Epoch1904 = new(1904, 1, 1);
    /// <summary>
    /// Parses a defined-name formula into a sheet name and bounds; only a sheet-qualified,
    /// absolute, single-area reference matches. For example, 'Bob''s'!$B$2 gives sheet Bob's with
    /// FirstRow = LastRow = 2 and FirstColumn = LastColumn = 2.
    /// </summary>
    private static NamedRange ParseNamedRange(string reference)
    {
        // The length check runs before the regex, so over-long input never reaches the match.
        if (reference.Length > MaxRangeReferenceLength)
            throw new PreviewException(XlsxImportIssue.UnsupportedNamedRange);
        var match = NamedRangeReference().Match(reference);
        if (!match.Success) throw new PreviewException(XlsxImportIssue.UnsupportedNamedRange);
        var quotedSheet = match.Groups["quotedSheet"];
        var sheet = quotedSheet.Success
            ? quotedSheet.Value.Replace("''", "'", StringComparison.Ordinal)
            : match.Groups["sheet"].Value;
        // After quotes are undone, the name must be 1 to 31 characters, with no bracket, colon,
        // star, question mark or slash of either kind, and no control character.
        if (sheet.Length > 31 || string.IsNullOrWhiteSpace(sheet)
            || sheet.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0
            || sheet.Any(char.IsControl))
            throw new PreviewException(XlsxImportIssue.UnsupportedNamedRange);
        return new NamedRange(sheet, ParseBounds(match, XlsxImportIssue.UnsupportedNamedRange));
    }
    /// <summary>
    /// Returns the rows of the table between its header rows and its totals rows, keeping the ref
    /// columns. ParseIndex yields -1 for a non-numeric count, which the &lt; 0 test rejects. The
    /// long cast keeps a huge header count from overflowing the sum. When the counts use up every
    /// row, FirstRow ends above LastRow and ReadRows then selects nothing.
    /// </summary>
    private static WorksheetBounds ReadTableBody(XElement table)
    {
        var match = TableReference().Match((string?)table.Attribute("ref") ?? "");
        if (!match.Success) throw new PreviewException(XlsxImportIssue.InvalidTable);
        var bounds = ParseBounds(match, XlsxImportIssue.InvalidTable);
        var headerRows = ParseIndex((table.Attribute("headerRowCount")?.Value ?? "1").AsSpan());
        var totalsRows = ParseIndex((table.Attribute("totalsRowCount")?.Value ?? "0").AsSpan());
        // Only 1/true or 0/false/absent are accepted; any other insertRow value makes the table
        // invalid.
        var insertRow = (string?)table.Attribute("insertRow") is "1" or "true" ? 1 : (string?)table.Attribute("insertRow") is "0" or "false" or null
            ? 0 : throw new PreviewException(XlsxImportIssue.InvalidTable);
        if (headerRows < 0 || totalsRows < 0
            || (long)headerRows + totalsRows + insertRow > bounds.LastRow - bounds.FirstRow + 1)
            throw new PreviewException(XlsxImportIssue.InvalidTable);
        // For example, ref A1:D10 with the default one header row and no totals gives body rows 2
        // to 10. An active insert row moves the end to 9.
        return bounds with
        {
            FirstRow = bounds.FirstRow + headerRows,
            LastRow = bounds.LastRow - totalsRows - insertRow,
        };
    }
    /// <summary>
    /// One-based, inclusive corners on the sheet grid.
    /// </summary>
    private readonly record struct WorksheetBounds(
        int FirstRow,
        int FirstColumn,
        int LastRow,
        int LastColumn);
    /// <summary>
    /// Reads the named groups of either reference regex. Without a second corner, the range is the
    /// single first cell. The regex allows three letters and seven digits, so this check is what
    /// rejects XFE (16,385) or row 2,000,000.
    /// </summary>
    private static WorksheetBounds ParseBounds(Match match, XlsxImportIssue issue)
    {
        var firstColumn = ParseRangeColumn(match.Groups["firstColumn"].ValueSpan);
        var firstRow = ParseIndex(match.Groups["firstRow"].ValueSpan);
        var lastColumnGroup = match.Groups["lastColumn"];
        var lastColumn = lastColumnGroup.Success
            ? ParseRangeColumn(lastColumnGroup.ValueSpan) : firstColumn;
        var lastRow = lastColumnGroup.Success
            ? ParseIndex(match.Groups["lastRow"].ValueSpan) : firstRow;
        if (firstColumn > lastColumn || lastColumn > MaxColumns
            || firstRow > lastRow || lastRow > MaxRows)
            throw new PreviewException(issue);
        return new WorksheetBounds(firstRow, firstColumn, lastRow, lastColumn);
    }
    /// <summary>
    /// With DTDs prohibited and no resolver, a part holding a DOCTYPE throws XmlException, as does
    /// one passing maxCharacters. Read reports both as InvalidWorkbook.
    /// </summary>
    internal static XmlReader CreatePartReader(Stream content, long maxCharacters) =>
        XmlReader.Create(content, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maxCharacters,
        });
    /// <summary>
    /// Reads column letters in bijective base 26, case-insensitively: A is 1, Z is 26, AA is 27 and
    /// XFD is 16,384. It does no validation of its own.
    /// </summary>
    internal static int ParseRangeColumn(ReadOnlySpan<char> letters)
    {
        var result = 0;
        foreach (var character in letters)
            result = result * 26 + char.ToUpperInvariant(character) - 'A' + 1;
        return result;
    }
    /// <summary>
    /// Either a quoted sheet name, with inner apostrophes doubled, or an unquoted run of letters,
    /// marks, digits, underscores and dots. Then comes "!" and an absolute $col$row corner, with an
    /// optional second absolute corner. A relative or mixed reference does not match.
    /// </summary>
    [GeneratedRegex(@"\A(?:'(?<quotedSheet>(?:[^']|'')+)'|(?<sheet>[\p{L}\p{M}\p{Nd}_.]+))!\$(?<firstColumn>[A-Za-z]{1,3})\$(?<firstRow>[1-9][0-9]{0,6})(?::\$(?<lastColumn>[A-Za-z]{1,3})\$(?<lastRow>[1-9][0-9]{0,6}))?\z", RegexOptions.CultureInvariant)]
    private static partial Regex NamedRangeReference();
    /// <summary>
    /// Same corner shape as the named-range pattern, but with no sheet prefix and optional dollar
    /// signs, as in a table ref such as A1:D10.
    /// </summary>
    [GeneratedRegex(@"\A\$?(?<firstColumn>[A-Za-z]{1,3})\$?(?<firstRow>[1-9][0-9]{0,6})(?::\$?(?<lastColumn>[A-Za-z]{1,3})\$?(?<lastRow>[1-9][0-9]{0,6}))?\z", RegexOptions.CultureInvariant)]
    private static partial Regex TableReference();
    /// <summary>
    /// Returns one entry per cellXfs xf, in document order, so a cell's s attribute indexes it
    /// directly. Each entry is the temporal type implied by that style's number format, or null.
    /// Every numFmt must have a numeric id of at least 164 and a formatCode, and ids must be
    /// unique; otherwise the whole workbook is invalid.
    /// </summary>
    internal static LegacyFieldType?[] ReadFormats(XElement styles)
    {
        var custom = new Dictionary<int, LegacyFieldType?>();
        foreach (var format in styles.Elements(Spreadsheet + "numFmts").Elements(Spreadsheet + "numFmt"))
        {
            // A missing numFmtId becomes an empty span, which ParseIndex turns into -1, so the id
            // test fails and the workbook is rejected.
            var id = ParseIndex((format.Attribute("numFmtId")?.Value).AsSpan());
            if (id >= 164 && (string?)format.Attribute("formatCode") is { } code
                && custom.TryAdd(id, CustomFormat(code))) continue;
            throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
        }
        return styles.Elements(Spreadsheet + "cellXfs").Elements(Spreadsheet + "xf")
            .Select(format =>
            {
                // An xf without numFmtId uses format 0, which maps to null, like any built-in id
                // not listed below.
                var id = ParseIndex((format.Attribute("numFmtId")?.Value ?? "0").AsSpan());
                if (id < 0)
                    throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
                var applied = (string?)format.Attribute("applyNumberFormat");
                // With applyNumberFormat off, the style counts as having no format, even if its id
                // is temporal.
                if (applied is "0" or "false")
                    return null;
                if (id is >= 14 and <= 17) return (LegacyFieldType?)LegacyFieldType.Date;
                if (id is 18 or 19 or 20 or 21 or 45 or 47)
                    return LegacyFieldType.Time;
                if (id is 22) return LegacyFieldType.DateTime;
                // A custom id that was never declared, or whose code is not in the known list,
                // gives null here.
                return custom.GetValueOrDefault(id);
            }).ToArray();
    }
    /// <summary>
    /// Compares the whole format code case-insensitively with a fixed list. A code with anything
    /// extra, such as another section or quoted text, falls to null and counts as non-temporal.
    /// </summary>
    private static LegacyFieldType? CustomFormat(string code) =>
        code.ToLowerInvariant() switch
        {
            "yyyy-mm-dd" or "yyyy/mm/dd" or "dd.mm.yyyy" or "dd/mm/yyyy"
            or "mm/dd/yyyy" or "m/d/yy" or "m/d/yyyy" => LegacyFieldType.Date,
            "h:mm am/pm" or "hh:mm:ss" or "h:mm" or "hh:mm" or "h:mm:ss"
            or "hh:mm:ss.000" or "h:mm:ss am/pm" => LegacyFieldType.Time,
            "yyyy-mm-dd hh:mm:ss.000" or "yyyy-mm-dd hh:mm:ss"
            or "yyyy-mm-dd hh:mm" or "m/d/yy h:mm" => LegacyFieldType.DateTime,
            _ => null,
        };
    /// <summary>
    /// Reads an si or is element in one of two shapes: exactly one plain t and no runs, or runs
    /// only, each with exactly one plain t. For example, runs holding "Ab" and "c" give "Abc". A
    /// mixed, nested, doubled or empty shape returns null, which ReadString reports as InvalidCell.
    /// </summary>
    private static string? ReadText(XElement root)
    {
        var texts = root.Elements(Spreadsheet + "t").Take(2).ToArray();
        var rich = root.Elements(Spreadsheet + "r").ToArray();
        if (texts is { Length: 1 } && rich.Length == 0 && !texts[0].HasElements)
            return DecodeText(texts[0].Value);
        if (texts.Length != 0 || rich.Length == 0) return null;
        var values = new string[rich.Length];
        for (var index = 0; index < rich.Length; index++)
        {
            if (rich[index].Elements(Spreadsheet + "t").Take(2).ToArray() is not { Length: 1 } richText
                || richText[0] is not { HasElements: false } element)
                return null;
            values[index] = DecodeText(element.Value);
        }
        return string.Concat(values);
    }
    /// <summary>
    /// Replaces each _xHHHH_ marker with that UTF-16 unit, so _x0041_ becomes "A". Matching moves
    /// left to right without overlap, so "_x005F_x0041_" becomes "_x0041_": the first marker eats
    /// the underscore the second one needed.
    /// </summary>
    internal static string DecodeText(string value) =>
        EscapeMarker().Replace(value,
            match => ((char)int.Parse(match.ValueSpan.Slice(2, 4),
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture))
            .ToString());
    [GeneratedRegex("_x[0-9a-fA-F]{4}_", RegexOptions.CultureInvariant)]
    private static partial Regex EscapeMarker();
    /// <summary>
    /// Same read, but discards the bound fields and the selection.
    /// </summary>
    public static XlsxImportResult Read(
        byte[] workbook,
        XlsxImportRequest request,
        SavedFilterPublication publication)
        => Read(workbook, request, publication, out _, out _);
    /// <summary>
    /// Binds the mapping, opens the package and reads the requested sheet, named range or table.
    /// fields (sheet column to published field) and selection are null exactly when the read
    /// failed as a whole; the result then holds that one diagnostic. Row issues leave both set.
    /// </summary>
    internal static XlsxImportResult Read(
        byte[] workbook,
        XlsxImportRequest request,
        SavedFilterPublication publication,
        out Dictionary<int, ClassField>? fields,
        out Selection? selection)
    {
        // The outs are cleared first, so every failure return leaves them null as the doc comment
        // states.
        fields = null;
        selection = null;
        // A named range and a table cannot both narrow the same read.
        if (request is null || workbook is null || string.IsNullOrWhiteSpace(request.SheetName)
            || request.FirstDataRow is < 1 or > MaxRows
            || request.NamedRangeName is not null && request.TableName is not null)
            return Failure(new(XlsxImportIssue.InvalidRequest, request?.SheetName ?? ""));
        // The mapping is bound before the package is touched, so a bad mapping is reported without
        // unzipping anything.
        if (BindColumns(request, publication, out var columns) is { } bindingError)
            return Failure(bindingError);
        try
        {
            // The size check throws inside the try, so it becomes a diagnostic rather than an
            // exception to the caller.
            if (workbook.Length > MaxPackageBytes)
                throw new PreviewException(XlsxImportIssue.WorkbookLimitExceeded);
            // A corrupt zip throws InvalidDataException, which the second catch maps to
            // InvalidWorkbook.
            using var zip = new ZipArchive(new MemoryStream(workbook, writable: false), ZipArchiveMode.Read);
            var package = new WorkbookPackage(zip);
            Worksheet sheet;
            WorksheetBounds? bounds = null;
            if (request.NamedRangeName is { } rangeName)
            {
                var range = package.ReadNamedRange(rangeName);
                // The range must lie on the requested sheet.
                if (!range.SheetName.Equals(request.SheetName, StringComparison.OrdinalIgnoreCase))
                    throw new PreviewException(XlsxImportIssue.NamedRangeNotFound);
                // The sheet named by the range is one the workbook itself refers to, so its
                // absence counts as InvalidWorkbook rather than InvalidWorksheet.
                sheet = package.ReadSheet(range.SheetName, XlsxImportIssue.InvalidWorkbook);
                bounds = range.Bounds;
            }
            else
            {
                sheet = package.ReadSheet(request.SheetName, XlsxImportIssue.InvalidWorksheet);
                // The table is only looked up among the requested sheet's table parts.
                if (request.TableName is { } tableName)
                    bounds = package.ReadNamedTable(sheet, tableName);
            }
            // Every mapped column must lie inside the range or table it reads from.
            if (bounds is { } area && columns!.Keys.FirstOrDefault(
                    column => column < area.FirstColumn || column > area.LastColumn) is var outside and > 0)
                throw new PreviewException(XlsxImportIssue.InvalidColumnMapping, null, outside);
            var result = ReadRows(request.FirstDataRow, sheet, columns!, bounds);
            fields = columns;
            // The selection records the window actually read. Rows start at the later of the
            // requested first row and the area's first row, and the full grid applies when no area
            // was given.
            selection = new(sheet.Name, Math.Max(request.FirstDataRow, bounds?.FirstRow ?? 1),
                bounds?.LastRow ?? MaxRows, bounds?.FirstColumn ?? 1, bounds?.LastColumn ?? MaxColumns);
            return result;
        }
        catch (PreviewException failure)
        {
            // The exception's row and column, when set, pinpoint the failing element.
            return Failure(new(failure.Issue, request.SheetName, failure.Row, failure.Column));
        }
        catch (Exception failure) when (failure is InvalidDataException or XmlException)
        {
            return Failure(new(XlsxImportIssue.InvalidWorkbook, request.SheetName));
        }
        // A failed read has no rows and one diagnostic, tagged with the range or table name so the
        // caller can tell which narrowing failed.
        XlsxImportResult Failure(XlsxImportDiagnostic diagnostic) =>
            new([], [diagnostic with { NamedRangeName = request?.NamedRangeName, TableName = request?.TableName }]);
    }
    /// <summary>
    /// Returns a diagnostic on the first bad mapping, or null with columns mapping each sheet
    /// column to its published field. Each column and each attribute may appear once. For example,
    /// column 2 to attribute 7 followed by column 3 to attribute 7 fails as DuplicateColumnMapping
    /// at column 3.
    /// </summary>
    private static XlsxImportDiagnostic? BindColumns(
        XlsxImportRequest request,
        SavedFilterPublication publication,
        out Dictionary<int, ClassField>? columns)
    {
        columns = null;
        // IsDefaultOrEmpty also covers an uninitialised ImmutableArray, which would otherwise
        // throw on Length.
        if (request.Columns.IsDefaultOrEmpty)
            return new(XlsxImportIssue.InvalidRequest, request.SheetName);
        if (request.Columns.Length > MaxColumns)
            return new(XlsxImportIssue.InvalidColumnMapping, request.SheetName);
        if (BindPublishedFields(
            request.ModelContext,
            request.ModelRevision,
            request.ClassId,
            publication,
            out var published) is
            { } issue)
            return new(issue, request.SheetName);
        var bound = new Dictionary<int, ClassField>(request.Columns.Length);
        var attributes = new HashSet<int>();
        foreach (var mapping in request.Columns)
        {
            if (mapping is null || mapping.Column is < 1 or > MaxColumns
                || mapping.AttributeId == 0)
                return new(XlsxImportIssue.InvalidColumnMapping,
                    request.SheetName, null, mapping?.Column, mapping?.AttributeId);
            if (!published.TryGetValue(mapping.AttributeId, out var field))
                return new(XlsxImportIssue.PublishedFieldNotFound,
                    request.SheetName, null, mapping.Column, mapping.AttributeId);
            if (!bound.TryAdd(mapping.Column, field) || !attributes.Add(mapping.AttributeId))
                return new(XlsxImportIssue.DuplicateColumnMapping,
                    request.SheetName, null, mapping.Column, mapping.AttributeId);
        }
        columns = bound;
        return null;
    }
    /// <summary>
    /// Checks that the publication's tokens are valid, that the model context and revision equal
    /// the request's, and that exactly one class has the id. It then indexes that class's fields by
    /// attribute id. fields is only meaningful when the method returns null.
    /// </summary>
    internal static XlsxImportIssue? BindPublishedFields(
        string modelContext,
        string modelRevision,
        int classId,
        SavedFilterPublication publication,
        out Dictionary<int, ClassField> fields)
    {
        fields = null!;
        if (publication is not
            {
                Model.Classes: { } publishedClasses,
            } || !OpaqueQueryToken.IsValid(publication.ModelContext)
            || !OpaqueQueryToken.IsValid(publication.Model.ModelRevision))
            return XlsxImportIssue.InvalidPublication;
        if (modelContext != publication.ModelContext
            || modelRevision != publication.Model.ModelRevision)
            return XlsxImportIssue.ModelScopeMismatch;
        // Take(2) separates "no such class" (ClassNotPublished) from "more than one"
        // (InvalidPublication). The ?. tolerates null entries in the class list.
        if (publishedClasses.Where(item => item?.Id == classId).Take(2).ToArray()
            is not { Length: > 0 } candidates)
            return XlsxImportIssue.ClassNotPublished;
        if (candidates is not [{ } matching]
            || matching.ModelRevision != modelRevision || !NativeReadPayload.IsValidClass(matching, classId))
            return XlsxImportIssue.InvalidPublication;
        var result = new Dictionary<int, ClassField>();
        foreach (var field in matching.Fields)
        {
            // Fields without an attribute id are left out and cannot be mapped; a repeated id
            // invalidates the publication.
            if (field.AttributeId is { } id && !result.TryAdd(id, field))
                return XlsxImportIssue.InvalidPublication;
        }
        fields = result;
        return null;
    }
    /// <summary>
    /// Walks every row element in order and keeps only rows inside the window. Every cell of a kept
    /// row is checked, and a row is emitted only if none of its cells produced a diagnostic. Rows
    /// outside the window are still checked for order.
    /// </summary>
    private static XlsxImportResult ReadRows(
        int firstDataRow,
        Worksheet sheet,
        Dictionary<int, ClassField> columns,
        WorksheetBounds? bounds)
    {
        firstDataRow = Math.Max(firstDataRow, bounds?.FirstRow ?? 1);
        var lastDataRow = bounds?.LastRow ?? MaxRows;
        var firstColumn = bounds?.FirstColumn ?? 1;
        var lastColumn = bounds?.LastColumn ?? MaxColumns;
        var rows = ImmutableArray.CreateBuilder<XlsxImportRow>();
        var diagnostics = ImmutableArray.CreateBuilder<XlsxImportDiagnostic>();
        var previous = 0;
        var inspectionBudget = MaxPreviewCells;
        foreach (var row in sheet.Data.Elements(Spreadsheet + "row"))
        {
            // A row without r takes the previous number plus one. A malformed r parses as -1,
            // which the next test rejects, since previous is never negative.
            var number = (string?)row.Attribute("r") is { } text
                ? ParseIndex(text.AsSpan()) : previous + 1;
            // Duplicate, descending, or beyond-grid row numbers fail the whole read, not just the
            // row.
            if (number <= previous || number > MaxRows)
                throw new PreviewException(
                    XlsxImportIssue.InvalidWorksheet, number <= 0 ? null : number);
            previous = number;
            if (number < firstDataRow || number > lastDataRow) continue;
            var cells = ReadRowCells(row, number, firstColumn, lastColumn);
            // A row is skipped when nothing in the window is mapped and nothing has content. A
            // mapped but empty cell still counts, so its null rule gets checked.
            if (cells.Count == 0 || !cells.Any(cell =>
                columns.ContainsKey(cell.Key) || HasContent(cell.Value))) continue;
            // Each inspected row spends one unit per mapped column plus one per unmapped cell
            // present. For example, 3 mapped columns and a row with 2 extra cells spends 5, so
            // 50,000 such rows use up the 250,000 budget.
            inspectionBudget -= columns.Count
                + cells.Keys.Count(column => !columns.ContainsKey(column));
            if (inspectionBudget < 0)
                throw new PreviewException(
                    XlsxImportIssue.WorkbookLimitExceeded, number);
            var rowBuilder = ImmutableDictionary
                .CreateBuilder<string, LegacyValue>(StringComparer.Ordinal);
            var rowDiagnostics = diagnostics.Count;
            // The union of present and mapped columns is taken in ascending order, so a mapped
            // column with no cell still reaches ReadValue and its null rule.
            foreach (var column in cells.Keys.Concat(columns.Keys).Distinct().Order())
            {
                cells.TryGetValue(column, out var element);
                columns.TryGetValue(column, out var field);
                // A formula is reported even in an unmapped column; the attribute is then null.
                if (element?.Element(Spreadsheet + "f") is not null)
                {
                    diagnostics.Add(new(
                        XlsxImportIssue.FormulaNotSupported,
                        sheet.Name, number, column, field?.AttributeId));
                }
                else if (field is null)
                {
                    // Blank unmapped cells are ignored; only unmapped cells with content are
                    // reported.
                    if (HasContent(element))
                        diagnostics.Add(new(
                            XlsxImportIssue.MissingMapping,
                            sheet.Name, number, column));
                }
                else if (ReadValue(element, field, sheet, out var value) is { } issue)
                {
                    diagnostics.Add(new(
                        issue, sheet.Name, number, column, field.AttributeId));
                }
                else rowBuilder.Add(field.Name, value);
            }
            // Any diagnostic added while reading this row drops it from rows, so rows holds only
            // rows with every cell valid.
            if (diagnostics.Count != rowDiagnostics)
                continue;
            rows.Add(new(number, rowBuilder.ToImmutable()));
        }
        return new(rows.ToImmutable(), diagnostics.ToImmutable());
    }
    /// <summary>
    /// Maps columns to cell elements for one row, keeping only cells inside the column window. A
    /// cell without r takes the previous column plus one. Columns must strictly ascend across all
    /// cells, including those outside the window.
    /// </summary>
    private static Dictionary<int, XElement> ReadRowCells(
        XElement row, int rowNumber, int firstColumn, int lastColumn)
    {
        var result = new Dictionary<int, XElement>();
        var previous = 0;
        foreach (var element in row.Elements(Spreadsheet + "c"))
        {
            var reference = (string?)element.Attribute("r");
            var column = reference is null
                ? previous + 1 : ReadColumn(reference.AsSpan(), rowNumber);
            if (column <= previous || column > MaxColumns)
                throw new PreviewException(
                    XlsxImportIssue.InvalidWorksheet,
                    rowNumber, column <= 0 ? null : column);
            if (column >= firstColumn && column <= lastColumn)
                result.Add(column, element);
            previous = column;
        }
        return result;
    }
    /// <summary>
    /// Reads up to three uppercase letters and requires the rest of the address to be exactly the
    /// row's number. So C12 in row 12 gives 3, C12 in row 13 fails, and AAAA1 fails because "A1" is
    /// not a number. Lowercase letters are not accepted here.
    /// </summary>
    private static int ReadColumn(ReadOnlySpan<char> address, int rowNumber)
    {
        var index = 0;
        var column = 0;
        while (index < address.Length && index < 3 && address[index] is >= 'A' and <= 'Z')
            column = column * 26 + address[index++] - 'A' + 1;
        if (column == 0 || ParseIndex(address[index..]) != rowNumber)
            throw new PreviewException(
                XlsxImportIssue.InvalidWorksheet,
                rowNumber, column <= 0 ? null : column);
        return column;
    }
    /// <summary>
    /// Accepts plain ASCII digits only, with no sign or whitespace. It returns -1 for empty,
    /// non-digit or overflowing input, and every caller treats a negative result as failure.
    /// </summary>
    private static int ParseIndex(ReadOnlySpan<char> text)
        => int.TryParse(text, NumberStyles.None,
            CultureInfo.InvariantCulture, out var value)
            ? value : -1;
    /// <summary>
    /// A cell has content if it holds a formula, any inline-string element (even an empty one), or
    /// a non-empty v.
    /// </summary>
    private static bool HasContent(XElement? cell)
        => cell?.Element(Spreadsheet + "f") is not null
            || cell?.Element(Spreadsheet + "is") is not null
            || (cell?.Element(Spreadsheet + "v")?.Value is { Length: > 0 });
    /// <summary>
    /// Returns null and a value on success, or the issue for this cell. A missing cell, or an empty
    /// numeric or inline cell, is null when the field allows it and NullNotAllowed otherwise. A
    /// missing t attribute means numeric.
    /// </summary>
    private static XlsxImportIssue? ReadValue(
        XElement? cell, ClassField field, Worksheet sheet, out LegacyValue value)
    {
        value = default;
        if (cell is null)
            return field.Nullable ? null : XlsxImportIssue.NullNotAllowed;
        var type = (string?)cell.Attribute("t") ?? "n";
        var values = cell.Elements(Spreadsheet + "v").Take(2).ToArray();
        var rich = cell.Elements(Spreadsheet + "is").Take(2).ToArray();
        // Shape rules: at most one v and one is, no markup inside v, and inlineStr must use is
        // while every other type must not.
        if (values.Length > 1 || rich.Length > 1
            || values.Any(item => item.HasElements)
            || (type == "inlineStr" ? values.Length != 0 : rich.Length != 0))
            return XlsxImportIssue.InvalidCell;
        var raw = values.FirstOrDefault()?.Value;
        if (type == "n" && string.IsNullOrEmpty(raw)
            || type == "inlineStr" && rich.Length == 0)
            return field.Nullable ? null : XlsxImportIssue.NullNotAllowed;
        if (type == "inlineStr")
            return ReadString(rich is { Length: 1 } ? ReadText(rich[0]) : null, field,
                out value);
        // Shared-string, boolean and ISO-date cells must have a value; empty is malformed rather
        // than blank.
        if (string.IsNullOrEmpty(raw)) return XlsxImportIssue.InvalidCell;
        return type switch
        {
            "s" => ReadString(ParseIndex(raw.AsSpan()) is var index
                && index >= 0 && index < sheet.SharedStrings.Length
                ? sheet.SharedStrings[index] : null, field, out value),
            "b" when raw is "0" or "1" => field.Type == LegacyFieldType.Boolean
                ? (value = LegacyValue.FromBoolean(raw == "1"), (XlsxImportIssue?)null).Item2
                : XlsxImportIssue.IncompatibleValue,
            "b" => XlsxImportIssue.InvalidCell,
            "d" => ReadIsoTemporal(raw, field.Type, out value),
            "n" => ReadNumeric(cell, raw, field.Type, sheet, out value),
            _ => XlsxImportIssue.IncompatibleValue,
        };
    }
    /// <summary>
    /// Text fields only. The limit is the field's own maximum, capped at 32,767 UTF-16 units, so a
    /// field maximum of 40,000 still allows only 32,767. A surrogate that is not part of a valid
    /// pair makes the cell invalid.
    /// </summary>
    private static XlsxImportIssue? ReadString(
        string? text, ClassField field, out LegacyValue value)
    {
        value = default;
        if (text is null) return XlsxImportIssue.InvalidCell;
        if (field.Type != LegacyFieldType.Text)
            return XlsxImportIssue.IncompatibleValue;
        if (text.Length > Math.Min(field.MaxTextLength ?? MaxTextLength, MaxTextLength))
            return XlsxImportIssue.TextTooLong;
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsSurrogate(text[index]))
            {
                if (!char.IsSurrogatePair(text, index))
                    return XlsxImportIssue.InvalidCell;
                index++;
            }
        }
        value = LegacyValue.FromText(text);
        return null;
    }
    /// <summary>
    /// Reads a numeric cell through the temporal type of its style. s defaults to 0, and 0 is
    /// allowed even when the workbook has no styles, in which case the format is null. A temporal
    /// field needs a format of exactly its own type, so a Date field with a date-time format fails.
    /// A non-temporal field rejects any temporally formatted cell.
    /// </summary>
    private static XlsxImportIssue? ReadNumeric(
        XElement cell, string source, LegacyFieldType type, Worksheet sheet,
        out LegacyValue value)
    {
        value = default;
        var formatIndex = ParseIndex((cell.Attribute("s")?.Value ?? "0").AsSpan());
        if (formatIndex < 0 || formatIndex != 0 && formatIndex >= sheet.Formats.Length)
            return XlsxImportIssue.InvalidCell;
        var format = sheet.Formats.Length == 0 ? null : sheet.Formats[formatIndex];
        var numeric = NormalizeNumber(source);
        if (numeric is null) return XlsxImportIssue.InvalidCell;
        if (type is LegacyFieldType.Date or LegacyFieldType.DateTime or LegacyFieldType.Time)
        {
            if (format != type)
                return XlsxImportIssue.DateFormatRequired;
            return ReadSerial(numeric, type, sheet.Date1904, out value);
        }
        if (format is not null)
            return XlsxImportIssue.IncompatibleValue;
        if (type == LegacyFieldType.Decimal)
        {
            // Decimals keep the normalized text, so no precision is lost to a double.
            value = LegacyValue.FromText(numeric);
            return null;
        }
        // The fraction must be all zeros, so "42.000" gives 42 but "42.5" is incompatible. A
        // Reference must also fit in an int and be nonzero; an Integer may use the whole long
        // range.
        if (type is LegacyFieldType.Integer or LegacyFieldType.Reference)
        {
            var point = numeric.IndexOf('.');
            if ((point < 0 || numeric.AsSpan(point + 1).IndexOfAnyExcept('0') < 0)
                && long.TryParse(point < 0 ? numeric.AsSpan() : numeric.AsSpan(0, point),
                    NumberStyles.AllowLeadingSign, Invariant, out var integer)
                && (type == LegacyFieldType.Integer
                    || integer is >= int.MinValue and <= int.MaxValue and not 0))
            {
                value = LegacyValue.FromInteger(integer);
                return null;
            }
        }
        return XlsxImportIssue.IncompatibleValue;
    }
    /// <summary>
    /// Checks that the text parses as a double of normal size or exact zero, and returns it as
    /// plain positional decimal text without an exponent. Source accepted by IsInvariantDecimal is
    /// returned unchanged. Otherwise, 1.5E-3 becomes digits 15 with the point at 1 − 3 = −2, giving
    /// "0.0015", and 12E2 becomes "1200".
    /// </summary>
    private static string? NormalizeNumber(string source)
    {
        if (source.Length > MaxTextLength
            || !double.TryParse(source, NumberStyles.Float, Invariant, out var number))
            return null;
        if (NativeReadPayload.IsInvariantDecimal(source))
            return IsSupportedMagnitude(source.AsSpan(), number) ? source : null;
        var remaining = source.AsSpan();
        // The successful double parse guarantees at least one character to inspect.
        var negative = remaining[0] == '-';
        if (remaining[0] is '+' or '-') remaining = remaining[1..];
        var exponentIndex = remaining.IndexOfAny('e', 'E');
        var exponent = 0;
        if (exponentIndex >= 0)
        {
            // The exponent range limits how many zeros the expansion below can add.
            if (!int.TryParse(remaining[(exponentIndex + 1)..],
                NumberStyles.AllowLeadingSign, Invariant, out exponent)
                || exponent is < -324 or > 324)
                return null;
            remaining = remaining[..exponentIndex];
        }
        var point = remaining.IndexOf('.');
        var integerPart = point < 0 ? remaining : remaining[..point];
        var fractionalPart = point < 0 ? [] : remaining[(point + 1)..];
        // On this path, anything besides digits, one point, a sign and an exponent, such as
        // surrounding whitespace, makes the result null.
        if (integerPart.Length + fractionalPart.Length == 0
            || integerPart.IndexOfAnyExceptInRange('0', '9') >= 0
            || fractionalPart.IndexOfAnyExceptInRange('0', '9') >= 0
            || !IsSupportedMagnitude(remaining, number)) return null;
        var digits = string.Concat(integerPart, fractionalPart);
        var decimalPosition = integerPart.Length + exponent;
        var plain = decimalPosition <= 0
            ? "0." + new string('0', -decimalPosition) + digits
            : decimalPosition >= digits.Length
            ? digits + new string('0', decimalPosition - digits.Length)
            : digits.Insert(decimalPosition, ".");
        if (negative) plain = "-" + plain;
        return plain.Length > MaxTextLength ? null : plain;
    }
    /// <summary>
    /// Accepts a normal double, or zero only when every mantissa digit is zero. So "0.000" passes,
    /// while 1e-320, a subnormal, is rejected.
    /// </summary>
    private static bool IsSupportedMagnitude(ReadOnlySpan<char> mantissa, double number)
        => double.IsNormal(number)
            || number == 0 && mantissa.IndexOfAnyInRange('1', '9') < 0;
    /// <summary>
    /// Reads a "d" (ISO) cell into temporal fields only. Text that IsInvariantTemporal rejects gets
    /// a second try: a time with up to three fraction digits, or a date-time with T and up to three
    /// fraction digits, rewritten to exactly three digits, so "08:05:03.5" becomes "08:05:03.500".
    /// A Date field gets no second try.
    /// </summary>
    private static XlsxImportIssue? ReadIsoTemporal(
        string text, LegacyFieldType type, out LegacyValue value)
    {
        value = default;
        if (type is not (LegacyFieldType.Date or LegacyFieldType.DateTime or LegacyFieldType.Time))
            return XlsxImportIssue.IncompatibleValue;
        if (!NativeReadPayload.IsInvariantTemporal(type, text))
            text = type switch
            {
                LegacyFieldType.Time when TimeOnly.TryParseExact(
                    text, "HH:mm:ss.FFF", Invariant, DateTimeStyles.None, out var time)
                    => time.ToString("HH:mm:ss.fff", Invariant),
                LegacyFieldType.DateTime when DateTime.TryParseExact(
                    text, "yyyy-MM-dd'T'HH:mm:ss.FFF", Invariant,
                    DateTimeStyles.None, out var moment)
                    => moment.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", Invariant),
                _ => "",
            };
        if (text.Length == 0) return XlsxImportIssue.IncompatibleValue;
        value = LegacyValue.FromText(text);
        return null;
    }
    /// <summary>
    /// Splits a serial into whole days and a day fraction, rounded to milliseconds with midpoints
    /// away from zero. A sign is not allowed, so negative serials are out of range. For example,
    /// DateTime 45000.5 adds 43,200,000 ms, which is noon.
    /// </summary>
    private static XlsxImportIssue? ReadSerial(
        string numeric, LegacyFieldType type, bool date1904, out LegacyValue value)
    {
        value = default;
        var point = numeric.IndexOf('.');
        if (!int.TryParse(point < 0 ? numeric.AsSpan() : numeric.AsSpan(0, point),
            NumberStyles.None, Invariant, out var days))
            return XlsxImportIssue.DateOutOfRange;
        long milliseconds = 0;
        if (point >= 0 && numeric.AsSpan(point + 1).IndexOfAnyExcept('0') >= 0)
        {
            // A Date field refuses any nonzero fraction rather than dropping the time.
            if (type == LegacyFieldType.Date || !decimal.TryParse(
                numeric.AsSpan(point), NumberStyles.AllowDecimalPoint,
                Invariant, out var fraction))
                return XlsxImportIssue.DateOutOfRange;
            milliseconds = (long)decimal.Round(
                fraction * MillisecondsPerDay, 0, MidpointRounding.AwayFromZero);
        }
        if (type == LegacyFieldType.Time)
        {
            // A time must have no whole days. A fraction such as 0.9999999999 rounds up to a full
            // day and is rejected, since TimeOnly cannot hold 24:00.
            if (days != 0 || milliseconds == MillisecondsPerDay)
                return XlsxImportIssue.DateOutOfRange;
            var time = new TimeOnly(milliseconds * TimeSpan.TicksPerMillisecond);
            value = LegacyValue.FromText(time.ToString("HH:mm:ss.fff", Invariant));
            return null;
        }
        // The 1900 system counts a 29 February 1900 that never existed as serial 60, so 0 and 60
        // are rejected and later serials move back one day. For example, serial 61 becomes 60 days
        // after 1899-12-31, which is 1900-03-01.
        if (!date1904 && days is 0 or 60) return XlsxImportIssue.DateOutOfRange;
        var epoch = date1904 ? Epoch1904 : Epoch1900;
        var effective = !date1904 && days > 60 ? days - 1 : days;
        // This bound keeps AddTicks inside DateTime's range. A full-day fraction is allowed to
        // roll into the next day except on the last representable day.
        var maximumDays = (DateTime.MaxValue.Date - epoch).Days;
        if (effective > maximumDays
            || effective == maximumDays && milliseconds == MillisecondsPerDay)
            return XlsxImportIssue.DateOutOfRange;
        var moment = epoch.AddTicks(
            effective * TimeSpan.TicksPerDay + milliseconds * TimeSpan.TicksPerMillisecond);
        value = LegacyValue.FromText(moment.ToString(type == LegacyFieldType.Date
            ? "yyyy-MM-dd" : "yyyy-MM-dd'T'HH:mm:ss.fff", Invariant));
        return null;
    }
    /// <summary>
    /// The sheet and bounds a global defined name points at.
    /// </summary>
    private sealed record NamedRange(string SheetName, WorksheetBounds Bounds);
    /// <summary>
    /// The rows and columns Read actually covered, handed back to internal callers with the field
    /// map.
    /// </summary>
    internal readonly record struct Selection(
        string SheetName, int FirstRow, int LastRow, int FirstColumn, int LastColumn);
    /// <summary>
    /// Carries an issue and an optional one-based row and column from where a structural problem is
    /// found up to Read's catch.
    /// </summary>
    [SuppressMessage(
        "Maintainability",
        "CA1812:Avoid uninstantiated internal classes",
        Justification = "The private import reader creates preview exceptions from valid row and column cases.")]
    internal sealed class PreviewException(
        XlsxImportIssue issue, int? row = null, int? column = null) : Exception
    {
        public XlsxImportIssue Issue { get; } = issue;
        public int? Row { get; } = row;
        public int? Column { get; } = column;
    }
    /// <summary>
    /// A loaded sheet together with the workbook-wide context its cells need: the date system,
    /// style formats indexed by a cell's s, and shared strings. A shared-string entry is null where
    /// ReadText could not read its si.
    /// </summary>
    private sealed record Worksheet(
        string Name,
        string Path,
        XElement Root,
        XElement Data,
        bool Date1904,
        LegacyFieldType?[] Formats,
        string[] SharedStrings);
    /// <summary>
    /// Evaluates a formula cell's cached value against a field type without changing the caller's
    /// element, by working on a copy. A "str" result would be incompatible in ReadValue, so it is
    /// rewritten as an inline string holding the same text. The field is non-nullable, so an empty
    /// result yields NullNotAllowed. Shared strings are empty here, so an "s" cell is always
    /// invalid.
    /// </summary>
    internal static XlsxImportIssue? ReadRecalculationValue(
        XElement cell,
        LegacyFieldType type,
        bool date1904,
        LegacyFieldType?[] formats,
        out LegacyValue value)
    {
        var source = new XElement(cell);
        source.Element(Spreadsheet + "f")?.Remove();
        if ((string?)source.Attribute("t") == "str")
        {
            var text = source.Element(Spreadsheet + "v")!.Value;
            source.RemoveNodes();
            source.SetAttributeValue("t", "inlineStr");
            source.Add(new XElement(Spreadsheet + "is",
                new XElement(Spreadsheet + "t", text)));
        }
        return ReadValue(source, new ClassField("formula", type, false),
            new("", "", source, source, date1904, formats, []), out value);
    }

    /// <summary>
    /// Exposes the si/is reading rules to callers outside this class.
    /// </summary>
    internal static string? RecalculationText(XElement element) => ReadText(element);

    /// <summary>
    /// Canonical text for a number: leading integer zeros and trailing fraction zeros are removed,
    /// the point is dropped when nothing follows, and zero never keeps a minus sign. For example,
    /// "-000.500" gives "-0.5", and "-0.000" gives "0".
    /// </summary>
    internal static string? RecalculationNumber(string value)
    {
        var normalized = NormalizeNumber(value);
        if (normalized is null) return null;
        var negative = normalized.StartsWith('-');
        var digits = normalized.TrimStart('-');
        var point = digits.IndexOf('.');
        var integer = (point < 0 ? digits : digits[..point]).TrimStart('0');
        var fraction = point < 0 ? "" : digits[(point + 1)..].TrimEnd('0');
        if (integer.Length == 0) integer = "0";
        return (negative && (integer != "0" || fraction.Length != 0) ? "-" : "")
            + integer + (fraction.Length == 0 ? "" : "." + fraction);
    }
    /// <summary>
    /// Indexes zip entries by exact name and loads the workbook part named by the package's
    /// officeDocument relationship. Every later lookup resolves relationships from there and reads
    /// parts on demand, so each call parses its parts again.
    /// </summary>
    private sealed class WorkbookPackage
    {
        private readonly Dictionary<string, ZipArchiveEntry> entries =
            new(StringComparer.Ordinal);
        private readonly string workbookPath;
        private readonly XElement workbook;
        public WorkbookPackage(ZipArchive zip)
        {
            // The entry count is checked before indexing, and a repeated entry name makes the
            // package invalid rather than shadowing the first.
            if (zip.Entries.Count > MaxEntries)
                throw new PreviewException(XlsxImportIssue.WorkbookLimitExceeded);
            foreach (var entry in zip.Entries)
                if (!entries.TryAdd(entry.FullName, entry))
                    throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            var packageRoot = ReadPart("_rels/.rels", PackageRelationships + "Relationships");
            workbookPath = FindPart(packageRoot, "", "officeDocument")
                ?? throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            workbook = ReadPart(workbookPath, Spreadsheet + "workbook");
        }
        /// <summary>
        /// Finds the global defined name equal to the request after decoding, ignoring case.
        /// Sheet-scoped matches are skipped but remembered, so a name that exists only on a sheet
        /// gets its own issue. Two global matches are ambiguous. Names with child markup or a set
        /// function, vbProcedure or xlm flag are refused.
        /// </summary>
        public NamedRange ReadNamedRange(string requestedName)
        {
            XElement? selected = null;
            var localOnly = false;
            foreach (var name in workbook.Elements(Spreadsheet + "definedNames")
                .Elements(Spreadsheet + "definedName"))
            {
                var stored = (string?)name.Attribute("name");
                if (stored is null || !DecodeText(stored).Equals(
                    requestedName, StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Attribute("localSheetId") is not null)
                {
                    localOnly = true;
                    continue;
                }
                if (selected is not null)
                    throw new PreviewException(XlsxImportIssue.AmbiguousNamedRange);
                selected = name;
            }
            if (selected is null)
                throw new PreviewException(localOnly
                    ? XlsxImportIssue.SheetScopedNamedRangeUnsupported
                    : XlsxImportIssue.NamedRangeNotFound);
            if (selected.HasElements || selected.Attribute("function") is { Value: not ("0" or "false") }
                || selected.Attribute("vbProcedure") is { Value: not ("0" or "false") }
                || selected.Attribute("xlm") is { Value: not ("0" or "false") })
                throw new PreviewException(XlsxImportIssue.UnsupportedNamedRange);
            return ParseNamedRange(selected.Value);
        }
        /// <summary>
        /// Finds the one sheet whose decoded name matches, ignoring case, and follows its r:id
        /// through the workbook relationships to a worksheet part with exactly one sheetData. It
        /// also reads the date system and, if the workbook has them, styles and shared strings;
        /// without them those arrays are empty.
        /// </summary>
        public Worksheet ReadSheet(string requestedName, XlsxImportIssue missingSheetIssue)
        {
            var matches = workbook.Elements(Spreadsheet + "sheets")
                .Elements(Spreadsheet + "sheet")
                .Where(sheet => (string?)sheet.Attribute("name") is { } name
                    && DecodeText(name).Equals(requestedName,
                        StringComparison.OrdinalIgnoreCase))
                .Take(2).ToArray();
            if (matches.Length == 0)
                throw new PreviewException(missingSheetIssue);
            if (matches is not [{ } sheet]
                || (string?)sheet.Attribute(OfficeRelationships + "id") is not { Length: > 0 } id)
                throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            var links = ReadRelationships(workbookPath);
            // The sheet's id selects the relationship, and ResolveRelationship then checks that
            // its type is worksheet.
            var path = FindPart(links, workbookPath, "worksheet", id)
                ?? throw new PreviewException(XlsxImportIssue.InvalidWorksheet);
            var root = ReadPart(path, Spreadsheet + "worksheet");
            if (root.Elements(Spreadsheet + "sheetData").Take(2).ToArray() is not [var data])
                throw new PreviewException(XlsxImportIssue.InvalidWorksheet);
            // date1904 accepts only 1/true or 0/false/absent; any other value invalidates the
            // workbook.
            var date1904 = (string?)workbook.Element(Spreadsheet + "workbookPr")
                ?.Attribute("date1904") is "1" or "true" ? true
                : (string?)workbook.Element(Spreadsheet + "workbookPr")?.Attribute("date1904")
                    is "0" or "false" or null ? false
                : throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            var stylesPath = FindPart(links, workbookPath, "styles");
            var sharedPath = FindPart(links, workbookPath, "sharedStrings");
            return new(DecodeText(sheet.Attribute("name")!.Value), path, root, data, date1904,
                stylesPath is null ? [] : ReadFormats(ReadPart(stylesPath, Spreadsheet + "styleSheet")),
                sharedPath is null ? [] : [.. ReadPart(sharedPath, Spreadsheet + "sst")
                    .Elements(Spreadsheet + "si").Select(ReadText)]);
        }
        /// <summary>
        /// Requires one tableParts element on the sheet and resolves every tablePart through the
        /// sheet's own relationships. Each table part is loaded and checked, even after a match, so
        /// a second match is reported as ambiguous. A table matches on name or displayName, decoded
        /// and ignoring case, and the result is its body rows.
        /// </summary>
        public WorksheetBounds ReadNamedTable(Worksheet sheet, string requestedName)
        {
            var parts = sheet.Root.Elements(Spreadsheet + "tableParts").Take(2).ToArray();
            if (parts.Length == 0)
                throw new PreviewException(XlsxImportIssue.TableNotFound);
            if (parts is not [var container])
                throw new PreviewException(XlsxImportIssue.InvalidTable);
            if (container.Element(Spreadsheet + "tablePart") is null)
                throw new PreviewException(XlsxImportIssue.TableNotFound);
            // A missing Id gives an empty group, so the lookup yields null and InvalidTable. A
            // repeated Id gives two candidates, which ResolveRelationship rejects.
            var sheetLinks = ReadRelationships(sheet.Path).Elements(PackageRelationships + "Relationship")
                .ToLookup(link => (string?)link.Attribute("Id"), StringComparer.Ordinal);
            var tablePaths = new HashSet<string>(StringComparer.Ordinal);
            XElement? selected = null;
            foreach (var part in container.Elements(Spreadsheet + "tablePart"))
            {
                var id = (string?)part.Attribute(OfficeRelationships + "id");
                if (id is not { Length: > 0 })
                    throw new PreviewException(XlsxImportIssue.InvalidTable);
                var target = ResolveRelationship(
                    sheetLinks[id], sheet.Path, "table")
                    ?? throw new PreviewException(XlsxImportIssue.InvalidTable);
                // Two tableParts pointing at the same part are invalid rather than counted twice.
                if (!tablePaths.Add(target))
                    throw new PreviewException(XlsxImportIssue.InvalidTable);
                var table = ReadPart(target, Spreadsheet + "table");
                var name = (string?)table.Attribute("name");
                var displayName = (string?)table.Attribute("displayName");
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(displayName))
                    throw new PreviewException(XlsxImportIssue.InvalidTable);
                if (!matching(name) && !matching(displayName)) continue;
                if (selected is not null)
                    throw new PreviewException(XlsxImportIssue.AmbiguousTable);
                selected = table;
            }
            if (selected is null)
                throw new PreviewException(XlsxImportIssue.TableNotFound);
            return ReadTableBody(selected);
            bool matching(string? name) => name is not null && DecodeText(name)
                .Equals(requestedName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds the relationships path next to a part, so "xl/workbook.xml" gives
        /// "xl/_rels/workbook.xml.rels". A part without one makes ReadPart fail with
        /// InvalidWorkbook.
        /// </summary>
        private XElement ReadRelationships(string source)
        {
            var separator = source.LastIndexOf('/') + 1;
            return ReadPart(source[..separator] + "_rels/" + source[separator..] + ".rels",
                PackageRelationships + "Relationships");
        }
        /// <summary>
        /// Entry names must match exactly, including case. The stored uncompressed length is
        /// checked before opening, and the reader's character cap limits what is parsed. A missing
        /// or unexpected root element invalidates the workbook.
        /// </summary>
        private XElement ReadPart(string path, XName rootName)
        {
            if (!entries.TryGetValue(path, out var entry))
                throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            if (entry.Length > MaxPartBytes)
                throw new PreviewException(XlsxImportIssue.WorkbookLimitExceeded);
            using var stream = entry.Open();
            using var reader = CreatePartReader(stream, MaxPartBytes);
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            return root is not null && root.Name == rootName
                ? root : throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
        }
        /// <summary>
        /// Without an id, the relationship is chosen by type; with an id, it is chosen by Id and
        /// its type is checked afterwards. The expected type is the office relationships namespace,
        /// a slash, and the short type name.
        /// </summary>
        private static string? FindPart(
            XElement links, string source, string type, string? id = null)
        {
            var relationshipType = OfficeRelationships.NamespaceName + "/" + type;
            return ResolveRelationship(links.Elements(PackageRelationships + "Relationship")
                .Where(item => id is null
                    ? (string?)item.Attribute("Type") == relationshipType
                    : (string?)item.Attribute("Id") == id),
                source, type);
        }
        /// <summary>
        /// No candidate returns null so callers can choose their own issue. Two candidates, a wrong
        /// type or an empty target invalidate the workbook. An External target is refused, and an
        /// Internal or unmarked one is resolved to a package path.
        /// </summary>
        private static string? ResolveRelationship(
            IEnumerable<XElement> candidates,
            string source,
            string type)
        {
            var relationships = candidates.Take(2).ToArray();
            if (relationships.Length == 0) return null;
            if (relationships is not [{ } relationship]
                || (string?)relationship.Attribute("Type")
                    != OfficeRelationships.NamespaceName + "/" + type
                || (string?)relationship.Attribute("Target") is not { Length: > 0 } target)
                throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            return (string?)relationship.Attribute("TargetMode") switch
            {
                "External" => throw new PreviewException(XlsxImportIssue.ExternalPart),
                "Internal" or null => ResolvePart(source, target),
                _ => throw new PreviewException(XlsxImportIssue.InvalidWorkbook),
            };
        }
        /// <summary>
        /// Resolves a relationship target to a package entry name. An absolute target starts at the
        /// package root; a relative one starts from the source part's folder. Backslashes, colons,
        /// question marks, hashes, percent signs and control characters are refused. Source
        /// "xl/workbook.xml" with target "worksheets/sheet1.xml" gives "xl/worksheets/sheet1.xml",
        /// and "/xl/styles.xml" gives "xl/styles.xml".
        /// </summary>
        private static string ResolvePart(string source, string target)
        {
            if (target.IndexOfAny(['\\', ':', '?', '#', '%']) >= 0
                || target.Any(char.IsControl))
                throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
            var separator = source.LastIndexOf('/');
            var parts = target[0] == '/' || separator < 0
                ? [] : source[..separator].Split('/').ToList();
            foreach (var part in (target[0] == '/' ? target[1..] : target).Split('/'))
            {
                // An empty segment, as from a doubled or trailing slash, is rejected rather than
                // skipped.
                if (part.Length == 0)
                    throw new PreviewException(XlsxImportIssue.InvalidWorkbook);
                if (part == "..")
                {
                    // ".." may not climb above the package root, and "." is ignored.
                    if (parts.Count == 0)
                        throw new PreviewException(
                            XlsxImportIssue.InvalidWorkbook);
                    parts.RemoveAt(parts.Count - 1);
                }
                else if (part != ".") parts.Add(part);
            }
            return parts.Count == 0 ? throw new PreviewException(XlsxImportIssue.InvalidWorkbook)
                : string.Join('/', parts);
        }
    }
}
