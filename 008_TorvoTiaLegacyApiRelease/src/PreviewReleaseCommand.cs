/*
 * Starts the program by passing the command-line arguments and the standard output and error
 * writers to Run, whose result becomes the exit code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Release;

internal static partial class PreviewReleaseCommand
{
    private const string InstalledStatus = "Installation: NOT_RUN. Update: NOT_RUN. Rollback: NOT_RUN.";

    private static int Main(string[] args) => Run(args, Console.Out, Console.Error);
}
