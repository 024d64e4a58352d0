/*
 * Declares how a caller checks database bindings and asynchronously resolves an adapter for a
 * named database and principal.
 */
using System.Security.Claims;

namespace TorvoTia.LegacyApi.Contracts;

public interface ILegasyAdapterProvider
{
    bool HasBindings { get; }
    bool IsBound(string database);

    ValueTask<ILegasyAdapter> ResolveAsync(string database, ClaimsPrincipal caller, CancellationToken cancellationToken);
}
