/*
 * Builds a signed read-audit package from a captured snapshot, writing each replayed record as one
 * newline-terminated JSON line into a pending file. Each record is also hashed into a
 * `ReadAuditExportFormat.Chain`, whose count and head go into the manifest. The manifest is signed
 * and appended as the final line, and the file is flushed and then published under the `.jsonl`
 * name. Callers capture a snapshot with `CaptureSnapshot` and then pass it to `Export`; both use
 * the same segments instance. The `manifest` local doubles as the success flag: it drives deletion
 * of the pending file and the log level, and a logging failure never changes the export result.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Pairs the published file name with the exact manifest that was signed into that file.
/// </summary>
internal sealed record ReadAuditExportReceipt(
    string PackageName,
    ReadAuditExportManifest Manifest);

internal sealed partial class ReadAuditExport
{
    private readonly ReadAuditSegments _segments;
    private readonly TimeProvider _clock;
    private readonly ILogger<ReadAuditLog> _logger;

    public ReadAuditExport(
        ReadAuditSegments segments,
        TimeProvider clock,
        ILogger<ReadAuditLog> logger)
    {
        _segments = segments;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// The returned snapshot is later handed to `Export`, which reopens its source against the
    /// output directory.
    /// </summary>
    internal ReadAuditSegments.Snapshot CaptureSnapshot(
        IReadOnlyList<string> segmentNames,
        CancellationToken cancellation = default)
        => ReadAuditSegments.Snapshot.Capture(_segments, segmentNames, cancellation);

    internal ReadAuditExportReceipt Export(
        ReadAuditSegments.Snapshot snapshot,
        string outputDirectory,
        ECDsa signer,
        CancellationToken cancellation = default)
    {
        var exportId = Guid.NewGuid();
        // Format "N" renders the Guid as 32 hex digits without hyphens, giving the prefix followed
        // by 32 characters, plus ".jsonl" for the final name or ".pending" while in progress.
        var baseName = $"legacyapi-read-export-v1-{exportId:N}";
        var packageName = $"{baseName}.jsonl";
        var pendingName = $"{baseName}.pending";
        // Stays "failed" unless publishing completes ("success") or this call's token was
        // cancelled ("canceled").
        var outcome = "failed";
        ReadAuditExportManifest? manifest = null;

        try
        {
            cancellation.ThrowIfCancellationRequested();
            using var destination = ReadAuditDirectory.Open(outputDirectory);
            using var source = snapshot.OpenSource(_segments, destination);
            var chain = new ReadAuditExportFormat.Chain();
            using var package = destination.CreatePendingPackage(
                pendingName,
                FileShare.None);
            try
            {
                // Each record is chained before it is written, so `Count` and `Head` describe
                // exactly the lines in the package, in order.
                snapshot.Replay(source, record =>
                {
                    chain.Append(record);
                    WriteLine(package, record);
                }, cancellation);
                // A cancellation requested after the replay stops the export here, before anything
                // is signed.
                cancellation.ThrowIfCancellationRequested();

                // The format string must equal `ReadAuditExportFormat.Format`. The time is forced
                // to UTC because `VerifyCheckpoint` rejects any non-zero offset.
                var candidate = new ReadAuditExportManifest(
                    "torvotia.legacyapi.read-audit-export",
                    ReadAuditExportFormat.Version,
                    exportId,
                    _clock.GetUtcNow().ToUniversalTime(),
                    snapshot.Scope,
                    chain.Count,
                    chain.Head);
                // Returns the serialized checkpoint (manifest plus signature). As the last line,
                // it is where `Verify` expects the package to end.
                var manifestBytes = ReadAuditExportFormat.Sign(
                    candidate,
                    signer);
                WriteLine(package, manifestBytes);
                package.Flush(flushToDisk: true);
                // This is the last point where cancellation is honoured; after publishing, the
                // export counts as committed.
                cancellation.ThrowIfCancellationRequested();

                ReadAuditDirectory.PublishPackage(
                    package.SafeFileHandle,
                    packageName,
                    false);

                // Assigned only after `PublishPackage` returns, so a throw from publishing still
                // triggers deletion of the pending file.
                manifest = candidate;
                outcome = "success";
                return new ReadAuditExportReceipt(packageName, candidate);
            }
            finally
            {
                // 所有不会产生最终成功 receipt 的异常路径都必须
                // 清除导出程序自己创建的 pending 文件，否则存在
                // 文档未承诺的部分 I/O 故障残留
                if (manifest is null)
                {
                    ReadAuditDirectory.Delete(package.SafeFileHandle);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            outcome = "canceled";
            throw;
        }
        finally
        {
            // 日志是遥测，绝不是导出成败真相。一个坏 logger
            // 或目标拒绝接收一条已经成功导出的 host 消息，不能把
            // 导出撒谎成失败并触发无法逐条区分的重试
            try
            {
                // On failure the record count is logged as null.
                LogExport(
                    _logger,
                    manifest is null
                        ? LogLevel.Warning
                        : LogLevel.Information,
                    exportId,
                    outcome,
                    manifest?.RecordCount);
            }
            catch (Exception)
            {
                // 刻意空操作：见上
            }
        }
    }

    [LoggerMessage(
        EventId = 3,
        EventName = "ReadAuditExport",
        Message =
            "Read audit export {ExportId} outcome={Outcome} recordCount={RecordCount}")]
    private static partial void LogExport(
        ILogger logger,
        LogLevel level,
        Guid exportId,
        string outcome,
        long? recordCount);

    /// <summary>
    /// `Verify` splits on this newline and rejects a package whose last line lacks one.
    /// </summary>
    private static void WriteLine(Stream package, byte[] json)
    {
        package.Write(json);
        package.WriteByte((byte)'\n');
    }
}
