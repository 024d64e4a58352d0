/*
 * Exercises the legacy API contract types against one small published model. Helpers build the
 * Order and Customer classes, a publication pinning both to a model revision, a two-term condition
 * and a saved-filter catalog. Each test feeds these into one contract and checks its result or its
 * diagnostic. The helpers build new objects on every call, so a test that replaces filters in a
 * catalog leaves the other tests untouched; the static readonly fields are only read. A
 * publication built with another revision string is how the tests provoke model mismatch
 * diagnostics.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>
/// Filters, queries and records: saved filters, their catalog, checkpoint and transfer, named
/// queries, record mutation, deletion and relation reviews, job receipts, adapter payloads, query
/// validation and analytical queries. Every test runs on a two-class model built here: Order (10)
/// with Title, Amount, Customer (a nullable reference to Customer 20) and Qty.
/// </summary>
public sealed class FiltersTests
{
    /// <summary>
    /// Exchange pin for context ctx on model m1, matching the default Publication(); the mutation
    /// and relation fixtures below are scoped by it.
    /// </summary>
    private static readonly ExchangePublicationPin Pin = new("ctx", "m1");

    /// <summary>
    /// Builds Order (class 10) afresh on each call. qtyType changes the Qty field's type while its
    /// attribute id stays 4, which is how tests simulate a field type change in the published
    /// model. Conditions refer to fields by these attribute ids as strings, e.g. "4" for Qty.
    /// </summary>
    private static ClassModel Order(LegacyFieldType qtyType = LegacyFieldType.Integer) =>
        new(10, "Order", "m1",
        [
            new("Title", LegacyFieldType.Text, false) { AttributeId = 1 },
            new("Amount", LegacyFieldType.Decimal, true) { AttributeId = 2 },
            new("Customer", LegacyFieldType.Reference, true) { AttributeId = 3 },
            new("Qty", qtyType, false) { AttributeId = 4 },
        ])
        {
            // Attribute 3 (Customer) is a forward reference to class 20; Customer's
            // ReverseReferences entry (3, 10) mirrors it.
            References = [new(3, "Customer", 20)],
            ReverseReferences = [],
        };

    /// <summary>
    /// Customer never varies between tests, so one static instance serves them all.
    /// </summary>
    private static readonly ClassModel Customer = new(20, "Customer", "m1",
        [new("Name", LegacyFieldType.Text, false) { AttributeId = 1 }])
    {
        References = [],
        ReverseReferences = [new(3, 10)],
    };

    /// <summary>
    /// Stamps the given revision onto both classes with a with-expression, so Publication("m2")
    /// yields a model whose classes all report m2. Passing order swaps in an Order variant, e.g.
    /// Order(LegacyFieldType.Decimal) to change Qty's type.
    /// </summary>
    private static SavedFilterPublication Publication(string revision = "m1", ClassModel? order = null) =>
        new("ctx", new PublishedModelRevision(revision,
            [(order ?? Order()) with { ModelRevision = revision }, Customer with { ModelRevision = revision }]));

    // Title starts with "Ac" and Qty >= 5.
    private static QueryCondition Condition() => new("and")
    {
        Terms = [new QueryCondition("startsWith", "1", "Ac"), QueryCondition.Compare("gte", "4", 5)],
    };

    /// <summary>
    /// Revision r1 of filter big-orders in context ctx on model m1; later tests replace it with r2
    /// and check that r1 can still be found.
    /// </summary>
    private static readonly SavedFilterRevision FilterR1 = new("ctx", "m1", "big-orders", "r1");

    /// <summary>
    /// Loads a catalog holding only FilterR1 over Condition() for class 10. A new catalog per call
    /// keeps one test's Replace from leaking into another test.
    /// </summary>
    private static SavedFilterCatalog Catalog() =>
        SavedFilterCatalog.Load(Publication(), [new PublishedSavedFilter(FilterR1, 10, Condition())]).Catalog;

    /// <summary>
    /// Turns name/value pairs into a record's field map; ToDictionary throws on a repeated name, so
    /// callers pass each field once.
    /// </summary>
    private static Dictionary<string, LegacyValue> Values(params (string Name, LegacyValue Value)[] values) =>
        values.ToDictionary(value => value.Name, value => value.Value);

    // C-FILTER
    [Fact]
    public void SavedFilter_capture_validates_and_yields_a_reusable_condition()
    {
        // Captures against the same publication that the filter is validated with, so every
        // referenced attribute exists with its captured type.
        var capture = SavedFilter.Capture(Publication(), 10, Condition());

        var validation = capture.Filter.Validate(Publication());

        Assert.True(validation.CanReuse);
        // Each leaf term yields one validated expression, addressed by a pointer into the
        // condition tree; the and node itself does not appear in the list.
        Assert.Equal(["/terms/0", "/terms/1"], validation.Expressions.Select(expression => expression.Path));
        Assert.Equal("and", validation.GetReusableCondition().Op);
    }

    [Fact]
    public void SavedFilter_stops_reuse_when_a_field_type_changed_or_the_tree_is_too_deep_for_a_reverse_link()
    {
        var filter = SavedFilter.Capture(Publication(), 10, Condition()).Filter;

        // Qty was captured as Integer and is now validated against a model where it is Decimal;
        // expression 1, the gte on Qty, carries FieldTypeChanged and blocks reuse.
        var validation = filter.Validate(Publication(order: Order(LegacyFieldType.Decimal)));

        Assert.False(validation.CanReuse);
        Assert.Equal(SavedFilterIssue.FieldTypeChanged, validation.Expressions[1].Issue);
        // A reverse link starts the tree one level down and reserves two nodes: 15 nodes fit
        // without one, not with one.
        var wide = new QueryCondition("or")
        {
            Terms = [.. Enumerable.Range(0, 14).Select(_ => new QueryCondition("isNull", "2"))],
        };
        // The or root plus 14 isNull leaves on Amount make the 15 nodes; without a reverse link
        // the capture yields a filter.
        Assert.NotNull(SavedFilter.Capture(Publication(), 10, wide).Filter);
        // The same tree is captured as a template with hasReverseLink set and an empty parameter
        // type map. The index is built from the current model with no extra evidence, and the !
        // assumes IndexModel returns one for this model.
        var template = SavedFilter.CaptureTemplate(Publication(), 10, wide,
            new Dictionary<string, LegacyFieldType>(), hasReverseLink: true,
            PublishedModelCompatibilityAnalyzer.IndexModel(Publication().Model, PublishedModelEvidenceSource.CurrentModel, [])!);
        // The nodes reserved for the reverse link push the tree past the limit, so the template is
        // blocked as an invalid condition.
        Assert.Equal(SavedFilterIssue.InvalidCondition, template.Validation.BlockingIssue);
    }

    // C-FILTERCAT
    [Fact]
    public void SavedFilterCatalog_replaces_the_current_revision_and_refuses_a_stale_one()
    {
        var catalog = Catalog();
        // Replaces Condition() with a single Qty >= 50 comparison.
        var narrower = QueryCondition.Compare("gte", "4", 50);

        // Replace names the revision it expects to be current (r1) and the id of the new one; the
        // first call succeeds and makes r2 current in this catalog.
        var replaced = catalog.Replace(Publication(), FilterR1, "r2", narrower);
        // The same expected revision r1 now fails because r2 is current, so a writer holding an
        // old revision is refused.
        var stale = catalog.Replace(Publication(), FilterR1, "r3", narrower);

        Assert.Null(replaced.Diagnostic);
        Assert.Equal("r2", catalog.FindCurrent("big-orders")!.Revision.FilterRevision);
        // The replaced revision can still be found by its full revision after replacement.
        Assert.NotNull(catalog.Find(FilterR1));
        // FindForReuse looks up a stored revision and validates it against a publication, as
        // Validate does for a captured filter.
        Assert.True(catalog.FindForReuse(Publication(), replaced.Definition.Revision).Validation.CanReuse);
        Assert.Equal(SavedFilterCatalogIssue.StaleFilterRevision, stale.Diagnostic.Issue);
    }

    // C-FILTERCKP
    [Fact]
    public void SavedFilterCatalog_checkpoint_captured_and_restored_keeps_every_revision()
    {
        var catalog = Catalog();
        // Replacing before the capture makes the checkpoint hold two revisions of one filter plus
        // which one is current.
        catalog.Replace(Publication(), FilterR1, "r2", QueryCondition.Compare("gte", "4", 50));
        var bytes = catalog.CaptureCheckpoint().Bytes;

        // Restore takes a publication, so the checkpoint's contents are checked against a model
        // revision.
        var restore = SavedFilterCatalog.RestoreCheckpoint(Publication(), bytes);

        Assert.Null(restore.Diagnostic);
        Assert.NotNull(restore.Catalog!.Find(FilterR1));
        Assert.Equal("r2", restore.Catalog.FindCurrent("big-orders")!.Revision.FilterRevision);
        // Recapturing the restored catalog gives the same bytes, so the encoding round-trips every
        // revision and is deterministic.
        Assert.Equal(bytes, restore.Catalog.CaptureCheckpoint().Bytes);
    }

    [Fact]
    public void SavedFilterCatalog_restore_refuses_damaged_bytes_and_another_model_revision()
    {
        var bytes = Catalog().CaptureCheckpoint().Bytes;
        // The clone keeps the intact bytes for the other cases. Flipping the low bit of the
        // second-to-last byte keeps the length unchanged, so the test expects the digest check to
        // catch it.
        var damaged = (byte[])bytes.Clone();
        damaged[^2] ^= 1;

        // A 20-byte prefix is reported as InvalidLength, not as a digest mismatch.
        Assert.Equal(SavedFilterCheckpointIssue.InvalidLength,
            SavedFilterCatalog.RestoreCheckpoint(Publication(), bytes[..20]).Diagnostic.Issue);
        Assert.Equal(SavedFilterCheckpointIssue.DigestMismatch,
            SavedFilterCatalog.RestoreCheckpoint(Publication(), damaged).Diagnostic.Issue);
        // Intact bytes restored under an m2 publication fail, with a pointer naming the model
        // revision.
        var moved = SavedFilterCatalog.RestoreCheckpoint(Publication("m2"), bytes).Diagnostic;
        Assert.Equal((SavedFilterCheckpointIssue.InvalidPublication, "/modelRevision"), (moved.Issue, moved.Pointer));
    }

    // C-FILTERXFER
    [Fact]
    public void SavedFilterTransfer_exports_and_imports_a_filter_on_the_same_model_revision()
    {
        // Export serializes one published filter to JSON. Import reads it back and requires the
        // same model revision.
        var export = SavedFilterTransfer.Export(Publication(), new PublishedSavedFilter(FilterR1, 10, Condition()));

        var import = SavedFilterTransfer.Import(Publication(), export.Json);
        // The same JSON under an m2 publication is refused with ModelRevisionMismatch.
        var elsewhere = SavedFilterTransfer.Import(Publication("m2"), export.Json);

        Assert.Equal(FilterR1, import.Revision);
        Assert.Equal(10, import.Filter!.ClassId);
        Assert.Equal(SavedFilterTransferIssue.ModelRevisionMismatch, elsewhere.Diagnostic.Issue);
    }

    /// <summary>
    /// Named query big-orders on class 10 over model m1 selects Title and Qty, two rows per page,
    /// where Qty &gt;= an operand. The condition has no literal until the parameter minQty, of
    /// qtyType, is bound into it. The result columns mirror the selected fields.
    /// </summary>
    private static NamedQueryDefinition BigOrders(int version = 1, LegacyFieldType qtyType = LegacyFieldType.Integer) => new(
        "big-orders", version, "m1", 10,
        new QueryRequest(PageSize: 2) { Fields = ["Title", "Qty"], Where = new QueryCondition("gte", "4") },
        [new NamedQueryParameter("minQty", qtyType, [""])],
        [new("Title", LegacyFieldType.Text, false), new("Qty", qtyType, false)]);

    /// <summary>
    /// One result row with Title and Qty; the result checks the Qty value's type.
    /// </summary>
    private static QueryRow Row(string title, LegacyValue qty) =>
        new(Values(("Title", LegacyValue.FromText(title)), ("Qty", qty)));

    // C-NAMEDQ
    [Fact]
    public void NamedQuery_binds_an_argument_and_pages_to_completion()
    {
        var catalog = NamedQueryCatalog.Load(Publication(), [BigOrders()]).Catalog;
        // PublishRevision is given the current version (1) and adds version 2; binding version 2
        // explicitly uses the newly published definition.
        var published = catalog.PublishRevision(Publication(), 1, BigOrders(2)).Catalog;
        var binding = published.Bind("big-orders", 2, Publication(),
            [new NamedQueryArgument("minQty", LegacyFieldType.Integer, LegacyValue.FromInteger(5))]);

        // Binding writes the argument into the Where literal, so the bound query holds 5 as a JSON
        // number.
        Assert.Equal(5, binding.GetQuery().Where!.Literal!.Value.GetInt64());
        // StartResult plans the first page. Each AppendPage takes the page request it answers and
        // returns a result whose NextPage carries the cursor the page returned.
        var result = binding.StartResult();
        var first = result.AppendPage(result.NextPage!,
            new QueryPage("snap", "c1", [Row("A", LegacyValue.FromInteger(7)), Row("B", LegacyValue.FromInteger(9))])).Result!;
        Assert.Equal("c1", first.NextPage!.Request.Cursor);
        // A null cursor ends paging: three rows over two pages, and the result is complete.
        var last = first.AppendPage(first.NextPage, new QueryPage("snap", null, [Row("C", LegacyValue.FromInteger(5))])).Result!;
        Assert.True(last.IsComplete);
        Assert.Equal(3, last.Rows.Count);
    }

    [Fact]
    public void NamedQuery_binds_a_decimal_range_argument_into_its_first_page()
    {
        // Qty is Decimal in both the model and the named query, so the argument's declared type
        // matches.
        var publication = Publication(order: Order(LegacyFieldType.Decimal));
        var catalog = NamedQueryCatalog.Load(publication, [BigOrders(qtyType: LegacyFieldType.Decimal)]).Catalog;
        var binding = catalog.Bind("big-orders", 1, publication,
            [new NamedQueryArgument("minQty", LegacyFieldType.Decimal, LegacyValue.FromDecimal(2.5m))]);

        // The decimal argument is carried as the string "2.5" in the literal, not as a JSON number
        // as in the integer case.
        Assert.Equal("2.5", binding.PlanFirstPage().Request.Where!.Literal!.Value.GetString());
    }

    [Fact]
    public void NamedQuery_refuses_an_argument_or_a_returned_value_of_another_type()
    {
        var catalog = NamedQueryCatalog.Load(Publication(), [BigOrders()]).Catalog;

        // The argument is declared Integer but holds text, so Bind refuses it with InvalidOperand.
        var text = catalog.Bind("big-orders", 1, Publication(),
            [new NamedQueryArgument("minQty", LegacyFieldType.Integer, LegacyValue.FromText("5"))]);
        // This query binds correctly, but its page returns text in the Integer column Qty; the
        // diagnostic locates that value by collection, row index 0 and column name.
        var result = catalog.Bind("big-orders", 1, Publication(),
            [new NamedQueryArgument("minQty", LegacyFieldType.Integer, LegacyValue.FromInteger(5))]).StartResult();
        var append = result.AppendPage(result.NextPage!,
            new QueryPage("snap", null, [Row("A", LegacyValue.FromText("seven"))]));

        Assert.Equal(NamedQueryIssue.InvalidOperand, text.Diagnostic.Issue);
        Assert.Equal(new NamedQueryResultDiagnostic(NamedQueryPageIssue.IncompatibleResult, "Values", 0, "Qty"),
            append.Diagnostic);
    }

    /// <summary>
    /// Mutation scope for class 10 on database V12. The declaration, intent, observation and reads
    /// all share this one instance, so their scopes agree.
    /// </summary>
    private static readonly RecordMutationScope MutationScope = new(Pin, 10, LegacyDatabaseVersion.V12, "1.0", 1);

    /// <summary>
    /// Declaration d1 allows Patch with read-write capability.
    /// </summary>
    private static readonly RecordMutationDeclaration MutationDeclaration = new(MutationScope, "d1",
        [new RecordMutationOperation(RecordMutationKind.Patch, LegacyCapabilityStatus.ReadWrite, [])]);

    /// <summary>
    /// Intent to set attribute 4 (Qty) of class 10 to 8 on record 7, only while the record is at
    /// revision rev-1.
    /// </summary>
    private static readonly RecordMutationIntent QtyPatch = new(MutationScope, "d1", RecordMutationKind.Patch,
        [new RecordMutationInput(new(10, 4), LegacyValue.FromInteger(8))],
        new RecordMutationTarget(7), new RecordMutationPrecondition(RecordMutationMatch.ExactRevision, "rev-1"));

    // C-MUTATE
    [Fact]
    public void RecordMutation_reviews_a_patch_and_compares_a_stale_one_field_by_field()
    {
        // Observes record 7 at rev-1, matching the intent's precondition.
        var observed = new RecordMutationObservation(MutationScope, new RecordMutationTarget(7),
            new RecordMutationPrecondition(RecordMutationMatch.ExactRevision, "rev-1"));

        var plan = RecordMutationReview.Evaluate(Publication(), MutationDeclaration, QtyPatch, observed).Plan;
        // The same observation at rev-2 no longer meets the precondition and gives StaleRecord.
        var stale = RecordMutationReview.Evaluate(Publication(), MutationDeclaration, QtyPatch,
            observed with { State = new(RecordMutationMatch.ExactRevision, "rev-2") }).Diagnostic;
        // Compares the read the patch was based on (Qty 5 at rev-1) with the current read (Qty 9
        // at rev-2). The patch sets Qty to 8 while the record moved to 9, and the review marks
        // that field Diverged.
        var conflict = RecordMutationReview.CompareStalePatch(Publication(), MutationDeclaration, QtyPatch,
            new RecordMutationRead(MutationScope, "rev-1", new LegacyRecord(7, Values(("Qty", LegacyValue.FromInteger(5))))),
            new RecordMutationRead(MutationScope, "rev-2", new LegacyRecord(7, Values(("Qty", LegacyValue.FromInteger(9))))));

        Assert.Equal("Qty", Assert.Single(plan.Fields).Name);
        Assert.Equal(RecordMutationIssue.StaleRecord, stale.Issue);
        Assert.Equal(RecordMutationFieldState.Diverged, Assert.Single(conflict.Review!.Fields).State);
        // RetainFields keeps a subset of the reviewed fields: Qty (10, 4) is kept, while Amount
        // (10, 2), which the review never held, is refused as an invalid selection.
        Assert.Single(conflict.Review.RetainFields([new(10, 4)]).Review!.Fields);
        Assert.Equal(RecordMutationIssue.InvalidFieldSelection,
            conflict.Review.RetainFields([new(10, 2)]).Diagnostic.Issue);
    }

    private static readonly RelationChangeScope RelationScope = new(Pin, LegacyDatabaseVersion.V12, "1.0", 1);
    /// <summary>
    /// Order's attribute 3 pointing at class 20, that is, the Order-to-Customer link.
    /// </summary>
    private static readonly RelationChangeLink OrderCustomer = new(new(10, 3), 20);
    private static RelationChangeRecord OrderRecord(int id) => new(Pin, 10, id);
    /// <summary>
    /// Customer record 1, the anchor of the deletion and reverse relation tests.
    /// </summary>
    private static readonly RelationChangeRecord Customer1 = new(Pin, 20, 1);

    // C-DELETE
    [Fact]
    public void RecordDeletion_reports_a_restricting_reference_as_a_blocker()
    {
        var pin = new RecordDeletionSnapshotPin(RelationScope, "snap-1");
        // The snapshot declares Restrict on the link and observes orders 8 and 7 referencing
        // Customer1.
        var snapshot = new RecordDeletionSnapshot(pin,
            [new RelationChangeDeclaration(RelationScope, OrderCustomer, "d1", RelationDeletePolicy.Restrict)],
            [new RecordDeletionObservation(pin, Customer1, OrderCustomer, "d1", [OrderRecord(8), OrderRecord(7)], true)]);

        var report = RecordDeletionImpact.Evaluate(Publication(), pin, Customer1, snapshot);
        // The same snapshot under a pin that expects snap-2 gives a single StaleSnapshot
        // diagnostic.
        var stale = RecordDeletionImpact.Evaluate(Publication(), pin with { SnapshotRevision = "snap-2" }, Customer1, snapshot);

        Assert.True(report.IsDeterminate);
        // Blockers are ordered by record id, 7 then 8, although they were observed as 8, 7.
        Assert.Equal([7, 8], report.Blockers.Select(blocker => blocker.Reference.Source.RecordId));
        Assert.All(report.Blockers, blocker => Assert.Equal(RecordDeletionBlockReason.Restrict, blocker.Reason));
        Assert.Equal(RecordDeletionIssue.StaleSnapshot, Assert.Single(stale.Diagnostics).Issue);
    }

    /// <summary>
    /// Builds a selection, the current set s1, an intent and a matching observation around the link
    /// with Unlink policy, then evaluates them. In the tests below, Forward anchors on an order and
    /// Reverse anchors on the customer.
    /// </summary>
    private static RelationChangeReviewResult ChangeRelation(
        RelationChangeDirection direction, RelationChangeRecord anchor, RelationChangeRecord[] current, RelationChangeRecord[] desired)
    {
        var selection = new RelationChangeSelection(RelationScope, OrderCustomer, direction, anchor);
        var set = new RelationChangeSet("s1", [.. current]);
        return RelationChangeReview.Evaluate(Publication(),
            new RelationChangeDeclaration(RelationScope, OrderCustomer, "d1", RelationDeletePolicy.Unlink),
            new RelationChangeIntent(selection, "d1", set, [.. desired]),
            new RelationChangeObservation(selection, set, true));
    }

    // C-RELATION
    [Fact]
    public void RelationChange_counts_appends_and_unlinks_of_the_orders_of_a_customer()
    {
        // Current {7, 8} against desired {8, 9, 10}: orders 9 and 10 are appended and 7 is
        // unlinked, so the preview shows 2 appends and 1 unlink.
        var result = ChangeRelation(RelationChangeDirection.Reverse, Customer1,
            [OrderRecord(7), OrderRecord(8)], [OrderRecord(8), OrderRecord(9), OrderRecord(10)]);

        Assert.Equal(new RelationChangePreview(2, 1), result.Preview);
    }

    [Fact]
    public void RelationChange_forward_reference_holds_at_most_one_target()
    {
        // Forward from order 7, the Customer reference holds one target, so asking for two
        // customers exceeds cardinality at the desired-targets pointer.
        var result = ChangeRelation(RelationChangeDirection.Forward, OrderRecord(7),
            [Customer1], [Customer1, new(Pin, 20, 2)]);

        Assert.Equal(new RelationChangeDiagnostic(RelationChangeIssue.CardinalityExceeded, "/intent/desiredTargets"),
            result.Diagnostic);
    }

    /// <summary>
    /// Base time for the job changes; each change is stamped the given number of minutes after it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A fixed job id, so every JobChange addresses the same job.
    /// </summary>
    private static readonly Guid JobId = Guid.Parse("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// Applies one change at the given revision, with a key built from that revision ("k0", "k1",
    /// ...).
    /// </summary>
    private static JobChangeResult Apply(JobReceiptLifecycle job, long revision, JobAction action, int minute) =>
        job.Apply(new JobChange(JobId, revision, "k" + revision, action), T0.AddMinutes(minute));

    // C-JOBS
    [Fact]
    public void JobReceipt_runs_to_succeeded_with_errors_and_restores_from_its_journal()
    {
        // The same 8 is passed again to Restore; changes are applied at revisions 0 to 3 in order.
        var job = new JobReceiptLifecycle(JobId, 8);
        Apply(job, 0, new JobAction.Enqueue(new JobInput("orders", "r1", new string('a', 64), 3)), 0);
        Apply(job, 1, new JobAction.Start(JobCheckpoint.Initial, T0.AddHours(1)), 1);
        // One batch runs from the initial checkpoint to position 3 and records one row error;
        // Finish then leaves the job SucceededWithErrors.
        Apply(job, 2, new JobAction.Advance(2, new JobBatchOutcome(Guid.NewGuid(), JobCheckpoint.Initial,
            new JobCheckpoint(3, "end"), 2, [new JobRowError(2, "INVALID_VALUE", "/qty")])), 2);
        var finish = Apply(job, 3, new JobAction.Finish(2, new JobCheckpoint(3, "end")), 3);

        // Capture yields the journal head and entries; Restore replays them, and Read must equal
        // the last receipt.
        var journal = job.Capture();
        var restored = JobReceiptLifecycle.Restore(journal.Head, journal.Entries, 8).Read();

        Assert.Equal(JobState.SucceededWithErrors, finish.Receipt!.State);
        Assert.Equal(finish.Receipt, restored);
        // A cancel after finishing comes back as an InvalidTransition status instead of being
        // thrown.
        Assert.Equal(JobChangeStatus.InvalidTransition, Apply(job, 4, new JobAction.Cancel(), 4).Status);
        // A head whose digest no longer matches the entries makes Restore throw ArgumentException.
        Assert.Throws<ArgumentException>(() => JobReceiptLifecycle.Restore(
            journal.Head with { Sha256 = new string('0', 64) }, journal.Entries, 8));
    }

    // C-ADAPTER
    [Fact]
    public void NativeReadPayload_reads_a_class_with_a_default_value_and_an_extension()
    {
        // One Qty field with a default of 1, plus a layout extension attached to attribute 4.
        const string json = """
            {"id":10,"name":"Order","modelRevision":"m1","fields":[
              {"name":"Qty","type":"integer","nullable":false,"attributeId":4,"defaultValue":1}],
             "extensions":[{"kind":"layout","version":1,"payload":"AQID","attributeId":4}]}
            """;

        var model = NativeReadPayload.ReadClass(JsonDocument.Parse(json).RootElement, 10);

        Assert.Equal(1, model.Fields[0].DefaultValue!.Value.GetInteger());
        Assert.Equal("layout", Assert.Single(model.Extensions!).Kind);
        // Pointing the extension at attribute 9, which no field has, makes ReadClass throw with
        // InvalidAdapterResponse.
        var foreign = Assert.Throws<LegacyAdapterException>(() => NativeReadPayload.ReadClass(
            JsonDocument.Parse(json.Replace("\"attributeId\":4}]}", "\"attributeId\":9}]}")).RootElement, 10));
        Assert.Equal(LegacyAdapterFailure.InvalidAdapterResponse, foreign.Failure);
        // IsValidClass also rejects a text default on an Integer field.
        Assert.False(NativeReadPayload.IsValidClass(model with
        {
            Fields = [model.Fields[0] with { DefaultValue = LegacyValue.FromText("one") }],
        }, 10));
    }

    // C-QUERYVAL
    [Fact]
    public void QueryRequest_validation_accepts_a_bounded_request_and_reserves_nodes_for_a_reverse_link()
    {
        // Page size 50, two known fields, ordered by Qty descending and filtered by Condition().
        var request = new QueryRequest(50)
        {
            Fields = ["Title", "Qty"],
            OrderBy = [new QueryOrder("Qty", "desc")],
            Where = Condition(),
        };
        var fifteenNodes = new QueryCondition("or")
        {
            Terms = [.. Enumerable.Range(0, 14).Select(_ => new QueryCondition("isNull", "2"))],
        };

        Assert.True(request.HasValidFilter() && request.HasValidOrdering() && request.HasValidDistinctOptions()
            && request.HasValidGroupCountOptions() && QueryProjection.IsValid(request.Fields));
        Assert.True((request with { Where = fifteenNodes }).HasValidFilter());
        // Adding a reverse link to the same tree reserves nodes and pushes it over the limit.
        Assert.False((request with { Where = fifteenNodes, ReverseLink = new QueryReverseLink(20, 1, 3) }).HasValidFilter());
        // The direction must be lowercase: DESC is rejected where desc passes.
        Assert.False(QueryOrdering.IsValid([new QueryOrder("Qty", "DESC")]));
        // An alias starting with a dot is invalid.
        Assert.False(LegacyDatabaseAlias.IsValid(".db"));
        // A numeric value for startsWith throws during deserialization, so the operand type is
        // checked as the JSON is read.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<QueryCondition>(
            """{"op":"startsWith","attribute":"1","value":5}"""));
    }

    private static AnalyticalQueryEvaluation Analyze(params LegacyRecord[] rows) =>
        Analyze(LegacyFieldType.Integer, LegacyValue.FromInteger(5), rows);

    /// <summary>
    /// Groups by Title and sums Amount over the rows with Qty &gt;= minQty, whose operand is bound
    /// from the minQty argument of qtyType.
    /// </summary>
    private static AnalyticalQueryEvaluation Analyze(LegacyFieldType qtyType, LegacyValue minQty, params LegacyRecord[] rows) =>
        AnalyticalQueryEvaluator.Evaluate(
            Publication(order: Order(qtyType)),
            new AnalyticalRowProjection(new AnalyticalQueryScope("ctx", "m1", 10), rows),
            new AnalyticalQuery(10)
            {
                GroupBy = ["Title"],
                Measures = [new QueryAggregate("sum", "Amount")],
                Where = new QueryCondition("gte", "4"),
                Operands = new Dictionary<string, string> { [""] = "minQty" },
            },
            [new NamedQueryArgument("minQty", qtyType, minQty)],
            new AnalyticalQueryBudget(6, 100, 100, TimeSpan.FromSeconds(5)));

    /// <summary>
    /// Amount is given as text, e.g. "1.50"; the sum test expects the text to be summed as a
    /// decimal.
    /// </summary>
    private static LegacyRecord Sale(int id, string title, LegacyValue qty, string amount) =>
        new(id, Values(("Title", LegacyValue.FromText(title)), ("Qty", qty), ("Amount", LegacyValue.FromText(amount))));

    // C-ANALYTIC
    [Fact]
    public void AnalyticalQuery_filters_groups_and_sums_rows()
    {
        // Rows 1 and 3 (Qty 7 and 6) pass Qty >= 5 and row 2 (Qty 3) does not. Both remaining rows
        // are titled A, so there is one group of 2 with a sum of 1.50 + 2.25 = 3.75.
        var evaluation = Analyze(
            Sale(1, "A", LegacyValue.FromInteger(7), "1.50"),
            Sale(2, "B", LegacyValue.FromInteger(3), "9.00"),
            Sale(3, "A", LegacyValue.FromInteger(6), "2.25"));

        var row = Assert.Single(evaluation.Result.Rows);
        Assert.Equal("A", row.Values["Title"].GetString());
        Assert.Equal(2, row.GroupCount);
        Assert.Equal(["3.75"], row.Aggregates);
        // Text in the Integer Qty field fails the whole evaluation with InvalidRow; the row is not
        // just dropped.
        Assert.Equal(AnalyticalQueryIssue.InvalidRow,
            Analyze(Sale(1, "A", LegacyValue.FromText("seven"), "1.50")).Diagnostic.Issue);
    }

    [Fact]
    public void AnalyticalQuery_range_filter_on_a_DateTime_field_keeps_the_rows_inside_the_range()
    {
        // Qty values are DateTime text. The row one millisecond before the bound is dropped and
        // the row exactly at it is kept, so gte includes the bound.
        var evaluation = Analyze(LegacyFieldType.DateTime, LegacyValue.FromText("2026-03-01T00:00:00.000"),
            Sale(1, "A", LegacyValue.FromText("2026-02-28T23:59:59.999"), "1.50"),
            Sale(2, "B", LegacyValue.FromText("2026-03-01T00:00:00.000"), "9.00"),
            Sale(3, "C", LegacyValue.FromText("2026-04-10T08:30:00.000"), "2.25"));

        Assert.Equal(["B", "C"], evaluation.Result.Rows.Select(row => row.Values["Title"].GetString()));
    }
}
