/*
 * Decides whether a record may move from its current status value to a proposed one. It checks the
 * request shape, the publication and class model, the status declaration and the pinned current
 * record in a fixed order, and stops at the first failure with a single diagnostic. Malformed or
 * mismatched inputs give InvalidEvidence, a moved declaration, record revision or status value
 * gives Stale, and an undeclared status or transition gives Unsupported. After the transition
 * passes, optional queue, SLA and attachment evidence is reconciled against the same record pin. A
 * failing part adds one diagnostic and leaves its report slot null, without changing the Allowed
 * or Unchanged outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Gathers all evidence and diagnostics consumed by status review.</summary>
/// <remarks>Construct reports only from authoritative evidence; a disposition is not a mutation.</remarks>
public sealed record CrmStatusReviewReport(CrmStatusReviewRequest Request, CrmStatusDefinition Current, CrmStatusDefinition Proposed, CrmStatusQueueObservation? CurrentQueue, CrmStatusSlaObservation? CurrentSla, CrmStatusAttachmentSnapshot? CurrentAttachments, System.Collections.Immutable.ImmutableArray<CrmStatusReviewDiagnostic> EvidenceDiagnostics);

/// <summary>Carries a status-review disposition, an evidence report, or one validation diagnostic.</summary>
/// <remarks>Construct reports only from authoritative evidence; a disposition is not a mutation.</remarks>
public sealed record CrmStatusReviewResult(CrmStatusReviewDisposition Disposition, CrmStatusReviewReport? Report, CrmStatusReviewDiagnostic? Diagnostic);

/// <summary>Reconciles one explicit proposed status against authoritative scope, read, queue, timing, and attachment evidence.</summary>
/// <remarks>Does not persist, evaluate customer business rules, apply assignments, escalate, or deliver reminders; the caller still performs the native write.</remarks>
public static class CrmStatusReview
{
    /// <summary>Evaluates status-review disposition from active model, publication, record, declaration, queue, SLA, and attachment evidence.</summary>
    /// <returns>A <see cref="CrmStatusReviewResult"/>; upstream revision changes cause <see cref="CrmStatusReviewDisposition.Stale"/>.</returns>
    /// <param name="publication">The exact workspace pinned by the request and policy evidence.</param>
    /// <param name="request">The immutable current and proposed status values with scoped record evidence.</param>
    /// <param name="declaration">The complete, exact-typed status, permission, and transition declaration.</param>
    /// <param name="current">Current record evidence, including its pin, values, and timing case key.</param>
    /// <param name="evidence">Optional queue, SLA, and attachment evidence. Mismatched evidence adds a diagnostic without suppressing the status decision.</param>
    /// <remarks>Current and proposed statuses must already be exact values from the active class registry; the native write remains caller-owned.</remarks>
    public static CrmStatusReviewResult Evaluate(SavedFilterPublication? publication, CrmStatusReviewRequest? request, CrmStatusDeclaration? declaration, CrmStatusSnapshot? current, CrmStatusReviewEvidence? evidence = null)
    {
        // The request must carry non-zero class and record IDs and both status values, and all
        // four tokens must be valid before anything is compared. The pattern variables bound here
        // stay usable below because every failing path returns.
        if (request is not { Record: { Scope: { Publication: { } exchange, ClassId: not 0 } scope, RecordId: not 0 }, ExpectedStatus: { } expected, ProposedStatus: { } proposed } || !OpaqueQueryToken.IsValid(exchange.ModelContext) || !OpaqueQueryToken.IsValid(exchange.ModelRevision) || !OpaqueQueryToken.IsValid(request.Record.Revision) || !OpaqueQueryToken.IsValid(request.DeclarationRevision)) return Invalid("INVALID_STATUS_REVIEW_REQUEST", "/request");
        // The request's model context and revision must equal the publication's, so a request
        // built against another model revision is invalid rather than stale.
        if (publication?.Model is not { Classes: { } classes } || exchange.ModelContext != publication.ModelContext || exchange.ModelRevision != publication.Model.ModelRevision) return Invalid("STATUS_PUBLICATION_MISMATCH", "/publication");
        if (declaration is null || declaration.Scope != scope) return Invalid("STATUS_DECLARATION_SCOPE_MISMATCH", "/declaration/scope");
        // Stale is only reported once the scope checks above have shown that the declaration
        // belongs to the request's scope.
        if (declaration.Revision != request.DeclarationRevision) return Reject(CrmStatusReviewDisposition.Stale, "STATUS_DECLARATION_REVISION_MISMATCH", "/declaration/revision");
        // The pin must name the request's scope and record, and the record itself must carry the
        // pin's ID.
        if (current is not { Pin: { Scope: var pinnedScope, RecordId: var recordId, Revision: var recordRevision } pin, Record: { Values: { } values } } || pinnedScope != scope || recordId != request.Record.RecordId || current.Record.Id != recordId) return Invalid("STATUS_RECORD_MISMATCH", "/current");
        if (recordRevision != request.Record.Revision) return Reject(CrmStatusReviewDisposition.Stale, "STATUS_RECORD_REVISION_MISMATCH", "/current/pin/revision");
        // Take(2) with a one-element list pattern accepts exactly one class with this ID, so both
        // zero matches and a duplicate fail.
        if (classes.Where(item => item?.Id == scope.ClassId).Take(2).ToArray() is not [{ ModelRevision: var pinnedRevision } model] || pinnedRevision != exchange.ModelRevision || !NativeReadPayload.IsValidClass(model, scope.ClassId)) return Invalid("INVALID_STATUS_CLASS", "/publication/model");
        // The empty true branch keeps field in scope and definitely assigned, because the else
        // branch returns. Again exactly one field must carry the status attribute.
        if (model.Fields.Where(item => item.AttributeId == declaration.StatusAttributeId).Take(2).ToArray() is [{ } field]) { }
        else return Invalid("INVALID_STATUS_ATTRIBUTE", "/declaration/statusAttributeId");
        // BindDeclaration fills these: statuses maps each declared value to its definition, and
        // transitions holds the declared key pairs.
        var statuses = new Dictionary<LegacyValue, CrmStatusDefinition>(); var transitions = new HashSet<CrmStatusTransition>();
        var declarationDiagnostic = BindDeclaration(declaration, field, statuses, transitions);
        if (declarationDiagnostic is not null) return new(CrmStatusReviewDisposition.InvalidEvidence, null, declarationDiagnostic);
        // Fails when the status field is missing, repeated, or holds a value of another type.
        if (!TryReadStatus(values, field, out var recordStatus)) return Invalid("INVALID_CURRENT_STATUS", "/current/record/values");
        if (!ExchangeFieldProjection.MatchesField(field, expected)) return Invalid("INVALID_EXPECTED_STATUS", "/request/expectedStatus");
        // An expected value of the right type that differs from the stored one means the record
        // changed after the request was built, hence Stale.
        if (!recordStatus.Equals(expected)) return Reject(CrmStatusReviewDisposition.Stale, "CURRENT_STATUS_MISMATCH", "/request/expectedStatus");
        if (!statuses.TryGetValue(recordStatus, out var currentDefinition)) return Reject(CrmStatusReviewDisposition.Unsupported, "CURRENT_STATUS_NOT_DECLARED", "/current/record/values");
        if (!ExchangeFieldProjection.MatchesField(field, proposed)) return Reject(CrmStatusReviewDisposition.Unsupported, "PROPOSED_STATUS_TYPE_MISMATCH", "/request/proposedStatus");
        if (!statuses.TryGetValue(proposed, out var proposedDefinition)) return Reject(CrmStatusReviewDisposition.Unsupported, "PROPOSED_STATUS_NOT_DECLARED", "/request/proposedStatus");
        // Proposing the current value skips the transition lookup, so it yields Unchanged even
        // without a declared self-transition. Otherwise the pair from the current key to the
        // proposed key must be declared.
        var noChange = recordStatus.Equals(proposed); var allowed = noChange || transitions.Contains(new(currentDefinition.Key, proposedDefinition.Key));
        if (!allowed) return Reject(CrmStatusReviewDisposition.Unsupported, "STATUS_TRANSITION_NOT_DECLARED", "/request/proposedStatus");
        var diagnostics = ImmutableArray.CreateBuilder<CrmStatusReviewDiagnostic>();
        // Each reconciler shares the diagnostics builder and returns null on failure, so a report
        // can hold some evidence slots filled and others empty next to their diagnostics.
        var queue = evidence?.Queue is { } queueEvidence ? ReconcileQueue(publication!, pin!, field, recordStatus, queueEvidence, diagnostics) : null;
        var sla = evidence?.Sla is { } timing ? ReconcileSla(current!, declaration, currentDefinition, timing, diagnostics) : null;
        var attachments = evidence?.Attachments is { } files ? ReconcileAttachments(pin!, files, diagnostics) : null;
        var report = new CrmStatusReviewReport(request!, currentDefinition, proposedDefinition, queue, sla, attachments, diagnostics.ToImmutable());
        return new(noChange ? CrmStatusReviewDisposition.Unchanged : CrmStatusReviewDisposition.Allowed, report, null);
    }

    /// <summary>
    /// Validates the declaration against the status field while filling the caller's map and set.
    /// It returns the first problem with its index in the path, for example
    /// "/declaration/statuses/2" for the third status; the caller then discards the partly filled
    /// collections.
    /// </summary>
    private static CrmStatusReviewDiagnostic? BindDeclaration(CrmStatusDeclaration declaration, ClassField field, Dictionary<LegacyValue, CrmStatusDefinition> statuses, HashSet<CrmStatusTransition> transitions)
    {
        // At least one status is required, while an empty but initialized transition list is
        // accepted. A timing scope key is optional but must be valid when given.
        if (declaration.Statuses.IsDefaultOrEmpty || declaration.Transitions.IsDefault || declaration.TimingScopeKey is { } scope && !OpaqueQueryToken.IsValid(scope)) return new("INVALID_STATUS_DECLARATION", "/declaration");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < declaration.Statuses.Length; index++)
        {
            // Keys are unique by ordinal comparison and values are unique through TryAdd, so no
            // two definitions share either. A timing state, when present, must be a defined enum
            // member.
            if (declaration.Statuses[index] is not { } definition || !OpaqueQueryToken.IsValid(definition.Key) || definition.TimingState is { } state && !Enum.IsDefined(state) || !ExchangeFieldProjection.MatchesField(field, definition.Value) || !keys.Add(definition.Key) || !statuses.TryAdd(definition.Value, definition)) return new("INVALID_STATUS_DEFINITION", $"/declaration/statuses/{index}");
        }
        // Transitions may only reference keys declared above, and a pair equal to one already in
        // the set is rejected.
        for (var index = 0; index < declaration.Transitions.Length; index++) if (declaration.Transitions[index] is not { FromKey: { } fromKey, ToKey: { } toKey } transition || !keys.Contains(fromKey) || !keys.Contains(toKey) || !transitions.Add(transition)) return new("INVALID_STATUS_TRANSITION", $"/declaration/transitions/{index}");
        return null;
    }

    /// <summary>
    /// Scans the whole map instead of doing one lookup, so a second entry with the field's name, or
    /// a value of the wrong type, fails the read rather than one being picked.
    /// </summary>
    private static bool TryReadStatus(IReadOnlyDictionary<string, LegacyValue> values, ClassField field, out LegacyValue status)
    {
        status = default; var found = false; foreach (var (name, value) in values) if (name == field.Name) { if (found || !ExchangeFieldProjection.MatchesField(field, value)) return false; status = value; found = true; }
        // An absent name returns false with status left at its default.
        return found;
    }

    /// <summary>
    /// Checks that queue evidence describes this record at its pinned revision, runs the queue
    /// preview, and keeps only this record's decision.
    /// </summary>
    private static CrmStatusQueueObservation? ReconcileQueue(SavedFilterPublication publication, CrmStatusRecordPin record, ClassField field, LegacyValue status, CrmStatusQueueEvidence evidence, ImmutableArray<CrmStatusReviewDiagnostic>.Builder diagnostics)
    {
        // The queue scope comes from the record pin, so evidence for another model revision or
        // class fails the next check.
        var scope = new CrmQueueScope(record.Scope.Publication.ModelContext, record.Scope.Publication.ModelRevision, record.Scope.ClassId);
        if (evidence.Record != record || evidence.Request is not { } request || request.Scope != scope || evidence.Cases is not { } cases || cases.EligibleCasesInOrder.IsDefault) { diagnostics.Add(new("STATUS_QUEUE_PIN_MISMATCH", "/evidence/queue")); return null; }
        // The record must appear exactly once among the eligible cases, and that case must hold
        // the current record's status value, so the decision concerns the state being reviewed.
        if(cases.EligibleCasesInOrder.Where(item => item?.Id == record.RecordId).Take(2).ToArray() is not [{ Values: { } caseValues } selected] || !TryReadStatus(caseValues, field, out var caseStatus) || !caseStatus.Equals(status)) { diagnostics.Add(new("STATUS_QUEUE_CASE_MISMATCH", "/evidence/queue/cases")); return null; }
        // The preview's diagnostic keeps its code, and its pointer is nested under the evidence
        // path: "/cases" becomes "/evidence/queue/cases".
        var result = CrmServiceQueuePreview.Evaluate(publication, request, cases, evidence.Queues, evidence.Policy); if (result.Diagnostic is { } diagnostic) { diagnostics.Add(new(diagnostic.Code, "/evidence/queue" + diagnostic.Pointer)); return null; }
        return new(request, result.Report!.Decisions.Single(decision => decision.CaseId == record.RecordId));
    }

    /// <summary>
    /// Checks SLA evidence against a timing pin built from the record and the declaration, runs the
    /// timing preview, and requires its case state to match the current status's declared timing
    /// state.
    /// </summary>
    private static CrmStatusSlaObservation? ReconcileSla(CrmStatusSnapshot current, CrmStatusDeclaration declaration, CrmStatusDefinition status, CrmStatusSlaEvidence evidence, ImmutableArray<CrmStatusReviewDiagnostic>.Builder diagnostics)
    {
        // Needs a declared timing scope, a valid timing case key on the record, and a request with
        // no reassignment time. Any gap gives the single binding diagnostic.
        var pin = current.Pin; if (declaration.TimingScopeKey is not { } scope || !OpaqueQueryToken.IsValid(current.TimingCaseKey) || evidence.Request is not { ReassignedAt: null } request) { diagnostics.Add(new("INVALID_STATUS_SLA_BINDING", "/evidence/sla")); return null; }
        // The pin joins the model context and revision, the declaration's timing scope key, the
        // record's timing case key and the record revision, so a newer record revision no longer
        // matches older timing evidence.
        var input = new CrmTimingInputPin(new CrmTimingScope(pin.Scope.Publication.ModelContext, pin.Scope.Publication.ModelRevision, scope), current.TimingCaseKey, pin.Revision);
        // The request and the case snapshot must both carry this exact pin, and the snapshot must
        // sit in the current status's key.
        if (request.Input != input || evidence.Case is not { } snapshot || snapshot.Input != input || snapshot.StatusKey != status.Key) { diagnostics.Add(new("STATUS_SLA_PIN_MISMATCH", "/evidence/sla")); return null; }
        var result = CrmTimingPreview.Evaluate(request, evidence.Policy, snapshot, null); if (result.Diagnostic is { } diagnostic) { diagnostics.Add(new(diagnostic.Code, "/evidence/sla" + diagnostic.Pointer)); return null; }
        // A definition without a timing state matches only when the preview reports no case state
        // either.
        var report = result.Report!; if (report.CaseState != status.TimingState) { diagnostics.Add(new("STATUS_SLA_STATE_MISMATCH", "/evidence/sla/policy/statuses")); return null; }
        return new(report.Request, report.Case, report.Sla);
    }

    /// <summary>
    /// Accepts attachment evidence only when the snapshot pins this exact record and carries the
    /// revision the caller expected. The snapshot is then returned as given.
    /// </summary>
    private static CrmStatusAttachmentSnapshot? ReconcileAttachments(CrmStatusRecordPin record, CrmStatusAttachmentEvidence evidence, ImmutableArray<CrmStatusReviewDiagnostic>.Builder diagnostics)
    {
        var snapshot = evidence.Snapshot; if (snapshot is not { Record: var read } || read != record || !OpaqueQueryToken.IsValid(evidence.ExpectedRevision) || snapshot.Revision != evidence.ExpectedRevision) { diagnostics.Add(new("STATUS_ATTACHMENT_PIN_MISMATCH", "/evidence/attachments")); return null; }
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // An empty list is accepted, but each entry must be present with a valid key and revision,
        // and keys must be unique by ordinal comparison.
        if (snapshot.Attachments.IsDefault || snapshot.Attachments.Any(item => item is null || !OpaqueQueryToken.IsValid(item.Key) || !OpaqueQueryToken.IsValid(item.Revision) || !keys.Add(item.Key))) { diagnostics.Add(new("INVALID_STATUS_ATTACHMENTS", "/evidence/attachments/snapshot/attachments")); return null; }
        return snapshot;
    }

    private static CrmStatusReviewResult Invalid(string code, string pointer) => Reject(CrmStatusReviewDisposition.InvalidEvidence, code, pointer);
    /// <summary>
    /// A rejection carries no report, only one diagnostic with its code and path.
    /// </summary>
    private static CrmStatusReviewResult Reject(CrmStatusReviewDisposition disposition, string code, string pointer) => new(disposition, null, new(code, pointer));
}
