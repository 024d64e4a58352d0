// STAND-IN for the sign-in service that would establish a caller's identity and native session.
// No real sign-in service can be had here. It signs the caller in with an ASP.NET cookie under the
// user name given, and publishes the native session handle that the legacy application printed
// through the Host's VerifiedNativeSessionPublisher for the database alias; sign-out withdraws the
// publication, ends the cookie session and so ends the native session's use. It checks no password.
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using TorvoTia.LegacyApi.Host.Native;

namespace TorvoTia.LegacyApi.Host;

internal static class SignInStandIn
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(8);
    private static readonly ConcurrentDictionary<string, (IDisposable Publication, CancellationTokenSource Ended)> sessions = new();

    internal sealed record SignInRequest(string Database, string User, string Handle);

    internal static void AddServices(IServiceCollection services) =>
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
            options.ExpireTimeSpan = SessionLifetime);

    internal static void Map(WebApplication app)
    {
        app.MapPost("/v1/session/sign-in", async (SignInRequest request, HttpContext context, VerifiedNativeSessionPublisher publisher) =>
        {
            if (string.IsNullOrWhiteSpace(request.User)) return Results.BadRequest();
            var sessionKey = Guid.NewGuid().ToString("N");
            var ended = new CancellationTokenSource();
            var expiresAt = DateTimeOffset.UtcNow + SessionLifetime;
            var publication = await publisher.PublishAsync(request.Database, sessionKey, request.Handle, expiresAt, ended.Token, context.RequestAborted);
            sessions[sessionKey] = (publication, ended);
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, request.User), new Claim(ClaimTypes.Sid, sessionKey)],
                CookieAuthenticationDefaults.AuthenticationScheme);
            await context.SignInAsync(new ClaimsPrincipal(identity), new AuthenticationProperties { ExpiresUtc = expiresAt });
            return Results.NoContent();
        });
        app.MapPost("/v1/session/sign-out", async (HttpContext context) =>
        {
            if (context.User.FindFirst(ClaimTypes.Sid)?.Value is { } sessionKey && sessions.TryRemove(sessionKey, out var session))
            {
                session.Publication.Dispose();
                session.Ended.Cancel();
            }
            await context.SignOutAsync();
            return Results.NoContent();
        });
    }
}
