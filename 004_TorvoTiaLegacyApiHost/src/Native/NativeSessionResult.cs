using System.Collections.Immutable;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

// Binds admission for several redeemed sessions to one write. The result
// streams once, watched by every reference.
internal sealed class NativeSessionResult(
    IReadOnlyList<NativeSessionReference> sessions, ReadResponse result) : IResult
{
    // Binds a read's context to its redeemed session (when authenticated) or
    // returns the result unchanged.
    internal static IResult Bind(NativeSessionReference? session, IResult result)
    {
        // Results other than ReadResponse pass through unbound.
        if (result is not ReadResponse read)
        {
            return result;
        }
        // Anonymous requests share Array.Empty instead of allocating.
        IReadOnlyList<NativeSessionReference> sessions = session is null
            ? Array.Empty<NativeSessionReference>()
            : [session];
        return new NativeSessionResult(sessions, read);
    }

    public async Task ExecuteAsync(HttpContext context)
    {
        var requestAborted = context.RequestAborted;
        var hostStopping = context.RequestServices
            .GetRequiredService<IHostApplicationLifetime>()
            .ApplicationStopping;

        // A session that ended before delivery, or a stopping host, returns a
        // neutral failure instead of leaking captured values in a committed body.
        foreach (var session in sessions)
        {
            // VerifyActive throws before anything is written, so no body is committed for an ended
            // session.
            session.VerifyActive();
        }
        if (hostStopping.IsCancellationRequested)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.Unavailable);
        }

        // Delivery is cancelled by any reference expiring or being invalidated
        // while the body streams.
        var deliveryLinks =
            new List<CancellationToken> { requestAborted, hostStopping };
        // Withdrawal covers logout through the handoff, and SessionEndedToken covers the cookie
        // session's own end. Expiry has no token, so CancelAtExpiryAsync covers it.
        deliveryLinks.AddRange(sessions.Select(static session => session.WithdrawalToken));
        deliveryLinks.AddRange(sessions.Select(static session => session.SessionEndedToken));
        using var delivery = CancellationTokenSource.CreateLinkedTokenSource(deliveryLinks.ToArray());

        // Per-session timers stand down the moment delivery settles — by commit,
        // abort, sign-out, revocation or close — so no completed response leaves
        // an expiry timer running until its nominal expiry.
        using var completed = new CancellationTokenSource();
        var expiryTimers = Task.WhenAll(sessions.Select(
            session => session.CancelAtExpiryAsync(delivery, completed.Token)));
        try
        {
            delivery.Token.ThrowIfCancellationRequested();
            await result.WriteAsync(context, delivery.Token);
            // A result that wrote nothing still commits the response here, under the delivery
            // token.
            if (!context.Response.HasStarted)
            {
                await context.Response.StartAsync(delivery.Token);
            }
        }
        catch (OperationCanceledException) when (
            delivery.IsCancellationRequested && !requestAborted.IsCancellationRequested)
        {
            // Delivery was cancelled by a session or the host; handled below.
        }
        finally
        {
            // Timers are stopped and awaited even when the write throws, so none can call
            // CancelAsync after delivery is disposed at method exit.
            await completed.CancelAsync();
            await expiryTimers;
        }
        // Success means no session or host cancellation and every session still active after the
        // write. A client abort has no one left to report to.
        if (requestAborted.IsCancellationRequested || (!delivery.IsCancellationRequested
            && !hostStopping.IsCancellationRequested
            && sessions.All(static session => session.IsActive)))
        {
            return;
        }
        // A started response has nothing left to report: record the abort for
        // operators before aborting the half-delivered response.
        if (context.Response.HasStarted)
        {
            if (context.Features.Get<ReadMetrics.Request>() is { } delivered)
            {
                delivered.DeliveryAborted = true;
            }
            // Headers are already sent, so the connection is aborted instead of throwing.
            context.Abort();
            return;
        }
        throw new LegacyAdapterException(hostStopping.IsCancellationRequested
            ? LegacyAdapterFailure.Unavailable
            // A session ended while the exchange ran: the handler may already
            // have captured values, so surface the neutral failure path.
            : LegacyAdapterFailure.NativeFailure);
    }
}
