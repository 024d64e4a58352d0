// Test helper linked (<Compile Include>) into TorvoTia.LegacyApi.Tests: reads one part of an Open
// XML package (a .docx or .xlsx) as text.
using System.IO.Compression;

internal static class PackageParts
{
    public static string ReadPart(byte[] package, string part = "xl/worksheets/sheet1.xml")
    {
        using var zip = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(zip.GetEntry(part)!.Open());
        return reader.ReadToEnd();
    }
}
