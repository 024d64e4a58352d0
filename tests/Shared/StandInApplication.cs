// Test helper linked (<Compile Include>) into LegacyApi.Worker.Tests and LegacyApi.Host.Tests: starts
// the stand-in application (stubs/LegacyApplication) over sample-data.json on a pipe of its own and
// reads the session handle it prints.
using System.Diagnostics;
using System.Text.Json.Nodes;

internal static class StandInApplication
{
    public static async Task<(Process Application, string Handle)> StartAsync(string pipeName)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-data.json")))!;
        data["pipeName"] = pipeName;
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data.json");
        File.WriteAllText(path, data.ToJsonString());
        var application = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LegacyApplication.dll"), path])
            { RedirectStandardOutput = true })!;
        return (application, (await application.StandardOutput.ReadLineAsync())!);
    }
}
