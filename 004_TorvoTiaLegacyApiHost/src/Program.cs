namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Starts the read service, or with "export-read-audit" writes one signed read-audit export.
/// </summary>
internal static class Program
{
    internal static Task<int> Main(string[] args) =>
        args is ["export-read-audit", ..]
            ? Task.FromResult(ReadAuditExportCommand.Run(args[1..]))
            : ApiHost.RunAsync(args);
}
