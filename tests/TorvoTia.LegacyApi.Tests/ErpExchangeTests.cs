/*
 * Each test runs one of the Contracts library's exchange, change-feed or ERP jobs over in-memory
 * evidence. It then asserts either the report the job produces or the diagnostic code that rejects
 * the input. Shared helpers build small published models (orders from ExchangeOrders, tickets,
 * items and an ERP header/line model), so the class and attribute numbers in the assertions match
 * those definitions. Stateful jobs such as mapping history, decision journals, checkpoints,
 * readers and replicas return a result that carries the next instance. The tests chain calls
 * through that returned instance to check ordering, replay and staleness. Only the replica test
 * touches disk, in a temporary directory it deletes afterwards.
 */
using System.Collections.Immutable;
using TorvoTia.LegacyApi.Contracts;
using static ExchangeOrders;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>ERP, exchange and change-feed jobs of the Contracts library.</summary>
public sealed class ErpExchangeTests
{
    /// <summary>
    /// Wraps the documents in a snapshot flagged complete and pinned as "snap-" plus the model
    /// revision, so a pin at revision r1 yields "snap-r1". Tests that need an incomplete or
    /// differently pinned snapshot change it afterwards with a with-expression.
    /// </summary>
    private static ExchangeReconciliationSnapshot Snapshot(ExchangePublicationPin pin, params ExchangeSourceDocument[] documents) =>
        new(new ExchangeSnapshotPin(pin, "snap-" + pin.ModelRevision), true, [.. documents]);

    /// <summary>
    /// Source order 7, numbered SO-7, has lines A (2) and B (5) and is projected from publication
    /// r1 to r2. The header carries the single mapped field, and each line row holds the quantity
    /// at field index 1.
    /// </summary>
    [Fact] // C-PROJECT
    public void ProjectionMapsOrderHeaderAndLinesToDestination()
    {
        var result = ExchangeFieldProjection.Project(Publication("r1"), Publication("r2"), Mapping(), Order(SourcePin, 7, "SO-7", ("A", 2), ("B", 5)));

        // A null diagnostic means the projection produced a document, so Document can be
        // dereferenced below.
        Assert.Null(result.Diagnostic);
        Assert.Equal("SO-7", result.Document!.Header.Fields.Single().Value.GetString());
        // Rows keep the source line order: A's quantity 2 comes before B's 5.
        Assert.Equal([2L, 5L], result.Document.Lines.Single().Rows.Select(row => row.Fields[1].Value.GetInteger()!.Value));
    }

    [Fact]
    public void ProjectionRejectsLineOfAnotherOrderAndRepeatedLineKey()
    {
        // Starts from a valid order 7, then swaps its lines for a record whose Order field points
        // at 8, so the line names a different parent than the header it arrives with.
        var foreign = Order(SourcePin, 7, "SO-7", ("A", 2));
        foreign = foreign with { Lines = [new ExchangeSourceLines(new(11, 3), [Record(1, ("Order", LegacyValue.FromInteger(8)), ("Sku", LegacyValue.FromText("A")), ("Qty", LegacyValue.FromInteger(1)))])] };
        Assert.Equal("LINE_PARENT_MISMATCH", ExchangeFieldProjection.Project(Publication("r1"), Publication("r2"), Mapping(), foreign).Diagnostic!.Code);
        // Two lines with the same key A (quantities 2 and 3) cannot be told apart, so projection
        // returns a diagnostic instead of a document.
        Assert.Equal("AMBIGUOUS_LINE_IDENTITY", ExchangeFieldProjection.Project(Publication("r1"), Publication("r2"), Mapping(), Order(SourcePin, 7, "SO-7", ("A", 2), ("A", 3))).Diagnostic!.Code);
    }

    /// <summary>
    /// The source holds SO-7 (A=2, B=5) and SO-8. The destination holds only SO-7, as record 70
    /// with A=3. Records 7 and 70 still pair up, so documents are matched by number, not by record
    /// id.
    /// </summary>
    [Fact] // C-RECONCILE
    public void ReconciliationCountsMissingDocumentsLinesAndDifferingValues()
    {
        var result = ExchangeReconciliation.Compare("run-1", Publication("r1"), Publication("r2"), new ExchangeMappingRevision("m1", null, Mapping()),
            Snapshot(SourcePin, Order(SourcePin, 7, "SO-7", ("A", 2), ("B", 5)), Order(SourcePin, 8, "SO-8")),
            Snapshot(DestinationPin, Order(DestinationPin, 70, "SO-7", ("A", 3))));

        Assert.Null(result.Diagnostic);
        // The three ones count SO-8 missing at the destination, line B missing from the
        // destination's SO-7, and A's quantity differing (2 against 3). The other two counts stay
        // zero.
        Assert.Equal(new ExchangeReconciliationSummary(1, 0, 1, 0, 1), result.Report!.Summary);
    }

    /// <summary>
    /// Both snapshots are empty, yet the source one is marked incomplete, so Compare returns a
    /// diagnostic instead of a report.
    /// </summary>
    [Fact]
    public void ReconciliationRefusesIncompleteSnapshot()
    {
        var result = ExchangeReconciliation.Compare("run-1", Publication("r1"), Publication("r2"), new ExchangeMappingRevision("m1", null, Mapping()),
            Snapshot(SourcePin) with { IsComplete = false }, Snapshot(DestinationPin));
        Assert.Equal("INCOMPLETE_SNAPSHOT", result.Diagnostic!.Code);
    }

    /// <summary>
    /// Revision m2 is previewed on base m1 with the destination moved to r3, then published twice.
    /// A later preview m3, still built on m1, is rejected because m2 is already current.
    /// </summary>
    [Fact] // C-MAPPING
    public void MappingHistoryPublishesRevisionAndReplaysIdenticalRetry()
    {
        var history = ExchangeMappingHistory.Open("m1", Publication("r1"), Publication("r2"), Mapping()).History!;
        var next = Mapping() with { Destination = new ExchangePublicationPin("ctx", "r3") };
        // Preview takes the base revision and the new revision id. Building a preview adds nothing
        // to the history, as the final history list shows.
        var preview = history.Preview("m1", "m2", Publication("r1"), Publication("r3"), next);

        var published = history.Publish(preview);
        // Publishing the identical preview again returns Replayed instead of a stale diagnostic,
        // so a retry after success can be told apart from a conflict.
        var retried = history.Publish(preview);
        // m3 names m1 as its base, but m1 stopped being current when m2 was published.
        var stale = history.Publish(history.Preview("m1", "m3", Publication("r1"), Publication("r3"), next));

        Assert.Equal(("m2", "m1", false), (published.Definition!.Revision, published.Definition.BaseRevision, published.Replayed));
        Assert.True(retried.Replayed);
        Assert.Equal("STALE_MAPPING_REVISION", stale.Diagnostic!.Code);
        // The stale attempt leaves no entry: the history lists only m1 and m2, in publish order.
        Assert.Equal(["m1", "m2"], history.ReadHistory().Select(revision => revision.Revision));
        // Current and the looked-up m2 are the same instance, not two equal copies.
        Assert.Same(history.Current, history.Find("m2"));
    }
    /// <summary>
    /// ReviewQtyConflict and the journal receipts both use this profile, so the report, the
    /// ownership policy and the receipts all name the same profile and mapping m1.
    /// </summary>
    private static readonly ExchangeConflictProfile ConflictProfile = new("profile", "p1", "m1", SourcePin, DestinationPin);
    /// <summary>
    /// Address of the quantity field. It is the only entry in the ownership policy built by
    /// ReviewQtyConflict.
    /// </summary>
    private static readonly ExchangeConflictFieldAddress QtyAddress = new(new(new(11, 3), new(11, 3)), new(11, 5), new(11, 5));

