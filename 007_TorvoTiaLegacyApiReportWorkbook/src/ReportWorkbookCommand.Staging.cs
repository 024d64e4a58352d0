/*
 * Wraps each engine run: it checks cancellation around the call and maps the runtime's outcome to
 * a cleanup failure or a stage-specific error code. It also writes one staged file durably, for
 * use by the bundle writer.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.ReportWorkbook;

internal static partial class ReportWorkbookCommand
{
	/// <summary>
	/// Size cap applied by ReadReviewJson to review profile and evidence JSON files.
	/// </summary>
	internal const int MaxRecalculationJsonBytes = 2 * 1024 * 1024;

	private static void BoundedCalculation(
		LocalCalcRuntime runtime,
		LocalCalcInvocation invocation,
		string stage,
		CancellationToken cancellationToken,
		Action markLeakedOnCleanupFailure,
		Func<string> ownedDirectory)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var outcome = runtime.Invoke(invocation, cancellationToken);
		// CleanupFailed is handled first. The caller's leak flag is set before the throw, so the
		// caller keeps the directory that is then reported.
		if (outcome == LocalCalcOutcome.CleanupFailed)
		{
			markLeakedOnCleanupFailure();
			throw new CalculationCleanupFailure(
				ownedDirectory(),
				"ENGINE_CLEANUP_FAILED");
		}
		if (outcome != LocalCalcOutcome.Completed)
		{
			// Unlisted outcomes other than Completed map to ENGINE_FAILED.
			var code = outcome switch
			{
				LocalCalcOutcome.Unavailable => "ENGINE_UNAVAILABLE",
				LocalCalcOutcome.TimedOut => "ENGINE_TIMEOUT",
				LocalCalcOutcome.Cancelled => "ENGINE_CANCELLED",
				LocalCalcOutcome.OutputLimit => "ENGINE_OUTPUT_LIMIT",
				_ => "ENGINE_FAILED",
			};
			throw new CommandFileError(stage, code);
		}
		cancellationToken.ThrowIfCancellationRequested();
	}

	private static void WriteStagedFile(
		string directory,
		string name,
		ReadOnlySpan<byte> bytes,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		using var stream = new FileStream(
			Path.Combine(directory, name),
			FileMode.CreateNew,
			FileAccess.Write,
			FileShare.None);
		stream.Write(bytes);
		// CreateNew refuses an existing name. Flushing to disk completes each file before the
		// staging directory is moved into place.
		stream.Flush(flushToDisk: true);
	}
}
