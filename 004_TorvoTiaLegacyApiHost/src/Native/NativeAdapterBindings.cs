using Microsoft.Extensions.Configuration;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

/// <summary>
/// The configured native read bindings, one per database alias, read from
/// LegacyApi:NativeBindings:{alias} (PipeName, ProtocolVersion, and optionally DbVersion, DbRevision,
/// AdapterVersion, TargetFingerprint). An alias that is not a valid database alias or a binding
/// without a pipe name or protocol version fails the start.
/// </summary>
internal sealed class NativeAdapterBindings
{
    internal const string Section = "LegacyApi:NativeBindings";
    private readonly Dictionary<string, Binding> bindings = new(StringComparer.Ordinal);

    internal NativeAdapterBindings(IConfiguration configuration)
    {
        foreach (var section in configuration.GetSection(Section).GetChildren())
        {
            if (!LegacyDatabaseAlias.IsValid(section.Key) || string.IsNullOrWhiteSpace(section["PipeName"]) ||
                section.GetValue<int?>("ProtocolVersion") is not int protocol ||
                protocol is < NativePipeProtocol.Version or > NativePipeProtocol.QueryModelRevisionVersion)
                throw new InvalidOperationException($"The native binding {Section}:{section.Key} is invalid.");
            bindings.Add(section.Key, new Binding(
                section["PipeName"]!,
                protocol,
                section.GetValue<LegacyDatabaseVersion?>("DbVersion"),
                section.GetValue<uint?>("DbRevision"),
                section["AdapterVersion"],
                section["TargetFingerprint"]));
        }
    }

    internal int Count => bindings.Count;

    internal Binding? Find(string database) => bindings.GetValueOrDefault(database);

    /// <summary>
    /// Aliases whose protocol carries a read expiry on every reply.
    /// </summary>
    internal IEnumerable<string> AliasesWithReadExpiry => bindings
        .Where(static entry => entry.Value.ProtocolVersion >= NativePipeProtocol.ReadExpiryVersion)
        .Select(static entry => entry.Key);

    internal sealed record Binding(
        string PipeName,
        int ProtocolVersion,
        LegacyDatabaseVersion? DbVersion,
        uint? DbRevision,
        string? AdapterVersion,
        string? TargetFingerprint)
    {
        internal NativePipeCircuit Circuit { get; } = new();
    }
}
