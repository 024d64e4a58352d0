/*
 * Validates model package manifests against their member content, writes them as one binary
 * package and reads that package back. It also plans installation against an inventory of
 * installed releases. WritePackage runs ExportPackage and writes its JSON manifest and payloads,
 * while ReadPackage reverses that layout and hands the JSON to ImportManifest. Preflight checks a
 * selection of inputs against the target model and the installed releases, then returns a
 * dependency-first install order and its reverse as the rollback order. PredictInventory applies
 * that order to a copy of the inventory, and RehearseRollback undoes the prediction step by step,
 * each stage rejecting a result whose target or inventory no longer matches. Problems are gathered
 * as ModelPackageIssue values in a fixed order rather than thrown.
 */
using System.Text;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class ModelPackagePlanner
{
    /// <summary>
    /// Size caps: manifest JSON up to 1 MiB of UTF-8, at most 1024 member or dependency
    /// declarations, identifiers up to 1024 UTF-16 chars, each payload up to 16 MiB and all
    /// payloads together up to 64 MiB. ReadPackageCore applies the manifest, declaration and
    /// payload caps again when reading.
    /// </summary>
    private const int MaxPackageManifestBytes = 1048576;
    private const int MaxPackageDeclarations = 1024;
    private const int MaxPackageIdLength = 1024;
    private const int MaxPackageMemberBytes = 16777216;
    private const int MaxPackagePayloadBytes = 67108864;
    /// <summary>
    /// Eight ASCII bytes that open every package; ReadPackageCore rejects a stream whose first
    /// eight bytes differ.
    /// </summary>
    private static ReadOnlySpan<byte> PackageMagic => "LKMDPKG1"u8;

    /// <summary>
    /// Returns null once the package is written, otherwise one issue. Nothing is written when an
    /// issue is returned, because every check finishes before the first Write.
    /// </summary>
    public static ModelPackageIssue? WritePackage(Stream destination, ModelPackageInput? input)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("A writable stream is required.", nameof(destination));

        // May be null; it only tags the limit issues below.
        var releaseId = input?.Manifest?.Release?.Id;
        var evidence = input?.Evidence ?? [];
        // Limits are checked before ExportPackage, which copies every payload, so oversized input
        // is rejected without making those copies. A null manifest passes here so that
        // ExportPackage can report it as InvalidPackageIdentity.
        if (!FitsPackageManifest(input?.Manifest) || evidence.Count > MaxPackageDeclarations)
            return new(ModelPackageIssueCode.PackageArtifactLimitExceeded, releaseId);
        // Budget shared by all payloads. Three 16 MiB members leave 16 MiB, and a fourth of
        // exactly 16 MiB still fits because only length > remaining fails. After that, any further
        // non-empty payload is refused. Null items count as length 0 here and are rejected by
        // ExportPackage.
        var remaining = MaxPackagePayloadBytes;
        foreach (var item in evidence)
        {
            var length = item?.Content?.Length ?? 0;
            if (!FitsPackageId(item?.MemberId) || length > MaxPackageMemberBytes ||
                length > remaining)
                return new(ModelPackageIssueCode.PackageArtifactLimitExceeded, releaseId);
            remaining -= length;
        }

        // ExportPackage does the full validation, including digest checks through CheckMembers,
        // and yields the manifest JSON and private copies of each content.
        var export = ExportPackage(input);
        if (export.Issue is not null) return export.Issue;

        var manifestJson = export.ManifestJson!;
        // The cap is measured in encoded UTF-8 bytes, which is what ReadPackageCore compares
        // against, not in JSON characters.
        if (StrictUtf8.GetByteCount(manifestJson) > MaxPackageManifestBytes)
            return new(ModelPackageIssueCode.PackageArtifactLimitExceeded, releaseId);
        var manifestBytes = StrictUtf8.GetBytes(manifestJson);
        // CheckMembers inside ExportPackage already rejected duplicate, missing and undeclared
        // evidence. So this dictionary sees no duplicate key, and every declared id looked up
        // below has content.
        var contentById = export.Members!.ToDictionary(
            member => member.MemberId, StringComparer.Ordinal);
        // Payloads follow manifest declaration order, not evidence order; ReadPackageCore pairs
        // the n-th payload with the n-th declared member.
        var payloads = input!.Manifest!.Members!.Select(
            declaration => contentById[declaration.Id].Content).ToArray();

        // Layout: 8 magic bytes, little-endian int32 manifest length, manifest bytes, then the
        // 32-byte SHA-256 of the manifest. After that, each payload is written as a little-endian
        // int32 length followed by its bytes. Only the manifest is hashed here; payload integrity
        // rests on the declared member digests.
        destination.Write(PackageMagic);
        WritePackageLength(destination, manifestBytes.Length);
        destination.Write(manifestBytes);
        destination.Write(SHA256.HashData(manifestBytes));
        foreach (var payload in payloads)
        {
            WritePackageLength(destination, payload.Length);
            destination.Write(payload.Span);
        }
        return null;
    }

    /// <summary>
    /// Truncated streams and manifests that are not valid UTF-8 come back as issues; other
    /// exceptions from the stream propagate.
    /// </summary>
    public static ModelPackageImport ReadPackage(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("A readable stream is required.", nameof(source));
        try
        {
            return ReadPackageCore(source);
        }
        catch (EndOfStreamException)
        {
            return new(null, new(ModelPackageIssueCode.InvalidPackageArtifact));
        }
        catch (DecoderFallbackException)
        {
            return new(null, new(ModelPackageIssueCode.InvalidManifestJson));
        }
    }

    /// <summary>
    /// A null manifest counts as fitting so that ExportPackage can report the identity problem.
    /// Null ids and null lists also pass, leaving their reporting to the later checks.
    /// </summary>
    private static bool FitsPackageManifest(ModelPackageManifest? manifest) =>
        manifest is null ||
            ((manifest.Members?.Count ?? 0) <= MaxPackageDeclarations &&
                (manifest.Dependencies?.Count ?? 0) <= MaxPackageDeclarations &&
                FitsPackageId(manifest.Release?.Id) && FitsPackageId(manifest.Rollback?.PlanMemberId) &&
                (manifest.Members?.All(member => FitsPackageId(member?.Id)) ?? true) &&
                (manifest.Dependencies?.All(dependency => FitsPackageId(dependency?.Id)) ?? true));

    /// <summary>
    /// Counts UTF-16 chars, with null counting as length 0.
    /// </summary>
    private static bool FitsPackageId(string? id) => (id?.Length ?? 0) <= MaxPackageIdLength;

    /// <summary>
    /// Lengths are always four little-endian bytes, independent of the host's byte order.
    /// </summary>
    private static void WritePackageLength(Stream destination, int length)
    {
        Span<byte> value = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(value, length);
        destination.Write(value);
    }

    /// <summary>
    /// ReadExactly throws EndOfStreamException when fewer than four bytes remain, which ReadPackage
    /// turns into InvalidPackageArtifact. The value is signed, so callers check for negatives.
    /// </summary>
    private static int ReadPackageLength(Stream source)
    {
        Span<byte> value = stackalloc byte[sizeof(int)];
        source.ReadExactly(value);
        return BinaryPrimitives.ReadInt32LittleEndian(value);
    }

    /// <summary>
    /// Reads the layout WritePackage writes: the magic, the manifest length, the manifest, its
    /// SHA-256, then one length-prefixed payload per declared member in declaration order. The
    /// same size caps apply, and nothing may follow the last payload.
    /// </summary>
    private static ModelPackageImport ReadPackageCore(Stream source)
    {
        Span<byte> magic = stackalloc byte[8];
        source.ReadExactly(magic);
        if (!magic.SequenceEqual(PackageMagic))
            return new(null, new(ModelPackageIssueCode.InvalidPackageArtifact));
        var manifestLength = ReadPackageLength(source);
        // A negative length is a malformed header and an oversized one is a limit breach, so the
        // two get different codes. Both are checked before the manifest buffer is allocated.
        if (manifestLength < 0)
            return new(null, new(ModelPackageIssueCode.InvalidPackageArtifact));
        if (manifestLength > MaxPackageManifestBytes)
            return new(null, new(ModelPackageIssueCode.PackageArtifactLimitExceeded));
        var manifestBytes = new byte[manifestLength];
        source.ReadExactly(manifestBytes);
        // The digest is compared in fixed time and before any JSON parsing, so a corrupted
        // manifest is reported as a digest mismatch rather than a JSON error.
        var digest = new byte[SHA256.HashSizeInBytes];
        source.ReadExactly(digest);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(manifestBytes), digest))
            return new(null, new(ModelPackageIssueCode.PackageManifestDigestMismatch));

        // StrictUtf8 throws on invalid UTF-8, which ReadPackage maps to InvalidManifestJson.
        // Member payloads are not hashed here; their declared digests are checked only when the
        // returned input reaches CheckMembers.
        var imported = ImportManifest(StrictUtf8.GetString(manifestBytes));
        if (imported.Manifest is not { } manifest) return new(null, imported.Issue);
        var releaseId = manifest.Release.Id;
        // ImportManifest does not cap the member count, so the cap is applied again before the
        // evidence array is sized.
        if (manifest.Members.Count > MaxPackageDeclarations)
            return new(null, new(ModelPackageIssueCode.PackageArtifactLimitExceeded, releaseId));
        var evidence = new ModelPackageMemberEvidence[manifest.Members.Count];
        var remaining = MaxPackagePayloadBytes;
        // One length-prefixed payload is read per declared member, in declaration order, and each
        // takes that member's id. Duplicate declared ids are left for CheckMembers to report.
        for (var index = 0; index < evidence.Length; index++)
        {
            var length = ReadPackageLength(source);
            if (length < 0)
                return new(null, new(ModelPackageIssueCode.InvalidPackageArtifact, releaseId));
            // Same 16 MiB per-member and 64 MiB total budget as WritePackage, counted before each
            // allocation.
            if (length > MaxPackageMemberBytes || length > remaining)
                return new(null, new(ModelPackageIssueCode.PackageArtifactLimitExceeded, releaseId));
            remaining -= length;
            var payload = new byte[length];
            source.ReadExactly(payload);
            evidence[index] = new(
                manifest.Members[index].Id, ModelPackageMemberEvidenceKind.SuppliedContent, payload);
        }
        // Any byte after the last payload makes the artifact invalid; ReadByte returns -1 only at
        // end of stream.
        if (source.ReadByte() != -1)
            return new(null, new(ModelPackageIssueCode.InvalidPackageArtifact, releaseId));
        return new(new ModelPackageInput(manifest, Array.AsReadOnly(evidence)), null);
    }

    /// <summary>
    /// Checks the input the way a package must look on disk. On success it returns the camelCase
    /// manifest JSON plus a copy of each supplied content; on failure it returns a single issue.
    /// </summary>
    public static ModelPackageExport ExportPackage(ModelPackageInput? input)
    {
        var manifest = input?.Manifest;
        var release = manifest?.Release;
        // This first rejection builds its issue directly because the Reject helper reads id, which
        // is assigned only after the release passes.
        if (manifest is null || !IsRelease(release) || !IsManifestIdentifier(release.Id))
            return new(null, null, new(ModelPackageIssueCode.InvalidPackageIdentity, release?.Id));
        var id = release.Id;
        // The schema version must equal the current one exactly; older or newer manifests are
        // refused rather than converted.
        if (manifest.SchemaVersion != ModelPackageManifest.CurrentSchemaVersion) return Reject(ModelPackageIssueCode.UnsupportedManifestVersion);
        var minimum = manifest.MinimumModelVersion;
        if (!IsReleaseVersion(minimum)) return Reject(ModelPackageIssueCode.InvalidMinimumModelVersion);
        if (manifest.Dependencies is not { } dependencies)
            return Reject(ModelPackageIssueCode.DependencyDeclarationsMissing);
        if (manifest.Members is not { } declarations)
            return Reject(ModelPackageIssueCode.MemberDeclarationsMissing);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Dependency ids must be unique under ordinal comparison, so "Lib" and "lib" count as
        // different releases.
        var dependencyDocuments = new ReleaseDocument[dependencies.Count];
        for (var index = 0; index < dependencyDocuments.Length; index++)
        {
            var dependency = dependencies[index];
            if (!IsRelease(dependency) || !IsManifestIdentifier(dependency.Id))
                return Reject(ModelPackageIssueCode.InvalidDependencyIdentity, dependency?.Id);
            if (!seen.Add(dependency.Id))
                return Reject(ModelPackageIssueCode.AmbiguousDependencyIdentity, dependency.Id);
            dependencyDocuments[index] = new(dependency.Id, dependency.Version.ToString());
        }
        // Members are only screened for null and identifier shape here; duplicate ids and digests
        // are checked by CheckMembers below. InvalidMemberIdentity carries no subject because the
        // id itself may be null.
        var members = declarations.ToArray();
        foreach (var member in members)
        {
            if (member is null || !IsManifestIdentifier(member.Id))
                return Reject(ModelPackageIssueCode.InvalidMemberIdentity);
        }

        var rollback = manifest.Rollback;
        // Enums map to the exact strings ImportManifest maps back, and a value outside the named
        // members becomes null and fails the rollback check. Unknown is still written as
        // "unknown", which CheckRollback later reports during preflight.
        var dataImpact = rollback?.DataImpact switch
        {
            ModelPackageDataImpact.Unknown => "unknown",
            ModelPackageDataImpact.NoDataLoss => "noDataLoss",
            ModelPackageDataImpact.DataLossPossible => "dataLossPossible",
            _ => null
        };
        var method = rollback?.Method switch
        {
            ModelPackageRollbackMethod.Unknown => "unknown",
            ModelPackageRollbackMethod.ReverseMigration => "reverseMigration",
            ModelPackageRollbackMethod.RestoreSnapshot => "restoreSnapshot",
            _ => null
        };
        var planMemberId = rollback?.PlanMemberId;
        // Unlike CheckRollback, this does not require the plan member to be among the declared
        // members.
        if (planMemberId is null || !IsManifestIdentifier(planMemberId) || dataImpact is null || method is null)
            return Reject(ModelPackageIssueCode.UnknownRollbackData);

        // Evidence must be raw supplied content with no digest attached. Digest-only evidence,
        // which CheckMembers otherwise accepts, cannot be packaged because it has no bytes to
        // write.
        var evidence = input!.Evidence ?? [];
        var copies = new ModelPackageMemberEvidence[evidence.Count];
        var contents = new ModelPackageMemberContent[copies.Length];
        for (var index = 0; index < copies.Length; index++)
        {
            var item = evidence[index];
            if (item is null || !IsManifestIdentifier(item.MemberId))
                return Reject(ModelPackageIssueCode.InvalidEvidenceIdentity);
            if (item is not { Kind: ModelPackageMemberEvidenceKind.SuppliedContent, Content: { } content, Sha256: null })
                return Reject(ModelPackageIssueCode.InvalidMemberEvidence, item.MemberId);
            // ReadOnlyMemory.ToArray copies the bytes, so a later edit to the caller's buffer
            // changes neither the hashed bytes nor the exported ones. copies and contents share
            // that one array.
            var copy = new ReadOnlyMemory<byte>(content.ToArray());
            copies[index] = item with { Content = copy };
            contents[index] = new(item.MemberId, copy);
        }

        // CheckMembers compares each declared digest with the SHA-256 of the copied bytes. Only
        // the first issue after ordering is returned, so a DigestMismatch for member "a" ranks
        // before one for "b".
        var issues = new List<ModelPackageIssue>();
        CheckMembers(id, members, copies, issues);
        if (issues.Count != 0) return new(null, null, OrderedIssues(issues)[0]);

        // Members are serialized as given, declared digest casing included, while versions become
        // their three-part strings.
        var document = new ManifestDocument(
            manifest.SchemaVersion, new ReleaseDocument(id, release.Version.ToString()), minimum.ToString(),
            dependencyDocuments, members, new RollbackDocument(dataImpact, method, planMemberId));
        return new(JsonSerializer.Serialize(document, ManifestJson), Array.AsReadOnly(contents), null);

        ModelPackageExport Reject(ModelPackageIssueCode code, string? subject = null) =>
            new(null, null, new(code, id, subject));
    }

    /// <summary>
    /// Beyond IsIdentifier, the id must be encodable by the strict UTF-8 encoder, which throws on
    /// unpaired surrogates, so ids containing one are rejected.
    /// </summary>
    private static bool IsManifestIdentifier(string? id)
    {
        if (!IsIdentifier(id)) return false;
        try
        {
            StrictUtf8.GetByteCount(id!);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pairs an already serialized manifest with separately supplied contents without checking one
    /// against the other; that happens when the input reaches CheckMembers. A null list counts as
    /// empty, and a null entry leaves a null slot that CheckMembers reports as
    /// InvalidEvidenceIdentity.
    /// </summary>
    public static ModelPackageImport ImportPackage(string json,
        IReadOnlyList<ModelPackageMemberContent> members)
    {
        var imported = ImportManifest(json);
        if (imported.Manifest is not { } manifest) return new(null, imported.Issue);
        members ??= [];
        var evidence = new ModelPackageMemberEvidence[members.Count];
        for (var index = 0; index < evidence.Length; index++)
        {
            var item = members[index];
            if (item is not null)
                evidence[index] = new(
                    item.MemberId, ModelPackageMemberEvidenceKind.SuppliedContent,
                    new ReadOnlyMemory<byte>(item.Content.ToArray()));
        }
        return new(new ModelPackageInput(manifest, Array.AsReadOnly(evidence)), null);
    }

    /// <summary>
    /// Parses a manifest and checks its shape, returning the issue from the first failing check. It
    /// does not check duplicate members or dependencies, the member count or rollback plan
    /// membership; later stages cover those.
    /// </summary>
    public static ModelPackageManifestImport ImportManifest(string json)
    {
        ManifestDocument? document;
        // With ManifestJson, unknown properties, repeated properties, nulls in non-nullable
        // properties and missing constructor parameters all throw JsonException. So the document's
        // lists and rollback are non-null past this point, though list elements may still be null.
        // A null json string yields no document.
        try { document = json is null ? null : JsonSerializer.Deserialize<ManifestDocument>(json, ManifestJson); }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return Rejected(ModelPackageIssueCode.InvalidManifestJson);
        }
        if (document is null) return Rejected(ModelPackageIssueCode.InvalidManifestJson);
        if (document.SchemaVersion != ModelPackageManifest.CurrentSchemaVersion) return Rejected(ModelPackageIssueCode.UnsupportedManifestVersion);
        var release = ReadRelease(document.Release);
        if (release is null) return Rejected(ModelPackageIssueCode.InvalidPackageIdentity);
        // Version text must round-trip exactly; see TryReadReleaseVersion.
        if (!TryReadReleaseVersion(document.MinimumModelVersion, out var minimum))
            return Rejected(ModelPackageIssueCode.InvalidMinimumModelVersion, release.Id);
        var dependencies = new ModelPackageRelease[document.Dependencies.Length];
        for (var index = 0; index < dependencies.Length; index++)
        {
            var dependency = ReadRelease(document.Dependencies[index]);
            if (dependency is null) return Rejected(ModelPackageIssueCode.InvalidDependencyIdentity, release.Id);
            dependencies[index] = dependency;
        }
        // Member ids are checked with IsIdentifier here, not the stricter IsManifestIdentifier;
        // digests may use either hex case.
        foreach (var member in document.Members)
        {
            if (member is null || !IsIdentifier(member.Id))
                return Rejected(ModelPackageIssueCode.InvalidMemberIdentity, release.Id);
            if (!IsSha256(member.Sha256))
                return Rejected(ModelPackageIssueCode.InvalidDeclaredDigest, release.Id, member.Id);
        }
        var rollback = document.Rollback;
        // Only these exact camelCase strings are accepted, case-sensitively, so "NoDataLoss" is
        // rejected.
        var impact = rollback.DataImpact switch
        {
            "unknown" => ModelPackageDataImpact.Unknown,
            "noDataLoss" => ModelPackageDataImpact.NoDataLoss,
            "dataLossPossible" => ModelPackageDataImpact.DataLossPossible,
            _ => (ModelPackageDataImpact?)null
        };
        var method = rollback.Method switch
        {
            "unknown" => ModelPackageRollbackMethod.Unknown,
            "reverseMigration" => ModelPackageRollbackMethod.ReverseMigration,
            "restoreSnapshot" => ModelPackageRollbackMethod.RestoreSnapshot,
            _ => (ModelPackageRollbackMethod?)null
        };
        if (impact is null || method is null || !IsIdentifier(rollback.PlanMemberId))
            return Rejected(ModelPackageIssueCode.UnknownRollbackData, release.Id);
        // document.Members is passed on as deserialized, wrapped read-only.
        return new(new ModelPackageManifest(
            document.SchemaVersion, release, minimum, Array.AsReadOnly(dependencies),
            Array.AsReadOnly(document.Members),
            new(impact.Value, method.Value, rollback.PlanMemberId)), null);

        static ModelPackageManifestImport Rejected(ModelPackageIssueCode code,
            string? packageId = null, string? subjectId = null) =>
            new(null, new(code, packageId, subjectId));
    }

    /// <summary>
    /// Returns null for a null document, an invalid id or a version that fails
    /// TryReadReleaseVersion.
    /// </summary>
    private static ModelPackageRelease? ReadRelease(ReleaseDocument? release)
    {
        return release is not null && IsIdentifier(release.Id) &&
            TryReadReleaseVersion(release.Version, out var version)
                ? new(release.Id, version)
                : null;
    }

    private static bool TryReadReleaseVersion(string? text,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Version? version) => Version.TryParse(text, out version) && IsReleaseVersion(version) && version.ToString() == text;

    /// <summary>
    /// JSON shape of the manifest; with camelCase naming its properties appear as schemaVersion,
    /// release, minimumModelVersion, dependencies, members and rollback.
    /// </summary>
    private sealed record ManifestDocument(
        int SchemaVersion, ReleaseDocument Release, string MinimumModelVersion,
        ReleaseDocument[] Dependencies, ModelPackageMember[] Members,
        RollbackDocument Rollback);

    /// <summary>
    /// Versions travel as strings so that ImportManifest can insist on the canonical three-part
    /// form.
    /// </summary>
    private sealed record ReleaseDocument(string Id, string Version);

    private sealed record RollbackDocument(string DataImpact, string Method, string PlanMemberId);

    /// <summary>
    /// No byte-order mark, and invalid input throws instead of being replaced, both when encoding
    /// ids and when decoding a read manifest.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Shared by ExportPackage and ImportManifest, so both use the same property names and the same
    /// strictness.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Passes null, so CheckRetainedDependencies is skipped and the boolean PreflightCore gives the
    /// result is false.
    /// </summary>
    public static ModelPackagePreflightResult Preflight(ModelPackageTarget target, IReadOnlyList<ModelPackageInput> selection, IReadOnlyList<ModelPackageRelease> installed) => PreflightCore(target, selection, installed, null);

    /// <summary>
    /// A null list becomes empty, so the retained check still runs, and every installed release
    /// outside the selection then gets MissingRetainedManifest.
    /// </summary>
    public static ModelPackagePreflightResult Preflight(
        ModelPackageTarget target, IReadOnlyList<ModelPackageInput> selection,
        IReadOnlyList<ModelPackageRelease> installed,
        IReadOnlyList<ModelPackageManifest> retainedManifests) =>
        PreflightCore(target, selection, installed, retainedManifests ?? []);

    /// <summary>
    /// Predicts the inventory after the preflight's install order, but only when the target and
    /// installed list match what the preflight saw.
    /// </summary>
    public static ModelPackageInventoryPrediction PredictInventory(
        ModelPackagePreflightResult preflight, ModelPackageTarget target,
        IReadOnlyList<ModelPackageRelease> installed)
    {
        ArgumentNullException.ThrowIfNull(preflight);
        if (!preflight.HasInstallOrder)
            return Reject(ModelPackageIssueCode.PreflightFailed);
        if (target != preflight.Target)
            return Reject(ModelPackageIssueCode.TargetModelMismatch);
        var issues = new List<ModelPackageIssue>();
        // The installed list must index without issues and match InstalledBefore id by id and
        // release by release. A release added, dropped or changed since the preflight yields
        // InstalledInventoryMismatch.
        var inventory = IndexInstalled(installed, issues);
        var before = preflight.InstalledBefore;
        if (issues.Count == 0 &&
            (inventory.Count != before.Count ||
             before.Any(release => inventory.GetValueOrDefault(release.Id) != release)))
            issues.Add(new(ModelPackageIssueCode.InstalledInventoryMismatch));
        if (issues.Count != 0) return new(null, [], [], [], OrderedIssues(issues));

        // Each change records the release it installs and the one it replaces, null when new. For
        // installed a 1.0.0 and order a 2.0.0 then b 1.0.0, the changes are a 2.0.0 over a 1.0.0
        // and b 1.0.0 over null, and After is a 2.0.0, b 1.0.0 sorted by id.
        var changes = new List<ModelPackageInventoryChange>(preflight.InstallationOrder.Count);
        foreach (var step in preflight.InstallationOrder)
        {
            var release = step.Release;
            changes.Add(new(release, inventory.GetValueOrDefault(release.Id)));
            inventory[release.Id] = release;
        }
        return new(target, before, SnapshotInventory(inventory), Array.AsReadOnly(changes.ToArray()), []);

        static ModelPackageInventoryPrediction Reject(ModelPackageIssueCode code) =>
            new(null, [], [], [], [new(code)]);
    }

    /// <summary>
    /// Replays the rollback order against the predicted inventory. It succeeds only if the replay
    /// lands exactly on the preflight baseline and no step needs a snapshot restore.
    /// </summary>
    public static ModelPackageRollbackRehearsal RehearseRollback(
        ModelPackagePreflightResult preflight, ModelPackageInventoryPrediction prediction)
    {
        ArgumentNullException.ThrowIfNull(preflight);
        ArgumentNullException.ThrowIfNull(prediction);
        ModelPackageRollbackRehearsal Incomplete(ModelPackageIssue issue) =>
            new(null, [], [], [issue]);
        if (!preflight.HasInstallOrder)
            return Incomplete(new(ModelPackageIssueCode.PreflightFailed));
        if (!prediction.HasPrediction)
            return Incomplete(new(ModelPackageIssueCode.InventoryPredictionFailed));
        if (prediction.Target != preflight.Target)
            return Incomplete(new(ModelPackageIssueCode.TargetModelMismatch));
        if (!prediction.Before.SequenceEqual(preflight.InstalledBefore))
            return Incomplete(new(ModelPackageIssueCode.InstalledInventoryMismatch));
        // The rollback order must be the changes reversed: with n steps, RollbackOrder[0] pairs
        // with Changes[n-1], and each pair must agree on both the release and the release it
        // replaced.
        if (preflight.RollbackOrder.Count != prediction.Changes.Count)
            return Incomplete(new(ModelPackageIssueCode.RollbackPlanMismatch));
        for (var index = 0; index < preflight.RollbackOrder.Count; index++)
        {
            var prerequisite = preflight.RollbackOrder[index];
            var change = prediction.Changes[
                preflight.RollbackOrder.Count - index - 1];
            if (prerequisite.Release != change.Release ||
                prerequisite.PreviousRelease != change.PreviousRelease)
                return Incomplete(new(
                    ModelPackageIssueCode.RollbackPlanMismatch, prerequisite.Release.Id));
        }

        // Rollback issues from the preflight block the rehearsal here even though they did not
        // block the install order. Each RestoreSnapshot step adds VerifiedSnapshotRequired naming
        // its plan member, so any plan with such a step ends incomplete.
        var issues = new List<ModelPackageIssue>(preflight.RollbackIssues);
        foreach (var prerequisite in preflight.RollbackOrder)
        {
            var declaration = prerequisite.Declaration;
            if (declaration?.Method is ModelPackageRollbackMethod.RestoreSnapshot)
                issues.Add(new(
                    ModelPackageIssueCode.VerifiedSnapshotRequired,
                    prerequisite.Release.Id, declaration.PlanMemberId));
        }
        if (issues.Count != 0) return new(null, [], [], OrderedIssues(issues));

        // Undoes steps on a copy of After: each step's release must be installed exactly, then is
        // swapped for its previous release or removed. In the example above, undoing b removes it
        // and undoing a restores a 1.0.0.
        var inventory = prediction.After.ToDictionary(
            release => release.Id, StringComparer.Ordinal);
        foreach (var prerequisite in preflight.RollbackOrder)
        {
            var id = prerequisite.Release.Id;
            var installed = inventory.GetValueOrDefault(id);
            if (installed != prerequisite.Release)
                return Incomplete(new(
                    ModelPackageIssueCode.RollbackInventoryMismatch, id,
                    null, prerequisite.Release.Version, installed?.Version));
            var previous = prerequisite.PreviousRelease;
            if (previous is not null) inventory[id] = previous;
            else inventory.Remove(id);
        }
        var after = SnapshotInventory(inventory);
        // Both sides are sorted snapshots, so the comparison does not depend on dictionary order.
        return after.SequenceEqual(preflight.InstalledBefore)
            ? new(preflight.Target, after, preflight.RollbackOrder, [])
            : Incomplete(new(ModelPackageIssueCode.RollbackBaselineMismatch));
    }

    /// <summary>
    /// Runs input shape checks that stop early, then per-package checks that gather every issue,
    /// then ordering and rollback checks. Install issues leave the plan empty; rollback issues are
    /// kept apart and leave the order intact.
    /// </summary>
    private static ModelPackagePreflightResult PreflightCore(
        ModelPackageTarget target,
        IReadOnlyList<ModelPackageInput> selection,
        IReadOnlyList<ModelPackageRelease> installed,
        IReadOnlyList<ModelPackageManifest>? retainedManifests)
    {
        var issues = new List<ModelPackageIssue>();
        var rollbackIssues = new List<ModelPackageIssue>();
        // A null target becomes InvalidTargetModel through the null-conditional reads. The
        // target!.ModelVersion use below is reached only when this check found nothing.
        if (string.IsNullOrWhiteSpace(target?.ModelRevision) ||
            !IsReleaseVersion(target?.ModelVersion)) issues.Add(new(ModelPackageIssueCode.InvalidTargetModel));
        if (selection is null) issues.Add(new(ModelPackageIssueCode.PackageSelectionMissing));
        var selected = new Dictionary<string, ModelPackageInput>(StringComparer.Ordinal);
        // Inputs are keyed by ordinal release id; a second input with the same id is reported
        // instead of replacing the first.
        foreach (var input in selection ?? [])
        {
            var release = input?.Manifest?.Release;
            if (input is null || !IsRelease(release)) issues.Add(new(ModelPackageIssueCode.InvalidPackageIdentity, release?.Id));
            else if (!selected.TryAdd(release.Id, input)) issues.Add(new(ModelPackageIssueCode.AmbiguousPackageIdentity, release.Id));
        }
        var baseline = IndexInstalled(installed, issues);
        // Returning here keeps null or duplicate inputs out of the dictionaries the next loop
        // indexes.
        if (issues.Count != 0) return Reject();

        var steps = new Dictionary<string, ModelPackageInstallStep>(StringComparer.Ordinal);
        var prerequisites = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (id, input) in selected)
        {
            var manifest = input.Manifest;
            var release = manifest.Release;
            var edges = new List<string>();
            // The edge list is registered before any skip, so every selected id is a key in
            // prerequisites and the lookups in SortDependencies find every dependency id.
            prerequisites.Add(id, edges);
            if (manifest.SchemaVersion != ModelPackageManifest.CurrentSchemaVersion)
            {
                issues.Add(new(ModelPackageIssueCode.UnsupportedManifestVersion, id));
                continue;
            }
            // The same id at the same version is refused; another version of an installed id is
            // allowed and replaces it.
            if (baseline.TryGetValue(id, out var installedRelease) && installedRelease.Version == release.Version)
                issues.Add(new(ModelPackageIssueCode.ReleaseAlreadyInstalled, id));
            var minimum = manifest.MinimumModelVersion;
            if (!IsReleaseVersion(minimum)) issues.Add(new(ModelPackageIssueCode.InvalidMinimumModelVersion, id));
            else if (target!.ModelVersion < minimum)
                issues.Add(new(ModelPackageIssueCode.ModelVersionTooLow, id, ExpectedVersion: minimum, ActualVersion: target.ModelVersion));
            // Edges gain only dependencies met by another selected package; installed ones need no
            // place in the install order.
            CheckDependencies(id, manifest.Dependencies, selected, baseline, edges, issues);
            var checkedMembers = CheckMembers(id, manifest.Members, input.Evidence, issues);
            steps.Add(id, new(release, Array.AsReadOnly(checkedMembers.ToArray())));
        }
        if (retainedManifests is not null)
            CheckRetainedDependencies(retainedManifests, selected, baseline, issues);

        // Sorting runs even when issues exist, so a cycle is reported alongside them.
        var order = SortDependencies(prerequisites, issues);
        if (issues.Count != 0) return Reject();
        var forward = order.Select(id => steps[id]).ToArray();
        // Rollback steps are the install order reversed, each paired with the installed release it
        // would restore, or null when the package is new. CheckRollback adds to rollbackIssues,
        // and its null result is kept on the step.
        var reverseSteps = order.AsEnumerable().Reverse()
            .Select(id =>
            {
                var step = steps[id];
                var rollback = CheckRollback(
                    step, selected[id].Manifest.Rollback, rollbackIssues);
                return new ModelPackageRollbackPrerequisite(
                    step.Release, baseline.GetValueOrDefault(id), rollback);
            })
            .ToArray();
        // Called with both orders, Reject builds the successful result; InstalledBefore is filled
        // only when a forward order exists.
        return Reject(forward, reverseSteps);

        ModelPackagePreflightResult Reject(
            ModelPackageInstallStep[]? forward = null,
            ModelPackageRollbackPrerequisite[]? reverse = null) =>
            new(target!, Array.AsReadOnly(forward ?? []), Array.AsReadOnly(reverse ?? []),
                OrderedIssues(issues), OrderedIssues(rollbackIssues),
                retainedManifests is not null,
                forward is null ? [] : SnapshotInventory(baseline));
    }

    /// <summary>
    /// Adds issues to the caller's list instead of failing; for a duplicated id, the first release
    /// stays indexed.
    /// </summary>
    private static Dictionary<string, ModelPackageRelease> IndexInstalled(
        IReadOnlyList<ModelPackageRelease>? installed, List<ModelPackageIssue> issues)
    {
        if (installed is null) issues.Add(new(ModelPackageIssueCode.InstalledInventoryMissing));
        var inventory = new Dictionary<string, ModelPackageRelease>(StringComparer.Ordinal);
        foreach (var release in installed ?? [])
        {
            if (!IsRelease(release)) issues.Add(new(ModelPackageIssueCode.InvalidInstalledIdentity, release?.Id));
            else if (!inventory.TryAdd(release.Id, release))
                issues.Add(new(ModelPackageIssueCode.AmbiguousInstalledIdentity, release.Id));
        }
        return inventory;
    }

    /// <summary>
    /// Sorted by ordinal id, so two snapshots compare with SequenceEqual regardless of insertion
    /// order.
    /// </summary>
    private static IReadOnlyList<ModelPackageRelease> SnapshotInventory(
        Dictionary<string, ModelPackageRelease> inventory) => Array.AsReadOnly(inventory.Values
            .OrderBy(release => release.Id, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Checks that the selection keeps the installed packages it does not replace working. Each
    /// installed, unselected release needs exactly one retained manifest of the same version, whose
    /// dependencies are resolved against the selection first. For example, installed app 1.0.0
    /// needing lib 1.0.0 with lib 2.0.0 selected yields DependencyVersionMismatch for app, expected
    /// 1.0.0, actual 2.0.0.
    /// </summary>
    private static void CheckRetainedDependencies(
        IReadOnlyList<ModelPackageManifest> retainedManifests,
        Dictionary<string, ModelPackageInput> selected,
        Dictionary<string, ModelPackageRelease> baseline, List<ModelPackageIssue> issues)
    {
        var manifests = new Dictionary<string, ModelPackageManifest>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manifest in retainedManifests)
        {
            var release = manifest?.Release;
            if (manifest is null || !IsRelease(release))
                issues.Add(new(ModelPackageIssueCode.InvalidRetainedManifestIdentity,
                    release?.Id));
            else if (baseline.ContainsKey(release.Id) && !selected.ContainsKey(release.Id) &&
                     !manifests.TryAdd(release.Id, manifest))
                ambiguous.Add(release.Id);
        }

        foreach (var (id, release) in baseline)
        {
            if (selected.ContainsKey(id)) continue;
            if (ambiguous.Contains(id))
            {
                issues.Add(new(
                    ModelPackageIssueCode.AmbiguousRetainedManifest, id,
                    ExpectedVersion: release.Version));
                continue;
            }
            if (!manifests.TryGetValue(id, out var retained))
            {
                issues.Add(new(
                    ModelPackageIssueCode.MissingRetainedManifest, id,
                    ExpectedVersion: release.Version));
                continue;
            }
            if (retained.Release.Version != release.Version)
            {
                issues.Add(new(
                    ModelPackageIssueCode.RetainedManifestVersionMismatch, id,
                    ExpectedVersion: release.Version,
                    ActualVersion: retained.Release.Version));
                continue;
            }
            if (retained.SchemaVersion != ModelPackageManifest.CurrentSchemaVersion)
            {
                issues.Add(new(
                    ModelPackageIssueCode.UnsupportedManifestVersion, id));
                continue;
            }
            // Edges are null: retained packages are already installed and take no place in the
            // install order.
            CheckDependencies(
                id, retained.Dependencies, selected, baseline, null, issues);
        }
    }

    /// <summary>
    /// Resolves each declared dependency to the selected release with that id if there is one, else
    /// to the installed one, and requires an exact version match.
    /// </summary>
    private static void CheckDependencies(string releaseId, IReadOnlyList<ModelPackageRelease>? dependencies,
        Dictionary<string, ModelPackageInput> selected, Dictionary<string, ModelPackageRelease> baseline,
        List<string>? edges, List<ModelPackageIssue> issues)
    {
        if (dependencies is null)
        {
            issues.Add(new(ModelPackageIssueCode.DependencyDeclarationsMissing, releaseId));
            return;
        }
        var seen = new Dictionary<string, ModelPackageRelease>(StringComparer.Ordinal);
        var baselineIssueCount = issues.Count;
        foreach (var dependency in dependencies)
        {
            if (!IsRelease(dependency)) issues.Add(new(ModelPackageIssueCode.InvalidDependencyIdentity, releaseId, dependency?.Id));
            else if (!seen.TryAdd(dependency.Id, dependency)) issues.Add(new(ModelPackageIssueCode.AmbiguousDependencyIdentity, releaseId, dependency.Id));
        }
        // Identity problems stop resolution, so a duplicated dependency is not also reported as
        // missing or mismatched.
        if (issues.Count != baselineIssueCount) return;
        foreach (var (id, requirement) in seen)
        {
            var present = selected.TryGetValue(id, out var selectedInput);
            // A selected release takes precedence over the installed one with the same id. So
            // needing lib 1.0.0 while lib 1.0.0 is installed and lib 2.0.0 is selected yields
            // DependencyVersionMismatch.
            var release = present ? selectedInput!.Manifest.Release : baseline.GetValueOrDefault(id);
            if (release is null) issues.Add(new(ModelPackageIssueCode.MissingDependency, releaseId, id, requirement.Version));
            else if (release.Version != requirement.Version)
                issues.Add(new(ModelPackageIssueCode.DependencyVersionMismatch, releaseId, id, requirement.Version, release.Version));
            else if (present) edges?.Add(id);
        }
    }

    /// <summary>
    /// Orders ids so that each follows its selected prerequisites, breaking ties by smallest
    /// ordinal id. On a cycle it adds one DependencyCycle issue naming two ids on the cycle, and
    /// the returned order omits every id on the cycle or depending on it.
    /// </summary>
    private static List<string> SortDependencies(Dictionary<string, List<string>> prerequisites,
        List<ModelPackageIssue> issues)
    {
        // remaining counts unmet prerequisites per id; dependents is the reverse edge map, used to
        // free ids as their prerequisites are emitted.
        var remaining = prerequisites.ToDictionary(row => row.Key, row => row.Value.Count, StringComparer.Ordinal);
        var dependents = prerequisites.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var (id, dependencies) in prerequisites)
            foreach (var dependency in dependencies) dependents[dependency].Add(id);

        // Deterministic Kahn flood: always free the smallest ordinal id.
        var ready = new SortedSet<string>(remaining.Where(row => row.Value == 0).Select(row => row.Key), StringComparer.Ordinal);
        var order = new List<string>(prerequisites.Count);
        while (ready.Count != 0)
        {
            var id = ready.Min!;
            ready.Remove(id);
            order.Add(id);
            foreach (var dependent in dependents[id])
                if (--remaining[dependent] == 0) ready.Add(dependent);
        }
        // Every unemitted id still has an unemitted prerequisite, so following the smallest one
        // from the smallest stuck id must revisit an id, and that id lies on a cycle. For example,
        // app needs lib, lib needs core and core needs lib: the walk goes app, lib, core, lib and
        // reports lib with core.
        if (order.Count != prerequisites.Count)
        {
            var first = remaining.Where(row => row.Value > 0).Select(row => row.Key).Min(StringComparer.Ordinal)!;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (seen.Add(first)) first = NextInCycle(first);
            issues.Add(new(ModelPackageIssueCode.DependencyCycle, first, NextInCycle(first)));

            string NextInCycle(string start) => prerequisites[start]
                .Where(dependency => remaining[dependency] > 0)
                .Min(StringComparer.Ordinal)!;
        }
        return order;
    }

    /// <summary>
    /// Matches declared members to evidence by ordinal id and returns the verified members sorted
    /// by id with lowercase digests. Null or duplicate ids on either side return an empty list at
    /// once; otherwise every member is checked and each failure recorded.
    /// </summary>
    private static List<ModelPackageCheckedMember> CheckMembers(string releaseId, IReadOnlyList<ModelPackageMember>? members,
        IReadOnlyList<ModelPackageMemberEvidence>? evidence, List<ModelPackageIssue> issues)
    {
        var result = new List<ModelPackageCheckedMember>();
        if (members is null) { issues.Add(new(ModelPackageIssueCode.MemberDeclarationsMissing, releaseId)); return result; }
        var declared = new Dictionary<string, ModelPackageMember>(StringComparer.Ordinal);
        var supplied = new Dictionary<string, ModelPackageMemberEvidence>(StringComparer.Ordinal);
        var structuralIssueCount = issues.Count;
        foreach (var member in members)
        {
            if (member is null || !IsIdentifier(member.Id)) issues.Add(new(ModelPackageIssueCode.InvalidMemberIdentity, releaseId));
            else if (!declared.TryAdd(member.Id, member)) issues.Add(new(ModelPackageIssueCode.AmbiguousMemberIdentity, releaseId, member.Id));
        }
        foreach (var item in evidence ?? [])
        {
            if (item is null || !IsIdentifier(item.MemberId)) issues.Add(new(ModelPackageIssueCode.InvalidEvidenceIdentity, releaseId));
            else if (!supplied.TryAdd(item.MemberId, item)) issues.Add(new(ModelPackageIssueCode.AmbiguousEvidenceIdentity, releaseId, item.MemberId));
        }
        if (issues.Count != structuralIssueCount) return result;
        // Evidence for undeclared ids is reported, but the declared members are still checked.
        foreach (var id in supplied.Keys.Except(declared.Keys, StringComparer.Ordinal))
            issues.Add(new(ModelPackageIssueCode.UnexpectedMemberEvidence, releaseId, id));
        foreach (var (id, member) in declared.OrderBy(row => row.Key, StringComparer.Ordinal))
        {
            if (!IsSha256(member.Sha256)) { issues.Add(new(ModelPackageIssueCode.InvalidDeclaredDigest, releaseId, id)); continue; }
            if (!supplied.TryGetValue(id, out var item)) { issues.Add(new(ModelPackageIssueCode.MissingMemberEvidence, releaseId, id)); continue; }
            var digestIssue = ReadDigest(item, out var computed);
            if (digestIssue is not null) issues.Add(new(digestIssue.Value, releaseId, id));
            else if (!string.Equals(member.Sha256, computed, StringComparison.OrdinalIgnoreCase))
                issues.Add(new(ModelPackageIssueCode.DigestMismatch, releaseId, id));
            else result.Add(new(id, member.Sha256.ToLowerInvariant(), item.Kind));
        }
        return result;
    }

    /// <summary>
    /// Derives the digest to compare from one evidence item. Raw content with no digest is hashed.
    /// A digest without content is accepted only for CallerAttestedDigest; SignedDigest gets
    /// UntrustedMemberDigest. Content and a digest together, or neither, give
    /// InvalidMemberEvidence.
    /// </summary>
    private static ModelPackageIssueCode? ReadDigest(ModelPackageMemberEvidence item, out string? digest)
    {
        digest = null;
        if (item.Kind is ModelPackageMemberEvidenceKind.SuppliedContent &&
            item.Content is { } payload && item.Sha256 is null)
        {
            digest = Convert.ToHexStringLower(SHA256.HashData(payload.Span));
            return null;
        }
        if (item.Content is null && IsSha256(item.Sha256))
        {
            if (item.Kind is ModelPackageMemberEvidenceKind.SignedDigest) return ModelPackageIssueCode.UntrustedMemberDigest;
            if (item.Kind is ModelPackageMemberEvidenceKind.CallerAttestedDigest) { digest = item.Sha256; return null; }
        }
        return ModelPackageIssueCode.InvalidMemberEvidence;
    }

    /// <summary>
    /// Returns the declaration only when it is usable; otherwise it records one issue and returns
    /// null. Unknown impact or method counts as invalid, and DataLossPossible requires
    /// RestoreSnapshot. The plan member must be among the step's verified members, so a member that
    /// failed its digest check gives UnknownRollbackMember.
    /// </summary>
    private static ModelPackageRollback? CheckRollback(ModelPackageInstallStep step,
        ModelPackageRollback? declaration, List<ModelPackageIssue> issues)
    {
        var id = step.Release.Id;
        var invalid = declaration is null || !IsIdentifier(declaration.PlanMemberId) ||
            declaration.DataImpact is not (ModelPackageDataImpact.NoDataLoss or ModelPackageDataImpact.DataLossPossible) ||
            declaration.Method is not (ModelPackageRollbackMethod.ReverseMigration or ModelPackageRollbackMethod.RestoreSnapshot);
        if (invalid) issues.Add(new(ModelPackageIssueCode.UnknownRollbackData, id));
        else if (declaration!.DataImpact is ModelPackageDataImpact.DataLossPossible &&
                 declaration.Method is not ModelPackageRollbackMethod.RestoreSnapshot)
            issues.Add(new(ModelPackageIssueCode.SnapshotRestoreRequired, id, declaration.PlanMemberId));
        else if (!step.CheckedMembers.Any(member => member.Id == declaration.PlanMemberId))
            issues.Add(new(ModelPackageIssueCode.UnknownRollbackMember, id, declaration.PlanMemberId));
        else return declaration;
        return null;
    }

    /// <summary>
    /// NotNullWhen lets callers read the release after a true result without null checks.
    /// </summary>
    private static bool IsRelease([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] ModelPackageRelease? release) => release is not null &&
        IsIdentifier(release.Id) && IsReleaseVersion(release.Version);

    /// <summary>Release versions are major.minor.patch only, without a revision segment.</summary>
    private static bool IsReleaseVersion([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Version? version) =>
        version is not null && version.Build >= 0 && version.Revision == -1;

    /// <summary>
    /// Rejects null, empty and all-whitespace ids and any leading or trailing whitespace; inner
    /// spaces pass, so "a b" is accepted and " a" is not.
    /// </summary>
    private static bool IsIdentifier(string? id) => !string.IsNullOrWhiteSpace(id) && id == id.Trim();
    /// <summary>
    /// Exactly 64 ASCII hex digits in either case, the hex form of a 32-byte SHA-256.
    /// </summary>
    private static bool IsSha256(string? digest) => digest?.Length == 64 && digest.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Drops duplicates by default equality, then sorts by package id, subject id, code and
    /// versions, so the same issues always come out in the same order. Null ids sort first under
    /// ordinal comparison. ExportPackage relies on this order when it keeps only the first issue.
    /// </summary>
    private static IReadOnlyList<ModelPackageIssue> OrderedIssues(List<ModelPackageIssue> issues) => Array.AsReadOnly(issues.Distinct().OrderBy(issue => issue.PackageId, StringComparer.Ordinal)
            .ThenBy(issue => issue.SubjectId, StringComparer.Ordinal).ThenBy(issue => issue.Code)
            .ThenBy(issue => issue.ExpectedVersion).ThenBy(issue => issue.ActualVersion).ToArray());
}
