/*
 * Writes records into a bounded input region of one worksheet in an XLSX package, and checks
 * spreadsheet-engine output against expected formula results. Package opens the ZIP archive and
 * follows the package and workbook relationships to the workbook, its sheets and its styles,
 * reading each XML part under a size limit. Fill edits the chosen sheet's XML in memory through
 * FindCell, then writes a new archive that copies every other entry. The review methods locate
 * each expected formula cell with FindFormulas, whose output array lines up index for index with
 * the expectations. Malformed packages surface as InvalidDataException, XmlException or
 * IOException and become diagnostics.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Fills one retained-region XLSX import template and reviews the workbooks that a spreadsheet
/// engine recalculated from such a template. Everything outside the input region, formulas
/// included, is kept as the template holds it.
/// </summary>
public static partial class XlsxTemplateFill
{
    /// <summary>Exact first fill profile.</summary>
    public const string ProfileV1 = "xlsx-template-fill-v1";
    /// <summary>
    /// Largest row and column numbers a worksheet can address; column 16,384 is XFD. Region bounds
    /// and formula references outside these are refused.
    /// </summary>
    private const int MaxRows = 1_048_576;
    private const int MaxColumns = 16_384;
    /// <summary>
    /// Upper bound on ZIP entries that Package accepts before reading any part.
    /// </summary>
    private const int MaxEntries = 4_096;
    /// <summary>
    /// Character cap handed to the part reader for every XML part: 32 × 1024 × 1024 = 33,554,432
    /// characters.
    /// </summary>
    private const int MaxPartCharacters = 32 * 1024 * 1024;
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace OfficeRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Writes rows (keyed by field name) into the input region, one row per record from its first
    /// row on, one mapped column per attribute. A null value clears the cell. Temporal values need
    /// the cell (or its column) to carry a date, time or date-time format of the field's kind, and
    /// other values a cell without one, so the filled region reads back through XlsxImportPreview.
    /// A produced workbook always carries RecalculationRequired: its formulas still hold the
    /// template's cached results.
    /// </summary>
    public static XlsxTemplateFillResult Fill(
        byte[] template,
        XlsxTemplateFillRequest request,
        SavedFilterPublication publication,
        IReadOnlyList<LegacyRecord> rows)
    {
        // The request shape is checked before the template is opened: the exact profile, a
        // selection and a region, a valid sheet name, at least one column mapping, and a region
        // within 1..MaxRows by 1..MaxColumns whose first row and column do not come after the
        // last. A null request also fails here, with no sheet named in the diagnostic.
        if (request is not { Profile: ProfileV1, Selection: { } scope, InputRegion: { } region } || template is null || rows is null
            || !XlsxExport.IsSheetName(request.SheetName) || request.Columns.IsDefaultOrEmpty
            || region.FirstRow < 1 || region.FirstRow > region.LastRow || region.LastRow > MaxRows
            || region.FirstColumn < 1 || region.FirstColumn > region.LastColumn || region.LastColumn > MaxColumns)
            return Fail(new(XlsxTemplateIssue.InvalidRequest, request?.SheetName));
        // Zero rows pass when TotalRows is 0, and yield a workbook whose region is left untouched.
        if (scope.TotalRows != rows.Count)
            return Fail(new(XlsxTemplateIssue.RowCountMismatch, request.SheetName));
        // The region holds LastRow − FirstRow + 1 records: rows 2 to 11 hold 10, and 11 records
        // fail with row 2 + 11 − 1 = 12, the first row that does not fit.
        if (rows.Count > region.LastRow - region.FirstRow + 1)
            return Fail(new(XlsxTemplateIssue.RegionOverflow, request.SheetName, region.FirstRow + rows.Count - 1));
        // Published fields are bound for the selection's model context, revision and class; a
        // binding problem is passed on as PublicationIssue.
        if (XlsxImportPreview.BindPublishedFields(scope.ModelContext, scope.ModelRevision, scope.ClassId, publication, out var published) is { } bindingIssue)
            return Fail(new(XlsxTemplateIssue.InvalidPublication, request.SheetName, PublicationIssue: bindingIssue));
        // Mappings keep request order, which is also the order in which the cells of a row are
        // written.
        var columns = new List<(int Column, ClassField Field)>();
        foreach (var mapping in request.Columns)
        {
            // Each mapped column lies inside the region and each column and attribute is mapped once.
            if (mapping is null || mapping.Column < region.FirstColumn || mapping.Column > region.LastColumn
                || columns.Any(item => item.Column == mapping.Column || item.Field.AttributeId == mapping.AttributeId))
                return Fail(new(XlsxTemplateIssue.InvalidRequest, request.SheetName, null, mapping?.Column, mapping?.AttributeId));
            if (!published.TryGetValue(mapping.AttributeId, out var field))
                return Fail(new(XlsxTemplateIssue.InvalidPublication, request.SheetName, null, mapping.Column, mapping.AttributeId,
                    XlsxImportIssue.PublishedFieldNotFound));
            columns.Add((mapping.Column, field));
        }
        // The template size cap is shared with recalculation review and is checked only once the
        // request has passed.
        if (template.Length > XlsxRecalculationReview.MaxWorkbookBytes)
            return Fail(new(XlsxTemplateIssue.InvalidTemplate, request.SheetName));
        try
        {
            // The template array is wrapped read-only, so the caller's bytes are not changed. The
            // archive stays open until the new one is written, because the copy loop reads its
            // entries.
            using var source = new ZipArchive(new MemoryStream(template, writable: false), ZipArchiveMode.Read);
            var package = new Package(source);
            // Sheet names match case-insensitively and must match exactly one sheet; none or two
            // matches throw and end as InvalidTemplate.
            var sheet = package.Sheets.Where(item => item.Name.Equals(request.SheetName, StringComparison.OrdinalIgnoreCase))
                .Take(2).ToArray() is [var single] ? single : throw new InvalidDataException("Sheet not found.");
            var document = package.ReadDocument(sheet.Path, Spreadsheet + "worksheet");
            // ReadDocument has already checked that the root is a worksheet; a worksheet with no
            // sheetData, or with several, is refused.
            var data = document.Root!.Elements(Spreadsheet + "sheetData").Take(2).ToArray() is [var only]
                ? only : throw new InvalidDataException("Worksheet without one sheetData.");
            // Column ranges are read once and used whenever a cell has no style of its own.
            var columnStyles = document.Root.Elements(Spreadsheet + "cols").Elements(Spreadsheet + "col").ToArray();
            for (var index = 0; index < rows.Count; index++)
            {
                var rowNumber = region.FirstRow + index;
                // Record i goes to row FirstRow + i. A null record or a null Values map stops the
                // fill at that row.
                if (rows[index]?.Values is not { } values)
                    return Fail(new(XlsxTemplateIssue.InvalidValue, sheet.Name, rowNumber, ValueIssue: XlsxExportIssue.InvalidRow));
                foreach (var (column, field) in columns)
                {
                    XlsxExport.EncodedCell? encoded = null;
                    // Values are looked up by field name, while columns are mapped by attribute
                    // id; a missing key is MissingValue.
                    var issue = values.TryGetValue(field.Name, out var value)
                        ? XlsxExport.EncodeTemplateValue(field, value, out encoded) : XlsxExportIssue.MissingValue;
                    if (issue is not null)
                        return Fail(new(XlsxTemplateIssue.InvalidValue, sheet.Name, rowNumber, column, field.AttributeId, ValueIssue: issue));
                    // With create set, FindCell always returns a cell, inserting the row and the
                    // cell in order when they are absent.
                    var cell = FindCell(data, rowNumber, column, create: true)!;
                    // The cell's own s wins over the column's style; with neither, the cell is
                    // unstyled.
                    var style = (string?)cell.Attribute("s") ?? StyleOfColumn(columnStyles, column);
                    // Style indexes are unsigned decimals into package.Formats. A non-numeric or
                    // out-of-range index throws and ends as InvalidTemplate; when the workbook has
                    // no styles, Formats is empty and any styled cell fails here.
                    var format = style is null ? null : int.TryParse(style, NumberStyles.None, CultureInfo.InvariantCulture, out var styleIndex)
                        && styleIndex < package.Formats.Length ? package.Formats[styleIndex] : throw new InvalidDataException("Unknown style.");
                    var temporal = field.Type is LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime;
                    // A temporal field needs the style's kind to equal its own type, so a Date
                    // field in a DateTime-formatted cell fails; any other field needs a style with
                    // no temporal kind.
                    if (format != (temporal ? field.Type : null))
                        return Fail(new(XlsxTemplateIssue.CellFormatMismatch, sheet.Name, rowNumber, column, field.AttributeId));
                    // Old content and type are removed, a formula included, so the region holds
                    // only written values. The style is then set on the cell itself, which turns a
                    // column-inherited style into an explicit s.
                    cell.RemoveNodes();
                    cell.Attribute("t")?.Remove();
                    if (style is not null) cell.SetAttributeValue("s", style);
                    // Without an encoded value the cell keeps only its r and s.
                    if (encoded is not { } written) continue;
                    cell.SetAttributeValue("t", written.Type);
                    // Inline strings go into is/t with xml:space set to preserve, so leading and
                    // trailing spaces survive; every other type writes its text as v.
                    cell.Add(written.Type == "inlineStr"
                        ? new XElement(Spreadsheet + "is", new XElement(Spreadsheet + "t",
                            new XAttribute(XNamespace.Xml + "space", "preserve"), XlsxExport.EscapeText(written.Value)))
                        : new XElement(Spreadsheet + "v", written.Value));
                }
            }
            // The output is built only after every row has been written, so a failure above leaves
            // no partial workbook.
            using var output = new MemoryStream();
            using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Every other part is copied unchanged, in its original order.
                foreach (var entry in source.Entries)
                {
                    // Entries are recompressed at Optimal level, so the archive bytes can differ
                    // from the template even where content is identical.
                    var copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    using var destination = copy.Open();
                    // Only the filled sheet is replaced. It is saved without added indentation, so
                    // the whitespace kept on load is written back as it was.
                    if (entry.FullName == sheet.Path)
                        document.Save(destination, SaveOptions.DisableFormatting);
                    else
                    {
                        using var content = entry.Open();
                        content.CopyTo(destination);
                    }
                }
            }
            // Success still carries a diagnostic, RecalculationRequired, naming the sheet.
            return new(output.ToArray(), new(XlsxTemplateIssue.RecalculationRequired, sheet.Name));
        }
        catch (Exception error) when (error is InvalidDataException or XmlException or IOException)
        {
            // Only malformed-package exceptions are converted; any other exception reaches the
            // caller.
            return Fail(new(XlsxTemplateIssue.InvalidTemplate, request.SheetName));
        }
    }

    /// <summary>
    /// A trusted input qualifies for recalculation when it is a readable package and every
    /// expected formula names a distinct existing cell that holds a formula.
    /// </summary>
    internal static XlsxRecalculationDiagnostic? ValidateCalculationWorkbook(
        byte[] workbook,
        ImmutableArray<XlsxFormulaExpectation> expectedFormulas)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(workbook, writable: false), ZipArchiveMode.Read);
            // Null means every expected formula was found; the located cells are not needed here.
            return FindFormulas(new Package(archive), expectedFormulas, out _);
        }
        catch (Exception error) when (error is InvalidDataException or XmlException or IOException)
        {
            return new(XlsxRecalculationIssue.InvalidWorkbook);
        }
    }

    /// <summary>
    /// Compares the engine's output with its trusted input: the same sheets in the same order, and
    /// at every expected cell the same formula, whose cached result now equals the expected value.
    /// Numbers compare by value ("7.50" equals "7.5"), everything else exactly.
    /// </summary>
    internal static RecalculationComparison ReviewRecalculationWorkbooks(
        byte[] input,
        byte[] output,
        ImmutableArray<XlsxFormulaExpectation> expectedFormulas)
    {
        try
        {
            using var inputArchive = new ZipArchive(new MemoryStream(input, writable: false), ZipArchiveMode.Read);
            using var outputArchive = new ZipArchive(new MemoryStream(output, writable: false), ZipArchiveMode.Read);
            var before = new Package(inputArchive);
            // The input is checked first, and its cells become the trusted formulas the output is
            // compared with.
            if (FindFormulas(before, expectedFormulas, out var trusted) is { } inputIssue)
                return Failed(inputIssue);
            var after = new Package(outputArchive);
            // Sheet names and their order must match under ordinal, case-sensitive comparison,
            // even though formula lookups ignore case.
            var sheets = after.Sheets.Select(sheet => sheet.Name).ToImmutableArray();
            if (!sheets.SequenceEqual(before.Sheets.Select(sheet => sheet.Name), StringComparer.Ordinal))
                return Failed(new(XlsxRecalculationIssue.SheetsChanged));
            // recalculated and trusted are aligned by index with expectedFormulas, so index i
            // refers to the same expectation in both.
            if (FindFormulas(after, expectedFormulas, out var recalculated) is { } outputIssue)
                return Failed(outputIssue);
            // Counts formula cells on every sheet of the output, not just the expected ones; each
            // sheet part is parsed again for this.
            var formulaCount = after.Sheets.Sum(sheet => after.ReadDocument(sheet.Path, Spreadsheet + "worksheet").Root!
                .Elements(Spreadsheet + "sheetData").Elements(Spreadsheet + "row").Elements(Spreadsheet + "c")
                .Count(cell => cell.Element(Spreadsheet + "f") is not null));
            var checkedFormulas = ImmutableArray.CreateBuilder<XlsxReviewedFormula>(expectedFormulas.Length);
            for (var index = 0; index < expectedFormulas.Length; index++)
            {
                var expected = expectedFormulas[index];
                // A shared-formula follower compares by its group id, so it keeps matching as long
                // as it stays in the same group.
                var formula = Formula(recalculated[index]);
                if (formula != Formula(trusted[index]))
                    return Failed(new(XlsxRecalculationIssue.FormulaChanged, expected.SheetName, expected.Cell));
                // The cached value is read with the output's date system and formats. A read
                // failure, a value Canonical cannot render, or a difference after canonicalizing
                // all count as ValueMismatch; an expected Boolean true matches only the text true.
                if (XlsxImportPreview.ReadRecalculationValue(recalculated[index], expected.Type, after.Date1904, after.Formats, out var cached) is not null
                    || Canonical(expected.Type, cached) is not { } actual || actual != Canonical(expected.Type, expected.Value))
                    return Failed(new(XlsxRecalculationIssue.ValueMismatch, expected.SheetName, expected.Cell));
                checkedFormulas.Add(new(expected.SheetName, expected.Cell, formula, expected.Type, expected.Value, cached));
            }
            return new(null, sheets, formulaCount, checkedFormulas.MoveToImmutable());
        }
        catch (Exception error) when (error is InvalidDataException or XmlException or IOException)
        {
            return Failed(new(XlsxRecalculationIssue.InvalidWorkbook));
        }
        // A failed comparison carries no sheets, a formula count of zero and no checked formulas.
        static RecalculationComparison Failed(XlsxRecalculationDiagnostic diagnostic) => new(diagnostic, [], 0, []);
    }

    /// <summary>Outcome of ReviewRecalculationWorkbooks: a diagnostic, or what was reviewed.</summary>
    internal sealed record RecalculationComparison(
        XlsxRecalculationDiagnostic? Diagnostic,
        ImmutableArray<string> Sheets,
        int FormulaCount,
        ImmutableArray<XlsxReviewedFormula> Checked);

    /// <summary>
    /// Locates each expected formula cell in order and stops at the first bad expectation. On a
    /// null return every cells[i] is set; on failure the later slots stay null.
    /// </summary>
    private static XlsxRecalculationDiagnostic? FindFormulas(
        Package package,
        ImmutableArray<XlsxFormulaExpectation> expectedFormulas,
        out XElement[] cells)
    {
        cells = new XElement[expectedFormulas.Length];
        // Duplicate detection upper-cases the sheet name to match the case-insensitive sheet
        // lookup, so B2 on Sheet1 and B2 on SHEET1 are the same cell.
        var seen = new HashSet<(string, int, int)>();
        // Caches each sheet's sheetData by part path, so a sheet named by many expectations is
        // parsed once per call.
        var documents = new Dictionary<string, XElement>(StringComparer.Ordinal);
        for (var index = 0; index < expectedFormulas.Length; index++)
        {
            var expected = expectedFormulas[index];
            // References must be upper-case A1 style with no $ and no sheet prefix: B12 gives
            // column 2 and row 12, while b12 or $B$12 fails and yields InvalidRequest.
            var match = expected?.Cell is { } reference ? CellReference().Match(reference) : Match.Empty;
            var row = match.Success ? ParseNumber(match.Groups[2].Value) : -1;
            var column = match.Success ? XlsxImportPreview.ParseRangeColumn(match.Groups[1].ValueSpan) : -1;
            // A failed match leaves row and column at −1, which the range check rejects together
            // with a null expectation.
            if (expected is null || row is < 1 or > MaxRows || column is < 1 or > MaxColumns
                || !seen.Add((expected.SheetName?.ToUpperInvariant() ?? "", row, column)))
                return new(XlsxRecalculationIssue.InvalidRequest, expected?.SheetName, expected?.Cell);
            if (package.Sheets.Where(sheet => sheet.Name.Equals(expected.SheetName, StringComparison.OrdinalIgnoreCase))
                .Take(2).ToArray() is not [var sheet])
                return new(XlsxRecalculationIssue.SheetNotFound, expected.SheetName, expected.Cell);
            if (!documents.TryGetValue(sheet.Path, out var data))
                documents.Add(sheet.Path, data = package.ReadDocument(sheet.Path, Spreadsheet + "worksheet").Root!
                    .Elements(Spreadsheet + "sheetData").Take(2).ToArray() is [var only]
                        ? only : throw new InvalidDataException("Worksheet without one sheetData."));
            // Lookup never creates anything; a missing cell, or one without an f element, is
            // FormulaNotFound.
            if (FindCell(data, row, column, create: false) is not { } cell || cell.Element(Spreadsheet + "f") is null)
                return new(XlsxRecalculationIssue.FormulaNotFound, expected.SheetName, expected.Cell);
            cells[index] = cell;
        }
        return null;
    }

    /// <summary>The formula text without surrounding whitespace; a shared formula also keeps its group.</summary>
    private static string Formula(XElement cell)
    {
        var formula = cell.Element(Spreadsheet + "f")!;
        // A shared-formula follower has an empty f with t set to shared, so it reduces to shared
        // plus its si group, for example shared:0. The group's master cell has text and compares
        // by that text.
        return (string?)formula.Attribute("t") == "shared" && formula.Value.Length == 0
            ? "shared:" + (string?)formula.Attribute("si") : formula.Value.Trim();
    }

    /// <summary>
    /// Renders a value as comparable text, trying string, then integer, then Boolean; when none of
    /// these is present the result is null.
    /// </summary>
    private static string? Canonical(LegacyFieldType type, LegacyValue value)
    {
        var text = value.GetString() ?? value.GetInteger()?.ToString(CultureInfo.InvariantCulture)
            ?? (value.GetBoolean() is { } flag ? (flag ? "true" : "false") : null);
        // Integer, Decimal and Reference values pass through RecalculationNumber so that numeric
        // spellings compare by value; other types compare as written.
        return text is not null && type is LegacyFieldType.Integer or LegacyFieldType.Decimal or LegacyFieldType.Reference
            ? XlsxImportPreview.RecalculationNumber(text) : text;
    }

    /// <summary>
    /// Finds the cell at a row and column, reading an absent r as the next row or column. With
    /// create, a missing row or cell is inserted in order.
    /// </summary>
    private static XElement? FindCell(XElement data, int rowNumber, int column, bool create)
    {
        XElement? row = null;
        var previous = 0;
        // Rows without r take the number after the previous row: r=2, no r, r=5 read as 2, 3, 5.
        // ToArray lets a row be inserted during the loop.
        foreach (var candidate in data.Elements(Spreadsheet + "row").ToArray())
        {
            var number = (string?)candidate.Attribute("r") is { } text ? ParseNumber(text) : previous + 1;
            // Numbers must strictly rise. An unparsable r gives −1, so it also fails as out of
            // order.
            if (number <= previous) throw new InvalidDataException("Rows out of order.");
            previous = number;
            if (number == rowNumber) { row = candidate; break; }
            if (number > rowNumber)
            {
                if (!create) return null;
                // The first row past the target marks the insertion point, which keeps rows in
                // ascending order.
                candidate.AddBeforeSelf(row = new XElement(Spreadsheet + "row", new XAttribute("r", rowNumber)));
                break;
            }
        }
        if (row is null)
        {
            if (!create) return null;
            // No later row exists, so the new row goes at the end.
            data.Add(row = new XElement(Spreadsheet + "row", new XAttribute("r", rowNumber)));
        }
        // The row always ends with an explicit r, even when create is false; the value equals the
        // number it was read as.
        row.SetAttributeValue("r", rowNumber);
        // Reference used for inserted cells; column 3 in row 7 gives C7.
        var reference = XlsxExport.ColumnLetters(column) + rowNumber.ToString(CultureInfo.InvariantCulture);
        previous = 0;
        foreach (var candidate in row.Elements(Spreadsheet + "c").ToArray())
        {
            // A cell's r must be a valid reference on this same row. A reference to another row,
            // or any unreadable r, throws, while a missing r means the next column.
            var number = (string?)candidate.Attribute("r") is { } text
                && CellReference().Match(text) is { Success: true } match && ParseNumber(match.Groups[2].Value) == rowNumber
                ? XlsxImportPreview.ParseRangeColumn(match.Groups[1].ValueSpan)
                : candidate.Attribute("r") is null ? previous + 1 : throw new InvalidDataException("Invalid cell reference.");
            // Cells must strictly rise in column order, as rows do.
            if (number <= previous) throw new InvalidDataException("Cells out of order.");
            previous = number;
            if (number == column) return candidate;
            if (number > column)
            {
                if (!create) return null;
                // Inserted before the first later cell, so cells stay in column order.
                var inserted = new XElement(Spreadsheet + "c", new XAttribute("r", reference));
                candidate.AddBeforeSelf(inserted);
                return inserted;
            }
        }
        // Past every existing cell: report absence, or append.
        if (!create) return null;
        var appended = new XElement(Spreadsheet + "c", new XAttribute("r", reference));
        row.Add(appended);
        return appended;
    }

    /// <summary>
    /// Uses the first col range whose min and max enclose the column. A missing max parses as −1
    /// and matches nothing; the result is that range's style attribute, or null.
    /// </summary>
    private static string? StyleOfColumn(XElement[] columns, int column) =>
        columns.FirstOrDefault(item => ParseNumber((string?)item.Attribute("min") ?? "") <= column
            && column <= ParseNumber((string?)item.Attribute("max") ?? ""))?.Attribute("style")?.Value;

    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and separators all give −1, as with
    /// "+3" or " 3".
    /// </summary>
    private static int ParseNumber(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : -1;

    /// <summary>
    /// Failure results carry no workbook bytes.
    /// </summary>
    private static XlsxTemplateFillResult Fail(XlsxTemplateDiagnostic diagnostic) => new(null, diagnostic);

    /// <summary>
    /// One to three upper-case column letters, then a row of one to seven digits with no leading
    /// zero; \A and \z anchor the whole string, so a trailing newline also fails.
    /// </summary>
    [GeneratedRegex(@"\A([A-Z]{1,3})([1-9][0-9]{0,6})\z", RegexOptions.CultureInvariant)]
    private static partial Regex CellReference();

    /// <summary>
    /// The parts of one workbook package that filling and review read: its sheets in workbook
    /// order, its date system and the temporal kind of each cell style. External targets, DTDs
    /// and parts outside the package are refused.
    /// </summary>
    private sealed class Package
    {
        /// <summary>
        /// Entries are keyed by exact full name, so part lookups are ordinal and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);

        public Package(ZipArchive archive)
        {
            // The entry count is checked before anything is read, and a name that appears twice in
            // the archive is refused instead of picking one copy.
            if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("Too many entries.");
            foreach (var entry in archive.Entries)
                if (!entries.TryAdd(entry.FullName, entry)) throw new InvalidDataException("Duplicate entry.");
            // Starts from the root relationships part, whose single officeDocument relationship
            // names the workbook, resolved against the package root.
            var workbookPath = Target(ReadDocument("_rels/.rels", PackageRelationships + "Relationships").Root!, "", "officeDocument", null)
                ?? throw new InvalidDataException("No workbook.");
            var workbook = ReadDocument(workbookPath, Spreadsheet + "workbook").Root!;
            // The workbook's relationships sit in a _rels folder beside it: xl/workbook.xml gives
            // xl/_rels/workbook.xml.rels.
            var separator = workbookPath.LastIndexOf('/') + 1;
            var links = ReadDocument(workbookPath[..separator] + "_rels/" + workbookPath[separator..] + ".rels",
                PackageRelationships + "Relationships").Root!;
            // Sheets keep workbook order; each name is decoded, and each r:id must resolve to
            // exactly one worksheet relationship.
            Sheets = [.. workbook.Elements(Spreadsheet + "sheets").Elements(Spreadsheet + "sheet").Select(sheet =>
                (XlsxImportPreview.DecodeText((string?)sheet.Attribute("name") ?? throw new InvalidDataException("Unnamed sheet.")),
                    Target(links, workbookPath, "worksheet", (string?)sheet.Attribute(OfficeRelationships + "id"))
                        ?? throw new InvalidDataException("Sheet without part.")))];
            // date1904 is on only for the values 1 or true.
            Date1904 = (string?)workbook.Element(Spreadsheet + "workbookPr")?.Attribute("date1904") is "1" or "true";
            var styles = Target(links, workbookPath, "styles", null);
            // A workbook without a styles relationship gets no formats, so no style index is valid
            // for it.
            Formats = styles is null ? [] : ReadFormats(ReadDocument(styles, Spreadsheet + "styleSheet").Root!);
        }

        public (string Name, string Path)[] Sheets { get; }
        public bool Date1904 { get; }
        public LegacyFieldType?[] Formats { get; }

        public XDocument ReadDocument(string path, XName rootName)
        {
            // Paths are looked up exactly as given; relationship targets reach this form through
            // Target.
            if (!entries.TryGetValue(path, out var entry)) throw new InvalidDataException("Missing part " + path + ".");
            using var stream = entry.Open();
            using var reader = XlsxImportPreview.CreatePartReader(stream, MaxPartCharacters);
            // Whitespace is kept so that text saved back keeps its spacing.
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            // The root must carry the expected qualified name; a worksheet part must start with
            // worksheet in the main namespace.
            return document.Root?.Name == rootName ? document : throw new InvalidDataException("Unexpected part " + path + ".");
        }

        private static LegacyFieldType?[] ReadFormats(XElement styles)
        {
            // The preview's exception becomes InvalidDataException, so the callers' exception
            // filters treat bad styles like any other malformed part.
            try { return XlsxImportPreview.ReadFormats(styles); }
            catch (XlsxImportPreview.PreviewException) { throw new InvalidDataException("Invalid styles."); }
        }

        /// <summary>
        /// The one internal part a relationship of this type (and id, when given) targets, resolved
        /// against the source part's folder; null when there is none.
        /// </summary>
        private static string? Target(XElement links, string source, string type, string? id)
        {
            // Relationship types are full URIs built from the office relationships namespace plus
            // the type, ending for example in /worksheet.
            var matches = links.Elements(PackageRelationships + "Relationship")
                .Where(link => (string?)link.Attribute("Type") == OfficeRelationships.NamespaceName + "/" + type
                    && (id is null || (string?)link.Attribute("Id") == id)).Take(2).ToArray();
            if (matches.Length == 0) return null;
            // More than one match, a non-Internal target mode, an empty target, or one containing
            // \ : ? # or % is refused, which keeps absolute URIs, drive paths and escaped names
            // out.
            if (matches is not [var link] || (string?)link.Attribute("TargetMode") is { } mode && mode != "Internal"
                || (string?)link.Attribute("Target") is not { Length: > 0 } target || target.IndexOfAny(['\\', ':', '?', '#', '%']) >= 0)
                throw new InvalidDataException("Invalid relationship.");
            // Absolute targets resolve from the package root and relative ones from the source's
            // folder: source xl/workbook.xml with target worksheets/sheet1.xml gives
            // xl/worksheets/sheet1.xml.
            var parts = target[0] == '/' ? [] : source.Split('/')[..^1].ToList();
            foreach (var part in target.TrimStart('/').Split('/'))
            {
                // A .. segment climbs one folder and may not climb above the root: from
                // xl/workbook.xml, ../docProps/app.xml gives docProps/app.xml, while ../../x
                // throws.
                if (part == "..")
                {
                    if (parts.Count == 0) throw new InvalidDataException("Target outside the package.");
                    parts.RemoveAt(parts.Count - 1);
                }
                else if (part is { Length: > 0 } and not ".") parts.Add(part);
            }
            // Empty and . segments were dropped, so the joined path never begins with a slash.
            return string.Join('/', parts);
        }
    }
}
