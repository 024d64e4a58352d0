/*
 * Supplies a default handle lookup built on a session lookup, so an implementer only writes
 * FindSessionAsync.
 */
using System.Security.Claims;

namespace TorvoTia.LegacyApi.Host.Native;

public interface INativeSessionLifetimeSource : INativeSessionSource
{
    ValueTask<NativeSessionReference?> FindSessionAsync(
        string database, ClaimsPrincipal caller, CancellationToken cancellationToken);

    async ValueTask<string?> INativeSessionSource.FindHandleAsync(
        string database, ClaimsPrincipal caller, CancellationToken cancellationToken)
    {
        NativeSessionReference? lease = await FindSessionAsync(database, caller, cancellationToken);
        // A null, inactive or non-worker-handle lease yields null, exactly as when no session is
        // found.
        return lease is { IsActive: true } && NativeSessionReference.IsWorkerHandle(lease.Handle)
            ? lease.Handle
            : null;
    }
}
