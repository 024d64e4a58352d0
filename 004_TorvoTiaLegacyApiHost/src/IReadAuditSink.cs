namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// TryWrite returns void, so a sink has no way to report failure back to the read.
/// </summary>
internal interface IReadAuditSink
{
    // Synchronous, bounded, and unable to affect the request: implementations
    // must never throw, block, or change the outcome. An observer wanting
    // request context captures it from within TryWrite (AsyncLocal flows).
    void TryWrite(ReadAuditEntry entry);
}
