/*
 * Checks the read-audit verification command against a package made by the host's own export path.
 * Export writes two entries into a segment directory and snapshots those segment files. It then
 * signs the export with a fresh P-256 key and saves the public key as DER. Run invokes Main with
 * package path, key path and expected export id, capturing what Main writes to the console. Tests
 * read the exit code and the single diagnostic code printed on refusal.
 */
using System.Security.Cryptography;
using TorvoTia.LegacyApi.Host;
using TorvoTia.LegacyApi.ReadAuditVerification;

namespace LegacyApi.ReadAuditVerification.Tests;

public sealed class ReadAuditVerificationTests
{
    /// <summary>
    /// Writes one sealed segment and exports it with the Host's ReadAuditExport; returns the
    /// package path, the public key file and the export id.
    /// </summary>
    private static (string Package, string PublicKey, Guid ExportId) Export()
    {
        var directory = Directory.CreateTempSubdirectory("legacyapi-aud-").FullName;
        var output = Directory.CreateTempSubdirectory("legacyapi-aud-out-").FullName;
        var segments = new ReadAuditSegments(new ReadAuditRetentionOptions(directory, TimeSpan.FromDays(30)), TimeProvider.System);
        segments.Write(
        [
            new ReadAuditEntry(DateTimeOffset.UtcNow, "getClassTree", "demo", null, null, "1.0.0", 12, "w1", "r1", 200, "success", null, null),
            new ReadAuditEntry(DateTimeOffset.UtcNow, "getLiveness", null, null, null, "1.0.0", null, null, null, 200, "success", null, null),
        ]);
        var export = new ReadAuditExport(segments, TimeProvider.System,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<ReadAuditLog>.Instance);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The snapshot is taken before the public key file lands in the same directory, so it
        // lists only segment files.
        var snapshot = export.CaptureSnapshot(Directory.GetFiles(directory).Select(Path.GetFileName).ToArray()!);
        var receipt = export.Export(snapshot, output, key);
        var publicKey = Path.Combine(directory, "public-key.der");
        // The verifying key is saved in SubjectPublicKeyInfo DER form, the file the command is
        // given as its second argument.
        File.WriteAllBytes(publicKey, key.ExportSubjectPublicKeyInfo());
        return (Path.Combine(output, receipt.PackageName), publicKey, receipt.Manifest.ExportId);
    }

    private static (int Exit, string Out, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // Main writes to the process console, so both streams are swapped and then restored in
        // finally, even if Main throws.
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (ReadAuditVerificationCommand.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }

    [Fact] // CLI-AUD
    public void Verifies_a_signed_export_and_prints_its_manifest()
    {
        var (package, publicKey, exportId) = Export();
        var (exit, output, _) = Run(package, publicKey, exportId.ToString());
        Assert.Equal(0, exit);
        Assert.Contains($"\"exportId\":\"{exportId}\"", output);
        // recordCount 2 matches the two entries written in Export.
        Assert.Contains("\"recordCount\":2", output);
    }

    [Fact]
    public void Refuses_a_changed_byte_a_wrong_id_and_a_relative_path()
    {
        var (package, publicKey, exportId) = Export();
        // The wrong-id run and the bare-file-name run come first because they need the package
        // intact; the byte change below alters the package for good.
        Assert.Equal((1, "EXPORT_ID_MISMATCH"), Outcome(Run(package, publicKey, Guid.NewGuid().ToString())));
        Assert.Equal((1, "EXPORT_INPUT_UNREADABLE"), Outcome(Run(Path.GetFileName(package), publicKey, exportId.ToString())));
        var bytes = File.ReadAllBytes(package);
        // A digit inside the first record's timestamp.
        bytes[10] = (byte)(bytes[10] == (byte)'1' ? '2' : '1');
        File.WriteAllBytes(package, bytes);
        Assert.Equal((1, "EXPORT_VERIFICATION_FAILED"), Outcome(Run(package, publicKey, exportId.ToString())));

        // Trimming drops the trailing line break, so each refusal must print just its code.
        static (int, string) Outcome((int Exit, string Out, string Error) run) => (run.Exit, run.Error.Trim());
    }
}
