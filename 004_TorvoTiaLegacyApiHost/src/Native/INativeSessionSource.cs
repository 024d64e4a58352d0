using System.Security.Claims;

namespace TorvoTia.LegacyApi.Host.Native;

// Consumer side of the registration handoff: it reads "the current caller's
// session handle" without ever naming the verifier that publishes it underneath.
public interface INativeSessionSource
{
    /// <summary>
    /// NativeSessionHandoff returns null for anonymous callers and for sessions with no active,
    /// published handle for the database.
    /// </summary>
    ValueTask<string?> FindHandleAsync(
        string database,
        ClaimsPrincipal caller,
        CancellationToken cancellationToken);
}
