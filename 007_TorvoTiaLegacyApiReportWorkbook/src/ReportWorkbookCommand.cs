/*
 * Hosts the program entry point, command dispatch and shared helpers. Main wires Ctrl+C to a
 * cancellation token only for recalculate. Run sends review-recalculation and recalculate to their
 * handlers. Otherwise it performs a four-argument export: read publication, profile and snapshot
 * JSON; load the catalog; prepare a run plan; export one or several datasets to XLSX; capture the
 * artifact; and write it without overwriting. Exit codes are 0 for success, 1 for diagnostics, 2
 * for usage, and 3 for file errors in review-recalculation.
 */
using System.Collections.Immutable;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.ReportWorkbook;

internal static partial class ReportWorkbookCommand
{
	private sealed record WorkbookSnapshotFile(SnapshotFile[] Datasets);

	/// <summary>
	/// Shape of evidence.json, written by WriteCalculationBundle and read back by
	/// ReviewRecalculation.
	/// </summary>
	private sealed record RecalculationEvidenceFile(
		string Profile,
		XlsxRecalculationEvidence Evidence);

	/// <summary>
	/// Carries a review diagnostic out of CalculateInPrivateDirectory to Recalculate, which reports
	/// it under the review stage.
	/// </summary>
	private sealed class CalculationReviewFailure : Exception
	{
		public CalculationReviewFailure(XlsxRecalculationDiagnostic diagnostic) : base()
		{
			Diagnostic = diagnostic;
		}

		public XlsxRecalculationDiagnostic Diagnostic { get; }
	}

	/// <summary>
	/// Names a directory that was left on disk, together with a code that distinguishes engine
	/// cleanup from the program's own cleanup.
	/// </summary>
	private sealed class CalculationCleanupFailure : Exception
	{
		public CalculationCleanupFailure(
			string directory,
			string code = "ENGINE_CLEANUP_FAILED") : base()
		{
			OwnedDirectory = directory;
			Code = code;
		}

		public string OwnedDirectory { get; }
		public string Code { get; }
	}

	/// <summary>
	/// Snapshot JSON as supplied, without a run id. Bind attaches the plan's run id to form the
	/// dataset snapshot.
	/// </summary>
	private sealed record SnapshotFile(
		ReportRunRevision Revision,
		string DataSnapshotRevision,
		string DatasetId,
		int ClassId,
		ImmutableArray<LegacyRecord> Rows,
		DateTimeOffset? SnapshotAtUtc = null)
	{
		public ReportDatasetSnapshot Bind(Guid runId) =>
			new(new ReportRunScope(
				runId,
				Revision,
				DataSnapshotRevision), DatasetId, ClassId, Rows)
			{ SnapshotAtUtc = SnapshotAtUtc };
	}

	private static int Main(string[] args)
	{
		if (args.Length == 0 || args[0] != "recalculate")
		{
			return Run(args, Console.Out, Console.Error);
		}
		using var cancellation = new CancellationTokenSource();
		// Setting e.Cancel keeps the process alive, so cancellation flows through the token and
		// the cleanup paths still run. The handler is removed in the finally block.
		ConsoleCancelEventHandler onCancel = (_, e) =>
		{
			e.Cancel = true;
			cancellation.Cancel();
		};
		Console.CancelKeyPress += onCancel;
		try
		{
			return Run(
				args,
				Console.Out,
				Console.Error,
				null,
				cancellation.Token);
		}
		finally
		{
			Console.CancelKeyPress -= onCancel;
		}
	}

