using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// export-read-audit &lt;output-directory&gt; &lt;p256-private-key&gt; [segment-name ...] [--key=value ...]:
/// builds the Host with its configuration (appsettings.json, environment, the --key=value
/// arguments), captures the named sealed segments of the retention directory (all of them when
/// none is named), writes the signed package to the output directory and prints the receipt.
/// The key file is PEM or PKCS#8 DER.
/// </summary>
internal static class ReadAuditExportCommand
{
    private const string SegmentPrefix = "legacyapi-read-v1-";

    internal static int Run(string[] args)
    {
        var configuration = args.Where(arg => arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
        var positional = args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
        if (positional.Length < 2)
        {
            Console.Error.WriteLine(
                "Usage: LegacyApi.Host export-read-audit <output-directory> <p256-private-key> [segment-name ...] [--key=value ...]");
            return 2;
        }

        // Logs go to standard error, so standard output carries the receipt alone.
        using var app = ApiHost.Create(configuration, builder =>
            builder.Services.Configure<Microsoft.Extensions.Logging.Console.ConsoleLoggerOptions>(
                options => options.LogToStandardErrorThreshold = LogLevel.Trace));
        if (app.Services.GetService<ReadAuditExport>() is not { } export
            || ReadAuditRetentionOptions.Read(app.Configuration) is not { } retention)
        {
            Console.Error.WriteLine($"{ReadAuditRetentionOptions.Section} is not enabled.");
            return 1;
        }

        try
        {
            using var signer = ECDsa.Create();
            var key = File.ReadAllBytes(positional[1]);
            if (key.AsSpan().StartsWith("-----"u8))
                signer.ImportFromPem(System.Text.Encoding.ASCII.GetString(key));
            else
                signer.ImportPkcs8PrivateKey(key, out _);
            var segments = positional.Length > 2
                ? positional[2..]
                : ReadAuditSegmentNames(retention);
            var snapshot = export.CaptureSnapshot(segments);
            var receipt = export.Export(snapshot, positional[0], signer);
            Console.WriteLine(JsonSerializer.Serialize(receipt, ReadAuditSegments.RecordJson));
            return 0;
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or CryptographicException or UnauthorizedAccessException or ArgumentException
            or System.ComponentModel.Win32Exception)
        {
            Console.Error.WriteLine($"EXPORT_FAILED: {error.Message}");
            return 1;
        }
    }

    private static string[] ReadAuditSegmentNames(ReadAuditRetentionOptions retention)
    {
        using var directory = ReadAuditDirectory.Open(retention.Directory);
        return directory.Names()
            .Where(name => name.StartsWith(SegmentPrefix, StringComparison.Ordinal))
            .ToArray();
    }
}
