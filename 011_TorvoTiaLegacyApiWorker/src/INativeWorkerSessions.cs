using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

/// <summary>The lease registry that a pipe exchange reads through.</summary>
public interface INativeWorkerSessions
{
    ValueTask<INativeWorkerSessionLease?> AcquireAsync(string database, string? sessionHandle, CancellationToken cancellationToken);
}

/// <summary>One request's hold on a registered session; disposing it releases the session.</summary>
public interface INativeWorkerSessionLease : IAsyncDisposable
{
    string Database { get; }
    ILegasyAdapter Adapter { get; }
}