	internal static int Run(
		string[] args,
		TextWriter output,
		TextWriter errors,
		LocalCalcRuntime? calcRuntime = null,
		CancellationToken cancellationToken = default)
	{
		if (args.Length > 0 && args[0] == "review-recalculation")
		{
			return ReviewRecalculation(args, output, errors);
		}
		if (args.Length > 0 && args[0] == "recalculate")
		{
			return Recalculate(
				args,
				output,
				errors,
				calcRuntime,
				cancellationToken);
		}
		string publicationPath;
		string profilePath;
		string snapshotPath;
		string destination;
		// The export mode accepts exactly four arguments.
		if (args is { Length: 4 })
		{
			publicationPath = args[0];
			profilePath = args[1];
			snapshotPath = args[2];
			destination = args[3];
		}
		else
		{
			errors.WriteLine(
				"Usage: LegacyApi.ReportWorkbook <publication.json> <report-profile.json> <snapshot.json> <new-workbook.xlsx>");
			return 2;
		}
		try {
		var publication = ReadJson<SavedFilterPublication>(
			publicationPath,
			"publication");
		var profile = ReadJson<ReportProfile>(profilePath, "profile");
		// Exactly one of DatasetId and DatasetIds must be present. Both or neither is rejected as
		// INVALID_JSON.
		if ((profile.DatasetId is null) == (profile.DatasetIds is null))
		{
			throw new CommandFileError("profile", "INVALID_JSON");
		}
		var definition = ReportDefinitionCatalog.Load(
			profile.Catalog,
			publication,
			profile.ElementSchemas,
			profile.BandSchemas);
		var catalog = definition.Catalog;
		if (catalog is null)
		{
			return Fail(errors, "catalog", definition.Diagnostic);
		}
		var preparation = catalog.PrepareRun(
			profile.Request,
			profile.Capabilities,
			profile.Adapter);
		var plan = preparation.Plan;
		if (plan is null)
		{
			return Fail(errors, "prepare", preparation.Diagnostic);
		}
		// This stays null in multi-dataset mode, so ClassId is omitted from the output.
		int? snapshotClassId = null;
		ReportDatasetXlsxResult exported;
		if (profile.DatasetIds is not null)
		{
			var set = ReadJson<WorkbookSnapshotFile>(
				snapshotPath,
				"snapshot");
			// Every supplied entry is bound to the same run id. Null entries stay null in the
			// array that is passed on.
			var sheets = set.Datasets.Select(
				supplied => supplied?.Bind(plan.Scope.RunId))
				.ToArray();
			exported = ReportDatasetXlsxExport.WriteWorkbook(
				plan,
				profile.DatasetIds!,
				sheets!);
		}
		else
		{
			var supplied = ReadJson<SnapshotFile>(
				snapshotPath,
				"snapshot");
			var snapshot = supplied.Bind(plan.Scope.RunId);
			snapshotClassId = snapshot.ClassId;
			exported = ReportDatasetXlsxExport.Write(
				plan,
				profile.DatasetId!,
				snapshot);
		}
		var captured = ReportArtifact.Capture(plan, exported);
		var artifact = captured.Artifact;
		if (artifact is null)
		{
			return Fail(errors, "workbook", captured.Diagnostic);
		}
		WriteWorkbook(destination, artifact.Content);
		// Datasets becomes null, and is therefore omitted, when the export produced no sheet list.
		output.WriteLine(JsonSerializer.Serialize(
			new
			{
				artifact.Scope,
				profile.DatasetId,
				ClassId = snapshotClassId,
				Datasets = exported.Sheets.IsEmpty
					? default(ImmutableArray<ReportDatasetXlsxSheet>?)
					: exported.Sheets,
				artifact.Engine,
				artifact.OutputFormat,
				artifact.SnapshotAtUtc,
				artifact.Sha256,
			},
			OutputJson));
		return 0;
		}
		catch (CommandFileError error)
		{
			return Fail(errors, error.Stage, new { error.Code });
		}
	}

	/// <summary>
	/// Writes a JSON object holding the stage and the diagnostic to the error writer, and returns
	/// exit code 1.
	/// </summary>
	private static int Fail<T>(TextWriter errors, string stage, T diagnostic)
	{
		errors.WriteLine(JsonSerializer.Serialize(
			new { stage, diagnostic },
			OutputJson));
		return 1;
	}

	private sealed class CommandFileError : Exception
	{
		public CommandFileError(string stage, string code) : base(code)
		{
			Stage = stage;
			Code = code;
		}

		public string Stage { get; }
		public string Code { get; }
	}

