// Test data linked (<Compile Include>) into TorvoTia.LegacyApi.Tests (WordTests) and
// LegacyApi.DocumentPreview.Tests: one Word template with every substitution site.
using System.IO.Compression;
using System.Text;

internal static class WordTemplate
{
    /// <summary>The template's own picture (PNG signature and four bytes).</summary>
    public static readonly byte[] TemplatePng = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    /// <summary>
    /// A letter with a bookmark, a text content control, a MERGEFIELD, a picture content control
    /// and a table whose tagged row is the prototype for detail rows.
    /// </summary>
    public static byte[] BuildDocx()
    {
        const string body = """
            <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"
              xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"
              xmlns:wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"
              xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main"
              xmlns:pic="http://schemas.openxmlformats.org/drawingml/2006/picture"><w:body>
            <w:p><w:r><w:t xml:space="preserve">Customer: </w:t></w:r><w:bookmarkStart w:id="0" w:name="CustomerName"/><w:r><w:t>name</w:t></w:r><w:bookmarkEnd w:id="0"/></w:p>
            <w:p><w:r><w:t xml:space="preserve">Order: </w:t></w:r><w:sdt><w:sdtPr><w:tag w:val="OrderNo"/><w:text/></w:sdtPr><w:sdtContent><w:r><w:t>number</w:t></w:r></w:sdtContent></w:sdt></w:p>
            <w:p><w:r><w:t xml:space="preserve">Total: </w:t></w:r><w:fldSimple w:instr=" MERGEFIELD Total \* MERGEFORMAT "><w:r><w:t>«Total»</w:t></w:r></w:fldSimple></w:p>
            <w:sdt><w:sdtPr><w:tag w:val="Logo"/><w:picture/></w:sdtPr><w:sdtContent><w:p><w:r><w:drawing><wp:inline>
            <wp:extent cx="952500" cy="952500"/><wp:docPr id="1" name="Logo"/><a:graphic><a:graphicData uri="http://schemas.openxmlformats.org/drawingml/2006/picture">
            <pic:pic><pic:nvPicPr><pic:cNvPr id="1" name="logo.png"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed="rIdLogo"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr/></pic:pic>
            </a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p></w:sdtContent></w:sdt>
            <w:tbl><w:tblPr/><w:tblGrid><w:gridCol/><w:gridCol/></w:tblGrid>
            <w:tr><w:tc><w:p><w:r><w:t>Product</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Qty</w:t></w:r></w:p></w:tc></w:tr>
            <w:sdt><w:sdtPr><w:tag w:val="LineRow"/></w:sdtPr><w:sdtContent><w:tr>
            <w:tc><w:p><w:sdt><w:sdtPr><w:tag w:val="Product"/><w:text/></w:sdtPr><w:sdtContent><w:r><w:t>p</w:t></w:r></w:sdtContent></w:sdt></w:p></w:tc>
            <w:tc><w:p><w:sdt><w:sdtPr><w:tag w:val="Qty"/><w:text/></w:sdtPr><w:sdtContent><w:r><w:t>q</w:t></w:r></w:sdtContent></w:sdt></w:p></w:tc>
            </w:tr></w:sdtContent></w:sdt></w:tbl><w:p/></w:body></w:document>
            """;
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(bytes);
            }
            Add("[Content_Types].xml", Encoding.UTF8.GetBytes("""
                <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
                <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
                <Default Extension="xml" ContentType="application/xml"/><Default Extension="png" ContentType="image/png"/>
                <Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>
                """));
            Add("_rels/.rels", Encoding.UTF8.GetBytes("""
                <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                <Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>
                """));
            Add("word/_rels/document.xml.rels", Encoding.UTF8.GetBytes("""
                <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                <Relationship Id="rIdLogo" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/image" Target="media/image1.png"/></Relationships>
                """));
            Add("word/document.xml", Encoding.UTF8.GetBytes(body));
            Add("word/media/image1.png", TemplatePng);
        }
        return stream.ToArray();
    }
}
