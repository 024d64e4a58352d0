/*
 * Lists the database bindings a caller can currently reach: after checking authentication and the
 * named-pipe provider, it probes each registry alias in ordinal order under a two-second deadline,
 * keeps those resolving to an adapter with a delivery session, and returns their capabilities as
 * JSON along with the active session references. Probe failures and timeouts drop an alias
 * silently, while an aborted request cancels the whole listing.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.Extensions.Options;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Host.Native;

namespace TorvoTia.LegacyApi.Host;

internal static class DatabaseRegistry
{
    internal const int MaxBindings = 16;
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    internal static async Task<IResult> ListAsync(
        HttpContext context,
        ILegasyAdapterProvider provider,
        IOptions<JsonOptions> json)
    {
        if (!context.User.Identities.Any(static identity => identity.IsAuthenticated))
        {
            return ApiProblems.IdentityNotEstablished(context);
        }
        if (provider is not NamedPipeAdapterProvider nativeProvider)
        {
            return ApiProblems.AdapterNotConfigured(context);
        }

        // Taking one more than MaxBindings detects an oversized registry without enumerating all
        // of it; 17 aliases fail as adapter unavailable rather than being truncated.
        var aliases = nativeProvider.RegistryAliases.Take(MaxBindings + 1).ToArray();
        if (aliases.Length == 0)
        {
            return ApiProblems.AdapterNotConfigured(context);
        }
        if (aliases.Length > MaxBindings)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterUnavailable);
        }
        // Ordinal sorting gives a stable response order regardless of registry order.
        Array.Sort(aliases, StringComparer.Ordinal);
        var entries = new List<(DatabaseCapabilities Capabilities, NativeSessionReference SessionReference)>(aliases.Length);
        var cancellation = context.RequestAborted;

        foreach (var alias in aliases)
        {
            cancellation.ThrowIfCancellationRequested();
            // Linked to the request token so an abort still cancels the probe, while CancelAfter
            // bounds only this alias; the source is disposed at the end of each iteration.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(ProbeTimeout);
            try
            {
                var adapter = await provider.ResolveAsync(alias, context.User, deadline.Token);
                // Drops a result from a provider that returned after the deadline without
                // observing it, treating it like a timeout.
                deadline.Token.ThrowIfCancellationRequested();
                if (adapter is not null &&
                    NamedPipeAdapterProvider.DeliverySession(adapter) is { } sessionReference)
                {
                    entries.Add((
                        ReadEndpoints.ReadCapabilities(alias, adapter, includeOperations: true),
                        sessionReference));
                }
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellation.IsCancellationRequested)
            {
                // An unhealthy or cooperatively cancelling binding is omitted
                // once its bounded per-probe deadline expires.
            }
            catch (LegacyAdapterException)
            {
                // The caller-relative registry omits an alias whose current probe
                // outcome is invalid, unauthenticated or otherwise unhealthy.
                // The aggregate response never publishes a broker detail.
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // Session state is checked after every probe has finished, so a session that went inactive
        // while later aliases were probed is also dropped.
        entries.RemoveAll(entry => !entry.SessionReference.IsActive);
        if (entries.Count == 0)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterUnavailable);
        }

        var serialized = JsonSerializer.SerializeToUtf8Bytes(
            entries.Select(static entry => entry.Capabilities).ToArray(),
            json.Value.SerializerOptions);
        context.Response.Headers.CacheControl = "no-store";
        return new NativeSessionResult(
            entries.Select(static entry => entry.SessionReference).ToArray(),
            ReadResponse.JsonPayload(serialized));
    }
}
