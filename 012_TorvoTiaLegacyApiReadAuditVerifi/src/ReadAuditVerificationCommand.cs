/*
 * Verifies a signed read-audit export from the command line and prints its manifest. The arguments
 * are the export path, the public key path and the expected export ID. The key and the export are
 * both opened through OpenLocalInput, and ReadAuditExportFormat.Verify checks the export against
 * the key. Exit code 2 means bad arguments, 1 means any failure, and 0 means success with the
 * manifest written to stdout as JSON.
 */
using TorvoTia.LegacyApi.Host;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.ReadAuditVerification;

internal static class ReadAuditVerificationCommand
{
    private const int MaxKeyBytes = 4096;

    internal static int Main(string[] args)
    {
        // The "D" format needs the hyphenated 36-character form, and an all-zero ID is refused as
        // a usage error.
        if (
            args is not { Length: 3 }
            || !Guid.TryParseExact(args[2], "D", out var expectedExportId)
            || expectedExportId == Guid.Empty
        )
        {
            Console.Error.WriteLine(
                "Usage: LegacyApi.ReadAuditVerification <export.jsonl> <public-key.der> <expected-export-id>"
            );
            return 2;
        }

        ReadAuditExportManifest manifest;
        try
        {
            // The buffer is one byte larger than the limit, so a too-long key can be detected: a
            // 4097-byte file fills it, keyBytes becomes 4097, and the check below throws.
            Span<byte> key = stackalloc byte[MaxKeyBytes + 1];
            int keyBytes;
            using (var inputKey = OpenLocalInput(args[1]))
            {
                // With throwOnEndOfStream false, a shorter file returns only the bytes it has
                // instead of throwing.
                keyBytes = inputKey.ReadAtLeast(key, key.Length, false);
            }

            if (keyBytes > MaxKeyBytes)
            {
                throw new InvalidDataException();
            }

            using var export = OpenLocalInput(args[0]);
            manifest = ReadAuditExportFormat.Verify(export, key[..keyBytes]);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or CryptographicException
        )
        {
            Console.Error.WriteLine("EXPORT_VERIFICATION_FAILED");
            return 1;
        }
        catch (Exception exception) when (
            exception is IOException
                or Win32Exception
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException
        )
        {
            Console.Error.WriteLine("EXPORT_INPUT_UNREADABLE");
            return 1;
        }

        // A validly signed export can still be the wrong one, so its ID must also match the
        // requested one.
        if (manifest.ExportId != expectedExportId)
        {
            Console.Error.WriteLine("EXPORT_ID_MISMATCH");
            return 1;
        }

        Console.WriteLine(
            JsonSerializer.Serialize(
                new
                {
                    ExportId = manifest.ExportId,
                    RecordCount = manifest.RecordCount,
                    Scope = manifest.Scope,
                    ChainHead = manifest.ChainHead,
                },
                ReadAuditSegments.RecordJson
            )
        );
        return 0;
    }

    private static FileStream OpenLocalInput(string path)
    {
        var parent = ReadAuditRetentionOptions.IsLocalDirectory(path)
            ? Path.GetDirectoryName(path)
            : null;
        // Paths rejected by IsLocalDirectory, or with no parent directory, surface as
        // EXPORT_INPUT_UNREADABLE.
        if (parent is null)
        {
            throw new IOException();
        }

        using var directory = ReadAuditDirectory.Open(parent);
        // The caller owns the returned stream and must dispose it.
        return directory.OpenSealedSegment(Path.GetFileName(path));
    }
}
