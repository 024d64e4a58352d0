// Test data linked (<Compile Include>) into TorvoTia.LegacyApi.Tests (SpreadsheetReportTests) and
// LegacyApi.ReportWorkbook.Tests: a minimal XLSX package the spreadsheet engine also opens.
using System.IO.Compression;
using System.Text;

internal static class XlsxWorkbook
{
    /// <summary>
    /// A one-sheet workbook "Orders" with the given cells (reference, inner XML, optional type).
    /// </summary>
    public static byte[] Workbook(params (string Cell, string Xml, string? Type)[] cells)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var rows = cells.GroupBy(cell => int.Parse(cell.Cell[1..])).OrderBy(row => row.Key).Select(row =>
            $"<row r=\"{row.Key}\">" + string.Concat(row.Select(cell =>
                $"<c r=\"{cell.Cell}\"{(cell.Type is null ? "" : $" t=\"{cell.Type}\"")}>{cell.Xml}</c>")) + "</row>");
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Part(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            Part("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>""");
            Part("_rels/.rels", $"""<Relationships xmlns="{relationships}"><Relationship Id="rId1" Type="{office}/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
            Part("xl/workbook.xml", $"""<workbook xmlns="{main}" xmlns:r="{office}"><sheets><sheet name="Orders" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            Part("xl/_rels/workbook.xml.rels", $"""<Relationships xmlns="{relationships}"><Relationship Id="rId1" Type="{office}/worksheet" Target="worksheets/sheet1.xml"/></Relationships>""");
            Part("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{main}"><sheetData>{string.Concat(rows)}</sheetData></worksheet>""");
        }
        return stream.ToArray();
    }
}
