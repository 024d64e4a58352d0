/*
 * Exercises the CRM readers and the dashboard catalog with small in-memory fixtures, checking
 * either the view each call builds or the single diagnostic it returns instead. Both classes reuse
 * one published model from CrmTests.Publication: class 10 with four attributes, and class 20 with
 * one. The CRM tests feed hand-built snapshots, all stamped with matching scopes and revisions, to
 * the timeline, conversation, duplicate, timing, escalation, merge and queue entry points. The
 * dashboard tests serialize a catalog snapshot to JSON, import it, open a planner, and must pass
 * the planner's current scope back on every later call. Every helper builds fresh records, so the
 * tests share only readonly values.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;
using static PackageParts;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>The CRM timeline, duplicate, escalation, merge, queue and timing jobs.</summary>
public class CrmTests
{
    /// <summary>
    /// Fixed base instant; every event time, window and deadline is an offset from it, so
    /// assertions can compare exact instants such as T0 plus four hours.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Internal so DashboardTests can import catalogs and bind measures against the same model. In
    /// class 10, attributes 1 to 4 are Region, Stage, Amount (decimal, the source of the Total
    /// measure) and ClosedOn (date, the dateRange slot). Class 20 carries only Priority, the field
    /// the queue criteria name. Only Region has a localized label, which the tooltip test reads
    /// back.
    /// </summary>
    internal static SavedFilterPublication Publication() => new("crm", new PublishedModelRevision("m1",
    [
        new ClassModel(10, "Deal", "m1",
        [
            new ClassField("Region", LegacyFieldType.Text, false) { AttributeId = 1, LocalizedLabel = "Region" },
            new ClassField("Stage", LegacyFieldType.Text, false) { AttributeId = 2 },
            new ClassField("Amount", LegacyFieldType.Decimal, false) { AttributeId = 3 },
            new ClassField("ClosedOn", LegacyFieldType.Date, false) { AttributeId = 4 },
        ]),
        new ClassModel(20, "Case", "m1", [new ClassField("Priority", LegacyFieldType.Text, false) { AttributeId = 1 }]),
    ]));

    /// <summary>
    /// The one timeline scope; snapshots, histories and conversation threads are all built with it
    /// so the readers see matching scopes.
    /// </summary>
    static readonly CrmTimelineScope Scope = new("crm", "m1", 10, 1, "s1");

    /// <summary>
    /// The source name and event id form the event's identity, which the timeline reader uses to
    /// merge or reject entries; the time is T0 plus the given minutes.
    /// </summary>
    static CrmTimelineEvent Event(string source, string id, int minutes, string kind = "email") =>
        new(new CrmTimelineSource(source, id), T0.AddMinutes(minutes), kind);

    [Fact] // C-TIMELINE
    public void Timeline_merges_activity_and_communications_in_time_order()
    {
        // The same call record goes into both the activity snapshot and the communication history,
        // so the reader must fold it into one entry rather than list it twice.
        var call = Event("crm", "a1", 60, "call");
        var read = CrmRecordTimeline.Read(Publication(), Scope,
            new CrmRecordActivitySnapshot(Scope, true, [call]),
            new CrmCommunicationHistory(Scope, [Event("mail", "m1", 0), call]));

        Assert.Null(read.Diagnostic);
        // The mail event at minute 0 comes before the call at minute 60 even though the call was
        // passed first, so entries are ordered by time.
        Assert.Equal(["m1", "a1"], read.View!.Entries.Select(entry => entry.Event.Source.EventId));
        // Origin is a flags value; an event found in both inputs carries both bits.
        Assert.Equal(CrmTimelineOrigin.Activity | CrmTimelineOrigin.Communication, read.View.Entries[1].Origin);
    }

    [Fact]
    public void Timeline_rejects_one_source_describing_two_events()
    {
        // Both inputs use the identity crm/a1 at the same minute but with different kinds, call
        // and visit, so one identity describes two different events.
        var read = CrmRecordTimeline.Read(Publication(), Scope,
            new CrmRecordActivitySnapshot(Scope, true, [Event("crm", "a1", 60, "call")]),
            new CrmCommunicationHistory(Scope, [Event("crm", "a1", 60, "visit")]));

        // The pointer names the first communication event and the diagnostic carries the clashing
        // source identity.
        Assert.Equal(new CrmTimelineDiagnostic(CrmTimelineIssue.AmbiguousEventIdentity, "/communications/events/0",
            new CrmTimelineSource("crm", "a1")), read.Diagnostic);
    }

    /// <summary>
    /// Records compare by value, so two calls with the same message id give equal references, which
    /// the reply assertion relies on.
    /// </summary>
    static CrmConversationMessageReference Message(string id) => new(new(Scope, "mail", "t1"), id);

    [Fact] // C-CONVERSATION
    public void Conversation_binds_replies_and_attachments_to_timeline_entries()
    {
        // m1 is a root message with attachment key doc; m2, thirty minutes later, replies to m1.
        var thread = new CrmConversationThread(new(Scope, "mail", "t1"),
        [
            new("m1", Event("mail", "m1", 0), null, ["doc"]),
            new("m2", Event("mail", "m2", 30), Message("m1"), []),
        ]);
        // The activity snapshot is empty, yet two entries come back, so entries here are built
        // from the thread messages; the attachment list binds key doc on message m1 to r1.
        var read = CrmCaseConversation.Read(Publication(), Scope, new CrmRecordActivitySnapshot(Scope, true, []),
            [thread], [new(Message("m1"), new CrmStatusAttachment("doc", "r1"))]);

        Assert.Null(read.Diagnostic);
        Assert.Equal(2, read.View!.Entries.Length);
        // The attachment lands on the message of the first entry, the earlier m1.
        Assert.Equal("doc", Assert.Single(read.View.Entries[0].Messages[0].Attachments).Key);
        Assert.Equal(Message("m1"), read.View.Entries[1].Messages[0].ReplyTo);
    }

    [Fact]
    public void Conversation_rejects_a_reply_to_an_unknown_message()
    {
        // The thread holds only m2, whose reply target m1 is absent from every thread passed in.
        var thread = new CrmConversationThread(new(Scope, "mail", "t1"),
            [new("m2", Event("mail", "m2", 30), Message("m1"), [])]);
        var read = CrmCaseConversation.Read(Publication(), Scope, new CrmRecordActivitySnapshot(Scope, true, []), [thread], []);

        // The pointer leads to the replyTo of the first message of the first thread.
        Assert.Equal(new CrmConversationDiagnostic(CrmConversationIssue.MissingReply, "/threads/0/messages/0/replyTo"), read.Diagnostic);
    }

    static readonly ExchangePublicationPin Pin = new("crm", "m1");
    /// <summary>
    /// Adds class 10, rules revision rules1 and snapshot snap1 to the pin; each projection must
    /// carry exactly this scope.
    /// </summary>
    static readonly CrmDuplicateScope DuplicateScope = new(Pin, 10, "rules1", "snap1");

    /// <summary>
    /// Attribute 1 always holds the region; attribute 2 is added only for a non-null stage, so a
    /// null stage leaves the attribute absent, which is how these tests produce missing evidence.
    /// </summary>
    static CrmDuplicateProjection Projection(int id, string region, string? stage, CrmDuplicateScope? scope = null)
    {
        var values = ImmutableDictionary<int, LegacyValue>.Empty.Add(1, LegacyValue.FromText(region));
        return new(scope ?? DuplicateScope, id, stage is null ? values : values.Add(2, LegacyValue.FromText(stage)));
    }

    /// <summary>
    /// One rule, regionStage, compares attribute 2 then attribute 1 as text; the policy matches the
    /// scope's pin, class and rules revision, so only the projections vary between calls.
    /// </summary>
    static CrmDuplicateSearchResult SearchDuplicates(params CrmDuplicateProjection[] projections) =>
        CrmDuplicateSearch.Search(Publication(), DuplicateScope,
            new CrmDuplicatePolicy(Pin, 10, "rules1",
                [new CrmDuplicateRule("regionStage", [new(2, LegacyFieldType.Text), new(1, LegacyFieldType.Text)])]),
            [.. projections]);

    [Fact] // C-DUPLICATES
    public void Duplicate_search_finds_a_candidate_pair_and_flags_incomplete_records()
    {
        // Records 2 and 1 agree on region and stage, record 3 has no stage, and record 4 differs
        // in region.
        var review = SearchDuplicates(Projection(2, "West", "Won"), Projection(1, "West", "Won"),
            Projection(3, "West", null), Projection(4, "East", "Won")).Review!;

        var pair = Assert.Single(review.Pairs);
        // The pair lists the lower record id first even though record 2 was passed before record
        // 1.
        Assert.Equal((1, 2, CrmDuplicatePairStatus.Candidate), (pair.FirstRecordId, pair.SecondRecordId, pair.Status));
        // The matched pair is Candidate; record 3 lacks the stage attribute the rule needs and is
        // MissingEvidence; record 4 differs in region and is NoMatch.
        Assert.Equal([CrmDuplicateRecordStatus.Candidate, CrmDuplicateRecordStatus.Candidate,
            CrmDuplicateRecordStatus.MissingEvidence, CrmDuplicateRecordStatus.NoMatch], review.Records.Select(record => record.Status));
    }

    [Fact]
    public void Duplicate_search_rejects_bad_projections()
    {
        // The second projection differs from the search scope only in SnapshotRevision; the
        // diagnostic carries 2, the record id, not the list position 1.
        Assert.Equal(new CrmDuplicateDiagnostic(CrmDuplicateSearchIssue.ProjectionScopeMismatch, 2),
            SearchDuplicates(Projection(1, "West", "Won"), Projection(2, "West", "Won", DuplicateScope with { SnapshotRevision = "old" })).Diagnostic);
        // Two projections share record id 1 with different values.
        Assert.Equal(new CrmDuplicateDiagnostic(CrmDuplicateSearchIssue.AmbiguousRecordIdentity, 1),
            SearchDuplicates(Projection(1, "West", "Won"), Projection(1, "East", "Won")).Diagnostic);
    }

    static readonly CrmTimingScope TimingScope = new("crm", "m1", "support");
    static readonly CrmTimingInputPin CaseA = new(TimingScope, "case-a", "in1");
    /// <summary>
    /// Evidence is valid from T0 to T0 plus one day; an evaluation after that end is stale.
    /// </summary>
    static readonly CrmTimingEvidenceWindow Window = new(T0, T0.AddDays(1));

    /// <summary>
    /// open keeps the clock running and done closes it; the SLA is four elapsed hours, and the
    /// followUp reminder falls one elapsed hour after its base time. The working calendar spans
    /// seven days with no entries.
    /// </summary>
    static CrmTimingPolicy TimingPolicy() => new(TimingScope, "tp1",
        [new CrmStatusTimingPolicy("open", CrmCaseTimingState.Running), new CrmStatusTimingPolicy("done", CrmCaseTimingState.Closed)],
        new CrmDurationRule(CrmTimingBasis.Elapsed, TimeSpan.FromHours(4)),
        [new CrmReminderTimingRule("followUp", new CrmDurationRule(CrmTimingBasis.Elapsed, TimeSpan.FromHours(1)))],
        new CrmWorkingCalendar(T0, T0.AddDays(7), []));

    /// <summary>
    /// The window is observed at the opening time, and the three instants after the status are all
    /// that same opening time, so every clock in the snapshot starts there.
    /// </summary>
    static CrmCaseTimingSnapshot Case(CrmTimingInputPin pin, int openedAfterMinutes, string status = "open") =>
        new(pin, Window with { ObservedAt = T0.AddMinutes(openedAfterMinutes) }, status, T0.AddMinutes(openedAfterMinutes), T0.AddMinutes(openedAfterMinutes), T0.AddMinutes(openedAfterMinutes));

    [Fact] // C-TIMING
    public void Timing_preview_reports_overdue_sla_and_proposes_a_reminder()
    {
        // Evaluated at T0 plus five hours; the last instant, T0 plus two hours, plus the one-hour
        // followUp duration gives the proposed reminder time of T0 plus three hours.
        var request = new CrmTimingPreviewRequest(CaseA, "tp1", T0.AddHours(5), T0.AddHours(2));
        var preview = CrmTimingPreview.Evaluate(request, TimingPolicy(), Case(CaseA, 0),
            new CrmReminderTimingSnapshot(CaseA, Window, [new("rem1", "followUp", CrmReminderState.Pending, null)]));

        Assert.Null(preview.Diagnostic);
        var sla = preview.Report.Sla.Timing;
        // Opened at T0 with a four-hour SLA, so the deadline is T0 plus four hours; at five hours
        // it is Overdue by one hour.
        Assert.Equal((T0.AddHours(4), CrmSlaDeadlineState.Overdue, TimeSpan.FromHours(1)), (sla.DueAt, sla.State, sla.OverdueBy));
        Assert.Equal(T0.AddHours(3), Assert.Single(preview.Report.Reminders.Decisions).ProposedDueAt);
    }

    [Fact]
    public void Timing_preview_states_and_evidence_checks()
    {
        var atDeadline = new CrmTimingPreviewRequest(CaseA, "tp1", T0.AddHours(4), null);
        // Evaluating exactly at the deadline gives Due, not Overdue; the reminder snapshot and the
        // last request instant may both be null.
        Assert.Equal(CrmSlaDeadlineState.Due, CrmTimingPreview.Evaluate(atDeadline, TimingPolicy(), Case(CaseA, 0), null).Report.Sla.Timing.State);
        var early = atDeadline with { EvaluatedAt = T0.AddHours(1) };
        // One hour in, three hours before the deadline, the state is Pending.
        Assert.Equal(CrmSlaDeadlineState.Pending, CrmTimingPreview.Evaluate(early, TimingPolicy(), Case(CaseA, 0), null).Report.Sla.Timing.State);
        // Two days in lies past the window's one-day end, so the read fails on the case window's
        // validity end instead of producing a report.
        var stale = atDeadline with { EvaluatedAt = T0.AddDays(2) };
        Assert.Equal(new CrmTimingDiagnostic("STALE_EVIDENCE", "/case/window/validUntil"),
            CrmTimingPreview.Evaluate(stale, TimingPolicy(), Case(CaseA, 0), null).Diagnostic);
    }

    /// <summary>
    /// The acknowledgement snapshot names the same timing and escalation policies and holds no
    /// acknowledgements, so every due level stays Outstanding.
    /// </summary>
    static CrmEscalationCaseInput EscalationCase(CrmTimingInputPin pin, int openedAfterMinutes) =>
        new(pin, "ack1", Case(pin, openedAfterMinutes),
            new CrmEscalationAcknowledgementSnapshot(pin, "ack1", "tp1", "ep1", Window, []));

    /// <summary>
    /// Each tuple becomes a level with its key, a delay in minutes after the deadline, and the
    /// target tier2.
    /// </summary>
    static CrmEscalationPolicy EscalationPolicy(params (string Key, int Minutes)[] levels) => new(TimingScope, "ep1", "tp1",
        [.. levels.Select(level => new CrmEscalationLevel(level.Key, TimeSpan.FromMinutes(level.Minutes), new("tier2", null)))]);

    [Fact] // C-ESCALATE
    public void Escalation_worklist_lists_the_due_levels_of_the_one_overdue_case()
    {
        // case-b opens at minute 180, so its deadline is T0 plus seven hours, later than the
        // evaluation time.
        var caseB = new CrmTimingInputPin(TimingScope, "case-b", "in1");
        // Levels fire 0, 30 and 120 minutes after the SLA deadline; evaluation is at T0 plus five
        // hours.
        var result = CrmEscalationWorklist.Evaluate(new CrmEscalationRequest(TimingScope, "tp1", "ep1", T0.AddHours(5)),
            TimingPolicy(), EscalationPolicy(("L0", 0), ("L1", 30), ("L2", 120)),
            [EscalationCase(caseB, 180), EscalationCase(CaseA, 0)]);

        Assert.Null(result.Diagnostic);
        // case-a is listed first though case-b was passed first; case-a has due levels and case-b
        // has none.
        Assert.Equal([CrmEscalationCaseDisposition.DueLevels, CrmEscalationCaseDisposition.NotDue],
            result.Report.Cases.Select(decision => decision.Disposition));
        // case-a's deadline is T0 plus four hours, so L0 triggers then and L1 triggers at four and
        // a half hours; L2 would fall at six hours, after the evaluation time, so it is absent.
        Assert.Equal([("case-a", "L0", T0.AddHours(4), CrmEscalationReason.SlaDeadlineReached),
                ("case-a", "L1", T0.AddHours(4.5), CrmEscalationReason.SlaOverdueThresholdReached)],
            result.Report.Worklist.Select(item => (item.Input.CaseKey, item.LevelKey, item.TriggerAt, item.Reason)));
        Assert.All(result.Report.Worklist, item => Assert.Equal(CrmEscalationAcknowledgementState.Outstanding, item.AcknowledgementState));
    }

    [Fact]
    public void Escalation_rejects_a_negative_level_delay()
    {
        // A delay of minus one minute puts the level before the deadline.
        var result = CrmEscalationWorklist.Evaluate(new CrmEscalationRequest(TimingScope, "tp1", "ep1", T0.AddHours(5)),
            TimingPolicy(), EscalationPolicy(("L0", -1)), [EscalationCase(CaseA, 0)]);

        Assert.Equal(new CrmTimingDiagnostic("INVALID_ESCALATION_LEVEL", "/escalationPolicy/levels/0"), result.Diagnostic);
    }

    /// <summary>
    /// The before1 and after1 values match the revisions ReadMerge passes to the before and after
    /// snapshots.
    /// </summary>
    static readonly CrmMergeReadPin MergePin = new(new CrmMergeScope(Pin, 10, LegacyDatabaseVersion.V10, 1, "adapter1"), "ev1", "before1", "after1");

    /// <summary>
    /// Each record holds the region West under attribute 1, and one external reference and one
    /// history entry belong to the owner record.
    /// </summary>
    static CrmMergeSnapshot MergeSnapshot(string revision, int[] records, int owner) => new(MergePin.Scope, revision, true,
        [.. records.Select(id => new CrmMergeRecord(id, ImmutableDictionary<int, LegacyValue>.Empty.Add(1, LegacyValue.FromText("West"))))],
        [new CrmMergeExternalReference(owner, new CrmMergeItemIdentity(2, "mail", "m7"))],
        [new CrmMergeHistoryEntry(owner, 2, Event("crm", "a1", 0, "call"))]);

    /// <summary>
    /// The before snapshot holds records 1 and 2 with record 2 owning the reference and the
    /// history; the after snapshot holds the given records with record 1 as owner.
    /// </summary>
    static CrmMergeReadResult ReadMerge(int[] after, params CrmCompletedMerge[] merges) =>
        CrmMergeOutcome.Read(Publication(), MergePin, [2], new CrmCompletedMergeEvidence(MergePin, true, [.. merges]),
            MergeSnapshot("before1", [1, 2], 2), MergeSnapshot("after1", after, 1));

    [Fact] // C-MERGE
    public void Merge_outcome_keeps_the_absorbed_records_references_and_history_on_the_survivor()
    {
        // The evidence says merge x1 absorbed record 2 into record 1, and the after snapshot holds
        // only record 1.
        var read = ReadMerge([1], new CrmCompletedMerge("x1", 2, 1));

        Assert.True(read.IsComplete);
        Assert.Equal(1, read.View.Survivor.RecordId);
        // The reference and the history entry owned by record 2 before the merge now sit on
        // survivor 1.
        Assert.Equal(1, Assert.Single(read.View.RetainedReferences).OwnerRecordId);
        Assert.Equal(1, Assert.Single(read.View.RetainedHistory).OwnerRecordId);
    }

    [Fact]
    public void Merge_outcome_rejects_conflicting_evidence_and_a_surviving_absorbed_record()
    {
        // Two completed merges share the id x1 but name different absorbed records; exactly one
        // diagnostic is raised.
        Assert.Equal(CrmMergeIssue.ConflictingMergeEvidence,
            Assert.Single(ReadMerge([1], new("x1", 2, 1), new("x1", 3, 1)).Diagnostics).Issue);
        // Record 2 is reported as absorbed yet still appears among the after records.
        Assert.Equal(new CrmMergeDiagnostic(CrmMergeIssue.AbsorbedRecordStillPresent, "/after/records", 2),
            Assert.Single(ReadMerge([1, 2], new CrmCompletedMerge("x1", 2, 1)).Diagnostics));
    }

    /// <summary>
    /// Queue routing works on class 20, whose only published field is Priority.
    /// </summary>
    static readonly CrmQueueScope QueueScope = new("crm", "m1", 20);

    /// <summary>
    /// Cases 100 and 101 are high priority and 102 is low; rule r1 sends high-priority cases to
    /// queue urgent, preferring member ann. The queue capacity of 1 makes the second match
    /// overflow. The criterion field is a parameter so one test can name a field the model lacks.
    /// </summary>
    static CrmQueuePreviewResult PreviewQueue(string criterionField) => CrmServiceQueuePreview.Evaluate(Publication(),
        new CrmQueuePreviewRequest(QueueScope, "c1", "q1", "p1"),
        new CrmRoutingCaseSnapshot(QueueScope, "c1",
        [
            new LegacyRecord(100, new Dictionary<string, LegacyValue> { ["Priority"] = LegacyValue.FromText("high") }),
            new LegacyRecord(101, new Dictionary<string, LegacyValue> { ["Priority"] = LegacyValue.FromText("high") }),
            new LegacyRecord(102, new Dictionary<string, LegacyValue> { ["Priority"] = LegacyValue.FromText("low") }),
        ]),
        new CrmServiceQueueSnapshot(QueueScope, "q1", [new CrmServiceQueue("urgent", 1, [new CrmQueueMember("ann", null)])]),
        new CrmQueueRoutingPolicy(QueueScope, "p1",
        [
            new CrmQueueRoutingRule("r1", new CrmRoutingRank(1, null), [new CrmRoutingCriterion(criterionField, LegacyValue.FromText("high"))],
                "urgent", [new CrmAssigneePreference("ann", new CrmRoutingRank(1, null))]),
        ]));

    [Fact] // C-QUEUE
    public void Queue_preview_routes_cases_until_the_queue_is_full()
    {
        var preview = PreviewQueue("Priority");

        Assert.Null(preview.Diagnostic);
        // Case 100 fills urgent with ann; 101 matches r1 but finds the queue full, so it gets no
        // assignee; 102 matches no rule.
        Assert.Equal([(100, "ann", CrmQueueRoutingReason.Proposed), (101, null, CrmQueueRoutingReason.QueueAtCapacity),
                (102, null, CrmQueueRoutingReason.NoMatchingRule)],
            preview.Report.Decisions.Select(decision => (decision.CaseId, decision.ProposedAssigneeKey, decision.Reason)));
    }

    [Fact]
    public void Queue_preview_rejects_a_criterion_on_an_unpublished_field()
    {
        // Severity is not published on class 20, so the first criterion of rule 0 is rejected.
        Assert.Equal(new CrmQueuePreviewDiagnostic("INVALID_QUEUE_CRITERION", "/policy/rules/0/criteria/0"), PreviewQueue("Severity").Diagnostic);
    }
}

/// <summary>The dashboard catalog, draft, interaction, drill, pivot, export, tooltip and measure jobs.</summary>
public class DashboardTests
{
    /// <summary>
    /// Sums attribute 3 (Amount) of class 10 into a decimal with precision 12 and scale 2, and an
    /// empty set yields zero. The scale of 2 is why a result like 1.5 fails and why 0.00 is the
    /// expected empty result.
    /// </summary>
    static readonly DashboardMeasureDefinition Total = new("total", "v1", "crm", "m1", 10, "sum", 3, LegacyFieldType.Decimal,
        LegacyFieldType.Decimal, new DashboardDecimalPrecision(12, 2), DashboardEmptySetValue.Zero,
        new DashboardRowSelection("all", null, null, []));

    /// <summary>
    /// Each slot allows exactly one binding source and one field type.
    /// </summary>
    static DashboardBindingSchema Slot(string slot, DashboardBindingSource source, LegacyFieldType type) => new(slot, [source], [type]);

    /// <summary>
    /// Serializes with the catalog's own JSON options so Import reads back exactly this snapshot;
    /// the measure parameter lets a test swap in a broken definition.
    /// </summary>
    internal static string CatalogJson(DashboardMeasureDefinition? measure = null)
    {
        // The chart accepts a title setting, the select and drillDown interactions, and pivoting;
        // only its closedOn slot allows date ranges.
        var chart = new DashboardElementSchema("chart", [new DashboardSettingSchema("title", LegacyFieldType.Text)], [],
        [
            Slot("region", DashboardBindingSource.Field, LegacyFieldType.Text),
            Slot("stage", DashboardBindingSource.Field, LegacyFieldType.Text),
            Slot("amount", DashboardBindingSource.Measure, LegacyFieldType.Decimal),
            Slot("closedOn", DashboardBindingSource.Field, LegacyFieldType.Date) with { Interactions = ["dateRange"] },
        ], ["select", "drillDown"]) { SupportsPivot = true };
        // The grid accepts cross filters on region and closedOn, the targets of the chart's
        // interaction edges.
        var grid = new DashboardElementSchema("grid", [], [],
            [Slot("region", DashboardBindingSource.Field, LegacyFieldType.Text), Slot("closedOn", DashboardBindingSource.Field, LegacyFieldType.Date)],
            ["crossFilter"]);
        // Chart c1 binds region, stage and closedOn to attributes 1, 2 and 4 of class 10, and
        // amount to measure total v1. Tests index these bindings by position, so their order
        // matters.
        var panel = new DashboardPanelRevision("sales", "r1", "Sales",
        [
            new DashboardElement("c1", "chart", [new DashboardSetting("title", JsonSerializer.SerializeToElement("Deals"))], [],
                [new("region", 10, 1), new("stage", 10, 2), new("amount", MeasureId: "total", MeasureRevision: "v1"), new("closedOn", 10, 4)])
            {
                // byRegion is the first level and byStage the deepest, so drilling from byStage
                // has nowhere to go.
                DrillDownLevels = [new DashboardDrillDownLevel("byRegion", ["region"]), new DashboardDrillDownLevel("byStage", ["stage"])],
            },
            new DashboardElement("g1", "grid", [], [], [new("region", 10, 1), new("closedOn", 10, 4)])
            {
                Filter = new DashboardElementFilter(10, null!, []),
            },
        ])
        {
            // Both edges run from chart c1 to grid g1, so a selection on c1 changes only g1.
            InteractionEdges = [new("c1", "region", "g1", "region"), new("c1", "closedOn", "g1", "closedOn")],
        };
        return JsonSerializer.Serialize(new DashboardCatalogSnapshot("crm", "m1", [chart, grid], [measure ?? Total], [panel]),
            DashboardCatalog.JsonFormat);
    }

    static DashboardCatalog Catalog()
    {
        // Asserting a clean import here means a later failure points at the step a test is about.
        var load = DashboardCatalog.Import(CrmTests.Publication(), CatalogJson());
        Assert.Null(load.Diagnostic);
        return load.Catalog;
    }

    /// <summary>
    /// Opens panel sales r1 at selection revision sel1; the returned planner's Scope is the token
    /// every later call must hand back.
    /// </summary>
    static DashboardInteractionPlanner Planner() => Catalog().OpenInteractions("sales", "r1", "sel1")!;

    /// <summary>
    /// Copies the planner scope's selection revision, with data snapshot d1, so aggregate results
    /// match what the planner expects.
    /// </summary>
    static DashboardMeasureScope MeasureScope(DashboardInteractionScope scope) =>
        new("crm", "m1", "total", "v1", "all", scope.SelectionRevision, "d1");

    /// <summary>
    /// Bindings follow the chart's slot order; amount carries an aggregate over rows rows, 2 by
    /// default, and closedOn is a year-month-day text, the form the result checks accept.
    /// </summary>
    static DashboardPointObservation Point(DashboardInteractionScope scope, string region, string stage, string amount, long rows = 2) => new(
    [
        new("region", new PublishedAttributeId(10, 1), LegacyValue.FromText(region)),
        new("stage", new PublishedAttributeId(10, 2), LegacyValue.FromText(stage)),
        new("amount", Aggregate: new DashboardAggregateResult(MeasureScope(scope), rows, LegacyValue.FromText(amount))),
        new("closedOn", new PublishedAttributeId(10, 4), LegacyValue.FromText("2026-03-02")),
    ]);

    /// <summary>
    /// Grid g1 gets an empty observation so assembly finds every panel element; the chart's only
    /// series, s1, is tagged with the given drill level.
    /// </summary>
    static DashboardResult Result(DashboardInteractionScope scope, string level, params DashboardPointObservation[] points)
    {
        var resultScope = new DashboardResultScope(scope, "d1");
        return new DashboardResult(resultScope,
        [
            new DashboardElementObservation(resultScope, "c1", [new DashboardSeriesObservation("s1", [.. points]) { DrillDownLevelId = level }]),
            new DashboardElementObservation(resultScope, "g1", []),
        ]);
    }

    /// <summary>
    /// Three byRegion points: West/Won 150.00, East/Won 20.00 and West/Open 5.50; the pivot, export
    /// and tooltip tests index into these.
    /// </summary>
    static DashboardResult Sales(DashboardInteractionScope scope) => Result(scope, "byRegion",
        Point(scope, "West", "Won", "150.00"), Point(scope, "East", "Won", "20.00"), Point(scope, "West", "Open", "5.50"));

    [Fact] // C-DASHCAT
    public void Catalog_imports_resolves_and_exports_a_panel()
    {
        var catalog = Catalog();

        var panel = catalog.ReadRevision("sales", "r1")!;
        Assert.Equal(["c1", "g1"], panel.Elements.Select(element => element.Id));
        // Binding index 2, amount, resolves to the Total measure definition.
        Assert.Equal("total", panel.Elements[0].Bindings[2].Measure!.Definition.Id);
        // Binding index 3, closedOn, picks up the dateRange interaction from its slot schema.
        Assert.True(panel.Elements[0].Bindings[3].SupportsDateRange);
        Assert.Equal(2, panel.InteractionEdges.Length);
        // Export writes the catalog back to JSON with panels listed by id.
        Assert.Equal("sales", catalog.Export().GetProperty("panels")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void Catalog_import_reports_an_unbindable_measure_and_bad_json()
    {
        // Attribute 99 does not exist on class 10, so the catalog reports an invalid measure and
        // nests the measure's own diagnostic.
        var load = DashboardCatalog.Import(CrmTests.Publication(), CatalogJson(Total with { SourceAttributeId = 99 }));
        Assert.Equal((DashboardCatalogIssue.InvalidMeasure, "/measures/0/sourceAttributeId"), (load.Diagnostic!.Issue, load.Diagnostic.Pointer));
        Assert.Equal(DashboardMeasureIssue.UnknownSourceField, load.Diagnostic.MeasureDiagnostic!.Issue);
        // A lone opening brace is truncated JSON and fails before any model checks.
        Assert.Equal(DashboardCatalogIssue.InvalidJson, DashboardCatalog.Import(CrmTests.Publication(), "{").Diagnostic!.Issue);
    }

    [Fact] // C-DASHDRAFT
    public void Draft_edit_is_exported_and_published_as_a_new_revision()
    {
        var catalog = Catalog();
        var draft = catalog.OpenDraft("sales", "r1")!;
        // An edit must present the draft's current revision and returns a new draft holding the
        // change.
        var edit = draft.EditProperties(draft.DraftRevision, "c1", [new DashboardSetting("title", JsonSerializer.SerializeToElement("Won deals"))]);
        Assert.Null(edit.Issue);
        var edited = edit.Draft;
        Assert.Equal("Won deals", edited.Export().GetProperty("elements")[0].GetProperty("properties")[0].GetProperty("value").GetString());
        // An edited draft can already be previewed with a planner before it is published.
        Assert.NotNull(edited.OpenInteractions("sel1"));

        // The edit advanced the draft revision, so publishing with the original draft's revision
        // is refused.
        Assert.Equal(DashboardCatalogIssue.DraftRevisionMismatch,
            catalog.Publish(edited, "r1", draft.DraftRevision, "r2").Diagnostic!.Issue);
        var published = catalog.Publish(edited, "r1", edited.DraftRevision, "r2");
        Assert.Null(published.Diagnostic);
        Assert.Equal("Won deals", published.Catalog.ReadRevision("sales", "r2")!.Elements[0].Properties[0].Value.GetString());
        // Publishing returned a new catalog; the catalog it was called on still has no r2.
        Assert.Null(catalog.ReadRevision("sales", "r2"));
    }

    [Fact]
    public void Draft_rejects_a_stale_revision_and_an_unknown_property()
    {
        var draft = Catalog().OpenDraft("sales", "r1")!;
        // The stale revision is refused even though the edit list is empty.
        Assert.Equal(DashboardDraftEditIssue.RevisionMismatch, draft.EditProperties("old", "c1", []).Issue);
        // The chart schema defines no colour setting, so the edit fails with the catalog's setting
        // diagnostic attached.
        var edit = draft.EditProperties(draft.DraftRevision, "c1", [new DashboardSetting("colour", JsonSerializer.SerializeToElement("red"))]);
        Assert.Equal(DashboardDraftEditIssue.InvalidPropertyEdit, edit.Issue);
        Assert.Equal(DashboardCatalogIssue.UnsupportedSetting, edit.PropertyDiagnostic!.Issue);
    }

    /// <summary>
    /// Region, attribute 1 of class 10, typed text and not nullable, as published; the condition
    /// matches the value West.
    /// </summary>
    static readonly DashboardInteractionSelection West = new(new DashboardSelectionField(new PublishedAttributeId(10, 1), LegacyFieldType.Text, false),
        new QueryCondition("eq", "1", "West"));

    [Fact] // C-DASHINTER
    public void Selection_cross_filters_the_grid_and_reset_clears_it()
    {
        var planner = Planner();
        var selected = planner.Select(planner.Scope, "c1", "region", West);
        Assert.Null(selected.Diagnostic);
        // Only grid g1 is wired to the chart, so exactly one element changes.
        var update = Assert.Single(selected.Changes);
        Assert.Equal(("g1", "West"), (update.ElementId, Assert.Single(update.CrossFilters).Condition.Value));
        // A selection advances the scope, so the old scope becomes stale.
        Assert.NotEqual(planner.Scope, selected.Planner.Scope);

        // The new planner's scope must be used; the date range adds a second cross filter on the
        // grid.
        var ranged = selected.Planner.SelectDateRange(selected.Planner.Scope, "c1", "closedOn", new DashboardDateRange("2026-01-01", "2026-03-31"));
        Assert.Null(ranged.Diagnostic);
        Assert.Equal(2, Assert.Single(ranged.Changes).CrossFilters.Length);

        // Resetting region removes only that filter and leaves the closedOn one.
        var reset = ranged.Planner.Reset(ranged.Planner.Scope, "c1", "region");
        Assert.Equal("closedOn", Assert.Single(Assert.Single(reset.Changes).CrossFilters).SourceSlot);
    }

    [Fact]
    public void Selection_rejects_a_stale_scope_a_reversed_range_and_a_mismatched_field()
    {
        var planner = Planner();
        // Selection revision x does not match the planner's scope.
        Assert.Equal(DashboardInteractionIssue.StaleSelection,
            planner.Select(planner.Scope with { SelectionRevision = "x" }, "c1", "region", West).Diagnostic!.Issue);
        // The end precedes the start, so the diagnostic points at the range end.
        Assert.Equal(new DashboardInteractionDiagnostic(DashboardInteractionIssue.InvalidDateRange, "/range/end"),
            planner.SelectDateRange(planner.Scope, "c1", "closedOn", new DashboardDateRange("2026-03-31", "2026-01-01")).Diagnostic);
        // Claiming the region field is nullable disagrees with the published metadata.
        Assert.Equal(DashboardInteractionIssue.FieldMetadataMismatch,
            planner.Select(planner.Scope, "c1", "region", West with { Field = West.Field with { Nullable = true } }).Diagnostic!.Issue);
    }

    [Fact] // C-DASHRESULT
    public void Result_is_assembled_in_panel_order()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        // Elements are passed grid first; assembly restores panel order.
        var assembly = planner.AssembleResult("d1", [result.Elements[1], result.Elements[0]]);

        Assert.Null(assembly.Diagnostic);
        Assert.Equal(["c1", "g1"], assembly.Result.Elements.Select(element => element.ElementId));
    }

    [Fact]
    public void Result_assembly_checks_field_values_measures_and_missing_elements()
    {
        var planner = Planner();
        var scope = planner.Scope;
        // Replaces the closedOn value with slash-separated text, which the date check refuses.
        var badDate = Result(scope, "byRegion", Point(scope, "West", "Won", "1.00") with
        {
            Bindings = Point(scope, "West", "Won", "1.00").Bindings.SetItem(3,
                new("closedOn", new PublishedAttributeId(10, 4), LegacyValue.FromText("02/03/2026"))),
        });
        Assert.Equal(DashboardResultIssue.InvalidFieldValue, planner.AssembleResult("d1", badDate.Elements).Diagnostic!.Issue);

        // 1.5 has one decimal place where the measure's scale is 2, so the measure check fails
        // inside the result check.
        var badPrecision = Result(scope, "byRegion", Point(scope, "West", "Won", "1.5"));
        var diagnostic = planner.AssembleResult("d1", badPrecision.Elements).Diagnostic!;
        Assert.Equal((DashboardResultIssue.InvalidMeasureResult, DashboardMeasureIssue.PrecisionMismatch),
            (diagnostic.Issue, diagnostic.MeasureDiagnostic!.Issue));

        // Only c1 is supplied, so g1 is reported missing.
        Assert.Equal(new DashboardResultDiagnostic(DashboardResultIssue.MissingElement, "/observations", "g1"),
            planner.AssembleResult("d1", [Sales(scope).Elements[0]]).Diagnostic);
    }

    [Fact] // C-DRILL
    public void Drill_down_and_back_up()
    {
        var planner = Planner();
        var current = new DashboardResultScope(planner.Scope, "d1");
        // Selects point 0 of series s1, West/Won, at level byRegion.
        var selection = new DashboardDrillDownSelection(Sales(planner.Scope), new DashboardDrillDownPoint("c1", "s1", 0, "byRegion"));
        // Planning names the next level without drilling.
        Assert.Equal("byStage", planner.PlanDrillDown(current, selection).Plan!.NextLevel.Id);

        var down = planner.DrillDown(current, selection);
        Assert.Null(down.Diagnostic);
        Assert.Equal("byStage", down.Path.Level.Id);
        // The path is keyed by the selected point's region value.
        Assert.Equal("West", Assert.Single(down.Path.Keys).Value.GetString());
        Assert.Equal("byStage", down.Planner.ReadDrillPath("c1")!.Level.Id);

        // Drilling up from byStage returns to byRegion with no keys left.
        var up = down.Planner.DrillUp(down.Planner.Scope, "c1");
        Assert.Equal(("byRegion", 0), (up.Path.Level.Id, up.Path.Keys.Length));
        // Resetting the path also returns the chart to its first level.
        var reset = down.Planner.ResetDrillPath(down.Planner.Scope, "c1");
        Assert.Equal("byRegion", reset.Planner.ReadDrillPath("c1")!.Level.Id);
    }

    [Fact]
    public void Drill_down_rejects_the_deepest_level_and_a_stale_scope()
    {
        var planner = Planner();
        var current = new DashboardResultScope(planner.Scope, "d1");
        // The result was produced at byStage, the deepest level.
        var deepest = new DashboardDrillDownSelection(Result(planner.Scope, "byStage", Point(planner.Scope, "West", "Won", "1.00")),
            new DashboardDrillDownPoint("c1", "s1", 0, "byStage"));
        Assert.Equal(DashboardDrillDownIssue.NoNextLevel, planner.PlanDrillDown(current, deepest).Diagnostic!.Issue);
        Assert.Equal(DashboardDrillDownIssue.StaleSelection,
            planner.DrillUp(planner.Scope with { SelectionRevision = "x" }, "c1").Diagnostic!.Issue);
    }

    /// <summary>
    /// Pivots chart c1 with region on rows, stage on columns and amount as the value.
    /// </summary>
    static readonly DashboardPivotLayout Layout = new("c1", ["region"], ["stage"], ["amount"]);

    [Fact] // C-PIVOT
    public void Pivot_reads_sorted_rows_and_columns()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        var read = planner.ReadPivot(result.Scope, result, Layout);

        Assert.Null(read.Diagnostic);
        var table = read.Table!;
        // Columns and rows come back sorted by key value, not in point order.
        Assert.Equal(["Open", "Won"], table.Columns.Select(key => key.Values[0].GetString()));
        Assert.Equal(["East", "West"], table.Rows.Select(row => row.Key.Values[0].GetString()));
        // Row 1 is West and column 1 is Won, so the cell holds West/Won's 150.00.
        Assert.Equal("150.00", table.Rows[1].Cells[1].Measures[0].Value!.Value.GetString());
        // East has no Open point, so Cells has no entry for column 0 rather than an empty one.
        Assert.False(table.Rows[0].Cells.ContainsKey(0));
    }

    [Fact]
    public void Pivot_rejects_a_measure_on_an_axis_and_a_repeated_intersection()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        // amount is bound to a measure and cannot serve as a row axis.
        Assert.Equal(new DashboardPivotDiagnostic(DashboardPivotIssue.IncompatibleSlot, "/layout/rowSlots/0", "amount"),
            planner.ReadPivot(result.Scope, result, Layout with { RowSlots = ["amount"] }).Diagnostic);
        // Two points share West/Won, so one pivot cell would get two values.
        var twice = Result(planner.Scope, "byRegion", Point(planner.Scope, "West", "Won", "1.00"), Point(planner.Scope, "West", "Won", "2.00"));
        Assert.Equal(DashboardPivotIssue.DuplicateIntersection, planner.ReadPivot(twice.Scope, twice, Layout).Diagnostic!.Issue);
    }

    [Fact] // C-PIVOTXLSX
    public void Pivot_exports_to_a_workbook_holding_the_pivot_cells()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        var export = planner.ExportPivotXlsx(result.Scope, result, Layout);

        Assert.Null(export.PivotDiagnostic);
        Assert.Null(export.WorkbookDiagnostic);
        // The workbook must hold a row key, a cell value and the measure slot name.
        var sheet = ReadPart(export.Xlsx!);
        Assert.Contains("West", sheet);
        Assert.Contains("150.00", sheet);
        Assert.Contains("amount", sheet);
        // A data snapshot of d0 against results at d1 stops the export before any workbook is
        // built.
        var stale = planner.ExportPivotXlsx(result.Scope with { DataSnapshotRevision = "d0" }, result, Layout);
        Assert.Equal((null, DashboardPivotIssue.ScopeMismatch), (stale.Xlsx, stale.PivotDiagnostic!.Issue));
    }

    [Fact] // C-ELEMXLSX
    public void Element_exports_its_points_to_a_workbook()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        var export = planner.ExportElementXlsx(result.Scope, result, "c1");

        Assert.Null(export.Diagnostic);
        var sheet = ReadPart(export.Xlsx!);
        Assert.Contains("East", sheet);
        Assert.Contains("5.50", sheet);
        // Asking for a chart over region and stage is refused as an invalid chart binding.
        Assert.Equal(DashboardElementXlsxIssue.InvalidChartBinding,
            planner.ExportElementXlsx(result.Scope, result, "c1", new DashboardElementXlsxChart("region", ["stage"])).Diagnostic!.Issue);
    }

    [Fact] // C-TOOLTIP
    public void Tooltip_reads_the_labels_and_measures_of_one_point()
    {
        var planner = Planner();
        var result = Sales(planner.Scope);
        // Point index 1 of s1 is East/Won; the tooltip shows region as a label and amount as a
        // measure.
        var read = planner.ReadTooltip(result.Scope, result, new DashboardTooltipPoint("c1", "s1", 1), new DashboardTooltipLayout(["region"], ["amount"]));

        Assert.Null(read.Diagnostic);
        var label = Assert.Single(read.Tooltip!.Labels);
        // The label text is Region, the localized label published for attribute 1.
        Assert.Equal(("Region", "East"), (label.Label, label.Value.GetString()));
        Assert.Equal("20.00", Assert.Single(read.Tooltip.Measures).Result.Value!.Value.GetString());
        // Adding p1 to the point address makes it invalid.
        Assert.Equal(DashboardTooltipIssue.InvalidPointAddress,
            planner.ReadTooltip(result.Scope, result, new DashboardTooltipPoint("c1", "s1", 1, "p1"), new DashboardTooltipLayout([], ["amount"])).Diagnostic!.Issue);
        // region is a field slot and cannot be shown as a tooltip measure.
        Assert.Equal(DashboardTooltipIssue.UnsupportedSlot,
            planner.ReadTooltip(result.Scope, result, new DashboardTooltipPoint("c1", "s1", 1), new DashboardTooltipLayout([], ["region"])).Diagnostic!.Issue);
    }

    [Fact] // C-MEASURE
    public void Measure_binds_and_checks_its_results_and_observations()
    {
        // Binding resolves source attribute 3 against the publication to the Amount field.
        var binding = DashboardMeasure.Bind(Total, CrmTests.Publication());
        Assert.Null(binding.Diagnostic);
        var measure = binding.Measure!;
        Assert.Equal("Amount", measure.SourceField.Name);

        var scope = new DashboardMeasureScope("crm", "m1", "total", "v1", "all", "sel-rev", "d1");
        var provider = new DashboardAggregateResult(scope, 3, LegacyValue.FromText("12.50"));
        // Three rows with 12.50, two decimals and matching scope, pass validation.
        Assert.Null(measure.ValidateResult(scope, provider));
        // 012.50 equals 12.50 as a number, so the chart surface agrees with the card; comparison
        // is by value, not by text.
        Assert.Null(measure.CompareObservations(scope, provider,
            [new(DashboardMeasureSurface.Card, provider), new(DashboardMeasureSurface.Chart, provider with { Value = LegacyValue.FromText("012.50") })]));
        // 12.40 differs, and the diagnostic names observation index 1, the table footer.
        Assert.Equal(new DashboardMeasureDiagnostic(DashboardMeasureIssue.ValueMismatch, "/value", 1),
            measure.CompareObservations(scope, provider,
                [new(DashboardMeasureSurface.Card, provider), new(DashboardMeasureSurface.TableFooter, provider with { Value = LegacyValue.FromText("12.40") })]));
    }

    [Fact]
    public void Measure_empty_set_scope_and_filter_rules()
    {
        var measure = DashboardMeasure.Bind(Total, CrmTests.Publication()).Measure!;
        var scope = new DashboardMeasureScope("crm", "m1", "total", "v1", "all", "sel-rev", "d1");
        // Zero rows with 0.00 match the Zero empty-set rule.
        Assert.Null(measure.ValidateResult(scope, new(scope, 0, LegacyValue.FromText("0.00"))));
        // A null value for an empty set breaks the Zero rule.
        Assert.Equal(DashboardMeasureIssue.EmptySetMismatch, measure.ValidateResult(scope, new(scope, 0, LegacyValue.FromText(null)))!.Issue);
        // A result from data snapshot d0 cannot be compared with scope d1.
        Assert.Equal(DashboardMeasureIssue.IncomparableScope,
            measure.ValidateResult(scope, new(scope with { DataSnapshotRevision = "d0" }, 1, LegacyValue.FromText("1.00")))!.Issue);

        // A row filter on attribute 1 for West binds and is kept on the definition.
        var filtered = Total with { Selection = Total.Selection with { RowFilter = new QueryCondition("eq", "1", "West") } };
        Assert.Equal("West", DashboardMeasure.Bind(filtered, CrmTests.Publication()).Measure!.Definition.Selection.RowFilter!.Value);
        // Attribute 99 is not published, so the filter is rejected.
        var unknown = Total with { Selection = Total.Selection with { RowFilter = new QueryCondition("eq", "99", "West") } };
        Assert.Equal(new DashboardMeasureDiagnostic(DashboardMeasureIssue.InvalidFilter, "/selection/rowFilter").Issue,
            DashboardMeasure.Bind(unknown, CrmTests.Publication()).Diagnostic!.Issue);
    }
}