    // Baseline qty 2; local changed it to 3 and external to 4, so both sides moved.
    private static ExchangeConflictResult ReviewQtyConflict(ExchangeFieldOwner owner) => ExchangeReconciliation.ReviewConflicts(
        "run-1", ConflictProfile, new ExchangeOwnershipPolicy(ConflictProfile, "policy-1", [new(QtyAddress, owner)]),
        Publication("r1"), Publication("r2"), new ExchangeMappingRevision("m1", null, Mapping()),
        Snapshot(SourcePin, Order(SourcePin, 7, "SO-7", ("A", 2))) with { Pin = new(SourcePin, "baseline") },
        Snapshot(SourcePin, Order(SourcePin, 7, "SO-7", ("A", 3))),
        Snapshot(DestinationPin, Order(DestinationPin, 70, "SO-7", ("A", 4))));

    /// <summary>
    /// Under external ownership the conflict proposes the external value 4. Shared ownership yields
    /// a SharedOwnership disposition instead.
    /// </summary>
    [Fact] // C-CONFLICTS
    public void ConflictReviewReportsFieldChangedOnBothSidesWithItsOwner()
    {
        // Exactly one conflict exists, because line A's quantity is the only value that differs
        // between baseline, local and external.
        var conflict = Assert.Single(ReviewQtyConflict(ExchangeFieldOwner.External).Report!.Conflicts);

        // BaselineValue is nullable on a conflict, hence the .Value access; here the baseline
        // snapshot does contain line A.
        Assert.Equal((2L, 3L, 4L), (conflict.BaselineValue!.Value.GetInteger(), conflict.LocalValue.GetInteger(), conflict.ExternalValue.GetInteger()));
        Assert.Equal(ExchangeConflictDisposition.ReviewProposedExternalValue, conflict.Disposition);
        Assert.Equal(4L, conflict.SuggestedValue!.Value.GetInteger());
        // The same three snapshots with a Shared owner change only the disposition, so the owner
        // alone decides it.
        Assert.Equal(ExchangeConflictDisposition.SharedOwnership, ReviewQtyConflict(ExchangeFieldOwner.Shared).Report!.Conflicts[0].Disposition);
    }

