using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalReportArtifactStore
{
    /// <summary>
    /// Reads a published report package: the header, the manifest and the content, each checked
    /// against its digest and the scope. Null when nothing is published under the name, or when
    /// evaluatedAt is given and the retention has passed; a damaged package is invalid data.
    /// </summary>
    private SavedReportArtifact? ReadPublished(string package, ReportRunScope scope, DateTimeOffset? evaluatedAt)
    {
        using var stream = directory.OpenPublishedPackage(package);
        if (stream is null)
        {
            return null;
        }

        var manifestBytes = ReadManifest(stream, MaxManifestBytes);
        var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes);
        if (manifest is null || manifest.Version != Version || manifest.Scope != scope
            || manifest.ContentLength <= 0
            || stream.Length != HeaderLength + manifestBytes.Length + (long)manifest.ContentLength)
        {
            throw InvalidPackage();
        }

        var content = new byte[manifest.ContentLength];
        stream.ReadExactly(content);
        if (Digest(content) != manifest.Sha256)
        {
            throw InvalidPackage();
        }

        return evaluatedAt is { } now && manifest.RetainUntilUtc <= now
            ? null
            : new SavedReportArtifact(
                new ReportArtifact(manifest.Scope, manifest.Engine, manifest.OutputFormat,
                    manifest.SnapshotAtUtc, ImmutableArray.Create(content)),
                manifest.RetainUntilUtc);
    }

    /// <summary>
    /// Reads the published preview of a scope and verifies every page; pageNumber 0 selects no
    /// page. Null when none is published, when format is given and differs, or when clock is given
    /// and the retention has passed.
    /// </summary>
    private PreviewPackage? ReadPreviewPackage(
        ReportRunScope scope,
        ReportPreviewFormat? format,
        TimeProvider? clock,
        int pageNumber)
    {
        using var stream = directory.OpenPublishedPackage(PreviewPackageName(scope));
        if (stream is null)
        {
            return null;
        }

        var payloadBytes = ReadManifest(stream, MaxPreviewManifestBytes);
        var payload = JsonSerializer.Deserialize<PreviewFile>(payloadBytes);
        if (payload is null || payload.Version != PreviewVersion || payload.Scope != scope)
        {
            throw InvalidPackage();
        }

        var manifest = new ReportPreviewManifest(payload.Scope, payload.Format, payload.RetainUntilUtc, payload.Pages)
        {
            Datasets = payload.Datasets
        };
        if (!TryGetPreviewContentLength(manifest, out var contentLength)
            || stream.Length != HeaderLength + payloadBytes.Length + contentLength)
        {
            throw InvalidPackage();
        }

        if ((format is not null && manifest.Format != format)
            || (clock is not null && clock.GetUtcNow() >= manifest.RetainUntilUtc))
        {
            return null;
        }

        return new PreviewPackage(manifest, VerifyPreviewPayload(stream, manifest.Pages, pageNumber));
    }

    /// <summary>
    /// The header holds the manifest length (1 to limit bytes) and the manifest's SHA-256.
    /// </summary>
    private static byte[] ReadManifest(Stream stream, int limit)
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        stream.ReadExactly(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > limit)
        {
            throw InvalidPackage();
        }

        var manifest = new byte[length];
        stream.ReadExactly(manifest);
        if (!SHA256.HashData(manifest).AsSpan().SequenceEqual(header[4..]))
        {
            throw InvalidPackage();
        }

        return manifest;
    }

    private static InvalidDataException InvalidPackage() => new("Invalid report package.");
}
