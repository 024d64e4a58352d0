/*
 * Runs the recalculate subcommand. It reads a review profile and an input workbook, and checks
 * that the configured local calculation engine matches both the profile and a pinned SHA-256
 * digest. It then runs the engine inside a private work directory, reviews the result, and writes
 * either one workbook or a directory bundle that includes a PDF. The executable stays open while
 * it is hashed and while every engine run happens. All engine runs go through BoundedCalculation.
 * Each failure becomes a stage and code diagnostic on the error writer.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.ReportWorkbook;

internal static partial class ReportWorkbookCommand
{
	private static int Recalculate(
		string[] args,
		TextWriter output,
		TextWriter errors,
		LocalCalcRuntime? runtime,
		CancellationToken cancellationToken)
	{
		// Four arguments select workbook mode. Five arguments ending in "--pdf" select directory
		// mode. Any other shape prints usage and returns 2.
		var pdf = args.Length == 5 && args[4] == "--pdf";
		if (args.Length != 4 && !pdf)
		{
			errors.WriteLine(
				"Usage: LegacyApi.ReportWorkbook recalculate " +
				"<trusted-input.xlsx> <review-profile.json> <new-workbook.xlsx>");
			errors.WriteLine(
				"       LegacyApi.ReportWorkbook recalculate " +
				"<trusted-input.xlsx> <review-profile.json> <new-result-directory> --pdf");
			return 2;
		}

		try
		{
			// The profile's RequirePdf must match the command-line mode, and this is checked
			// before the input workbook is read.
			var profile = ReadReviewJson<XlsxRecalculationRequest>(args[2], "profile");
			if (profile.RequirePdf != pdf)
			{
				return Fail(
					errors,
					"preflight",
					new XlsxRecalculationDiagnostic(
						XlsxRecalculationIssue.PdfEvidenceRequired));
			}
			// The input is capped at 8 MiB. ValidateCalculationInput returns null when it accepts
			// the input.
			var original = ReadReviewFile(args[1], "trusted-input", 8 * 1024 * 1024);
			var inputDiagnostic = XlsxRecalculationReview.ValidateCalculationInput(
				profile,
				original);
			if (inputDiagnostic is not null)
			{
				return Fail(errors, "preflight", inputDiagnostic);
			}
			// With reading false, the final path component is not checked for reparse points,
			// because it must not exist yet. In PDF mode a trailing separator is removed, so
			// "out/" becomes "out" for the existence checks and the later move.
			var destination = LocalPath(args[3], reading: false);
			if (pdf)
			{
				destination = Path.TrimEndingDirectorySeparator(destination);
			}
			// The destination must not exist as either a file or a directory. In workbook mode it
			// must also end in .xlsx, in any letter case.
			if ((!pdf && !string.Equals(
					Path.GetExtension(destination),
					".xlsx",
					StringComparison.OrdinalIgnoreCase)) ||
				File.Exists(destination) || Directory.Exists(destination))
			{
				throw new CommandFileError(
					"output",
					pdf
						? "DESTINATION_NOT_UNUSED_DIRECTORY"
						: "DESTINATION_NOT_UNUSED_XLSX");
			}
			// A runtime passed in through Run is used when present; otherwise one is built from
			// the operator environment.
			runtime ??= LocalCalcRuntime.FromOperatorEnvironment();
			var configuration = runtime.Configuration;
			// All three configured values are required. The null check on Sha256 also guards the
			// Length and character checks below.
			if (string.IsNullOrWhiteSpace(configuration.Executable) ||
				configuration.Sha256 is null ||
				string.IsNullOrWhiteSpace(configuration.Version))
			{
				throw new CommandFileError(
					"engine",
					"ENGINE_NOT_CONFIGURED");
			}
			// A SHA-256 digest in hex is exactly 64 characters. The executable must be an absolute
			// path whose file name is soffice.com (soffice outside Windows).
			if (profile.EngineName !=
				"LibreOffice Calc" ||
				profile.EngineVersion != configuration.Version ||
				configuration.Sha256.Length != 64 ||
				configuration.Sha256.Any(static digit => !Uri.IsHexDigit(digit)) ||
				!Path.IsPathFullyQualified(configuration.Executable) ||
				!string.Equals(
					Path.GetFileName(configuration.Executable),
					OperatingSystem.IsWindows() ? "soffice.com" : "soffice",
					StringComparison.OrdinalIgnoreCase))
			{
				throw new CommandFileError(
					"engine",
					"ENGINE_CONFIGURATION_MISMATCH");
			}
			cancellationToken.ThrowIfCancellationRequested();
			string executableSha;
			XlsxRecalculationArtifact artifact;
			// The executable is opened with read-only sharing and held open until both the hashing
			// and the calculation finish.
			using (var executableIdentity = OpenCalcExecutable(
				configuration.Executable,
				out var executablePath))
			{
				// The digest is computed from the opened stream, so the bytes hashed are the ones
				// read through this handle. ToHexString returns uppercase, so the comparison with
				// the configured digest ignores case. The version the runtime reports must also
				// equal the configured version.
				executableSha = Convert.ToHexString(
					SHA256.HashData(executableIdentity));
				if (!string.Equals(
						executableSha,
						configuration.Sha256,
						StringComparison.OrdinalIgnoreCase) ||
					runtime.ReadVersion(executablePath) != configuration.Version)
				{
					throw new CommandFileError(
						"engine",
						"ENGINE_IDENTITY_MISMATCH");
				}
				cancellationToken.ThrowIfCancellationRequested();
				artifact = CalculateInPrivateDirectory(
					runtime,
					executablePath,
					profile,
					original,
					cancellationToken);
			}
			cancellationToken.ThrowIfCancellationRequested();
			if (pdf)
			{
				WriteCalculationBundle(
					destination,
					artifact,
					cancellationToken);
			}
			else
			{
				WriteWorkbook(
					destination,
					artifact.RecalculatedWorkbook);
			}
			// The report marks engine approval and installed acceptance as not verified.
			// PdfSemanticEquivalenceVerified is false in PDF mode and null otherwise, and
			// OutputJson omits null values.
			output.WriteLine(JsonSerializer.Serialize(
				new
				{
					Status = "recalculated",
					ReviewScope = "local-execution-and-artifact-review",
					EngineProcessCompleted = true,
					EngineApprovalVerified = false,
					InstalledAcceptanceVerified = false,
					PdfSemanticEquivalenceVerified = pdf ? false : default(bool?),
					ExecutableSha256 = executableSha,
					artifact.Profile,
					artifact.Provenance,
					artifact.Sheets,
					artifact.FormulaCount,
					artifact.CheckedFormulas,
				},
				OutputJson));
			return 0;
		}
		catch (CalculationReviewFailure failure)
		{
			return Fail(errors, "review", failure.Diagnostic);
		}
		catch (CalculationCleanupFailure cleanup)
		{
			// A cleanup failure reports the directory that was left on disk alongside its code.
			return Fail(
				errors,
				"cleanup",
				new
				{
					cleanup.Code,
					cleanup.OwnedDirectory,
				});
		}
		catch (CommandFileError error)
		{
			return Fail(errors, error.Stage, new { error.Code });
		}
		catch (OperationCanceledException)
		{
			// Cancellation, whether from the token checks or from any later stage, is reported as
			// ENGINE_CANCELLED.
			return Fail(
				errors,
				"engine",
				new { Code = "ENGINE_CANCELLED" });
		}
		catch (Exception error) when (
			IsFileError(error) || error is System.ComponentModel.Win32Exception)
		{
			// Remaining file-type errors and Win32Exception become LOCAL_CALCULATION_FAILED. Any
			// other exception propagates to the caller.
			return Fail(
				errors,
				"calculation",
				new { Code = "LOCAL_CALCULATION_FAILED" });
		}
	}

	/// <summary>
	/// LocalPath with reading true checks every path component, including the file itself, for
	/// reparse points. Directories and devices are refused. Any file-type error becomes
	/// ENGINE_UNAVAILABLE.
	/// </summary>
	private static FileStream OpenCalcExecutable(
		string configured,
		out string executablePath)
	{
		try
		{
			executablePath = LocalPath(configured, reading: true);
			if ((File.GetAttributes(executablePath) &
				(FileAttributes.Directory | FileAttributes.Device)) != 0)
			{
				throw new ArgumentException(
					"Expected regular executable file.");
			}
			return new FileStream(
				executablePath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read);
		}
		catch (Exception error) when (IsFileError(error))
		{
			throw new CommandFileError("engine", "ENGINE_UNAVAILABLE");
		}
	}

	/// <summary>
	/// Runs the engine on a copy of the input in an owned work directory and reviews the
	/// recalculated workbook. When the profile requires a PDF, it renders that workbook in a second
	/// run and reviews again with the PDF digest. The work directory is deleted on exit unless the
	/// engine reported a cleanup failure.
	/// </summary>
	private static XlsxRecalculationArtifact CalculateInPrivateDirectory(
		LocalCalcRuntime runtime,
		string executable,
		XlsxRecalculationRequest request,
		byte[] original,
		CancellationToken cancellationToken)
	{
		// The runtime's CreateWorkDirectory hook takes precedence. Otherwise the temp root is
		// validated through LocalPath first, and only the new subdirectory path from the tuple's
		// second item is kept.
		var owned = runtime.CreateWorkDirectory?.Invoke()
			?? (LocalPath(Path.GetTempPath(), reading: true),
				Directory.CreateTempSubdirectory("torvotia-calc-").FullName)
				.Item2;
		// BoundedCalculation clears this flag when the engine reports its own cleanup failure. The
		// finally block then leaves the directory in place, and its path is reported.
		var canDelete = true;
		try
		{
			// The work directory holds separate input, output and engine-profile subdirectories.
			// CreateNew fails if the workbook file already exists.
			var input = Directory.CreateDirectory(
				Path.Combine(owned, "input")).FullName;
			var output = Directory.CreateDirectory(
				Path.Combine(owned, "output")).FullName;
			var profile = Directory.CreateDirectory(
				Path.Combine(owned, "profile")).FullName;
			var workbook = Path.Combine(input, "workbook.xlsx");
			using (var stream = new FileStream(
				workbook,
				FileMode.CreateNew,
				FileAccess.Write,
				FileShare.None))
			{
				stream.Write(original);
			}
			BoundedCalculation(
				runtime,
				new LocalCalcInvocation(
					executable,
					workbook,
					output,
					profile,
					LocalCalcFormat.Xlsx),
				"engine",
				cancellationToken,
				() => canDelete = false,
				() => owned);
			// The engine writes its result to output/workbook.xlsx. The result is read back under
			// the same 8 MiB cap as the input.
			var recalculated = ReadReviewFile(
				Path.Combine(output, "workbook.xlsx"),
				"recalculated",
				8 * 1024 * 1024);
			// The first review sees only the input and output digests, with null PDF fields, and
			// runs with RequirePdf false. This lets the workbook pass review on its own before any
			// rendering happens.
			var evidence = new XlsxRecalculationEvidence(
				request.EngineName,
				request.EngineVersion,
				Convert.ToHexString(SHA256.HashData(original)),
				Convert.ToHexString(SHA256.HashData(recalculated)),
				null,
				null);
			var workbookReview = XlsxRecalculationReview.Review(
				request with { RequirePdf = false },
				evidence,
				original,
				recalculated,
				default);
			// A null Artifact means Diagnostic is set. It is thrown so that Recalculate reports it
			// under the review stage.
			var artifact = workbookReview.Artifact
				?? throw new CalculationReviewFailure(workbookReview.Diagnostic!);
			if (!request.RequirePdf)
			{
				return artifact;
			}
			// Rendering uses its own render subtree, so the PDF run never shares input, output or
			// profile directories with the first run.
			var render = Directory.CreateDirectory(
				Path.Combine(owned, "render")).FullName;
			var rendererInput = Path.Combine(
				Directory.CreateDirectory(Path.Combine(render, "input")).FullName,
				"workbook.xlsx");
			var rendererOutput = Directory.CreateDirectory(
				Path.Combine(render, "output")).FullName;
			var rendererProfile = Directory.CreateDirectory(
				Path.Combine(render, "profile")).FullName;
			using (var stream = new FileStream(
				rendererInput,
				FileMode.CreateNew,
				FileAccess.Write,
				FileShare.None))
			{
				stream.Write(artifact.RecalculatedWorkbook.AsSpan());
			}
			string rereadSha;
			byte[] pdf;
			// The render input stays open with read-only sharing during the render. Its digest
			// must equal the reviewed output digest beforehand. Afterwards it is reread and
			// compared byte for byte, so a workbook altered during rendering yields
			// PDF_SOURCE_CHANGED.
			using (var stream = new FileStream(
				rendererInput,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read))
			{
				rereadSha = Convert.ToHexString(SHA256.HashData(stream));
				if (rereadSha != artifact.Provenance.OutputSha256)
				{
					throw new CommandFileError(
						"render",
						"PDF_SOURCE_CHANGED");
				}
				BoundedCalculation(
					runtime,
					new LocalCalcInvocation(
						executable,
						rendererInput,
						rendererOutput,
						rendererProfile,
						LocalCalcFormat.Pdf),
					"render",
					cancellationToken,
					() => canDelete = false,
					() => owned);
				var rereadBytes = ReadReviewFile(
					rendererInput,
					"render",
					8 * 1024 * 1024);
				if (!rereadBytes.AsSpan().SequenceEqual(
					artifact.RecalculatedWorkbook.AsSpan()))
				{
					throw new CommandFileError(
						"render",
						"PDF_SOURCE_CHANGED");
				}
				// The PDF is expected at output/workbook.pdf and is capped at 32 MiB.
				pdf = ReadReviewFile(
					Path.Combine(rendererOutput, "workbook.pdf"),
					"pdf",
					32 * 1024 * 1024);
			}
			// The second review uses the full request, including RequirePdf. Its provenance is
			// extended with the PDF digest and the digest of the workbook the PDF came from.
			var post = XlsxRecalculationReview.Review(
				request,
				artifact.Provenance with
				{
					PdfSha256 = Convert.ToHexString(SHA256.HashData(pdf)),
					PdfSourceWorkbookSha256 = rereadSha,
				},
				original,
				recalculated,
				pdf);
			return post.Artifact
				?? throw new CalculationReviewFailure(post.Diagnostic!);
		}
		finally
		{
			// Because this throw happens in a finally block, a deletion failure replaces any
			// exception already in flight with CalculationCleanupFailure.
			if (canDelete)
			{
				try
				{
					Directory.Delete(owned, recursive: true);
				}
				catch (Exception removalError) when (IsFileError(removalError))
				{
					throw new CalculationCleanupFailure(
						owned,
						"TEMPORARY_CLEANUP_FAILED");
				}
			}
		}
	}

	/// <summary>
	/// Writes the workbook, the PDF and evidence.json into a hidden sibling directory with a random
	/// name, then moves that directory onto the destination in one step. A failure before the move
	/// deletes the staging directory.
	/// </summary>
	private static void WriteCalculationBundle(
		string destination,
		XlsxRecalculationArtifact artifact,
		CancellationToken cancellationToken)
	{
		destination = LocalPath(destination, reading: false);
		var temporary = Path.Combine(
			Path.GetDirectoryName(destination)!,
			$".report-workbook-{Guid.NewGuid():N}.tmp");
		var ownsTemporary = false;
		try
		{
			if (File.Exists(temporary) || Directory.Exists(temporary))
			{
				throw new IOException("Staging path occupied.");
			}
			Directory.CreateDirectory(temporary);
			// The flag is set only after this code creates the directory, so the finally block
			// never deletes a directory it did not create.
			ownsTemporary = true;
			WriteStagedFile(
				temporary,
				"recalculated.xlsx",
				artifact.RecalculatedWorkbook.AsSpan(),
				cancellationToken);
			WriteStagedFile(
				temporary,
				"rendered.pdf",
				artifact.Pdf.AsSpan(),
				cancellationToken);
			WriteStagedFile(
				temporary,
				"evidence.json",
				JsonSerializer.SerializeToUtf8Bytes(
					new RecalculationEvidenceFile(
						artifact.Profile,
						artifact.Provenance),
					OutputJson),
				cancellationToken);
			cancellationToken.ThrowIfCancellationRequested();
			// The destination is resolved and checked again just before the move, in case
			// something appeared there after the preflight check in Recalculate.
			destination = LocalPath(destination, reading: false);
			if (File.Exists(destination) || Directory.Exists(destination))
			{
				throw new IOException("Destination occupied.");
			}
			cancellationToken.ThrowIfCancellationRequested();
			// Directory activation is atomic without replacing any filesystem
			// entry.
			Directory.Move(temporary, destination);
			// After the move the staging path no longer exists, so the flag is cleared to keep the
			// finally block from deleting anything.
			ownsTemporary = false;
		}
		catch (Exception error) when (IsFileError(error))
		{
			// File-type errors become OUTPUT_WRITE_FAILED. Cancellation is not caught here, but
			// the finally block still removes the staging directory.
			throw new CommandFileError("output", "OUTPUT_WRITE_FAILED");
		}
		finally
		{
			if (ownsTemporary)
			{
				try
				{
					Directory.Delete(temporary, recursive: true);
				}
				catch (Exception cleanupError) when (IsFileError(cleanupError))
				{
					throw new CalculationCleanupFailure(
						temporary,
						"TEMPORARY_CLEANUP_FAILED");
				}
			}
		}
	}
}