    /// <summary>
    /// Opens a decision journal over a pinned report and two hashed source receipts and appends one
    /// decision. It then checks that a second append at the old revision is stale, captures and
    /// reopens the journal, and checks that altered bytes fail the digest check.
    /// </summary>
    [Fact] // C-CONFLICTJ
    public void ConflictJournalRecordsDecisionAndReopensFromCapture()
    {
        var report = ReviewQtyConflict(ExchangeFieldOwner.Shared).Report!;
        var reportPin = ExchangeConflictDecisionJournal.PinReport(report);
        // Each receipt carries its raw content plus the lowercase hex SHA-256 of that content, so
        // digest and bytes agree. The local receipt, for example, hashes the two bytes 1 and 2.
        ExchangeConflictSourceReceipt Receipt(ExchangeConflictReceiptSide side, ExchangeSnapshotPin snapshot, byte[] content) =>
            new(new(side + "-receipt", side, ConflictProfile, snapshot, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content))), content);
        var local = Receipt(ExchangeConflictReceiptSide.Local, report.Local, [1, 2]);
        var external = Receipt(ExchangeConflictReceiptSide.External, report.External, [3]);
        // The evidence binds the report pin and both receipt pins. The same object goes to Open
        // and to both Reopen calls, so all three see identical inputs.
        var evidence = new ExchangeConflictJournalEvidence(reportPin, local.Pin, external.Pin);
        var journalId = Guid.NewGuid();
        var journal = ExchangeConflictDecisionJournal.Open(journalId, report, evidence, local, external).Journal!;
        // ReviewableConflicts holds the single shared-owner quantity conflict, and its Target is
        // what the decision points at.
        var target = journal.ReviewableConflicts.Single().Target;
        // The 0 is checked against the journal revision. It matches a freshly opened journal;
        // after one append the journal is at revision 1, so reusing 0 below is stale.
        var decision = new ExchangeConflictDecision(journalId, "d1", 0, target, "reviewer", ExchangeConflictDecisionChoice.External, "agreed", null);

        var appended = journal.Append(decision).Next!;
        // Append returns the new journal in Next. appended is at revision 1 while this decision
        // still carries 0.
        var stale = appended.Append(decision with { DecisionId = "d2" });
        // Capture yields a head and the serialized bytes. Reopen needs both, plus the original
        // report, evidence and receipts.
        var capture = appended.Capture();
        var reopened = ExchangeConflictDecisionJournal.Reopen(capture.Head, capture.Bytes, report, evidence, local, external);

        Assert.Equal("STALE_CONFLICT_JOURNAL_REVISION", stale.Diagnostic!.Code);
        Assert.Equal(1, reopened.Journal!.Revision);
        Assert.Equal(ExchangeConflictDecisionChoice.External, reopened.Journal.FindCurrent(target)!.Decision.Choice);
        // Adding one byte (32) to the captured bytes changes their digest, so reopening fails with
        // a digest mismatch instead of reading the altered content.
        Assert.Equal("CONFLICT_JOURNAL_DIGEST_MISMATCH",
            ExchangeConflictDecisionJournal.Reopen(capture.Head, [.. capture.Bytes, 32], report, evidence, local, external).Diagnostic!.Code);
    }
    // A ticket class 30 ("Status" text attr 1, "Priority" integer attr 2) published as ctx/r1.
    private static SavedFilterPublication TicketPublication() => new("ctx", new PublishedModelRevision("r1",
        [new ClassModel(30, "Ticket", "r1", [Field("Status", LegacyFieldType.Text, 1), Field("Priority", LegacyFieldType.Integer, 2)])])) { Database = "db" };

    /// <summary>
    /// Change-feed scope for class 30 under the source pin. Events, pages and batches all share it,
    /// so their scope checks pass.
    /// </summary>
    private static readonly ChangeFeedScope TicketScope = new(SourcePin, 30);

    /// <summary>
    /// Builds a committed event that moves the feed from `from` to `position`. Its content value is
    /// derived from the event id, and its ticket has the given status and priority 1.
    /// </summary>
    private static CommittedEventObservation TicketEvent(string from, string position, string eventId, int ticket, string status) =>
        new(TicketScope, new ChangeFeedObservation(position, eventId, "content-" + eventId), "rev-1", ticket, from,
            ImmutableDictionary<string, LegacyValue>.Empty.Add("Status", LegacyValue.FromText(status)).Add("Priority", LegacyValue.FromInteger(1)));

    /// <summary>
    /// Filter "open" (revision f1) selects tickets whose attribute 1, Status, equals "open". So e1
    /// on ticket 5 is selected and e2 on closed ticket 6 is not.
    /// </summary>
    [Fact] // C-EVENTREPLAY
    public void EventReplaySelectsEventsMatchingTheSubscriptionFilter()
    {
        var subscription = new EventSubscriptionRevision(TicketScope, "open-tickets", "s1");
        var filterRevision = new SavedFilterRevision("ctx", "r1", "open", "f1");
        // The first page covers p0 to p2 and is complete. Its events chain p0->p1->p2 and start at
        // the requested p0.
        CommittedEventReplayPage page = new(TicketScope, "p0", "p2", true,
            [TicketEvent("p0", "p1", "e1", 5, "open"), TicketEvent("p1", "p2", "e2", 6, "closed")]);
        // An empty page that starts at p9 leaves a hole after p2.
        CommittedEventReplayPage gap = new(TicketScope, "p9", "p10", true, []);

        var result = EventSubscriptionReplay.Review(TicketPublication(), new EventReplayRequest(subscription, "p0"),
            new PublishedEventSubscription(subscription, filterRevision), new PublishedSavedFilter(filterRevision, 30, new QueryCondition("eq", "1", "open")),
            [page, gap]);

        // Each decision pairs an event with whether the filter selected it, in page order.
        Assert.Equal([("e1", true), ("e2", false)], result.Report!.Decisions.Select(decision => (decision.Event.EventId, decision.Selected)));
        // The second page does not start where the first ended: the report keeps the first page only.
        Assert.Equal(("p2", "EVENT_REPLAY_POSITION_MISMATCH", "/pages/1"), (result.Report.LastSafePosition, result.Diagnostic!.Code, result.Diagnostic.Pointer));
    }

    /// <summary>
    /// Two complete batches over p0..p9. e1 agrees, e2 has a different content value, and e3 is
    /// absent from the second batch. That absence is flagged as a confirmed gap, since the second
    /// batch is marked complete over a window containing p3.
    /// </summary>
    [Fact] // C-CHANGEFEED
    public void ChangeFeedComparisonFindsMatchedConflictingAndConfirmedGap()
    {
        // Every batch uses the same scope, window w1 and range p0..p9 and is flagged complete;
        // only the observations vary.
        ChangeFeedBatch Batch(params ChangeFeedObservation[] observations) => new(TicketScope, "w1", "p0", "p9", true, [.. observations]);

        var result = ChangeFeedReconciliation.Compare(TicketPublication(),
            Batch(new("p1", "e1", "k1"), new("p2", "e2", "k2"), new("p3", "e3", "k3")),
            Batch(new("p1", "e1", "k1"), new("p2", "e2", "other")));

        Assert.Equal([(ChangeFeedFindingKind.Matched, false), (ChangeFeedFindingKind.Conflicting, false), (ChangeFeedFindingKind.Unmatched, true)],
            result.Report!.Findings.Select(finding => (finding.Kind, finding.IsConfirmedGap)));
        // Batches for classes 30 and 31 are refused on scope alone, even though both are empty.
        Assert.Equal("CHANGE_FEED_SCOPE_MISMATCH", ChangeFeedReconciliation.Compare(TicketPublication(), Batch(), Batch() with { Scope = TicketScope with { ClassId = 31 } }).Diagnostic!.Code);
    }
    /// <summary>
    /// Committed-change scope for class 30, pinned at snap-1 from position c0. It lists Status and
    /// Priority, the fields a newly added record must supply, as the rejection test shows.
    /// </summary>
    private static readonly CommittedChangeScope TicketChanges = new(SourcePin, 30, "snap-1", "c0", ["Status", "Priority"]);

    /// <summary>
    /// Full ticket record with both listed fields; Priority is always 1.
    /// </summary>
    private static LegacyRecord Ticket(int id, string status) => Record(id, ("Status", LegacyValue.FromText(status)), ("Priority", LegacyValue.FromInteger(1)));

    // c0 -> c1 closes ticket 1, c1 -> c2 adds ticket 2, c2 -> c3 deletes ticket 1.
    private static CommittedChangePage TicketPage() => new(TicketChanges, "c0", "c3", true,
    [
        new("c0", "c1", CommittedRecordChangeKind.Upsert, Record(1, ("Status", LegacyValue.FromText("closed")))),
        new("c1", "c2", CommittedRecordChangeKind.Upsert, Ticket(2, "open")),
        new("c2", "c3", CommittedRecordChangeKind.Delete, Record(1)),
    ]);

    /// <summary>
    /// Opens a reader on a snapshot holding open ticket 1 at c0 and applies the three-change page.
    /// It then checks the resulting view, a replay of the page and window reads.
    /// </summary>
    [Fact] // C-COMMITTED
    public void CommittedChangeReaderAppliesPageAndServesItAsWindow()
    {
        // The snapshot is complete and positioned at c0, the page's start, so Apply accepts the
        // page.
        var reader = CommittedChangeReader.Open(TicketPublication(), new CommittedChangeSnapshot(TicketChanges, true, [Ticket(1, "open")])).Reader!;

        var applied = reader.Apply(TicketPage());
        // Reapplying the same page to the advanced reader is recognised as a replay, not rejected
        // as starting behind the view.
        var replay = applied.Reader!.Apply(TicketPage());
        // Reading from c0 with a limit of 10 returns the applied page whole, because c0 is a page
        // boundary.
        var window = applied.Reader.ReadWindow(TicketChanges, "c0", 10).Window!;

        // At c3 only ticket 2 remains in Records, and Deletions holds ticket 1 at c3, where it was
        // deleted. The partial upsert at c1 was accepted because ticket 1 already existed.
        Assert.Equal(("c3", "2", "c3"), (applied.Reader.View.Position, string.Join(",", applied.Reader.View.Records.Keys), applied.Reader.View.Deletions[1]));
        Assert.True(replay.IsReplay);
        Assert.Equal(("c3", true, 1), (window.NextPosition, window.IsCaughtUp, window.Pages.Length));
        // c1 lies strictly between the page bounds c0 and c3, so the reader refuses to start a
        // window there.
        Assert.Equal("CHANGE_POSITION_INSIDE_PAGE", applied.Reader.ReadWindow(TicketChanges, "c1", 10).Diagnostic.Code);
    }

    [Fact]
    public void CommittedChangeReaderRejectsPageNotAtViewAndNewRowMissingFields()
    {
        var reader = CommittedChangeReader.Open(TicketPublication(), new CommittedChangeSnapshot(TicketChanges, true, [Ticket(1, "open")])).Reader!;

        // The view is at c0, so a page claiming to start at c9 does not connect to it.
        Assert.Equal("CHANGE_POSITION_MISMATCH", reader.Apply(TicketPage() with { FromPosition = "c9" }).Diagnostic!.Code);
        // Record 3 is new and carries only Status. Unlike the partial update to existing ticket 1
        // in TicketPage, a new row must also supply Priority.
        Assert.Equal("INCOMPLETE_COMMITTED_RECORD", reader.Apply(new CommittedChangePage(TicketChanges, "c0", "c1", true,
            [new("c0", "c1", CommittedRecordChangeKind.Upsert, Record(3, ("Status", LegacyValue.FromText("open"))))])).Diagnostic!.Code);
    }

    /// <summary>
    /// Creates a replica in a temp directory, applies a page and reopens it from disk. It then
    /// checks that the original instance is fenced out and that a second create on the same
    /// directory is refused.
    /// </summary>
    [Fact] // C-REPLICA
    public void ReplicaPersistsAppliedPageAndFencesStaleInstance()
    {
        var directory = Directory.CreateTempSubdirectory("replica-").FullName;
        try
        {
            // Create writes the initial snapshot to the directory.
            var created = CommittedChangeReplica.Create(directory, TicketPublication(), new CommittedChangeSnapshot(TicketChanges, true, [Ticket(1, "open")])).Replica!;
            var applied = created.Apply(TicketPage()).Replica!;
            // Opening from the directory sees the state written by created.Apply, so the applied
            // page was persisted.
            var reopened = CommittedChangeReplica.Open(directory, TicketPublication(), TicketChanges).Replica!;

            Assert.Equal(("c3", "2"), (reopened.View.Position, string.Join(",", reopened.View.Records.Keys)));
            Assert.Single(reopened.ReadWindow(TicketChanges, "c0", 5).Window!.Pages);
            // created still holds its c0 view, which the page would match. The stored replica has
            // moved to c3, so applying through the old instance is reported stale.
            Assert.Equal("STALE_CHANGE_REPLICA", created.Apply(TicketPage()).Diagnostic!.Code);
            Assert.Equal("CHANGE_REPLICA_ALREADY_EXISTS", CommittedChangeReplica.Create(directory, TicketPublication(), new CommittedChangeSnapshot(TicketChanges, true, [])).Diagnostic!.Code);
        }
        finally
        {
            // The recursive delete removes the replica files even when an assertion fails.
            Directory.Delete(directory, true);
        }
    }
    /// <summary>
    /// Six callbacks share one scope and differ in event key, content and sequence. They include a
    /// repeat of e1, e3 arriving after the higher sequence 3, and two copies of e4 with different
    /// content.
    /// </summary>
    [Fact] // C-CALLBACK
    public void CallbackReviewLinksRepeatsAndFlagsOutOfOrderAndConflictingDuplicates()
    {
        var scope = new CommunicationCallbackScope("ctx", "r1", "sms", "p1");
        // Identity is provider, event key and "delivered". Content and sequence sit beside it, so
        // two records with the same key can still disagree.
        CommunicationCallbackRecord Callback(string eventKey, string content, long sequence) =>
            new(scope, new CommunicationCallbackIdentity("provider", eventKey, "delivered"), content, ["call-1"], sequence);

        var evidence = CommunicationCallbackReconciliation.Review(
            [Callback("e1", "c1", 1), Callback("e2", "c2", 3), Callback("e1", "c1", 1), Callback("e3", "c3", 2), Callback("e4", "c4", 4), Callback("e4", "other", 4)]);

        // The first e4 is also marked a conflicting duplicate, so dispositions are decided over
        // the whole set, not only over arrivals so far.
        Assert.Equal(
            [CallbackIdentityDisposition.FirstOccurrence, CallbackIdentityDisposition.FirstOccurrence, CallbackIdentityDisposition.IdenticalRepeat,
             CallbackIdentityDisposition.FirstOccurrence, CallbackIdentityDisposition.ConflictingDuplicate, CallbackIdentityDisposition.ConflictingDuplicate],
            evidence.Select(item => item.Disposition));
        // The repeat of e1 at position 2 points back to its first arrival at position 0.
        Assert.Equal(0, evidence[2].FirstArrivalIndex);
        // e3 carries sequence 2 but arrives after e2, which carries 3. OrderEvidenceIndex 1 names
        // that earlier arrival.
        Assert.Equal((CallbackReviewIssue.OutOfOrder, 1), (evidence[3].Issues, evidence[3].OrderEvidenceIndex));
        // The identical repeat needs no attention; the out-of-order record and both conflicting e4
        // records do.
        Assert.Equal([false, false, false, true, true, true], evidence.Select(item => item.RequiresReview));
    }
    // An item class 40 with "Price" decimal (attr 1), "Unit" text (attr 2) and "Currency" text (attr 3).
    private static SavedFilterPublication ItemPublication() => new("ctx", new PublishedModelRevision("r1",
        [new ClassModel(40, "Item", "r1", [Field("Price", LegacyFieldType.Decimal, 1), Field("Unit", LegacyFieldType.Text, 2), Field("Currency", LegacyFieldType.Text, 3)])])) { Database = "db" };

    /// <summary>
    /// Every item scope pins this policy revision, and each calculation gets it in the supplied
    /// policy list.
    /// </summary>
    private static readonly ErpQuotationPolicyRevision LinePolicyId = new("line-price", "1");
    /// <summary>
    /// Prices class 40 through attributes 1, 2 and 3 (Price, Unit, Currency) as unit price times
    /// quantity. Unit and currency must match exactly, availability is on-hand less reservations,
    /// and results round to 2 places with banker's rounding.
    /// </summary>
    private static readonly ErpQuotationPolicy LinePolicy = new(LinePolicyId, "ctx", "r1", 40, 1, 2, 3, ErpQuotationPricing.UnitPriceTimesQuantity,
        ErpQuotationUnitRule.ExactMatch, ErpQuotationCurrencyRule.ExactMatch, ErpQuotationAvailabilityRule.NonnegativeOnHandLessReservations, 2, MidpointRounding.ToEven);

    private static ErpQuotationScope ItemScope(int item) => new("ctx", "r1", "snap-1", 40, item, "warehouse-1", LinePolicyId);

    /// <summary>
    /// Item record with the price as text, in pcs and EUR, matching the line and the stock
    /// evidence.
    /// </summary>
    private static ErpQuotationItemEvidence Item(int id, string price) => new(ItemScope(id),
        Record(id, ("Price", LegacyValue.FromText(price)), ("Unit", LegacyValue.FromText("pcs")), ("Currency", LegacyValue.FromText("EUR"))));

    /// <summary>
    /// Stock evidence in pcs whose source name comes from the quantity kind, with the quantity
    /// given as text.
    /// </summary>
    private static ErpQuotationStockEvidence Stock(int item, ErpQuotationQuantityKind kind, string quantity) =>
        new(ItemScope(item), kind + "-source", "pcs", kind, true, LegacyValue.FromText(quantity));

    /// <summary>
    /// Quotes one line of the given quantity against on-hand and reserved stock for the same item
    /// scope.
    /// </summary>
    private static ErpQuotationCalculationResult Quote(int item, string price, string quantity, string onHand, string reserved) =>
        ErpQuotationCalculation.Calculate(ItemPublication(), ItemScope(item), new ErpQuotationLine(LegacyValue.FromText(quantity), "pcs", "EUR"), [LinePolicy],
            Item(item, price), Stock(item, ErpQuotationQuantityKind.GrossOnHand, onHand), Stock(item, ErpQuotationQuantityKind.Reserved, reserved));

    [Fact] // C-QUOTELINE
    public void QuotationLineRoundsExactSubtotalAndReportsShortage()
    {
        // 12.345 × 3 = 37.035, which rounds to 37.04 at 2 places under ToEven because 3 is odd.
        // Availability is 10 on hand less 8 reserved = 2, so a quantity of 3 is short by 1.
        var quote = Quote(1, "12.345", "3", "10", "8").Quote!;

        Assert.Equal(("37.035", "37.04"), (quote.Price.ExactSubtotal.GetString(), quote.Price.RoundedTotal.GetString()));
        Assert.Equal(("2", "1", false), (quote.Availability.Available.GetString(), quote.Availability.Shortfall.GetString(), quote.Availability.CanFulfil));
    }

    [Fact]
    public void QuotationLineRejectsUnitMismatchAndNonPositiveQuantity()
    {
        // The line asks for kg while the item and stock are in pcs, so exact unit matching fails
        // at /line/unit.
        var line = ErpQuotationCalculation.Calculate(ItemPublication(), ItemScope(1), new ErpQuotationLine(LegacyValue.FromText("1"), "kg", "EUR"), [LinePolicy],
            Item(1, "1.00"), Stock(1, ErpQuotationQuantityKind.GrossOnHand, "5"), Stock(1, ErpQuotationQuantityKind.Reserved, "0"));
        Assert.Equal((ErpQuotationIssue.UnitMismatch, "/line/unit"), (line.Diagnostic!.Issue, line.Diagnostic.Pointer));
        // A quantity of 0 is refused as invalid.
        Assert.Equal(ErpQuotationIssue.InvalidQuantity, Quote(1, "1.00", "0", "5", "0").Diagnostic!.Issue);
    }

    /// <summary>
    /// Line l1 is 12.345 × 3 = 37.035 and l2 is 0.333 × 1 = 0.333, an exact sum of 37.368. The
    /// rounded lines give 37.04 + 0.33 = 37.37. The document policy rounds the exact total to 1
    /// place, giving 37.4, which is 0.03 above the rounded line sum.
    /// </summary>
    [Fact] // C-QUOTEDOC
    public void QuotationDocumentTotalsLinesAndRoundsTheExactTotal()
    {
        var policyId = new ErpQuotationPolicyRevision("doc-total", "1");
        var scope = new ErpQuotationDocumentScope("Q-1", "ctx", "r1", "snap-1", "EUR", policyId);
        ErpQuotationDocumentLineEvidence Line(string id, int item, string price, string quantity) => new(id, scope, ItemScope(item),
            new ErpQuotationLine(LegacyValue.FromText(quantity), "pcs", "EUR"), [LinePolicy], Item(item, price),
            Stock(item, ErpQuotationQuantityKind.GrossOnHand, "100"), Stock(item, ErpQuotationQuantityKind.Reserved, "0"));
        // ExpectedLineCount 2 matches the two lines given; raising it to 3 below leaves evidence
        // missing.
        var document = new ErpQuotationDocumentEvidence(scope, 2, [Line("l1", 1, "12.345", "3"), Line("l2", 2, "0.333", "1")]);

        var result = ErpQuotationDocumentCalculation.Calculate(ItemPublication(), document,
            [new ErpQuotationDocumentPolicy(policyId, "ctx", "r1", "EUR", ErpQuotationDocumentRounding.RoundExactTotal, 1, MidpointRounding.ToEven)]);

        var totals = result.Quote!.Reconciliation;
        Assert.Equal(("37.368", "37.37", "37.4", "0.03"),
            (totals.ExactLineSum.GetString(), totals.RoundedLineSum.GetString(), totals.DocumentAmount.GetString(), totals.DifferenceFromRoundedLineSum.GetString()));
        // Even with the other rounding mode, expecting 3 lines while only 2 are supplied fails
        // with MissingEvidence.
        Assert.Equal(ErpQuotationDocumentIssue.MissingEvidence, ErpQuotationDocumentCalculation.Calculate(ItemPublication(), document with { ExpectedLineCount = 3 },
            [new ErpQuotationDocumentPolicy(policyId, "ctx", "r1", "EUR", ErpQuotationDocumentRounding.SumRoundedLines, 2, null)]).Diagnostic!.Issue);
    }
    // ERP model r1: organization 50; sales order 51 ("Number", "Org" -> 50) with lines 52 ("Order" -> 51,
    // "LineNo", "Qty" integer, "Unit" text); delivery 53 ("Number", "Org" -> 50) with lines 54
    // ("Delivery" -> 53, "LineNo", "Qty", "Unit", "OrderRef" -> 51, "OrderLineRef" -> 52).
    private static SavedFilterPublication ErpPublication() => new("ctx", new PublishedModelRevision("r1",
    [
        new ClassModel(50, "Organization", "r1", [Field("Name", LegacyFieldType.Text, 1)]) { UniqueConstraints = [new("OrgName", [1])] },
        Header(51, "SalesOrder"), Lines(52, "SalesOrderLine", 51), Header(53, "Delivery"),
        Lines(54, "DeliveryLine", 53, Field("OrderRef", LegacyFieldType.Reference, 5), Field("OrderLineRef", LegacyFieldType.Reference, 6)) with
        {
            References = [new ClassReference(1, "Parent", 53), new ClassReference(5, "OrderRef", 51), new ClassReference(6, "OrderLineRef", 52)],
        },
    ])) { Database = "db" };

    /// <summary>
    /// Header class with Number (attribute 1, unique) and Org (attribute 2), which references
    /// organization class 50.
    /// </summary>
    private static ClassModel Header(int id, string name) =>
        new(id, name, "r1", [Field("Number", LegacyFieldType.Text, 1), Field("Org", LegacyFieldType.Reference, 2)])
        {
            References = [new ClassReference(2, "Org", 50)],
            UniqueConstraints = [new("Number", [1])],
        };

    /// <summary>
    /// Line class whose Parent (attribute 1) references the header. LineKey is unique over Parent
    /// and LineNo (attributes 1 and 2), so a line number may repeat across documents but not within
    /// one. Extra fields continue from attribute 5.
    /// </summary>
    private static ClassModel Lines(int id, string name, int header, params ClassField[] extra) =>
        new(id, name, "r1", [Field("Parent", LegacyFieldType.Reference, 1), Field("LineNo", LegacyFieldType.Integer, 2),
            Field("Qty", LegacyFieldType.Integer, 3), Field("Unit", LegacyFieldType.Text, 4), .. extra])
        {
            References = [new ClassReference(1, "Parent", header)],
            UniqueConstraints = [new("LineKey", [1, 2])],
        };

    /// <summary>
    /// The line class is header + 1 (52 for orders, 54 for deliveries), matching ErpPublication.
    /// Lines are ordered by attribute 2, LineNo, ascending.
    /// </summary>
    private static ErpDocumentProfile DocumentProfile(string id, int header) =>
        new(id, "1", header, header + 1, "Number", "LineKey", 50, 2, 1, null, [new ErpDocumentOrder(2, "asc")]);

    /// <summary>
    /// The 9 here matches the Org value 9 given to every header in OpenDocument.
    /// </summary>
    private static ErpDocumentScope DocumentScope(string profile, int header, int record) => new("ctx", "r1", profile, "1", header, record, 9, "snap-1");

    /// <summary>
    /// Opens a reader for one header record with a page size of 2, so three lines take two pages.
    /// </summary>
    private static ErpDocumentReader OpenDocument(string profile, int header, int record, string number) => ErpDocumentReader.Open(
        new ErpDocumentPublication(ErpPublication(), DocumentProfile(profile, header)), DocumentScope(profile, header, record),
        new ErpDocumentHeaderEvidence(DocumentScope(profile, header, record), Record(record, ("Number", LegacyValue.FromText(number)), ("Org", LegacyValue.FromInteger(9)))),
        pageSize: 2).Reader!;

    /// <summary>
    /// Turns named values into a query row whose Id is set to the record id.
    /// </summary>
    private static QueryRow Row(int id, params (string Name, LegacyValue Value)[] values) => new(Record(id, values).Values) { Id = id };

    /// <summary>
    /// Order line row with the given parent, line number and quantity, in pcs.
    /// </summary>
    private static QueryRow OrderLine(int id, int order, long lineNo, long qty) => Row(id, ("Parent", LegacyValue.FromInteger(order)),
        ("LineNo", LegacyValue.FromInteger(lineNo)), ("Qty", LegacyValue.FromInteger(qty)), ("Unit", LegacyValue.FromText("pcs")));

    /// <summary>
    /// Appends the page the reader asks for next. `next` is the continuation cursor (null on the
    /// last page) and `total` is the claimed row count.
    /// </summary>
    private static ErpDocumentReadResult Page(ErpDocumentReader reader, string? next, long total, params QueryRow[] rows) =>
        reader.AppendPage(new ErpDocumentPageEvidence(reader.NextPage, reader.Scope, new QueryPage("q-1", next, rows) { TotalCount = total }));

    /// <summary>
    /// Three lines arrive as two rows with cursor-1, then one row with no cursor. The document is
    /// complete only after the second page.
    /// </summary>
    [Fact] // C-ERPDOC
    public void DocumentReaderAssemblesOrderFromPagedLines()
    {
        var reader = OpenDocument("orders", 51, 1, "SO-1");

        var first = Page(reader, "cursor-1", 3, OrderLine(11, 1, 1, 10), OrderLine(12, 1, 2, 4)).Reader!;
        var done = Page(first, null, 3, OrderLine(13, 1, 3, 1)).Reader!;

        // The first page request filters on attribute "1", the line's Parent reference.
        Assert.Equal("1", reader.NextPage.Request.Where!.Attribute);
        Assert.False(first.IsComplete);
        // Lines keep the order the pages delivered them: 11, 12, 13.
        Assert.Equal([11, 12, 13], done.Document!.Lines.Select(line => line.Id));
        // The assembled document records the pages' query id q-1 as its snapshot revision.
        Assert.Equal("q-1", done.Document.QuerySnapshotRevision);
    }

    [Fact]
    public void DocumentReaderRejectsForeignLineRepeatedKeyAndShortLastPage()
    {
        var reader = OpenDocument("orders", 51, 1, "SO-1");

        // Row index 1, the second row, names parent 2 instead of header 1.
        Assert.Equal(new ErpDocumentDiagnostic(ErpDocumentReadIssue.ParentMismatch, 1), Page(reader, null, 2, OrderLine(11, 1, 1, 10), OrderLine(12, 2, 2, 4)).Diagnostic);
        // Row index 1 repeats LineNo 1 under the same parent, which breaks LineKey.
        Assert.Equal(new ErpDocumentDiagnostic(ErpDocumentReadIssue.DuplicateLineKey, 1), Page(reader, null, 2, OrderLine(11, 1, 1, 10), OrderLine(12, 1, 1, 4)).Diagnostic);
        // The page claims 3 rows but delivers one, with no cursor for the rest.
        Assert.Equal(ErpDocumentReadIssue.MissingContinuation, Page(reader, null, 3, OrderLine(11, 1, 1, 10)).Diagnostic.Issue);
    }

    /// <summary>
    /// Delivery line row that also references sales order 1 and the given order line id.
    /// </summary>
    private static QueryRow DeliveryLine(int id, int delivery, long lineNo, long qty, int orderLine) => Row(id, ("Parent", LegacyValue.FromInteger(delivery)),
        ("LineNo", LegacyValue.FromInteger(lineNo)), ("Qty", LegacyValue.FromInteger(qty)), ("Unit", LegacyValue.FromText("pcs")),
        ("OrderRef", LegacyValue.FromInteger(1)), ("OrderLineRef", LegacyValue.FromInteger(orderLine)));

    [Fact] // C-FULFIL
    public void FulfilmentReportSumsDeliveriesPerOrderLine()
    {
        var order = Page(OpenDocument("orders", 51, 1, "SO-1"), null, 2, OrderLine(11, 1, 1, 10), OrderLine(12, 1, 2, 4)).Reader!;
        var delivery1 = Page(OpenDocument("deliveries", 53, 7, "D-7"), null, 2, DeliveryLine(71, 7, 1, 6, 11), DeliveryLine(72, 7, 2, 5, 12)).Reader!;
        var delivery2 = Page(OpenDocument("deliveries", 53, 8, "D-8"), null, 1, DeliveryLine(81, 8, 1, 3, 11)).Reader!;
        var orderProfile = new ErpFulfilmentDocumentProfile("orders", "1", 51, 52);
        var deliveryRoles = new ErpFulfilmentDocumentRoles(new ErpFulfilmentQuantityRoles(new("deliveries", "1", 53, 54), 3, 4), 5, 6);
        var profile = new ErpFulfilmentProfile(SourcePin, "fulfilment", "1", new ErpFulfilmentQuantityRoles(orderProfile, 3, 4), [deliveryRoles]);
        // Coverage lists deliveries 7 and 8 of class 53 as the deliveries this order's report must
        // account for.
        var coverage = new ErpFulfilmentCoverage(order.Document!.Scope, "fulfilment", "1", [new(53, 7), new(53, 8)]);

        var report = ErpFulfilmentReport.Calculate(profile, order, coverage, [delivery1, delivery2]).Report!;
        // Coverage still lists delivery 8 but only delivery 7's reader is passed, so the
        // calculation returns incomplete evidence.
        var partial = ErpFulfilmentReport.Calculate(profile, order, coverage, [delivery1]);

        Assert.Equal([("9", "1", "0"), ("5", "0", "1")],
            report.Lines.Select(line => (line.Fulfilled.GetString(), line.Remaining.GetString(), line.Excess.GetString())));
        Assert.Equal(ErpFulfilmentIssue.IncompleteEvidence, partial.Diagnostic.Issue);
    }
    /// <summary>
    /// Pin of document doc-1 on order header 1, used as the invoice in the posting, settlement and
    /// transfer tests.
    /// </summary>
    private static readonly ErpPostingDocumentPin InvoicePin = new(DocumentScope("orders", 51, 1), "doc-1", LegacyDatabaseVersion.V12, 1, "1.0");
    /// <summary>
    /// Every posting effect and balance snapshot in these tests uses only this EUR receivable key.
    /// </summary>
    private static readonly ErpPostingBalanceKey Receivable = new("receivable", Currency: "EUR");

    /// <summary>
    /// One posting observation: a completed receipt with a single receivable effect, plus complete
    /// balance snapshots before and after, at the pin's revisions.
    /// </summary>
    private static ErpPostingObservation Posting(ErpPostingReceiptPin pin, ErpPostingReceiptKind kind, string effect, string before, string after, ErpPostingReceiptReference? reverses = null) =>
        new(new ErpPostingReceipt(pin.Receipt, kind, ErpPostingReceiptOutcome.Completed, [new(Receivable, LegacyValue.FromText(effect))], reverses),
            new ErpPostingBalanceSnapshot(pin.Receipt, pin.BeforeRevision, true, [new(Receivable, LegacyValue.FromText(before))]),
            new ErpPostingBalanceSnapshot(pin.Receipt, pin.AfterRevision, true, [new(Receivable, LegacyValue.FromText(after))]));

    /// <summary>
    /// Posting post-1 moves b0 to b1 and reversal rev-1 moves b1 to b2. Balances run 0 -&gt; 100.00
    /// -&gt; 0 with effects +100.00 and -100.00, and the reversal references the posting receipt.
    /// </summary>
    [Fact] // C-POSTING
    public void PostingReconciliationMatchesPostingAndItsReversal()
    {
        var posting = new ErpPostingReceiptPin(new ErpPostingReceiptReference(InvoicePin, "post-1", 1), "b0", "b1");
        var reversal = new ErpPostingReceiptPin(new ErpPostingReceiptReference(InvoicePin, "rev-1", 2), "b1", "b2");
        var publication = new ErpDocumentPublication(ErpPublication(), DocumentProfile("orders", 51));
        var declaration = new ErpPostingDeclaration(InvoicePin, [Receivable]);

        var result = ErpPostingReconciliation.Reconcile(publication, declaration, new ErpPostingSelection(posting, reversal),
            [Posting(posting, ErpPostingReceiptKind.Posting, "100.00", "0", "100.00"), Posting(reversal, ErpPostingReceiptKind.Reversal, "-100.00", "100.00", "0", posting.Receipt)]);
        // Reversing only -90.00 leaves 10.00, so the reversal's effect does not cancel the
        // posting's.
        var partialReversal = ErpPostingReconciliation.Reconcile(publication, declaration, new ErpPostingSelection(posting, reversal),
            [Posting(posting, ErpPostingReceiptKind.Posting, "100.00", "0", "100.00"), Posting(reversal, ErpPostingReceiptKind.Reversal, "-90.00", "100.00", "10.00", posting.Receipt)]);
        // An effect of 100.00 from a balance of 0 should land on 100.00, but the after snapshot
        // shows 99.00.
        var wrongDelta = ErpPostingReconciliation.Reconcile(publication, declaration, new ErpPostingSelection(posting),
            [Posting(posting, ErpPostingReceiptKind.Posting, "100.00", "0", "99.00")]);

        Assert.Null(result.Diagnostic);
        Assert.Equal([ErpPostingReceiptKind.Posting, ErpPostingReceiptKind.Reversal], result.Confirmed.Select(receipt => receipt.Kind));
        Assert.Equal(ErpPostingIssue.ReversalEffectMismatch, partialReversal.Diagnostic!.Issue);
        Assert.Equal(ErpPostingIssue.BalanceMismatch, wrongDelta.Diagnostic!.Issue);
        // The same posting receipt supplied twice is refused as a duplicate.
        Assert.Equal(ErpPostingIssue.DuplicateReceipt, ErpPostingReconciliation.Reconcile(publication, declaration, new ErpPostingSelection(posting),
            [Posting(posting, ErpPostingReceiptKind.Posting, "100.00", "0", "100.00"), Posting(posting, ErpPostingReceiptKind.Posting, "100.00", "0", "100.00")]).Diagnostic!.Issue);
    }
    /// <summary>
    /// The cut sets 100.00 EUR due and two allocations. a1's receipt completed for 30.00 and a2's
    /// rolled back, so 30.00 is applied, 70.00 remains and the status is partial.
    /// </summary>
    [Fact] // C-SETTLE
    public void SettlementStatementShowsPartialPaymentAndIgnoresRolledBackReceipt()
    {
        // The payment pin differs from the invoice only in scope: class 53, record 20.
        var payment = InvoicePin with { Scope = DocumentScope("orders", 53, 20) };
        ErpSettlementReceiptPin Receipt(string id, long order) => new(new ErpPostingReceiptReference(payment, id, order), "rv-" + id);
        ErpSettlementAllocationPin[] allocations = [new("a1", "1", 1, Receipt("rc1", 1)), new("a2", "1", 2, Receipt("rc2", 2))];
        var cut = new ErpSettlementCut(InvoicePin, "cut-1", 5, "EUR", LegacyValue.FromText("100.00"), ErpSettlementCreditPolicy.LeaveExcessUnresolved, true, [.. allocations]);
        ErpSettlementReceiptEvidence Evidence(ErpSettlementAllocationPin allocation, ErpPostingReceiptOutcome outcome, string amount) =>
            new(InvoicePin, "cut-1", 5, allocation.Receipt, outcome, "EUR", [new(allocation, "EUR", LegacyValue.FromText(amount))]);
        var publication = new ErpDocumentPublication(ErpPublication(), DocumentProfile("orders", 51));

        var statement = ErpDocumentSettlement.Read(publication, cut,
            [Evidence(allocations[0], ErpPostingReceiptOutcome.Completed, "30.00"), Evidence(allocations[1], ErpPostingReceiptOutcome.RolledBack, "20.00")]).Statement!;
        // Evidence for a2 is absent, so the statement is Incomplete and states no remaining
        // balance.
        var unconfirmed = ErpDocumentSettlement.Read(publication, cut, [Evidence(allocations[0], ErpPostingReceiptOutcome.Completed, "30.00")]).Statement!;

        Assert.Equal((ErpSettlementStatus.Partial, "30.00", "70.00"), (statement.Status, statement.ConfirmedApplied.GetString(), statement.RemainingBalance!.Value.GetString()));
        Assert.Equal([ErpSettlementAllocationStatus.Applied, ErpSettlementAllocationStatus.NotApplied], statement.Payments.Single().Allocations.Select(item => item.Status));
        Assert.Equal((ErpSettlementStatus.Incomplete, null), (unconfirmed.Status, unconfirmed.RemainingBalance));
        // A receipt in USD against an EUR cut is refused.
        Assert.Equal(ErpSettlementIssue.CurrencyMismatch, ErpDocumentSettlement.Read(publication, cut,
            [Evidence(allocations[0], ErpPostingReceiptOutcome.Completed, "30.00") with { Currency = "USD" }]).Diagnostic!.Issue);
    }
    /// <summary>
    /// Stock of 10 with reservation R1 holding 8 leaves 2 available. d1 wants 5 and gets 2
    /// (partial). d2 releases 3 of R1, making 3 available, and d3 takes those 3. Reserved runs 8
    /// -&gt; 10 -&gt; 7 -&gt; 10, and nothing is left available.
    /// </summary>
    [Fact] // C-RESERVE
    public void ReservationProposalIsShortOfStockThenFullAfterARelease()
    {
        var scope = new ErpReservationScope("ctx", "r1", "snap-1", 40, 1, "warehouse-1");
        ErpReservationDemand Demand(string reference, ErpReservationAction action, string quantity, string? reservation = null) =>
            new(reference, scope, "pcs", action, LegacyValue.FromText(quantity), reservation);
        ErpReservationPlanningResult Propose(ErpReservationAllocation allocation, params ErpReservationDemand[] demands) => ErpReservationPlanner.Propose(ItemPublication(),
            new ErpReservationRequest("req-1", scope, "pcs", new ErpReservationPolicy("reserve", "1", "ctx", "r1", 40, allocation), [.. demands]),
            new ErpReservationStockEvidence(scope, "stock", "pcs", true, LegacyValue.FromText("10")),
            new ErpCurrentReservationEvidence(scope, "reservations", "pcs", true, [new ErpCurrentReservation("R1", scope, "pcs", LegacyValue.FromText("8"))]));

        var plan = Propose(ErpReservationAllocation.AllowPartial, Demand("d1", ErpReservationAction.Reserve, "5"),
            Demand("d2", ErpReservationAction.Release, "3", "R1"), Demand("d3", ErpReservationAction.Reserve, "3")).Plan!;
        // Under FullOnly the same request for 5, with 2 available, is not partly filled; its
        // single decision is InsufficientStock.
        var fullOnly = Propose(ErpReservationAllocation.FullOnly, Demand("d1", ErpReservationAction.Reserve, "5")).Plan!;

        Assert.Equal([("2", ErpReservationReason.PartialAllocation), ("3", ErpReservationReason.FullRelease), ("3", ErpReservationReason.FullAllocation)],
            plan.Decisions.Select(decision => (decision.ProposedQuantity.GetString(), decision.Reason)));
        Assert.Equal(("2", "10", "0"), (plan.AvailableBefore.GetString(), plan.ReservedAfter.GetString(), plan.AvailableAfter.GetString()));
        Assert.Equal(ErpReservationReason.InsufficientStock, fullOnly.Decisions.Single().Reason);
        // Two demands with the same reference d1 but different quantities contradict each other.
        Assert.Equal(ErpReservationIssue.ContradictoryDemand, Propose(ErpReservationAllocation.FullOnly,
            Demand("d1", ErpReservationAction.Reserve, "5"), Demand("d1", ErpReservationAction.Reserve, "4")).Diagnostic!.Issue);
    }
    /// <summary>
    /// The issue leg ships 5 bolts and 3 nuts from warehouse 1, and the receipt leg takes in 3 of
    /// each at warehouse 2. Each leg's snapshots match its own quantities, so both legs reconcile,
    /// yet bolts end 5 - 3 = 2 short.
    /// </summary>
    [Fact] // C-TRANSFER
    public void TransferReconciliationReportsShortReceiptPerLine()
    {
        ErpTransferRecord source = new(50, 1), destination = new(50, 2);
        ErpTransferItem bolts = new(new(53, 100), "pcs"), nuts = new(new(53, 101), "pcs");
        var issuePin = new ErpPostingReceiptPin(new ErpPostingReceiptReference(InvoicePin, "issue-1", 1), "s0", "s1");
        var receiptPin = new ErpPostingReceiptPin(new ErpPostingReceiptReference(InvoicePin, "receipt-1", 2), "s1", "s2");
        var movement = new ErpTransferMovement(InvoicePin, source, destination, [new(1, bolts), new(2, nuts)], issuePin, receiptPin);
        // Snapshot of both items at one warehouse, for one receipt at a given stock revision.
        ErpTransferStockSnapshot Snapshot(ErpPostingReceiptPin pin, string revision, ErpTransferRecord warehouse, string boltsOnHand, string nutsOnHand) =>
            new(pin.Receipt, revision, true, [new(new(warehouse, bolts), LegacyValue.FromText(boltsOnHand)), new(new(warehouse, nuts), LegacyValue.FromText(nutsOnHand))]);
        ErpTransferLegEvidence Leg(ErpPostingReceiptPin pin, ErpTransferDirection direction, ErpTransferRecord warehouse, string sentBolts, string sentNuts,
            ErpTransferStockSnapshot before, ErpTransferStockSnapshot after) =>
            new(new ErpTransferReceipt(pin.Receipt, InvoicePin, direction, ErpPostingReceiptOutcome.Completed,
                [new(1, new(warehouse, bolts), LegacyValue.FromText(sentBolts)), new(2, new(warehouse, nuts), LegacyValue.FromText(sentNuts))]), before, after);
        var publication = new ErpDocumentPublication(ErpPublication(), DocumentProfile("orders", 51));
        // The source goes from 10 bolts and 3 nuts to 5 and 0, exactly the issued 5 and 3.
        var issue = Leg(issuePin, ErpTransferDirection.Issue, source, "5", "3", Snapshot(issuePin, "s0", source, "10", "3"), Snapshot(issuePin, "s1", source, "5", "0"));

        var report = ErpTransferReconciliation.Reconcile(publication, movement, issue,
            Leg(receiptPin, ErpTransferDirection.Receive, destination, "3", "3", Snapshot(receiptPin, "s1", destination, "0", "0"), Snapshot(receiptPin, "s2", destination, "3", "3"))).Report!;
        // Receiving all 5 bolts and 3 nuts leaves nothing outstanding, so the movement balances.
        var balanced = ErpTransferReconciliation.Reconcile(publication, movement, issue,
            Leg(receiptPin, ErpTransferDirection.Receive, destination, "5", "3", Snapshot(receiptPin, "s1", destination, "0", "0"), Snapshot(receiptPin, "s2", destination, "5", "3"))).Report!;
        // The receipt claims 3 bolts, but destination stock only rises from 0 to 2, so the
        // snapshots do not account for the receipt.
        var unexplained = ErpTransferReconciliation.Reconcile(publication, movement, issue,
            Leg(receiptPin, ErpTransferDirection.Receive, destination, "3", "3", Snapshot(receiptPin, "s1", destination, "0", "0"), Snapshot(receiptPin, "s2", destination, "2", "3")));

        Assert.Equal((ErpTransferLegStatus.Reconciled, ErpTransferLegStatus.Reconciled, false), (report.IssueStatus, report.ReceiptStatus, report.IsBalanced));
        Assert.Equal([(ErpTransferLineStatus.ShortReceipt, "2"), (ErpTransferLineStatus.Balanced, "0")],
            report.Lines.Select(line => (line.Status, line.Remaining!.Value.GetString())));
        Assert.Equal(ErpTransferIssue.BalanceMismatch, unexplained.Diagnostic!.Issue);
        Assert.True(balanced.IsBalanced);
    }
    /// <summary>
    /// The checkpoint starts at p0. b1 (p0-&gt;p1) is new, and sending b1 again at once is an exact
    /// duplicate. b2 (p1-&gt;p2) is new, b1 sent after b2 is a replay, and b9 starting at p5 is out
    /// of order.
    /// </summary>
    [Fact] // C-BATCH
    public void BatchCheckpointShowsABatchAppliedTwiceAsAReplay()
    {
        var history = ExchangeMappingHistory.Open("m1", Publication("r1"), Publication("r2"), Mapping()).History!;
        var scope = new ExchangeBatchScope("node-1", "orders", "1", SourcePin, DestinationPin, "m1", null);
        var checkpoint = ExchangeBatchCheckpoint.Open(scope, "p0", history).Checkpoint!;
        ExchangeBatchItem item = new("SO-7", new ExchangeBatchSource(SourcePin, "rev-1", "cause-1"));
        ExchangeBatchIdentity Batch(string id, string from, string to) => new(scope, id, from, to);
        // Every batch carries the single SO-7 item and an observation marking it transferred, with
        // an ack named after the batch.
        ExchangeCheckpointResult Apply(ExchangeBatchCheckpoint at, ExchangeBatchIdentity batch) => at.Apply(new ExchangeSuppliedBatch(batch, true, [item]),
            new ExchangeBatchObservation(batch, [new ExchangeItemObservation(item, ExchangeTransferOutcome.Transferred, "ack-" + batch.BatchId)], []));

        var first = Apply(checkpoint, Batch("b1", "p0", "p1"));
        // Both calls apply from first.Next. Apply returns new instances, so first.Next stays at p1
        // for the later calls.
        var again = Apply(first.Next, Batch("b1", "p0", "p1"));
        var second = Apply(first.Next, Batch("b2", "p1", "p2"));
        var replay = Apply(second.Next, Batch("b1", "p0", "p1"));
        var gap = Apply(second.Next, Batch("b9", "p5", "p6"));

        Assert.Equal([ExchangeBatchDisposition.New, ExchangeBatchDisposition.ExactDuplicate, ExchangeBatchDisposition.New, ExchangeBatchDisposition.Replay, ExchangeBatchDisposition.OutOfOrder],
            new[] { first, again, second, replay, gap }.Select(result => result.Disposition));
        Assert.Equal("p2", second.Next.Position);
        // The replay returns the very receipt recorded when b1 was first applied.
        Assert.Same(first.Receipt, replay.Receipt);
    }

    /// <summary>
    /// A batch applied without an observation is left interrupted. The checkpoint stays at p0,
    /// refuses a further batch, and can still compare the interrupted batch against source and
    /// destination snapshots.
    /// </summary>
    [Fact]
    public void InterruptedBatchHoldsPositionAndIsReconciledAgainstSnapshots()
    {
        var history = ExchangeMappingHistory.Open("m1", Publication("r1"), Publication("r2"), Mapping()).History!;
        var scope = new ExchangeBatchScope("node-1", "orders", "1", SourcePin, DestinationPin, "m1", null);
        var batch = new ExchangeBatchIdentity(scope, "b1", "p0", "p1");
        var interrupted = ExchangeBatchCheckpoint.Open(scope, "p0", history).Checkpoint!
            .Apply(new ExchangeSuppliedBatch(batch, true, [new("SO-7", new ExchangeBatchSource(SourcePin, "rev-1", "cause-1"))])).Next;

        // b2 starts at p0, the held position, yet it is refused because b1 is still pending.
        var next = interrupted.Apply(new ExchangeSuppliedBatch(new ExchangeBatchIdentity(scope, "b2", "p0", "p2"), true, []));
        // The source snapshot has SO-7 and the destination is empty, so the comparison counts one
        // missing document.
        var reconciled = interrupted.ReconcileInterrupted(batch, Publication("r1"), Publication("r2"),
            Snapshot(SourcePin, Order(SourcePin, 7, "SO-7", ("A", 2))), Snapshot(DestinationPin));

        Assert.Equal(("p0", "INTERRUPTED_BATCH_PENDING"), (interrupted.Position, next.Diagnostic!.Code));
        Assert.Equal(1, reconciled.Comparison.Report!.Summary.MissingDocuments);
    }
    /// <summary>
    /// Support declares create and update. Asking only for create is ready, adding delete makes the
    /// profile unsupported, and emptying DocumentLines is refused with its own code.
    /// </summary>
    [Fact] // C-PROFILE
    public void ProfileReviewIsReadyWhenSupportCoversCapabilitiesAndDocumentLines()
    {
        var history = ExchangeMappingHistory.Open("m1", Publication("r1"), Publication("r2"), Mapping()).History!;
        var pin = new ExchangeProfilePin(new ExchangeBatchScope("node-1", "orders", "1", SourcePin, DestinationPin, "m1", null),
            ExchangeProfileKind.Export, ExchangeProfileSide.Destination, "erp", "8.3", "trade", "11.5", "enterprise-data", "1.10");
        var support = new ExchangeProfileSupport(pin, [10], [new(10, new(11, 3))], ["create", "update"], "format-doc", "licence-doc", true);

        var ready = ExchangeProfileReview.Review(pin, ["create"], support, history);
        var missingCapability = ExchangeProfileReview.Review(pin, ["create", "delete"], support, history);
        var missingLines = ExchangeProfileReview.Review(pin, ["create"], support with { DocumentLines = [] }, history);

        Assert.Equal((ExchangeProfileReviewStatus.ReadyForReview, null), (ready.Status, ready.Diagnostic));
        Assert.Equal((ExchangeProfileReviewStatus.Unsupported, "CAPABILITY_NOT_SUPPORTED"), (missingCapability.Status, missingCapability.Diagnostic!.Code));
        Assert.Equal("DOCUMENT_LINE_NOT_SUPPORTED", missingLines.Diagnostic!.Code);
    }
}
