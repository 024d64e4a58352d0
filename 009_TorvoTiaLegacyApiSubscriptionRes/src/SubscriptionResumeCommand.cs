/*
 * Reviews a hash-pinned window of committed event pages with EventSubscriptionReplay and saves the
 * resulting review as JSON. Run parses the arguments into an Invocation. In resume mode it loads
 * the saved review first, then the previous window pinned by that review's hash, and requires that
 * replaying it reproduces the saved report. It then requires the new window to repeat the previous
 * declaration and pages exactly. Every failure is a ReviewError whose code and JSON pointer are
 * printed as JSON, along with the last safe position of a verified previous review.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.SubscriptionResume;

internal static class SubscriptionResumeCommand
{
    /// <summary>
    /// Evidence binds only if it has no duplicate or unknown properties, supplies required
    /// constructor parameters and has no nulls in non-nullable members. Enums must be camelCase
    /// strings, because integer values are disallowed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
        Converters = { new SuppliedValueConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    private static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter errors)
    {
        // Only exactly four arguments with "start" or exactly seven with "resume" match. Resume
        // arguments map as window, window hash, previous window, previous review, previous review
        // hash, destination.
        Invocation? invocation = args is [_, var pinnedPath, var pinnedSha, var destination]
            && args[0] == "start"
            ? new(pinnedPath, pinnedSha, destination, null)
            : args is [_, var resumePath, var resumeSha, var prevPath, var prevReview, var prevSha, var resumeDestination]
                && args[0] == "resume"
                ? new(resumePath, resumeSha, resumeDestination, new(prevPath, prevReview, prevSha))
                : null;
        if (invocation is null)
        {
            errors.WriteLine("Usage: LegacyApi.SubscriptionResume start <window.json> <window-sha256> <new-review.json>");
            errors.WriteLine("       LegacyApi.SubscriptionResume resume <window.json> <window-sha256> <previous-window.json> <previous-review.json> <previous-review-sha256> <new-review.json>");
            // Exit codes are 2 for usage, 1 for a ReviewError and 0 for success.
            return 2;
        }
        // Set only once the previous review has been replayed and matched, so the error output
        // reports null in start mode or when the previous evidence fails.
        string? safePosition = null;
        try
        {
            ReplayWindow? previous = null; JsonElement previousEvidence = default;
            EventReplayReport? previousReport = null; var previousInput = invocation.Previous;
            if (previousInput != null)
            {
                // The previous window's hash is not an argument. It is taken from the verified
                // review's EvidenceSha256, so the review pins its window.
                var review = ReadPinned<SavedReview>(previousInput.ReviewPath, previousInput.ReviewSha256, "previousReview").Item1;
                (previous, previousEvidence) = ReadPinned<ReplayWindow>(previousInput.WindowPath, review.EvidenceSha256, "previousWindow");
                // A saved report that differs from a fresh replay of its own window does not
                // describe that window.
                previousReport = Review(previous); if (!SameReport(previousReport, review.Review)) throw new ReviewError("SAVED_EVENT_REVIEW_MISMATCH", "/previousReview/review");
                safePosition = previousReport.LastSafePosition;
            }
            var (current, currentEvidence) = ReadPinned<ReplayWindow>(invocation.WindowPath, invocation.WindowSha256, "window");
            // Runs before the current window is reviewed, so a changed prefix is reported even
            // when the new window would replay cleanly.
            if (previous is not null) VerifyPrefix(previous, previousEvidence, current, currentEvidence);
            var report = Review(current);
            // Previously counted decisions are skipped. For example, with 5 old decisions and 8
            // new ones, only decisions 5 to 7 are checked for Selected.
            var newSelected = report.Decisions.Skip(previousReport?.Decisions.Length ?? 0).Where(decision => decision.Selected).ToImmutableArray();
            // Lowercased so saved hashes have one form; ReadPinned compares them
            // case-insensitively either way.
            var newReview = new SavedReview(invocation.WindowSha256.ToLowerInvariant(), report, newSelected);
            Save(invocation.Destination, newReview);
            output.WriteLine($"Reviewed through '{report.LastSafePosition}'. Newly selected events: {newSelected.Length}.");
            return 0;
        }
        catch (ReviewError error)
        {
            // The camelCase options give the properties "diagnostic" and "lastSafePosition".
            errors.WriteLine(JsonSerializer.Serialize(new { error.Diagnostic, lastSafePosition = safePosition }, Json));
            return 1;
        }
    }

    private static EventReplayReport Review(ReplayWindow window)
    {
        var declaration = window.Declaration;
        var result = EventSubscriptionReplay.Review(declaration.Publication, declaration.Request,
            declaration.Subscription, declaration.Filter, window.Pages);
        var diagnostic = result.Diagnostic;
        // Replay pointers outside the pages refer to declaration members, so "/filter/revision"
        // becomes "/declaration/filter/revision".
        if (diagnostic is not null) throw new ReviewError(diagnostic.Code, diagnostic.Pointer.StartsWith("/pages", StringComparison.Ordinal)
            ? diagnostic.Pointer : "/declaration" + diagnostic.Pointer);
        var report = result.Report;
        // The replay must end exactly at the window's declared ThroughPosition. Stopping short,
        // going past it or producing no report counts as incomplete coverage.
        if (report is null || report.LastSafePosition != window.ThroughPosition)
            throw new ReviewError("INCOMPLETE_EVENT_REPLAY_COVERAGE", "/throughPosition");
        return report;
    }

    /// <summary>
    /// The revision checks come first to give specific codes, and a deep comparison of the raw
    /// declaration JSON catches any other change. Each previous page must then reappear unchanged
    /// at the same index; pages after those are the new material.
    /// </summary>
    private static void VerifyPrefix(ReplayWindow previous, JsonElement previousEvidence, ReplayWindow current, JsonElement currentEvidence)
    {
        var oldDeclaration = previous.Declaration; var currentDeclaration = current.Declaration;
        if (currentDeclaration.Subscription.Revision != oldDeclaration.Subscription.Revision
            || currentDeclaration.Request.Subscription != oldDeclaration.Request.Subscription) throw new ReviewError("EVENT_SUBSCRIPTION_REVISION_MISMATCH", "/declaration/subscription/revision");
        if (currentDeclaration.Filter.Revision != oldDeclaration.Filter.Revision
            || currentDeclaration.Subscription.FilterRevision != oldDeclaration.Subscription.FilterRevision)
            throw new ReviewError("EVENT_FILTER_REVISION_MISMATCH", "/declaration/filter/revision");
        if (!JsonElement.DeepEquals(previousEvidence.GetProperty("declaration"), currentEvidence.GetProperty("declaration")))
            throw new ReviewError("EVENT_REPLAY_DECLARATION_CHANGED", "/declaration");
        // A missing pages array or a shorter window cannot cover what was already reviewed.
        if (current.Pages.IsDefault || current.Pages.Length < previous.Pages.Length) throw new ReviewError("INCOMPLETE_EVENT_REPLAY_COVERAGE", "/pages");
        var oldPages = previousEvidence.GetProperty("pages"); var currentPages = currentEvidence.GetProperty("pages");
        for (var index = 0; index < previous.Pages.Length; index++)
            if (!JsonElement.DeepEquals(oldPages[index], currentPages[index])) throw new ReviewError("EVENT_REPLAY_PREFIX_CHANGED", $"/pages/{index}");
    }

    /// <summary>
    /// Decisions must match in order under record equality. A default saved decision array counts
    /// as a mismatch.
    /// </summary>
    private static bool SameReport(EventReplayReport replayed, EventReplayReport saved) => saved.Request == replayed.Request
        && saved.FilterRevision == replayed.FilterRevision && saved.LastSafePosition == replayed.LastSafePosition
        && !saved.Decisions.IsDefault && saved.Decisions.SequenceEqual(replayed.Decisions);

    /// <summary>
    /// Bytes are read once, hashed, then parsed into a JsonElement and bound to T from that
    /// element. The element is returned so later comparisons use exactly the hashed content. A
    /// literal JSON null binds to null and is reported as invalid JSON.
    /// </summary>
    private static (T, JsonElement) ReadPinned<T>(string path, string expectedSha256, string label) where T : class
    {
        byte[] bytes;
        // Path rejections from LocalPath are ArgumentExceptions and also land here as
        // INPUT_READ_FAILED.
        try { bytes = File.ReadAllBytes(LocalPath(path, true)); }
        catch (Exception error) when (IsFileError(error)) { throw new ReviewError("INPUT_READ_FAILED", "/" + label); }
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new ReviewError("EVIDENCE_SHA256_MISMATCH", "/" + label);
        try
        {
            var evidence = JsonSerializer.Deserialize<JsonElement>(bytes, Json);
            return (JsonSerializer.Deserialize<T>(evidence, Json) ?? throw new JsonException("Expected a JSON object."), evidence);
        }
        catch (JsonException) { throw new ReviewError("INVALID_REPLAY_JSON", "/" + label); }
    }

    /// <summary>
    /// The review is written and flushed to a uniquely named file in the destination directory,
    /// then moved without overwrite. An existing destination therefore fails the save instead of
    /// being replaced.
    /// </summary>
    private static void Save(string path, SavedReview review)
    {
        try
        {
            var destination = LocalPath(path, false);
            var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".subscription-review-{Guid.NewGuid():N}.tmp");
            var ownsTemporary = false;
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after CreateNew succeeds, so a colliding file created by someone
                    // else is never deleted. It is cleared after the move, so the delivered file
                    // is kept.
                    ownsTemporary = true;
                    JsonSerializer.Serialize(output, review, Json);
                    output.Flush(true);
                }
                File.Move(temporary, destination, overwrite: false);
                ownsTemporary = false;
            }
            finally { if (ownsTemporary) File.Delete(temporary); }
        }
        catch (Exception error) when (IsFileError(error)) { throw new ReviewError("OUTPUT_WRITE_FAILED", "/destination"); }
    }

    /// <summary>
    /// On Windows only drive roots like "C:\" are accepted: UNC roots, colons after the root and
    /// network drives are rejected. Each component from the root is checked for reparse points. For
    /// "C:\data\w.json", reading checks "C:\data" and the file, while writing skips the
    /// not-yet-existing file. A missing component makes GetAttributes throw.
    /// </summary>
    private static string LocalPath(string path, bool reading)
    {
        var full = Path.GetFullPath(path); var root = Path.GetPathRoot(full)!;
        if (OperatingSystem.IsWindows() && (root.Length != 3 || root[1] != ':' || full.AsSpan(root.Length).Contains(':')
            || new DriveInfo(root).DriveType == DriveType.Network)) throw new ArgumentException("Supply a local file path.");
        var components = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var index = 0; index < components.Length - (reading ? 0 : 1); index++)
        {
            current = Path.Combine(current, components[index]);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Supply a file path without redirection.");
        }
        return full;
    }

    /// <summary>
    /// These are the exception types mapped to read and write failure codes; anything else escapes
    /// Run.
    /// </summary>
    private static bool IsFileError(Exception error) => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    private sealed record Invocation(string WindowPath, string WindowSha256, string Destination, PreviousInput? Previous);
    private sealed record PreviousInput(string WindowPath, string ReviewPath, string ReviewSha256);
    private sealed record ReplayDeclaration(SavedFilterPublication Publication, EventReplayRequest Request, PublishedEventSubscription Subscription, PublishedSavedFilter Filter);
    /// <summary>
    /// ThroughPosition is the position the replay report must end at.
    /// </summary>
    private sealed record ReplayWindow(ReplayDeclaration Declaration, string ThroughPosition, ImmutableArray<CommittedEventReplayPage> Pages);
    private sealed record SavedReview(string EvidenceSha256, EventReplayReport Review, ImmutableArray<EventReplayDecision> NewSelected);

    /// <summary>
    /// The exception message is the code, and Diagnostic carries the code and pointer for output.
    /// </summary>
    private sealed class ReviewError(string code, string pointer) : Exception(code)
    {
        internal CommittedChangeDiagnostic Diagnostic { get; } = new(code, pointer);
    }

    /// <summary>
    /// Reads null as the default value, strings, integers that fit in Int64 and booleans.
    /// Fractional or out-of-range numbers, arrays and objects fail binding. Writing is delegated to
    /// LegacyValue.Converter.
    /// </summary>
    private sealed class SuppliedValueConverter : JsonConverter<LegacyValue>
    {
        public override LegacyValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.Null => default(LegacyValue),
                JsonTokenType.String => LegacyValue.FromText(reader.GetString()),
                JsonTokenType.Number when reader.TryGetInt64(out var number) => LegacyValue.FromInteger(number),
                JsonTokenType.True or JsonTokenType.False => LegacyValue.FromBoolean(reader.GetBoolean()),
                _ => throw new JsonException("Expected a LegacyValue wire primitive.")
            };
        public override void Write(Utf8JsonWriter writer, LegacyValue value, JsonSerializerOptions options) => new LegacyValue.Converter().Write(writer, value, options);
    }
}
