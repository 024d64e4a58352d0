using System.Diagnostics;

namespace TorvoTia.LegacyApi.ReportWorkbook;

/// <summary>
/// One headless run of the local spreadsheet engine (LibreOffice Calc): convert Input into
/// OutputDirectory as workbook.xlsx or workbook.pdf, with ProfileDirectory as the engine's private
/// user profile.
/// </summary>
internal sealed record LocalCalcInvocation(
	string Executable,
	string Input,
	string OutputDirectory,
	string ProfileDirectory,
	LocalCalcFormat Format);

/// <summary>The engine the operator configured: absolute executable path, its SHA-256 and version.</summary>
internal sealed record LocalCalcConfiguration(string? Executable, string? Sha256, string? Version);

/// <summary>
/// Runs the locally installed LibreOffice Calc (soffice) headless. The operator configures it with
/// the environment variables LEGACYAPI_CALC_EXECUTABLE, LEGACYAPI_CALC_SHA256 and
/// LEGACYAPI_CALC_VERSION.
/// </summary>
internal sealed class LocalCalcRuntime(LocalCalcConfiguration configuration)
{
	/// <summary>Longest one engine run may take.</summary>
	internal static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
	private const long MaxWorkbookBytes = 8 * 1024 * 1024, MaxPdfBytes = 32 * 1024 * 1024;

	public LocalCalcConfiguration Configuration { get; } = configuration;

	/// <summary>Creates the private work directory; null uses a fresh directory under the temp path.</summary>
	public Func<string>? CreateWorkDirectory { get; init; }

	public static LocalCalcRuntime FromOperatorEnvironment() => new(new(
		Environment.GetEnvironmentVariable("LEGACYAPI_CALC_EXECUTABLE"),
		Environment.GetEnvironmentVariable("LEGACYAPI_CALC_SHA256"),
		Environment.GetEnvironmentVariable("LEGACYAPI_CALC_VERSION")));

	/// <summary>
	/// The version the engine reports: "LibreOffice 7.4.7.2 40(Build:2)" gives "7.4.7.2"; null when
	/// it cannot be read.
	/// </summary>
	public string? ReadVersion(string executable)
	{
		try
		{
			using var process = Start(executable, ["--version"]);
			var text = process.StandardOutput.ReadToEndAsync();
			if (!process.WaitForExit(Timeout) || !text.Wait(Timeout))
			{
				process.Kill(entireProcessTree: true);
				return null;
			}
			return process.ExitCode == 0 && text.Result.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var name, var version, ..]
				&& name.StartsWith("LibreOffice", StringComparison.Ordinal) ? version : null;
		}
		catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
		{
			return null;
		}
	}

	/// <summary>
	/// Converts the input. The private profile is told to recalculate every formula on load, since
	/// the engine keeps cached results of OOXML files by default. The result is Completed only when
	/// the engine exited 0 within the timeout and left the one expected output within its limit.
	/// </summary>
	public LocalCalcOutcome Invoke(LocalCalcInvocation invocation, CancellationToken cancellationToken)
	{
		var user = Directory.CreateDirectory(Path.Combine(invocation.ProfileDirectory, "user")).FullName;
		File.WriteAllText(Path.Combine(user, "registrymodifications.xcu"), RecalculateOnLoad);
		var (filter, extension, limit) = invocation.Format == LocalCalcFormat.Pdf
			? ("pdf:calc_pdf_Export", ".pdf", MaxPdfBytes)
			: ("xlsx:Calc MS Excel 2007 XML", ".xlsx", MaxWorkbookBytes);
		Process process;
		try
		{
			process = Start(invocation.Executable,
			[
				"-env:UserInstallation=" + new Uri(Path.TrimEndingDirectorySeparator(invocation.ProfileDirectory) + Path.DirectorySeparatorChar).AbsoluteUri,
				"--headless", "--invisible", "--norestore", "--nolockcheck", "--nodefault", "--nologo",
				"--convert-to", filter, "--outdir", invocation.OutputDirectory, invocation.Input,
			]);
		}
		catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException)
		{
			return LocalCalcOutcome.Unavailable;
		}
		using (process)
		{
			// Both streams are drained so the engine never blocks on a full pipe.
			var drained = Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			deadline.CancelAfter(Timeout);
			try
			{
				process.WaitForExitAsync(deadline.Token).GetAwaiter().GetResult();
				drained.Wait(deadline.Token);
			}
			catch (OperationCanceledException)
			{
				try
				{
					process.Kill(entireProcessTree: true);
					process.WaitForExit();
				}
				catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
				{
					return LocalCalcOutcome.CleanupFailed;
				}
				return cancellationToken.IsCancellationRequested ? LocalCalcOutcome.Cancelled : LocalCalcOutcome.TimedOut;
			}
			if (process.ExitCode != 0) return LocalCalcOutcome.Failed;
		}
		var output = new FileInfo(Path.Combine(invocation.OutputDirectory, Path.GetFileNameWithoutExtension(invocation.Input) + extension));
		if (!output.Exists || Directory.EnumerateFileSystemEntries(invocation.OutputDirectory).Count() != 1)
			return LocalCalcOutcome.Failed;
		return output.Length > limit ? LocalCalcOutcome.OutputLimit : LocalCalcOutcome.Completed;
	}

	private static Process Start(string executable, string[] arguments)
	{
		var start = new ProcessStartInfo(executable)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		foreach (var argument in arguments) start.ArgumentList.Add(argument);
		return Process.Start(start) ?? throw new IOException("The engine did not start.");
	}

	/// <summary>OOXMLRecalcMode 0 is "always recalculate" when a file is loaded.</summary>
	private const string RecalculateOnLoad = """
		<?xml version="1.0" encoding="UTF-8"?>
		<oor:items xmlns:oor="http://openoffice.org/2001/registry" xmlns:xs="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
		<item oor:path="/org.openoffice.Office.Calc/Formula/Load"><prop oor:name="OOXMLRecalcMode" oor:op="fuse"><value>0</value></prop></item>
		</oor:items>
		""";
}
