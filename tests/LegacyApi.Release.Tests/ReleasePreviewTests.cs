/*
 * Builds a small release payload with its provenance, receipt and test log. It then runs the
 * preview command three times: on matching inputs, after one payload file changes, and with a
 * single argument. The receipt pins the SHA-256 of a manifest text and the host's architecture.
 * The first run therefore passes only when the command derives the same manifest from the payload
 * on this machine.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TorvoTia.LegacyApi.Release;

public class ReleasePreviewTests
{
    static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    [Fact]
    public void PreviewPrintsTheReviewAndRefusesAPayloadChangedAfterItsReceipt()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var payload = Directory.CreateDirectory(Path.Combine(root, "payload")).FullName;
        File.WriteAllText(Path.Combine(payload, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(payload, "bin"));
        File.WriteAllText(Path.Combine(payload, "bin", "b.dll"), "beta");
        // One line per file: lowercase hex digest, a space, then the payload-relative path with
        // forward slashes, each line ending in a newline. Any difference in this text changes the
        // digest held in the receipt.
        var manifest = $"{Sha("alpha"u8.ToArray())} a.txt\n{Sha("beta"u8.ToArray())} bin/b.dll\n";
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        File.WriteAllText(Path.Combine(root, "provenance.json"),
            """{"releaseVersion":"1.2.0","candidateCommit":"c1","previousCommit":"p0","previousFiles":3,"previousHistorical":true}""");
        File.WriteAllText(Path.Combine(root, "receipt.json"),
            $$"""{"releaseVersion":"1.2.0","architecture":"{{arch}}","manifestSha256":"{{Sha(Encoding.UTF8.GetBytes(manifest))}}","candidateCommit":"c1","candidateFiles":2,"previousCommit":"p0","previousFiles":3,"previousHistorical":true}""");
        File.WriteAllText(Path.Combine(root, "tests.log"), "passed");
        string[] args = [payload, Path.Combine(root, "provenance.json"), Path.Combine(root, "receipt.json"), Path.Combine(root, "tests.log")];

        var output = new StringWriter();
        Assert.Equal(0, PreviewReleaseCommand.Run(args, output, new StringWriter()));
        Assert.Contains("\"candidateFiles\": 2", output.ToString());
        Assert.Contains("Installation: NOT_RUN. Update: NOT_RUN. Rollback: NOT_RUN.", output.ToString());

        // Changing a.txt after the receipt was written changes its digest, so the same arguments
        // now give exit 1 with RECEIPT_MISMATCH.
        File.WriteAllText(Path.Combine(payload, "a.txt"), "alpha!");
        var errors = new StringWriter();
        Assert.Equal(1, PreviewReleaseCommand.Run(args, new StringWriter(), errors));
        Assert.Contains("RECEIPT_MISMATCH", errors.ToString());
        // A single argument is expected to be a usage error, exit 2.
        Assert.Equal(2, PreviewReleaseCommand.Run([payload], new StringWriter(), new StringWriter()));
    }
}
