/*
 * Reads and writes a directory review snapshot as strict UTF-8 JSON. Open vets the path through
 * LocalPath, reads the whole file under a size cap, hashes the raw bytes with SHA-256, compares
 * any expected digest, then deserializes an Envelope with strict options and passes the snapshot
 * and pin to AdminDirectoryView.Open. Encode runs the same view check first, then writes the
 * envelope by hand with sorted rows through Append, which enforces MaxFileBytes. Handled failures
 * come back as a result with null value and a diagnostic rather than as exceptions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>
/// Exact file codec for the immutable directory review snapshot. Bytes are
/// strict UTF-8 JSON with ordinal sorted rows in the fixed order entries
/// followed by memberships.
/// </summary>
public static class AdminDirectorySnapshotFile
{
    public const int FormatVersion = 1;
    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 bytes, the cap both for files read by Open and for bytes
    /// produced by Encode.
    /// </summary>
    public const int MaxFileBytes = 16 << 20;
    public const int MaxJsonDepth = 12;

    /// <summary>
    /// No BOM on output, and invalid byte sequences throw instead of becoming replacement
    /// characters; Open relies on the throwing behavior.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// With these settings, unknown members, repeated members, missing constructor parameters,
    /// nulls in non-nullable members and nesting beyond 12 levels all raise JsonException.
    /// </summary>
    static readonly JsonSerializerOptions Format = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = MaxJsonDepth,
        Converters = { new DirectoryKindConverter() }
    };


    /// <summary>
    /// Opens one finalized local snapshot only when the optional expected digest
    /// and the pin both match.
    /// </summary>
    public static AdminDirectoryFileOpen Open(string path, AdminDirectoryPin expected, string expectedDigest = null)
    {
        // A SHA-256 digest in hex is exactly 64 characters; either letter case is accepted because
        // the later comparison ignores case.
        if (expectedDigest != null &&
            (expectedDigest.Length != 64 || !expectedDigest.All(Uri.IsHexDigit)))
        {
            return Reject(AdminDirectoryFileIssue.InvalidDigest);
        }
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            return Reject(AdminDirectoryFileIssue.UnsupportedPlatform);
        }
        byte[] data;
        string digest;
        try
        {
            var localPath = LocalPath(path);
            if (localPath == null)
            {
                return Reject(AdminDirectoryFileIssue.InvalidPath);
            }
            // FileShare.Read lets other readers in but refuses a writer while the stream is open.
            using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            long length = input.Length;
            if (length > MaxFileBytes)
            {
                return Reject(AdminDirectoryFileIssue.FileTooLarge);
            }
            // The cast cannot overflow because length was just capped at MaxFileBytes.
            data = new byte[(int)length];
            // Reading exactly length bytes and then demanding end of stream catches a file that
            // shrank or grew after Length was taken; ReadAtLeast with throwOnEndOfStream false
            // returns a short count instead of throwing.
            if (input.ReadAtLeast(data, data.Length, false) != data.Length ||
                input.ReadByte() != -1)
            {
                return Reject(AdminDirectoryFileIssue.InputChanged);
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return Reject(AdminDirectoryFileIssue.NotFound);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            return Reject(AdminDirectoryFileIssue.InvalidPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Reject(AdminDirectoryFileIssue.IoFailure);
        }
        // Hashing the raw bytes before any parsing means a digest mismatch is reported even for
        // content that would not parse; ToHexString yields uppercase hex.
        digest = Convert.ToHexString(SHA256.HashData(data));
        if (expectedDigest != null &&
            !string.Equals(expectedDigest, digest, StringComparison.OrdinalIgnoreCase))
        {
            return Reject(AdminDirectoryFileIssue.DigestMismatch);
        }

        Envelope envelope;
        try
        {
            // The count is discarded; the call exists so that invalid UTF-8 throws
            // DecoderFallbackException, which the catch below maps to InvalidFormat.
            _ = StrictUtf8.GetCharCount(data);
            // No BOM, non-UTF-8, unknown property, duplicate property, wrong
            // value type, or excessive depth can form a directory.
            if (data.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
            {
                return Reject(AdminDirectoryFileIssue.InvalidFormat);
            }
            envelope = JsonSerializer.Deserialize<Envelope>(data, Format);
        }
        catch (Exception e) when (e is JsonException or DecoderFallbackException or InvalidOperationException)
        {
            return Reject(AdminDirectoryFileIssue.InvalidFormat);
        }
        // Deserialize returns null for a JSON null literal, which is rejected here along with a
        // missing snapshot.
        if (envelope?.Snapshot == null)
        {
            return Reject(AdminDirectoryFileIssue.InvalidFormat);
        }
        if (envelope.SchemaVersion != FormatVersion)
        {
            return Reject(AdminDirectoryFileIssue.UnsupportedVersion);
        }
        // Pin matching and the directory's own rules live in the view; its issue is forwarded
        // inside the DirectoryRejected diagnostic.
        var view = AdminDirectoryView.Open(expected, envelope.Snapshot);
        if (view.Value == null)
        {
            return Reject(AdminDirectoryFileIssue.DirectoryRejected, view.Issue);
        }
        return new AdminDirectoryFileOpen(view.Value, digest, null);
    }

    /// <summary>
    /// Encodes a snapshot only after the closed view accepts it under the
    /// selected pin. The returned digest is SHA-256 of the returned bytes.
    /// </summary>
    public static AdminDirectoryFileEncode Encode(AdminDirectorySnapshot snapshot, AdminDirectoryPin expected)
    {
        // Validating before writing means a rejected snapshot never yields any bytes.
        var view = AdminDirectoryView.Open(expected, snapshot);
        if (view.Value == null)
        {
            return RefuseEncoding(AdminDirectoryFileIssue.DirectoryRejected, view.Issue);
        }
        using var output = new MemoryStream();
        try
        {
            // Writes the Envelope shape field by field so that the rows are
            // emitted in ordinal order.
            if (!Append("{\"schemaVersion\":"u8, output) ||
                !Append(JsonSerializer.SerializeToUtf8Bytes(FormatVersion, Format), output) ||
                !Append(",\"snapshot\":{\"pin\":"u8, output) ||
                !Append(JsonSerializer.SerializeToUtf8Bytes(snapshot.Pin, Format), output) ||
                !Append(",\"entries\":["u8, output) ||
                !AppendRows(snapshot.Entries.OrderBy(e => e.Identity.Kind).ThenBy(e => e.Identity.Id, StringComparer.Ordinal), output) ||
                !Append("],\"memberships\":["u8, output) ||
                !AppendRows(snapshot.Memberships.OrderBy(e => e.Group.Id, StringComparer.Ordinal)
                    .ThenBy(e => e.Member.Kind).ThenBy(e => e.Member.Id, StringComparer.Ordinal), output) ||
                !Append("]}}"u8, output))
            {
                // Append and AppendRows return false only when the next fragment would pass
                // MaxFileBytes.
                return RefuseEncoding(AdminDirectoryFileIssue.FileTooLarge);
            }
            var bytes = output.ToArray();
            return new AdminDirectoryFileEncode(bytes, Convert.ToHexString(SHA256.HashData(bytes)), null);
        }
        catch (Exception e) when (e is JsonException or ArgumentException
            or InvalidOperationException or NotSupportedException)
        {
            return RefuseEncoding(AdminDirectoryFileIssue.InvalidFormat);
        }
    }

    static AdminDirectoryFileEncode RefuseEncoding(AdminDirectoryFileIssue issue, AdminDirectoryIssue? directory = null) =>
        new(null, null, new AdminDirectoryFileDiagnostic(issue, directory));

    /// <summary>
    /// Admits only an ordinary absolute drive-letter file path on a fixed,
    /// removable, CD-ROM or RAM drive. Every intermediate component must be a
    /// plain directory and the last component a plain file.
    /// </summary>
    static string LocalPath(string path)
    {
        // GetFullPath resolves relative segments and "..", so the checks below see the final
        // location.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        // Only a root like "C:\" passes (on Linux, "/"). A colon after the root would name an
        // alternate data stream.
        if (!OperatingSystem.IsWindows() ? root != "/" : root.Length != 3 || root[1] != ':' || root[2] != Path.DirectorySeparatorChar ||
            !char.IsAsciiLetter(root[0]) || full.AsSpan(root.Length).Contains(':'))
        {
            return null;
        }
        var items = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // No items means the path is the root itself; a trailing separator names a directory
        // rather than a file.
        if (items.Length == 0 || Path.EndsInDirectorySeparator(full) ||
            items.Any(ReservedComponent) ||
            OperatingSystem.IsWindows() && new DriveInfo(root).DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.CDRom or DriveType.Ram) ||
            (File.GetAttributes(root) & (FileAttributes.Directory | FileAttributes.Device |
                FileAttributes.ReparsePoint | FileAttributes.Offline)) != FileAttributes.Directory)
        {
            return null;
        }
        var current = root;
        // Walks down from the root one component at a time; a missing component makes
        // GetAttributes throw, which Open reports as NotFound.
        for (var ordinal = 0; ordinal < items.Length; ordinal++)
        {
            current = Path.Combine(current, items[ordinal]);
            var attributes = File.GetAttributes(current);
            // Of the masked flags, an intermediate component must carry exactly Directory and the
            // last component none, so a symbolic link anywhere on the path fails.
            var expected = ordinal == items.Length - 1 ? default(FileAttributes) : FileAttributes.Directory;
            if ((attributes & (FileAttributes.Directory | FileAttributes.Device |
                FileAttributes.ReparsePoint | FileAttributes.Offline)) != expected)
            {
                return null;
            }
        }
        return full;
    }

    /// <summary>
    /// Rejects Windows DOS device names, stream names, and separators in any
    /// component, including reserved aliases such as CONIN$.
    /// </summary>
    static bool ReservedComponent(string component)
    {
        // Trailing dots or spaces and characters invalid in file names are refused outright.
        if (component.EndsWith('.') || component.EndsWith(' ') ||
            component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return true;
        }
        // The device name is the text before the first dot with trailing spaces removed, so "con
        // .txt" yields "CON".
        var device = component.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$")
        {
            return true;
        }
        // Four-character COM or LPT names ending in 1–9 or a superscript 1–3 match; "lpt².log"
        // becomes "LPT²" and is refused, while "COM0" is not.
        return device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) ||
            device.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(device[3]);
    }

    static AdminDirectoryFileOpen Reject(AdminDirectoryFileIssue issue, AdminDirectoryIssue? directory = null) =>
        new(null, null, new AdminDirectoryFileDiagnostic(issue, directory));

    /// <summary>
    /// Under the camelCase policy the members appear as schemaVersion and snapshot, the same keys
    /// Encode writes by hand.
    /// </summary>
    sealed record Envelope(int SchemaVersion, AdminDirectorySnapshot Snapshot);

    /// <summary>
    /// Maps each kind to one fixed camelCase string; any other string or token type throws
    /// JsonException, which both Open and Encode catch as InvalidFormat.
    /// </summary>
    sealed class DirectoryKindConverter : JsonConverter<AdminDirectoryKind>
    {
        public override AdminDirectoryKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType == JsonTokenType.String
                ? reader.GetString() switch
                {
                    "user" => AdminDirectoryKind.User,
                    "group" => AdminDirectoryKind.Group,
                    "serviceApplication" => AdminDirectoryKind.ServiceApplication,
                    _ => throw new JsonException("Unknown directory kind.")
                }
                : throw new JsonException("Expected directory kind string.");
        }

        public override void Write(Utf8JsonWriter writer, AdminDirectoryKind value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value switch
            {
                AdminDirectoryKind.User => "user",
                AdminDirectoryKind.Group => "group",
                AdminDirectoryKind.ServiceApplication => "serviceApplication",
                _ => throw new JsonException("Unknown directory kind.")
            });
    }

    static bool Append(ReadOnlySpan<byte> fragment, MemoryStream output)
    {
        // Comparing against the remaining room instead of adding avoids overflow and keeps the
        // stream within MaxFileBytes.
        if (fragment.Length > MaxFileBytes - output.Length)
        {
            return false;
        }
        // Capacity doubles as fragments arrive, capped at the file limit.
        int length = (int)output.Length + fragment.Length;
        if (length > output.Capacity)
        {
            // Example: capacity 30 with 25 bytes written and a 10-byte fragment needs 35, so
            // capacity becomes max(35, 60) = 60, never above MaxFileBytes.
            output.Capacity = Math.Min(MaxFileBytes, Math.Max(length, output.Capacity * 2));
        }
        output.Write(fragment);
        return true;
    }

    static bool AppendRows<T>(IEnumerable<T> items, MemoryStream output)
    {
        // The first row is preceded by an empty fragment and every later row by a comma, giving a
        // valid JSON array body.
        string separator = string.Empty;
        foreach (var item in items)
        {
            if (!Append(Encoding.UTF8.GetBytes(separator), output) ||
                !Append(JsonSerializer.SerializeToUtf8Bytes(item, Format), output))
            {
                return false;
            }
            separator = ",";
        }
        return true;
    }
}
