/*
 * Updates one form in a published form catalog and writes the result as a new catalog file. It
 * reads a publication file and an edit request, then checks the adapter declaration. It confirms
 * that the request names this catalog's exact bytes, model context and model revision, and then
 * loads the catalog. Label edits and then property batches are applied to a draft of one form,
 * each edit building on the previous draft revision. The draft is published, written through a
 * temporary file that is reopened and compared, and a before/after JSON report is printed. Helpers
 * throw CommandError with a stage and code, which Run turns into the same stage-plus-diagnostic
 * error line that Fail writes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.FormPublication;

/// <summary>Reopens a publication-bound form draft, applies caller-confirmed edits, and emits a checksum-bound catalog.</summary>
internal static class FormPublicationCommand
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid UTF-8. DecoderFallbackException derives from
    /// ArgumentException, so IsFileError maps malformed input to INPUT_READ_FAILED.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Used for the catalog snapshot and for both output streams: camelCase names and enums,
    /// duplicate properties rejected, and required and non-nullable members enforced.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>
    /// Copies every Json setting and also rejects unknown members, so misspelled fields in the
    /// publication or edits file fail as INVALID_JSON. The catalog snapshot is read with the laxer
    /// Json options.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJson = new(Json)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    private static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    /// <summary>
    /// Takes its writers as parameters, so the command can run with captured output. It returns 2
    /// for bad usage, 1 for any reported failure and 0 on success.
    /// </summary>
    internal static int Run(string[] args, TextWriter output, TextWriter errors)
    {
        // Exactly four paths are required; any other count prints usage.
        if (args is not [var publicationPath, var catalogPath, var editsPath, var newCatalogPath])
        {
            errors.WriteLine("Usage: LegacyApi.FormPublication <publication.json> <catalog.json> <edits.json> <new-catalog.json>");
            return 2;
        }
        try
        {
            var publicationFile = Read<PublicationFile>(ReadFile(publicationPath, "publication"), "publication", RequestJson);
            var edits = Read<EditRequest>(ReadFile(editsPath, "edits"), "edits", RequestJson);
            var publication = publicationFile.Publication;
            var adapter = publicationFile.Adapter;
            // The adapter must declare the current contract version, a defined DbVersion, a
            // non-blank adapter version and valid capabilities. Its metadata status must be Exact
            // or Experimental.
            if (adapter.ContractVersion != ILegasyAdapter.CurrentContractVersion
                || !Enum.IsDefined(adapter.DbVersion)
                || string.IsNullOrWhiteSpace(adapter.AdapterVersion)
                || !adapter.HasValidCapabilities()
                || adapter.EffectiveMetadataStatus is not
                    (LegacyCapabilityStatus.Exact or LegacyCapabilityStatus.Experimental))
                return Fail(errors, "publication", new { code = "ADAPTER_DECLARATION_UNSUPPORTED" });
            // The catalog is kept as raw text so the digest covers the caller's exact bytes before
            // any parsing.
            var catalogText = ReadFile(catalogPath, "catalog");
            // A null publication.Model makes the revision comparison fail because ModelRevision
            // must be non-blank. This is why publication.Model! is used further down.
            if (string.IsNullOrWhiteSpace(edits.ModelContext)
                || edits.ModelContext != publication.ModelContext
                || string.IsNullOrWhiteSpace(edits.ModelRevision)
                || edits.ModelRevision != publication.Model?.ModelRevision
                || edits.BaseCatalogSha256 != CatalogDigest(catalogText))
                return Fail(errors, "base", new { code = "BASE_PUBLICATION_MISMATCH" });
            var snapshot = Read<PublishedFormCatalogSnapshot>(catalogText, "catalog", Json);
            // Load yields either a catalog or diagnostics and model issues, which are reported as
            // they are.
            var load = PublishedFormCatalog.Load(publication, snapshot, adapter, publicationFile.ComponentRegistry);
            if (load.Catalog is not { } publishedCatalog)
                return Fail(errors, "catalog", new { load.Diagnostics, load.ModelIssues });
            // A null draft is reported as a base form revision mismatch.
            var draft = PublishedFormDraft.Open(publishedCatalog, edits.FormId, edits.BaseFormRevision);
            if (draft is null)
                return Fail(errors, "open", new { code = "BASE_FORM_REVISION_MISMATCH", edits.FormId, edits.BaseFormRevision });
            // Missing arrays count as empty; a request with no label and no property edits is
            // rejected.
            var labels = edits.Labels ?? [];
            var properties = edits.Properties ?? [];
            if (labels.Length + properties.Length == 0)
                return Fail(errors, "edits", new { code = "NO_EDITS" });
            // Each edit passes the current DraftRevision, and on success the returned draft
            // replaces it. The first failure stops the run with that edit's index and leaves all
            // files untouched.
            for (var index = 0; index < labels.Length; index++)
            {
                var edit = labels[index];
                if (edit is null)
                    return Fail(errors, "label", new { index, code = "INVALID_EDIT" });
                var changed = draft.EditLabel(draft.DraftRevision, edit.ComponentId, edit.Locale, edit.Translation);
                if (changed.Draft is not { } nextLabelDraft)
                    return Fail(errors, "label", new { index, changed.Issue });
                draft = nextLabelDraft;
            }
            for (var index = 0; index < properties.Length; index++)
            {
                var edit = properties[index];
                if (edit is null)
                    return Fail(errors, "properties", new { index, code = "INVALID_EDIT" });
                var changed = draft.EditComponentProperties(draft.DraftRevision, edit.ComponentId, edit.Values);
                if (changed.Draft is not { } nextPropertyDraft)
                    return Fail(errors, "properties", new { index, changed.Issue, changed.ComponentDiagnostic });
                draft = nextPropertyDraft;
            }
            // Publishing is pinned to the catalog revision that was loaded and to the final draft
            // revision.
            var publish = publishedCatalog.Publish(draft, publishedCatalog.CatalogRevision, draft.DraftRevision);
            if (publish.Catalog is not { } nextCatalog || publish.FormRevision is not { } formRevision)
                return Fail(errors, "publish", new { publish.Issue, publish.Diagnostics });
            // The before view comes from the unmodified in-memory catalog at the base revision.
            var before = publishedCatalog.ReadForm(edits.FormId, edits.BaseFormRevision)!;
            // The after view is read from the reimported file, so the report reflects what was
            // written to disk.
            var after = WriteCatalog(newCatalogPath, nextCatalog, publication.Model!, edits.FormId, formRevision);
            // Label entries are one per label edit. Property entries are flattened one per value,
            // so batches with 3 and 1 values give 4 entries.
            output.WriteLine(JsonSerializer.Serialize(new
            {
                ModelContext = edits.ModelContext,
                ModelRevision = publishedCatalog.ModelRevision,
                ContractVersion = adapter.ContractVersion,
                AdapterVersion = adapter.AdapterVersion,
                DbVersion = adapter.DbVersion,
                BaseCatalogSha256 = edits.BaseCatalogSha256,
                FormId = edits.FormId,
                baseFormRevision = before.Revision,
                publishedFormRevision = after.Revision,
                labels = labels.Select(edit => new
                {
                    ComponentId = edit.ComponentId,
                    Locale = edit.Locale,
                    before = ReadLabel(before, edit),
                    after = ReadLabel(after, edit),
                }),
                properties = properties.SelectMany(edit => edit.Values.Select(value => new
                {
                    ComponentId = edit.ComponentId,
                    Name = value.Name,
                    before = ReadProperty(before, edit.ComponentId, value.Name),
                    after = ReadProperty(after, edit.ComponentId, value.Name),
                })),
            }, Json));
            return 0;
        }
        catch (CommandError error)
        {
            return Fail(errors, error.Stage, new { error.Code });
        }
    }

    /// <summary>
    /// A null ComponentId selects the form-level labels. A missing component or locale yields null.
    /// </summary>
    private static string? ReadLabel(PublishedFormSchema form, LabelEdit edit) =>
        (edit.ComponentId is null ? form.Labels : FindComponent(form, edit.ComponentId)?.Labels)?.GetValueOrDefault(edit.Locale);

    /// <summary>
    /// Matches the first property with that name. It yields null when the component is absent, has
    /// no property list, or has no match.
    /// </summary>
    private static JsonElement? ReadProperty(PublishedFormSchema form, string componentId, string name) =>
        FindComponent(form, componentId) is { Properties: { } properties } component
            && properties.FirstOrDefault(property => property.Name == name) is var match
                ? match?.Value : null;

    private static PublishedFormComponent? FindComponent(PublishedFormSchema form, string componentId) =>
        form.Components.FirstOrDefault(component => component.Id == componentId);

    /// <summary>Checksums the caller's catalog bytes after the portable CRLF to LF normalization.</summary>
    private static string CatalogDigest(string catalog) =>
        Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(catalog.Replace("\r\n", "\n", StringComparison.Ordinal))));

    /// <summary>
    /// Every reported failure goes to the error writer as one JSON object of stage and diagnostic,
    /// with exit code 1.
    /// </summary>
    private static int Fail(TextWriter errors, string stage, object diagnostic)
    {
        errors.WriteLine(JsonSerializer.Serialize(new { stage, diagnostic }, Json));
        return 1;
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into a JsonException, so it is
    /// reported as INVALID_JSON like any parse error.
    /// </summary>
    private static T Read<T>(string text, string stage, JsonSerializerOptions options) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(text, options) ?? throw new JsonException("Expected a JSON object."); }
        catch (JsonException) { throw new CommandError(stage, "INVALID_JSON"); }
    }

    private sealed record PublicationFile(
        SavedFilterPublication Publication, AdapterDescriptor Adapter,
        InstalledFormComponentRegistrySnapshot? ComponentRegistry = null);
    private sealed record EditRequest(
        string ModelContext, string ModelRevision, string BaseCatalogSha256,
        string FormId, string BaseFormRevision,
        LabelEdit[]? Labels = null, PropertyBatch[]? Properties = null);
    private sealed record LabelEdit(string Locale, string Translation, string? ComponentId = null);
    private sealed record PropertyBatch(string ComponentId, FormDraftPropertyEdit[] Values);

    /// <summary>
    /// The path passes LocalPath first. Path rejections, read errors and decoding errors all become
    /// INPUT_READ_FAILED for the given stage.
    /// </summary>
    private static string ReadFile(string path, string stage)
    {
        try { return File.ReadAllText(LocalPath(path, reading: true), Utf8); }
        catch (Exception error) when (IsFileError(error)) { throw new CommandError(stage, "INPUT_READ_FAILED"); }
    }

    /// <summary>Atomically replaces the caller's catalog only after the portable contract reopens the written bytes.</summary>
    private static PublishedFormSchema WriteCatalog(
        string path, PublishedFormCatalog catalog, PublishedModelRevision model, string formId, string revision)
    {
        try
        {
            var destination = LocalPath(path, reading: false);
            // The temporary file sits beside the destination, so the final move stays within one
            // directory. The random name avoids colliding with other runs.
            var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".form-publication-{Guid.NewGuid():N}.tmp");
            // True while a temporary file exists that the finally block must delete.
            var created = false;
            try
            {
                var snapshot = catalog.Export();
                // CreateNew fails if the name already exists and never overwrites another file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
                    snapshot.WriteTo(writer);
                }
                // Reopens the bytes from disk. The target form must be readable at the published
                // revision, and a re-export must deep-equal the snapshot, or the write stops with
                // PORTABLE_CATALOG_MISMATCH.
                var imported = PublishedFormCatalog.Import(model, File.ReadAllText(temporary, Utf8)).Catalog;
                if (imported?.ReadForm(formId, revision) is not { } form
                    || !JsonElement.DeepEquals(snapshot, imported.Export()))
                    throw new CommandError("reopen", "PORTABLE_CATALOG_MISMATCH");
                // With overwrite false the move throws if the destination already exists, and that
                // is reported as OUTPUT_WRITE_FAILED.
                File.Move(temporary, destination, overwrite: false);
                // After the move the temporary name no longer exists, so cleanup must be skipped.
                created = false;
                return form;
            }
            finally
            {
                // Runs on every failure, including the mismatch error, so no temporary file is
                // left behind.
                if (created)
                    File.Delete(temporary);
            }
        }
        catch (Exception error) when (IsFileError(error)) { throw new CommandError("output", "OUTPUT_WRITE_FAILED"); }
    }

    /// <summary>Asserts the full local mount path and rejects links before authored JSON enters the CLI's process.</summary>
    private static string LocalPath(string path, bool reading)
    {
        // On Windows, the root must be a three-character drive root such as C:\ and the rest of
        // the path may contain no colon. Network drives are refused.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        if (OperatingSystem.IsWindows() && (root.Length != 3 || root[1] != ':' || full.AsSpan(root.Length).Contains(':')
            || new DriveInfo(root).DriveType == DriveType.Network))
        {
            throw new ArgumentException("Supply a local file path.");
        }
        // Walks each component down from the root and refuses any reparse point. When writing, the
        // last component is skipped because the file need not exist yet. Example: C:\data\out.json
        // checks C:\data and C:\data\out.json when reading, but only C:\data when writing.
        var parts = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var index = 0; index < parts.Length - (reading ? 0 : 1); index++)
        {
            current = Path.Combine(current, parts[index]);
            // A missing component makes GetAttributes throw an IOException, which callers map to
            // their read or write failure.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("Supply a file path without redirection.");
        }
        return full;
    }

    /// <summary>
    /// ArgumentException is included so LocalPath rejections and decoding errors become
    /// CommandErrors rather than escaping Run.
    /// </summary>
    private static bool IsFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// The message is the code; Run reports only Stage and Code.
    /// </summary>
    private sealed class CommandError(string stage, string code) : Exception(code)
    {
        public string Stage { get; } = stage;
        public string Code { get; } = code;
    }
}
