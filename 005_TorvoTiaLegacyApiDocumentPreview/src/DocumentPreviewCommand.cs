/*
 * Renders a Word template preview from the command line, either for one published record or, with
 * --detail, for repeated detail rows with an optional nested repeat. Run checks the arguments, and
 * each render path reads a profile and a context as strict JSON, passes them through Prepare to
 * load the catalog and pick the exact template, and then hands the plan and template bytes to
 * WordTextSubstitution. A render diagnostic or any caught error becomes one JSON line on the error
 * writer and exit code 1. Only a clean render writes a new .docx file and prints template evidence
 * and warnings, with exit code 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.DocumentPreview;

internal static class DocumentPreviewCommand
{
    /// <summary>
    /// Input is parsed strictly: duplicate properties, unknown members and missing required
    /// constructor parameters all raise JsonException. Enums are read as camelCase names, and only
    /// WordTableRowEmptyPolicy also rejects numeric values.
    /// </summary>
    private static readonly JsonSerializerOptions InputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters =
        {
            new SuppliedValueConverter(),
            new JsonStringEnumConverter<Contracts.DocumentTemplateContextSupport>(
                JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<Contracts.WordTextTarget>(
                JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<Contracts.WordTextEmptyPolicy>(
                JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<Contracts.WordTableRowEmptyPolicy>(
                JsonNamingPolicy.CamelCase, allowIntegerValues: false)
        }
    };

    /// <summary>
    /// Null properties are omitted, so diagnostic fields such as ItemIndex only appear when set.
    /// The enums are written by their member names, since no naming policy is passed here.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter<Contracts.WordTextTarget>(),
            new JsonStringEnumConverter<Contracts.WordSubstitutionAction>()
        }
    };

    /// <summary>
    /// Run receives the output and error writers as parameters, so Main only binds them to the
    /// console.
    /// </summary>
    private static int Main(string[] args) =>
        Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter errors)
    {
        // Detail mode is chosen only when --detail is the first argument, and then exactly five
        // arguments are required. Otherwise four or five are allowed, the fifth being the picture,
        // so six plain arguments print usage and return 2.
        bool detail = args is [ "--detail", .. ];
        if (detail ? args.Length != 5 : args.Length is not 4 and not 5)
        {
            errors.WriteLine("Usage: LegacyApi.DocumentPreview <template.docx> <profile.json> <context.json> <output.docx> [picture.png-or-jpg]");
            errors.WriteLine("       LegacyApi.DocumentPreview --detail <template.docx> <detail-profile.json> <detail-context.json> <output.docx>");
            return 2;
        }

        // Dropping the flag gives both render paths the same positions: template 0, profile 1,
        // context 2, output 3.
        if (detail)
            args = args[1..];

        try
        {
            Contracts.WordTemplateRunResult rendered = detail
                ? RenderDetails(args)
                : RenderRecord(args);
            // The evidence is built before the diagnostic check because it is reported both when
            // rendering fails and when it succeeds.
            var templateEvidence = new
            {
                sourceId = rendered.Source.Id,
                sourceRevision = rendered.Source.Revision,
                modelRevision = rendered.Source.ModelRevision,
                templateId = rendered.Template.Id,
                templateRevision = rendered.Template.Revision,
                expectedTemplateSha256 = rendered.Template.Sha256,
                actualTemplateSha256 = rendered.ActualTemplateSha256
            };

            // On a render diagnostic the method returns before WriteDocument, so no output file is
            // created.
            if (rendered.Diagnostic is { } diagnostic)
            {
                WriteJson(errors, new
                {
                    stage = "render",
                    code = diagnostic.Issue.ToString(),
                    diagnostic.BindingIndex,
                    diagnostic.Field,
                    diagnostic.ItemIndex,
                    diagnostic.ChildItemIndex,
                    templateEvidence
                });
                return 1;
            }

            // The document is written before any success JSON, so a failed write reaches the catch
            // below and nothing is printed to the output writer.
            WriteDocument(args[3], rendered.Docx);
            WriteJson(output, new { templateEvidence, rendered.Warnings });
            return 0;
        }
        catch (PreviewError error)
        {
            // PreviewError covers argument, file, profile and context failures, and the message
            // text is reported as the detail.
            WriteJson(errors, new { stage = error.Stage, code = error.Code, detail = error.Message });
            return 1;
        }
        catch (PreviewCatalogError error)
        {
            // Catalog failures have no message of their own, so the diagnostic's pointer, subject
            // and capability status are reported instead.
            Contracts.DocumentTemplateDiagnostic diagnostic = error.Diagnostic;
            WriteJson(errors, new
            {
                stage = error.Stage,
                code = diagnostic.Issue.ToString(),
                diagnostic.Pointer,
                diagnostic.Subject,
                diagnostic.CapabilityStatus
            });
            return 1;
        }
    }

    /// <summary>
    /// Both JSON files are read and the plan is prepared before the template bytes are loaded, so
    /// catalog or selection errors surface without touching the template. A context without a
    /// record passes a null source to Prepare.
    /// </summary>
    private static Contracts.WordTemplateRunResult RenderRecord(string[] args)
    {
        PreviewProfile profile = ReadJson<PreviewProfile>(args[1], "profile");
        PreviewContext context = ReadJson<PreviewContext>(args[2], "context");
        Contracts.DocumentTemplateRunPlan prepared = Prepare(
            profile.Catalog,
            profile.Selector,
            context.Publication,
            context.Adapter,
            context.Record?.Source,
            context.Selection);
        byte[] template = ReadBytes(args[0], "template");
        ReadOnlyMemory<byte>? picture = args.Length == 5
            ? new ReadOnlyMemory<byte>(ReadBytes(args[4], "picture"))
            : null;
        return Contracts.WordTextSubstitution.RunPublishedRecord(
            prepared,
            template,
            profile.Mappings,
            context.Record,
            picture);
    }

    /// <summary>
    /// The detail snapshot and the repeat profile are checked for presence before the catalog is
    /// loaded.
    /// </summary>
    private static Contracts.WordTemplateRunResult RenderDetails(string[] args)
    {
        DetailPreviewProfile profile = ReadJson<DetailPreviewProfile>(args[1], "profile");
        DetailPreviewContext context = ReadJson<DetailPreviewContext>(args[2], "context");
        Contracts.DocumentTemplateDetailContext details = context.Details
            ?? throw new PreviewError("context", "DetailSnapshotRequired", "Supply the detail snapshot in /details.");
        DetailRepeatProfile repeat = profile.Repeat
            ?? throw new PreviewError("profile", "DetailRepeatRequired", "Supply the row repeat profile in /repeat.");
        Contracts.DocumentTemplateRunPlan prepared = Prepare(
            profile.Catalog,
            profile.Selector,
            context.Publication,
            context.Adapter,
            context.Source,
            context.Selection,
            details);
        // A detail dataset refreshed at another model revision than the
        // prepared source is rejected.
        for (int datasetIndex = 0; datasetIndex < details.Datasets.Length; datasetIndex++)
        {
            // A dataset with no refresh request or no model revision is skipped. Only an explicit
            // revision that differs from the prepared source fails, for example dataset 2 reports
            // /details/datasets/2/refresh/request/modelRevision.
            string? snapshotRevision = details.Datasets[datasetIndex].Refresh.Request?.ModelRevision;
            if (snapshotRevision is not null && snapshotRevision != prepared.Source.ModelRevision)
                throw new PreviewCatalogError(
                    "selection",
                    new Contracts.DocumentTemplateDiagnostic(
                        Contracts.DocumentTemplateIssue.DetailRefreshRevisionMismatch,
                        $"/details/datasets/{datasetIndex}/refresh/request/modelRevision"));
        }
        // Detail mode takes no picture argument, so a selected template with a picture binding is
        // refused.
        if (prepared.Template.Picture is not null)
            throw new PreviewError("profile", "UnsupportedDetailPicture", "Use a published detail template without a document picture binding.");
        // The nested profile and the nested snapshot must be supplied together. A profile with
        // /repeat/nested but a context without /nested fails here.
        if ((repeat.Nested is null) != (context.Nested is null))
            throw new PreviewError(
                "context",
                "NestedDetailInputsMismatch",
                "Supply /repeat/nested and context /nested together.");

        Contracts.WordPublishedNestedDetailRepeat? nested = null;
        if (repeat.Nested is { } profileNested &&
            context.Nested is { } snapshot)
        {
            // A missing parent binding and one that names a slot other than the outer repeat are
            // both rejected with the same code.
            if (snapshot.ParentBinding is not { } parentBinding ||
                parentBinding != repeat.Binding)
                throw new PreviewError(
                    "context",
                    "DetailScopeMismatch",
                    "The nested snapshot must name the parent repeat's binding slot.");
            // When no prepared dataset has the parent binding, nested stays null and the render
            // runs with only the outer repeat.
            Contracts.DocumentTemplatePreparedDetailDataset? parent = prepared.Details.Datasets
                .FirstOrDefault(dataset => dataset.Binding == snapshot.ParentBinding);
            if (parent is not null)
                nested = new Contracts.WordPublishedNestedDetailRepeat(
                    parent,
                    profileNested.PrototypeTag,
                    profileNested.Bindings,
                    snapshot.Groups,
                    profileNested.EmptyPolicy);
        }

        // The template file is read only after every profile and context check has passed.
        return Contracts.WordTextSubstitution.RunPublishedDetail(
            prepared,
            ReadBytes(args[0], "template"),
            new Contracts.WordPublishedDetailRepeat(
                repeat.Binding,
                repeat.PrototypeTag,
                repeat.Mappings,
                repeat.EmptyPolicy)
            {
                Detail = nested
            });
    }

    /// <summary>
    /// Requires both the template id and the revision, so the catalog never picks a template by id
    /// alone. Load diagnostics are tagged with the "catalog" stage and preparation diagnostics with
    /// "selection". Details stay null in record mode.
    /// </summary>
    private static Contracts.DocumentTemplateRunPlan Prepare(
        Contracts.DocumentTemplateSnapshot catalog,
        Contracts.DocumentTemplateSelector selector,
        Contracts.SavedFilterPublication publication,
        Contracts.AdapterDescriptor adapter,
        Contracts.DocumentTemplateSource source,
        Contracts.DocumentTemplateRunContext selection,
        Contracts.DocumentTemplateDetailContext? details = null)
    {
        if (selector is null ||
            string.IsNullOrWhiteSpace(selector.TemplateId) ||
            string.IsNullOrWhiteSpace(selector.TemplateRevision))
            throw new PreviewError("profile", "ExactTemplateRequired", "Supply both templateId and templateRevision in /selector.");
        Contracts.DocumentTemplateCatalogLoad load = Contracts.DocumentTemplateCatalog.Load(
            catalog,
            publication,
            adapter);
        if (load.Diagnostic is { } loadDiagnostic)
            throw new PreviewCatalogError("catalog", loadDiagnostic);

        Contracts.DocumentTemplatePreparation preparation = load.Catalog.Prepare(
            source,
            selector,
            selection,
            details);
        if (preparation.Diagnostic is { } diagnostic)
            throw new PreviewCatalogError("selection", diagnostic);
        return preparation.Plan;
    }

    /// <summary>
    /// Each result is serialized on a single line, so the output and error streams hold one JSON
    /// document per line.
    /// </summary>
    private static void WriteJson<T>(TextWriter writer, T value) =>
        writer.WriteLine(JsonSerializer.Serialize(value, OutputJson));

    /// <summary>
    /// A file holding the JSON literal null deserializes to null and is reported as InvalidJson.
    /// JsonException carries the failing path and position. File problems, including a path
    /// LocalPath refuses, become InputReadFailed.
    /// </summary>
    private static T ReadJson<T>(string path, string stage) where T : class
    {
        try
        {
            using FileStream stream = File.OpenRead(LocalPath(path));
            return JsonSerializer.Deserialize<T>(stream, InputJson)
                ?? throw new PreviewError(stage, "InvalidJson", "The file must contain a JSON object.");
        }
        catch (JsonException error)
        {
            throw new PreviewError(stage, "InvalidJson",
                $"Invalid JSON or contract at {error.Path ?? "$"}, " +
                $"zero-based line {error.LineNumber}, byte {error.BytePositionInLine}.");
        }
        catch (Exception error) when (IsFileError(error))
        {
            throw new PreviewError(stage, "InputReadFailed", "Could not read the supplied local file.");
        }
    }

    /// <summary>
    /// As with ReadJson, a refused path or an I/O failure becomes InputReadFailed for the given
    /// stage.
    /// </summary>
    private static byte[] ReadBytes(string path, string stage)
    {
        try { return File.ReadAllBytes(LocalPath(path)); }
        catch (Exception error) when (IsFileError(error))
        {
            throw new PreviewError(stage, "InputReadFailed", "Could not read the supplied local file.");
        }
    }

    private static void WriteDocument(string path, byte[] document)
    {
        // The flag separates failures before the file exists from those after it.
        // FileMode.CreateNew fails on an existing file, so an existing path is never overwritten
        // and reports OutputCreateFailed.
        bool created = false;
        try
        {
            string local = LocalPath(path);
            // PreviewError does not match IsFileError, so this extension error passes the filter
            // below unchanged.
            if (!string.Equals(Path.GetExtension(local), ".docx", StringComparison.OrdinalIgnoreCase))
                throw new PreviewError("output", "InvalidOutputPath", "Supply a local .docx output path.");

            using FileStream file = new(local, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Set only once the stream is open, so a failure in Write or in the flush on dispose
            // reports OutputWriteFailed, and the partial file stays on disk.
            created = true;
            file.Write(document);
        }
        catch (Exception error) when (IsFileError(error))
        {
            throw created
                ? new PreviewError("output", "OutputWriteFailed", "The new output file may be incomplete.")
                : new PreviewError("output", "OutputCreateFailed",
                    "Could not create a new output file. Use an unused path in an existing local directory.");
        }
    }

    /// <summary>
    /// Resolves the path to a full path. On Windows the root must be a drive form like C:\ of
    /// length three, so UNC roots fail. A colon after the root (such as file.docx:name) fails, and
    /// mapped network drives fail. On other systems the full path is returned without these checks.
    /// </summary>
    private static string LocalPath(string path)
    {
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            string? root = Path.GetPathRoot(full);
            if (root is not { Length: 3 } || root[1] != ':' ||
                full.AsSpan(root.Length).Contains(':') ||
                new DriveInfo(root).DriveType == DriveType.Network)
                throw new ArgumentException("Supply a local file path.");
        }
        return full;
    }

    /// <summary>
    /// These exception types are the ones that reading, writing and the LocalPath check are handled
    /// for. Other exceptions escape Run.
    /// </summary>
    private static bool IsFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Record mode reads the catalog, the selector and the attribute mappings from the profile
    /// file.
    /// </summary>
    private sealed record PreviewProfile(
        Contracts.DocumentTemplateSnapshot Catalog,
        Contracts.DocumentTemplateSelector Selector,
        System.Collections.Immutable.ImmutableArray<Contracts.WordPublishedAttributeBinding> Mappings);

    private sealed record PreviewContext(
        Contracts.SavedFilterPublication Publication,
        Contracts.AdapterDescriptor Adapter,
        Contracts.DocumentTemplateRunContext Selection,
        Contracts.WordPublishedRecord Record);

    private sealed record DetailPreviewProfile(
        Contracts.DocumentTemplateSnapshot Catalog,
        Contracts.DocumentTemplateSelector Selector,
        DetailRepeatProfile Repeat);

    /// <summary>
    /// Nested defaults to null, so /repeat/nested may be left out of the JSON.
    /// </summary>
    private sealed record DetailRepeatProfile(
        Contracts.FormBindingSlot Binding,
        string PrototypeTag,
        System.Collections.Immutable.ImmutableArray<Contracts.WordPublishedAttributeBinding> Mappings,
        Contracts.WordTableRowEmptyPolicy EmptyPolicy,
        NestedRepeatProfile? Nested = null);

    private sealed record NestedRepeatProfile(
        string PrototypeTag,
        System.Collections.Immutable.ImmutableArray<Contracts.WordTextBinding> Bindings,
        Contracts.WordTableRowEmptyPolicy EmptyPolicy);

    private sealed record DetailPreviewContext(
        Contracts.SavedFilterPublication Publication,
        Contracts.AdapterDescriptor Adapter,
        Contracts.DocumentTemplateSource Source,
        Contracts.DocumentTemplateRunContext Selection,
        Contracts.DocumentTemplateDetailContext Details,
        NestedDetailSnapshot? Nested = null);

    /// <summary>
    /// ParentBinding is nullable so that an omitted value reaches the DetailScopeMismatch check
    /// instead of failing during parsing.
    /// </summary>
    private sealed record NestedDetailSnapshot(
        Contracts.FormBindingSlot? ParentBinding,
        System.Collections.Immutable.ImmutableArray<
            Contracts.WordPublishedDetailGroup> Groups);

    /// <summary>
    /// Carries a stage and a stable code next to the message, and Run prints all three.
    /// </summary>
    private sealed class PreviewError(string stage, string code, string message)
        : Exception(message)
    {
        public string Stage => stage;
        public string Code => code;
    }

    /// <summary>
    /// Uses the base Exception message, because the diagnostic holds everything that is reported.
    /// </summary>
    private sealed class PreviewCatalogError(
        string stage,
        Contracts.DocumentTemplateDiagnostic diagnostic) : Exception
    {
        public string Stage => stage;
        public Contracts.DocumentTemplateDiagnostic Diagnostic => diagnostic;
    }

    /// <summary>
    /// Read maps JSON null to the default LegacyValue and accepts strings, booleans and numbers
    /// that fit a signed 64-bit integer. A value such as 1.5 fails TryGetInt64, falls to the final
    /// case and throws, which ReadJson reports as InvalidJson.
    /// </summary>
    private sealed class SuppliedValueConverter : JsonConverter<Contracts.LegacyValue>
    {
        public override Contracts.LegacyValue Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) => reader.TokenType switch
            {
                JsonTokenType.Null => default,
                JsonTokenType.String => Contracts.LegacyValue.FromText(reader.GetString()),
                JsonTokenType.Number when reader.TryGetInt64(out long value)
                    => Contracts.LegacyValue.FromInteger(value),
                JsonTokenType.True or JsonTokenType.False
                    => Contracts.LegacyValue.FromBoolean(reader.GetBoolean()),
                _ => throw new JsonException("Expected null, a string, a signed 64-bit integer or a Boolean.")
            };

        /// <summary>
        /// Writing is delegated to LegacyValue's own converter, so output uses its format rather
        /// than the reading rules above.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            Contracts.LegacyValue value,
            JsonSerializerOptions options) =>
            new Contracts.LegacyValue.Converter().Write(writer, value, options);
    }
}
