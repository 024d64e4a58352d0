/*
 * Keeps an append-only journal of reviewer decisions on the shared-ownership conflicts of one
 * conflict report, where no instance is ever changed. Open checks the report against a pinned
 * SHA-256 digest and both source receipts, then indexes each conflict owned as Shared with
 * disposition SharedOwnership as a reviewable subject. Append validates a decision against the
 * current revision and the conflict's latest decision and returns a new journal while the old one
 * stays as it was. Capture serializes the decision list to bytes whose digest forms the head, and
 * Reopen checks those bytes and replays every decision through Open and Append to rebuild the same
 * state.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Next is the unchanged journal on rejection or a replay, and a new journal on acceptance; Entry
/// is null only on rejection; Replayed is true when the decision ID already exists with an equal
/// decision.
/// </summary>
public sealed record ExchangeConflictDecisionResult(
    ExchangeConflictDecisionJournal? Next,
    ExchangeConflictDecisionEntry? Entry,
    bool Replayed,
    ExchangeProjectionDiagnostic? Diagnostic);

/// <summary>
/// Each accepted decision produces a new instance that shares the evidence and subjects and extends
/// the history and both lookup maps.
/// </summary>
public sealed class ExchangeConflictDecisionJournal
{
    /// <summary>
    /// Written into every capture; Reopen rejects bytes carrying any other value.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Strict options: duplicate or unknown JSON properties, or a missing required constructor
    /// parameter, make deserialization fail, which Reopen reports as INVALID_CONFLICT_JOURNAL.
    /// </summary>
    private static readonly JsonSerializerOptions JournalJson = new()
    {
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Keyed by position in report.Conflicts and holding only shared-ownership conflicts, so the
    /// keys can have gaps.
    /// </summary>
    private readonly ImmutableDictionary<int, ExchangeConflictDecisionSubject> subjects;
    /// <summary>
    /// Created with ordinal comparison in Open and carried forward by Add, so IDs that differ only
    /// in letter case are distinct.
    /// </summary>
    private readonly ImmutableDictionary<string, ExchangeConflictDecisionEntry> decisionsById;
    /// <summary>
    /// Conflict index to the ID of its most recent decision; Append requires a new decision to name
    /// exactly this ID as the one it supersedes.
    /// </summary>
    private readonly ImmutableDictionary<int, string> latestByConflict;

    private ExchangeConflictDecisionJournal(
        Guid journalId,
        ExchangeConflictJournalEvidence evidence,
        ImmutableDictionary<int, ExchangeConflictDecisionSubject> subjects,
        ImmutableList<ExchangeConflictDecisionEntry> history,
        ImmutableDictionary<string, ExchangeConflictDecisionEntry> decisionsById,
        ImmutableDictionary<int, string> latestByConflict)
    {
        JournalId = journalId;
        Evidence = evidence;
        this.subjects = subjects;
        History = history;
        this.decisionsById = decisionsById;
        this.latestByConflict = latestByConflict;
    }

    public Guid JournalId { get; }
    /// <summary>
    /// The first accepted decision must expect revision 0 and is stored as revision 1.
    /// </summary>
    public int Revision => History.Count;
    public ExchangeConflictJournalEvidence Evidence { get; }
    public ImmutableList<ExchangeConflictDecisionEntry> History { get; }
    /// <summary>Ascending source order; no identity, value, owner, or leaf invents a conflict.</summary>
    public IEnumerable<ExchangeConflictDecisionSubject> ReviewableConflicts =>
        subjects.Values.OrderBy(subject => subject.Target.ConflictIndex);

    /// <summary>
    /// Returns null for a null target, a target from another report digest, or a conflict with no
    /// decision yet.
    /// </summary>
    public ExchangeConflictDecisionEntry? FindCurrent(ExchangeConflictDecisionTarget? target) =>
        target is not null &&
        target.ReportSha256 == Evidence.Report.Sha256 &&
        latestByConflict.TryGetValue(target.ConflictIndex, out var identifier)
            ? decisionsById[identifier]
            : null;

    /// <summary>
    /// The digest covers the default System.Text.Json serialization of the whole report; Open
    /// recomputes it and compares the complete pin with record equality.
    /// </summary>
    public static ExchangeConflictReportPin PinReport(ExchangeConflictReport report)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(report);
        return new ExchangeConflictReportPin(
            report.RunId,
            report.Profile,
            report.PolicyRevision,
            report.Baseline,
            report.Local,
            report.External,
            Digest(bytes));
    }

    public static ExchangeConflictJournalOpen Open(
        Guid journalId,
        ExchangeConflictReport report,
        ExchangeConflictJournalEvidence expectedEvidence,
        ExchangeConflictSourceReceipt? localReceipt,
        ExchangeConflictSourceReceipt? externalReceipt)
    {
        if (journalId == Guid.Empty) return RejectOpen("INVALID_CONFLICT_JOURNAL_ID", "/journalId");
        if (report?.Profile is null || report.Baseline is null || report.Local is null ||
            report.External is null || report.Conflicts.IsDefault || report.RecordDifferences.IsDefault)
            return RejectOpen("MISSING_OR_INVALID_CONFLICT_REPORT", "/report");
        // Must be 64 lowercase hex characters, the same form Digest produces.
        if (expectedEvidence?.Report is not { Sha256: var expectedReportDigest } || !IsDigest(expectedReportDigest))
            return RejectOpen("MISSING_OR_INVALID_CONFLICT_REPORT_PIN", "/evidence/report");
        // Identifying fields are compared first; the full pin comparison below also covers the
        // digest.
        if (report.RunId != expectedEvidence.Report.RunId ||
            report.Profile != expectedEvidence.Report.Profile ||
            report.PolicyRevision != expectedEvidence.Report.PolicyRevision ||
            report.Baseline != expectedEvidence.Report.Baseline ||
            report.Local != expectedEvidence.Report.Local ||
            report.External != expectedEvidence.Report.External)
            return RejectOpen("CONFLICT_REPORT_MISMATCH", "/report");
        // An InvalidOperationException from serializing the report is reported as an invalid
        // report instead of propagating.
        try
        {
            if (PinReport(report) != expectedEvidence.Report)
                return RejectOpen("CONFLICT_REPORT_MISMATCH", "/report");
        }
        catch (InvalidOperationException)
        {
            return RejectOpen("MISSING_OR_INVALID_CONFLICT_REPORT", "/report");
        }
        // The local receipt is checked first, and its diagnostic is returned without checking the
        // external one.
        var localDiagnostic = VerifyReceipt(
            expectedEvidence.LocalReceipt,
            localReceipt,
            report.Profile,
            report.Local,
            ExchangeConflictReceiptSide.Local,
            "/receipts/local");
        if (localDiagnostic is not null) return new ExchangeConflictJournalOpen(null, localDiagnostic);
        var externalDiagnostic = VerifyReceipt(
            expectedEvidence.ExternalReceipt,
            externalReceipt,
            report.Profile,
            report.External,
            ExchangeConflictReceiptSide.External,
            "/receipts/external");
        if (externalDiagnostic is not null) return new ExchangeConflictJournalOpen(null, externalDiagnostic);
        // Every conflict is validated, shared or not, and one bad entry rejects the whole open; a
        // line scope and a line key must be both present or both absent.
        var builder = ImmutableDictionary.CreateBuilder<int, ExchangeConflictDecisionSubject>();
        for (int index = 0; index < report.Conflicts.Length; index++)
        {
            var conflict = report.Conflicts[index];
            if (conflict is null ||
                conflict.DocumentKey is null ||
                conflict.Field is null ||
                (conflict.LineScope is null) != (conflict.LineKey is null))
                return RejectOpen("INVALID_CONFLICT_SUBJECT", $"/report/conflicts/{index}");
            // Example: if only conflicts 0 and 2 qualify, subjects are keyed 0 and 2, and a
            // decision targeting 1 gets SHARED_CONFLICT_NOT_FOUND.
            if (conflict.Owner == ExchangeFieldOwner.Shared &&
                conflict.Disposition == ExchangeConflictDisposition.SharedOwnership)
                builder.Add(index, new ExchangeConflictDecisionSubject(
                    new ExchangeConflictDecisionTarget(expectedEvidence.Report.Sha256, index),
                    conflict.DocumentKey,
                    conflict.LineScope,
                    conflict.LineKey,
                    conflict.Field,
                    conflict.BaselineRecordId,
                    conflict.LocalRecordId,
                    conflict.ExternalRecordId));
        }
        // A fresh journal starts at revision 0 with empty history and no decisions.
        return new ExchangeConflictJournalOpen(
            new ExchangeConflictDecisionJournal(
                journalId,
                expectedEvidence,
                builder.ToImmutable(),
                ImmutableList<ExchangeConflictDecisionEntry>.Empty,
                ImmutableDictionary.Create<string, ExchangeConflictDecisionEntry>(StringComparer.Ordinal),
                ImmutableDictionary<int, string>.Empty),
            null);
    }

    /// <summary>
    /// The ID lookup runs before the revision check, so resending an accepted decision still
    /// replays: one sent with ExpectedRevision 0 while the journal is at revision 3 returns
    /// Replayed true with this journal, not a stale-revision rejection.
    /// </summary>
    public ExchangeConflictDecisionResult Append(ExchangeConflictDecision decision)
    {
        if (decision is null || decision.JournalId != JournalId)
            return Reject("CONFLICT_JOURNAL_ID_MISMATCH", "/decision/journalId");
        // SupersedesDecisionId may be null, but when given it must be a valid token like the other
        // text fields.
        if (!OpaqueQueryToken.IsValid(decision.DecisionId) ||
            !OpaqueQueryToken.IsValid(decision.ReviewerReference) ||
            !OpaqueQueryToken.IsValid(decision.Reason) ||
            !Enum.IsDefined(decision.Choice) ||
            decision.ExpectedRevision < 0 ||
            (decision.SupersedesDecisionId is not null && !OpaqueQueryToken.IsValid(decision.SupersedesDecisionId)))
            return Reject("INVALID_CONFLICT_DECISION", "/decision");
        var target = decision.Target;
        if (target is null || target.ReportSha256 != Evidence.Report.Sha256)
            return Reject("CONFLICT_REPORT_MISMATCH", "/decision/target");
        if (decisionsById.TryGetValue(decision.DecisionId, out var existing))
            return existing.Decision == decision
                ? new ExchangeConflictDecisionResult(this, existing, true, null)
                : Reject("CONFLICT_DECISION_ID_REUSED", "/decision/decisionId");
        // Optimistic concurrency: the caller must have seen exactly the current number of
        // decisions.
        if (decision.ExpectedRevision != Revision)
            return Reject("STALE_CONFLICT_JOURNAL_REVISION", "/decision/expectedRevision");
        if (!subjects.TryGetValue(target.ConflictIndex, out var subject))
            return Reject("SHARED_CONFLICT_NOT_FOUND", "/decision/target");
        // Null when the conflict has no decision yet, so the first decision must supersede
        // nothing. Example: after D1 and then D2 superseding D1, a D3 that supersedes D1 is
        // rejected.
        string? current = latestByConflict.GetValueOrDefault(target.ConflictIndex);
        if (current != decision.SupersedesDecisionId)
            return Reject("CONFLICT_DECISION_SUPERSESSION_MISMATCH", "/decision/supersedesDecisionId");
        var entry = new ExchangeConflictDecisionEntry(Revision + 1, decision, subject);
        return new ExchangeConflictDecisionResult(
            new ExchangeConflictDecisionJournal(
                JournalId,
                Evidence,
                subjects,
                History.Add(entry),
                decisionsById.Add(decision.DecisionId, entry),
                latestByConflict.SetItem(target.ConflictIndex, decision.DecisionId)),
            entry,
            false,
            null);
    }

    /// <summary>Returns a detached deterministic bundle whose digest is the optimistic head.</summary>
    public ExchangeConflictJournalCapture Capture()
    {
        // Only the decisions are stored; subjects and entries are rebuilt on Reopen from the
        // report and evidence, and the head digest covers these exact bytes.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            new DetachedJournal(FormatVersion, JournalId, Evidence, History.Select(entry => entry.Decision).ToImmutableList()),
            JournalJson);
        return new ExchangeConflictJournalCapture(new ExchangeConflictJournalHead(JournalId, Revision, Digest(bytes)), bytes);
    }

    public static ExchangeConflictJournalOpen Reopen(
        ExchangeConflictJournalHead expectedHead,
        ReadOnlySpan<byte> bytes,
        ExchangeConflictReport report,
        ExchangeConflictJournalEvidence expectedEvidence,
        ExchangeConflictSourceReceipt? localReceipt,
        ExchangeConflictSourceReceipt? externalReceipt)
    {
        // Revision 0 is allowed and corresponds to a capture with no decisions.
        if (expectedHead is null ||
            expectedHead.JournalId == Guid.Empty ||
            expectedHead.Revision < 0 ||
            !IsDigest(expectedHead.Sha256))
            return RejectOpen("INVALID_CONFLICT_JOURNAL_HEAD", "/head");
        // The digest of the raw bytes is checked before any parsing.
        if (bytes.IsEmpty || Digest(bytes) != expectedHead.Sha256)
            return RejectOpen("CONFLICT_JOURNAL_DIGEST_MISMATCH", "/journal");
        DetachedJournal? detached;
        try { detached = JsonSerializer.Deserialize<DetachedJournal>(bytes, JournalJson); }
        catch (JsonException) { return RejectOpen("INVALID_CONFLICT_JOURNAL", "/journal"); }
        // The decision count must equal the head revision, since each accepted decision adds
        // exactly one revision.
        if (detached is null ||
            detached.FormatVersion != FormatVersion ||
            detached.Decisions is null ||
            detached.JournalId != expectedHead.JournalId ||
            detached.Decisions.Count != expectedHead.Revision)
            return RejectOpen("CONFLICT_JOURNAL_HEAD_MISMATCH", "/journal");
        // The evidence inside the bytes must equal the caller's expected evidence by record
        // equality.
        if (detached.Evidence is null || detached.Evidence != expectedEvidence)
            return RejectOpen("CONFLICT_JOURNAL_EVIDENCE_MISMATCH", "/journal/evidence");
        // Open runs again on the current report and receipts, so all of its checks apply to the
        // rebuilt journal.
        var opening = Open(detached.JournalId, report, expectedEvidence, localReceipt, externalReceipt);
        ExchangeConflictDecisionJournal? rebuilt = opening.Journal;
        if (rebuilt is null) return opening;
        foreach (var decision in detached.Decisions)
        {
            // Each stored decision must be newly accepted; a rejection or a replayed duplicate
            // fails, and rebuilt.Revision is then the zero-based position of the failing decision.
            var replay = rebuilt.Append(decision);
            if (replay.Entry is null || replay.Replayed)
                return RejectOpen("INVALID_CONFLICT_JOURNAL_DECISION", $"/journal/decisions/{rebuilt.Revision}");
            rebuilt = replay.Next!;
        }
        // Reject digest-valid but non-canonical equivalent JSON so caller head and
        // returned capture head are byte-for-byte the same optimistic token.
        if (rebuilt.Capture().Head != expectedHead)
            return RejectOpen("NONCANONICAL_CONFLICT_JOURNAL", "/journal");
        return new ExchangeConflictJournalOpen(rebuilt, null);
    }

    /// <summary>
    /// Checks run in order: supplied content present, then pin consistency with side, profile and
    /// snapshot and with the supplied pin, then the content digest; null means the receipt passed.
    /// </summary>
    private static ExchangeProjectionDiagnostic? VerifyReceipt(
        ExchangeConflictReceiptPin expected,
        ExchangeConflictSourceReceipt? supplied,
        ExchangeConflictProfile profile,
        ExchangeSnapshotPin snapshot,
        ExchangeConflictReceiptSide side,
        string pointer)
    {
        if (supplied is null || supplied.Content.IsEmpty)
            return new ExchangeProjectionDiagnostic("MISSING_CONFLICT_SOURCE_RECEIPT", pointer);
        if (expected is null ||
            !OpaqueQueryToken.IsValid(expected.ReceiptId) ||
            !IsDigest(expected.Sha256) ||
            expected.Side != side ||
            expected.Profile != profile ||
            expected.Snapshot != snapshot ||
            supplied.Pin != expected)
            return new ExchangeProjectionDiagnostic("CONFLICT_SOURCE_RECEIPT_MISMATCH", pointer);
        if (Digest(supplied.Content.Span) != expected.Sha256)
            return new ExchangeProjectionDiagnostic(
                "CONFLICT_SOURCE_RECEIPT_DIGEST_MISMATCH",
                pointer);
        return null;
    }

    /// <summary>
    /// Uppercase hex is rejected, so only strings in Digest's lowercase form pass.
    /// </summary>
    private static bool IsDigest(string? text) =>
        text is { Length: 64 } && text.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Lowercase hex of the SHA-256 hash, always 64 characters.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Returns the current journal as Next so the caller can keep working with the same state.
    /// </summary>
    private ExchangeConflictDecisionResult Reject(string code, string pointer) =>
        new(this, null, false, new ExchangeProjectionDiagnostic(code, pointer));

    /// <summary>
    /// Open and Reopen failures carry no journal, only the diagnostic.
    /// </summary>
    private static ExchangeConflictJournalOpen RejectOpen(string code, string pointer) =>
        new(null, new ExchangeProjectionDiagnostic(code, pointer));

    /// <summary>
    /// Serialized shape of a capture; Reopen deserializes into it with the strict options.
    /// </summary>
    private sealed record DetachedJournal(
        int FormatVersion,
        Guid JournalId,
        ExchangeConflictJournalEvidence Evidence,
        ImmutableList<ExchangeConflictDecision> Decisions);
}

/// <summary>
/// Compared with record equality in Open and VerifyReceipt, so every member must match.
/// </summary>
public sealed record ExchangeConflictProfile(
    string ProfileId,
    string ProfileRevision,
    string MappingRevision,
    ExchangePublicationPin Local,
    ExchangePublicationPin External);
