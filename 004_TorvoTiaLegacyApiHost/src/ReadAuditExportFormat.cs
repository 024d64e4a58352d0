/*
 * Defines the line-oriented package format and both of its sides: validating records, chaining
 * them, signing the manifest, and verifying a package. Each record line must pass field rules and
 * must equal its own canonical re-serialization byte for byte. Accepted records are chained as
 * SHA-256(previous digest followed by record bytes). The final line is a checkpoint holding the
 * manifest and a 64-byte P-256 ECDSA signature over the manifest's serialization. `Sign` serves
 * the exporter, while `Verify` streams a package, rebuilds the chain and checks the checkpoint.
 * Both sides serialize with `ReadAuditSegments.RecordJson`, so every byte comparison depends on
 * those shared options.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

/// <summary>Provider-neutral read-audit export envelope.</summary>
internal static class ReadAuditExportFormat
{
    internal const string Format = "torvotia.legacyapi.read-audit-export";
    internal const int Version = 1;
    internal const string ScopeKind = "selected-sealed-read-audit-segments";
    private const string P256 = "1.2.840.10045.3.1.7";
    /// <summary>
    /// This limit caps each record in `ReadRecord` and also sizes the line buffer in `Verify`, so a
    /// line of 4097 bytes is rejected.
    /// </summary>
    private const int MaxLineBytes = 4096;

    /// <summary>
    /// The default `sealedAt` of `long.MaxValue` places no upper bound on the timestamp; `Verify`
    /// relies on that default.
    /// </summary>
    internal static byte[] ReadRecord(ReadOnlySpan<byte> json,
        long sealedAt = long.MaxValue)
    {
        // The verifier must reject an oversized artifact before building a
        // second managed string copy while parsing it.
        if (json.Length > MaxLineBytes) throw InvalidRecord();
        var entry = Parse<ReadAuditEntry>(json);
        // Among these rules: the offset must be zero, `DbVersion` must be 9–12 and `HttpStatus`
        // 100–599. A "denied" or "session_unavailable" outcome must carry no `ClassId`, `RecordId`
        // or `ModelRevision`.
        if (entry.Utc.Offset != TimeSpan.Zero
            || entry.Utc.UtcTicks > sealedAt
            || !IsToken(entry.OperationId, 128, '-')
            || entry.DbId is { } dbId && !LegacyDatabaseAlias.IsValid(dbId)
            || !IsToken(entry.ApiVersion, 128, '.', '-', '_', '+')
            || entry.DbVersion is < 9 or > 12
            || entry.AdapterVersion is { } adapter
                && !IsToken(adapter, 128, '.', '-', '_', '+')
            || entry.ModelRevision is { } revision
                && !IsToken(revision, 128, '.', '-', '_', '+')
            || entry.HttpStatus is < 100 or > 599
            || entry.Outcome is not
                ("success" or "rejected" or "canceled" or "denied" or "incompatible"
                or "unavailable" or "temporarily_unavailable"
                or "session_unavailable" or "migration_required"
                or "invalid_response" or "error")
            || entry.Outcome is ("denied" or "session_unavailable")
                && !(entry.ClassId is null && entry.RecordId is null
                    && entry.ModelRevision is null)
            || entry.ProblemCode is { } problem && !IsToken(problem, 128, '_')
            || entry.CorrelationId is { } correlation &&
                !IsToken(correlation, 64, ':', '-'))
        {
            throw InvalidRecord();
        }
        // Any difference in whitespace, property order or escaping rejects the line; the canonical
        // bytes returned here are what gets chained.
        return CanonicalBytes(entry, json);
    }

    internal static byte[] Sign(ReadAuditExportManifest manifest, ECDsa signer)
    {
        // Importing the signer's own public key rejects a non-P-256 signer before signing and lets
        // the fresh signature be checked.
        using var trusted = OpenTrustedKey(signer.ExportSubjectPublicKeyInfo());
        var body = Bytes(manifest);
        // IEEE P1363 encoding concatenates r and s, which is 64 bytes for P-256 and matches the
        // length check in `CheckSignature`.
        var signature = signer.SignData(body, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (!CheckSignature(trusted, body, signature))
            throw new CryptographicException("Read audit export signing provider produced an invalid signature.");
        // The signature covers only `Bytes(manifest)`, not the checkpoint wrapper that contains
        // it.
        return Bytes(new Checkpoint(manifest, signature));
    }

    internal static ReadAuditExportManifest Verify(Stream package,
        ReadOnlySpan<byte> trustedPublicKey, CancellationToken cancellation = default)
    {
        using var key = OpenTrustedKey(trustedPublicKey);
        ReadAuditExportManifest? manifest = null;
        var chain = new Chain();
        var buffer = new byte[16 * 1024];
        var line = new byte[MaxLineBytes];
        var length = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var read = package.Read(buffer);
            if (read == 0) break;
            for (var i = 0; i < read; i++)
            {
                // Any byte after the checkpoint line, including a newline, rejects the package, so
                // the checkpoint must come last.
                if (manifest is not null) throw InvalidPackage();
                var value = buffer[i];
                if (value != (byte)'\n')
                {
                    if (length == line.Length) throw InvalidPackage();
                    line[length++] = value;
                    continue;
                }
                var item = line.AsSpan(0, length);
                // Lines with this prefix are treated as the checkpoint; every other line must be a
                // valid record.
                if (item.StartsWith("{\"manifest\":"u8))
                    manifest = VerifyCheckpoint(item, chain, key);
                else
                    chain.Append(ReadRecord(item));
                length = 0;
            }
        }
        // This rejects an empty package, a package with no checkpoint, and trailing bytes with no
        // newline.
        if (manifest is null || length != 0) throw InvalidPackage();
        return manifest;
    }

    private static ReadAuditExportManifest VerifyCheckpoint(ReadOnlySpan<byte> json,
        Chain chain, ECDsa key)
    {
        var checkpoint = Parse<Checkpoint>(json);
        // With 3 segments, `RecordCount` must lie between 3 and 3 × `BatchSize`; the long cast
        // keeps that product from overflowing int. The checkpoint must also be canonical, and its
        // signature must verify over the manifest bytes.
        if (checkpoint.Manifest is not { Format: Format, FormatVersion: Version } manifest
            || manifest.ExportId == Guid.Empty
            || manifest.ExportUtc.Offset != TimeSpan.Zero
            || manifest.Scope is not
                { Kind: ScopeKind, SegmentCount: > 0, SelectionSha256: var selection }
            || !IsDigest(selection)
            || manifest.RecordCount != chain.Count
            || manifest.RecordCount < manifest.Scope.SegmentCount
            || manifest.RecordCount > manifest.Scope.SegmentCount * (long)ReadAuditSegments.BatchSize
            || manifest.ChainHead != chain.Head
            || !json.SequenceEqual(Bytes(checkpoint))
            || checkpoint.Signature is not { } signature
            || !CheckSignature(key, Bytes(manifest), signature))
        {
            throw InvalidPackage();
        }
        return manifest;
    }

    internal sealed class Chain
    {
        private readonly byte[] digest = new byte[32];
        internal long Count { get; private set; }
        /// <summary>
        /// `Convert.ToHexString` yields 64 uppercase hex characters, and `ChainHead` is compared
        /// against this with ordinal string equality.
        /// </summary>
        internal string Head => Convert.ToHexString(digest);
        internal void Append(ReadOnlySpan<byte> record)
        {
            // The new digest is SHA-256 over the 32-byte previous digest followed by the record,
            // computed in one stack buffer.
            Span<byte> input = stackalloc byte[32 + record.Length];
            digest.CopyTo(input);
            record.CopyTo(input[32..]);
            SHA256.HashData(input, digest);
            // `checked` makes an overflowing count throw instead of wrapping.
            Count = checked(Count + 1);
        }
    }

    private sealed record Checkpoint(ReadAuditExportManifest Manifest,
        byte[] Signature);

    private static ECDsa OpenTrustedKey(ReadOnlySpan<byte> publicKey)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            // Requiring `read` to equal the input length rejects trailing bytes after the key
            // structure.
            if (read != publicKey.Length
                || ecdsa.ExportParameters(false).Curve.Oid.Value != P256)
                throw new CryptographicException("Read audit export requires a P-256 public key.");
            return ecdsa;
        }
        catch
        {
            // On failure the key is disposed here; on success the caller owns it and disposes it.
            ecdsa.Dispose();
            throw;
        }
    }

    private static bool CheckSignature(ECDsa key, byte[] data,
        byte[] signature) => signature.Length == 64
        && key.VerifyData(data, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    private static T Parse<T>(ReadOnlySpan<byte> json)
    {
        try
        {
            // A JSON `null` or malformed JSON both surface as `InvalidPackage`, even when called
            // from `ReadRecord`.
            return JsonSerializer.Deserialize<T>(json, ReadAuditSegments.RecordJson)
                ?? throw InvalidPackage();
        }
        catch (JsonException) { throw InvalidPackage(); }
    }

    private static byte[] CanonicalBytes<T>(T value, ReadOnlySpan<byte> json)
    {
        var canonical = Bytes(value);
        if (!json.SequenceEqual(canonical))
            throw InvalidRecord();
        return canonical;
    }

    private static byte[] Bytes<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value,
            ReadAuditSegments.RecordJson);

    /// <summary>
    /// The value must be 1 to `limit` characters, each an ASCII letter, a digit or a listed
    /// punctuation character; for example, "v1.2" passes with '.', but "v1 2" fails.
    /// </summary>
    private static bool IsToken(string? value, int limit, params ReadOnlySpan<char> punctuation)
    {
        if (value is null || value.Length == 0 || value.Length > limit)
            return false;
        foreach (var character in value)
            if (!char.IsAsciiLetterOrDigit(character)
                && !punctuation.Contains(character))
                return false;
        return true;
    }

    /// <summary>
    /// Only 0-9 and uppercase A-F pass; the unsigned subtraction makes characters below 'A' wrap to
    /// large values, and lowercase letters exceed the range.
    /// </summary>
    private static bool IsDigest(string? value) => value is not null
        && value.Length == 64
        && value.All(character => char.IsAsciiDigit(character)
            || (uint)(character - 'A') <= 'F' - 'A');

    private static InvalidDataException InvalidRecord() =>
        new("Invalid OPS-02 read audit record.");

    private static InvalidDataException InvalidPackage() =>
        new("Invalid signed read audit package.");
}