	/// <summary>
	/// Strict input settings: duplicate properties, unknown members, missing required constructor
	/// parameters, nulls in non-nullable members and integer enum values are all rejected. Each
	/// rejection surfaces as INVALID_JSON.
	/// </summary>
	private static readonly JsonSerializerOptions InputJson = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		AllowDuplicateProperties = false,
		RespectRequiredConstructorParameters = true,
		RespectNullableAnnotations = true,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		Converters =
		{
			new SuppliedValueConverter(),
			new JsonStringEnumConverter(
				JsonNamingPolicy.CamelCase,
				allowIntegerValues: false),
		},
	};

	private static readonly JsonSerializerOptions OutputJson = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = true,
		Converters =
		{
			new JsonStringEnumConverter(
				JsonNamingPolicy.CamelCase,
				allowIntegerValues: false),
		},
	};

	/// <summary>
	/// Deserializes straight from the file stream. A literal null document is treated as
	/// INVALID_JSON.
	/// </summary>
	private static T ReadJson<T>(string path, string stage)
		where T : class
	{
		try {
			using var stream = File.OpenRead(LocalPath(path, reading: true));
			return JsonSerializer.Deserialize<T>(stream, InputJson)
				?? throw new JsonException("Expected a JSON object.");
		}
		catch (JsonException)
		{
			throw new CommandFileError(stage, "INVALID_JSON");
		}
		catch (Exception error) when (IsFileError(error))
		{
			throw new CommandFileError(stage, "INPUT_READ_FAILED");
		}
	}

	/// <summary>
	/// Writes to a hidden sibling file with a random name, then moves it into place with overwrite
	/// disabled. An existing destination makes the move fail, which becomes OUTPUT_WRITE_FAILED,
	/// and the temporary file is then deleted.
	/// </summary>
	private static void WriteWorkbook(
		string path,
		ImmutableArray<byte> bytes)
	{
		try {
			path = LocalPath(path, reading: false);
			var temporary = Path.Combine(
				Path.GetDirectoryName(path)!,
				$".report-workbook-{Guid.NewGuid():N}.tmp");
			var created = false;
			try {
				using (var stream = new FileStream(
					temporary,
					FileMode.CreateNew,
					FileAccess.Write,
					FileShare.None))
				{
					// The flag is set only after CreateNew succeeds, so a failed open never
					// deletes a file this code did not create.
					created = true;
					stream.Write(bytes.AsSpan());
				}
				File.Move(temporary, path, overwrite: false);
				created = false;
			}
			finally
			{
				if (created)
				{
					File.Delete(temporary);
				}
			}
		}
		catch (Exception error)
		when (IsFileError(error))
		{
			throw new CommandFileError("output", "OUTPUT_WRITE_FAILED");
		}
	}

	/// <summary>
	/// On Windows the root must be a drive root such as "C:\", with no other colon in the path and
	/// not on a network drive; a UNC root fails the length check. Every component after the root is
	/// then checked for reparse points. When writing, the last component is skipped. For example,
	/// writing "C:\data\out.xlsx" checks only "C:\data". GetAttributes throws on a missing
	/// component, so reading requires the whole path to exist.
	/// </summary>
	private static string LocalPath(string path, bool reading)
	{
		var full = Path.GetFullPath(path);
		var root = Path.GetPathRoot(full)!;
		if (OperatingSystem.IsWindows() &&
			(root.Length != 3 || root[1] != ':' ||
				full.AsSpan()[root.Length..].Contains(':') ||
				new DriveInfo(root).DriveType == DriveType.Network))
		{
			throw new ArgumentException("Supply a local file path.");
		}
		var components = full[root.Length..].Split(
			Path.DirectorySeparatorChar,
			StringSplitOptions.RemoveEmptyEntries);
		var current = root;
		for (var index = 0; index < components.Length - (reading ? 0 : 1);
			index++)
		{
			current = Path.Combine(current, components[index]);
			if ((File.GetAttributes(current) &
				FileAttributes.ReparsePoint) != 0)
			{
				throw new ArgumentException(
					"Supply a file path without redirection.");
			}
		}
		return full;
	}

	/// <summary>
	/// ArgumentException is included so that LocalPath's rejections count as file errors.
	/// </summary>
	private static bool IsFileError(Exception error) =>
		error is IOException or UnauthorizedAccessException
			or ArgumentException or NotSupportedException;

	/// <summary>
	/// Checks an already recalculated workbook, plus an optional PDF, against a profile and
	/// evidence without running the engine. Both JSON files must name the "xlsx-recalculation-v1"
	/// profile. A supplied but empty PDF yields EMPTY_INPUT. File errors exit with 3, while review
	/// diagnostics exit with 1 through Fail.
	/// </summary>
	private static int ReviewRecalculation(
		string[] args,
		TextWriter output,
		TextWriter errors)
	{
		if (args.Length is not (5 or 6))
		{
			errors.WriteLine(
				"Usage: LegacyApi.ReportWorkbook review-recalculation " +
				"<trusted-input.xlsx> <review-profile.json> <evidence.json> " +
				"<recalculated.xlsx> [rendered.pdf]");
			return 2;
		}

		try
		{
			var request = ReadReviewJson<XlsxRecalculationRequest>(
				args[2],
				"profile");
			if (request.Profile != "xlsx-recalculation-v1")
			{
				throw new CommandFileError(
					"profile",
					"UNSUPPORTED_PROFILE");
			}
			var bundle = ReadReviewJson<RecalculationEvidenceFile>(
				args[3],
				"evidence");
			if (bundle.Profile != "xlsx-recalculation-v1")
			{
				throw new CommandFileError(
					"evidence",
					"UNSUPPORTED_PROFILE");
			}
			var original = ReadReviewFile(
				args[1],
				"trusted-input",
				8 * 1024 * 1024);
			var recalculated = ReadReviewFile(
				args[4],
				"recalculated",
				8 * 1024 * 1024);
			var rendered = args.Length == 6
				? ReadReviewFile(args[5], "pdf", 32 * 1024 * 1024)
				: [];
			if (args.Length == 6 && rendered.Length == 0)
			{
				throw new CommandFileError("pdf", "EMPTY_INPUT");
			}
			var result = XlsxRecalculationReview.Review(
				request,
				bundle.Evidence,
				original,
				recalculated,
				rendered);
			if (result.Artifact is null)
			{
				return Fail(errors, "review", result.Diagnostic);
			}
			var artifact = result.Artifact;
			output.WriteLine(JsonSerializer.Serialize(
				new
				{
					Status = "reviewed",
					ReviewScope = "local-artifact-review",
					EngineExecutionVerified = false,
					EngineApprovalVerified = false,
					artifact.Profile,
					request.RequirePdf,
					artifact.Provenance,
					artifact.Sheets,
					artifact.FormulaCount,
					artifact.CheckedFormulas,
				},
				OutputJson));
			return 0;
		}
		catch (CommandFileError error)
		{
			errors.WriteLine(JsonSerializer.Serialize(
				new
				{
					stage = error.Stage,
					diagnostic = new { error.Code },
				},
				OutputJson));
			return 3;
		}
	}

	/// <summary>
	/// The whole file is read under the 2 MiB cap first, and then deserialized from memory.
	/// </summary>
	private static T ReadReviewJson<T>(string path, string stage)
		where T : class
	{
		var bytes = ReadReviewFile(
			path,
			stage,
			MaxRecalculationJsonBytes);
		try
		{
			return JsonSerializer.Deserialize<T>(bytes, InputJson)
				?? throw new JsonException("Expected a JSON object.");
		}
		catch (JsonException)
		{
			throw new CommandFileError(stage, "INVALID_JSON");
		}
	}

	/// <summary>
	/// Rejects directories and devices, checks the length against the cap, reads exactly that many
	/// bytes, and then requires end of stream. For example, a 10-byte file that grows to 11 bytes
	/// during the read yields INPUT_CHANGED. A file that shrinks makes ReadExactly throw, which
	/// yields INPUT_READ_FAILED. CommandFileError passes through the filter unchanged.
	/// </summary>
	private static byte[] ReadReviewFile(string path, string stage, int maxBytes)
	{
		try
		{
			var safePath = LocalPath(path, reading: true);
			if ((File.GetAttributes(safePath) &
				(FileAttributes.Directory | FileAttributes.Device)) != 0)
			{
				throw new ArgumentException("Supply a regular local file.");
			}
			using var stream = new FileStream(
				safePath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read);
			var length = stream.Length;
			if (length > maxBytes)
			{
				throw new CommandFileError(stage, "INPUT_TOO_LARGE");
			}
			// The cast fits because length is at most maxBytes, which is an int.
			var bytes = new byte[(int)length];
			stream.ReadExactly(bytes);
			if (stream.ReadByte() != -1)
			{
				throw new CommandFileError(stage, "INPUT_CHANGED");
			}
			return bytes;
		}
		catch (Exception error) when (IsFileError(error))
		{
			throw new CommandFileError(stage, "INPUT_READ_FAILED");
		}
	}

	private sealed record ReportProfile(
		ReportDefinitionSnapshot Catalog,
		ReportElementSchema[] ElementSchemas,
		ReportRunRequest Request,
		ReportRunCapabilities Capabilities,
		AdapterDescriptor Adapter,
		string? DatasetId = null,
		ReportBandSchema[]? BandSchemas = null,
		string[]? DatasetIds = null);

	/// <summary>
	/// Reads null, strings, integral numbers that fit in Int64, and booleans. Fractions,
	/// out-of-range numbers, arrays and objects throw JsonException, which becomes INVALID_JSON.
	/// Writing delegates to LegacyValue's own converter.
	/// </summary>
	private sealed class SuppliedValueConverter : JsonConverter<LegacyValue>
	{
		public override LegacyValue Read(
			ref Utf8JsonReader reader,
			Type typeToConvert,
			JsonSerializerOptions options)
		{
			return reader.TokenType switch
			{
				JsonTokenType.Null => default,
				JsonTokenType.String => LegacyValue.FromText(reader.GetString()),
				JsonTokenType.Number when reader.TryGetInt64(out var number) =>
					LegacyValue.FromInteger(number),
				JsonTokenType.True or JsonTokenType.False =>
					LegacyValue.FromBoolean(reader.GetBoolean()),
				_ => throw new JsonException(
					"Expected a LegacyValue wire primitive."),
			};
		}

		public override void Write(
			Utf8JsonWriter writer,
			LegacyValue value,
			JsonSerializerOptions options)
		{
			new LegacyValue.Converter().Write(writer, value, options);
		}
	}
}
