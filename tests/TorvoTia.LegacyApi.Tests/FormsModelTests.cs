/*
 * Exercises the legacy API's form, model, package, migration and formula libraries against one
 * small shared model: class 10 and class 20, linked by a reference from field 1 of class 20 to
 * class 10. Static helpers build the model, its publication, the installed component registry and
 * the published form snapshot. Most tests start from Catalog(), which loads these together under
 * one revision string, so passing another revision creates a deliberate mismatch. Each helper
 * returns a new instance per call, so tests derive variants with `with` expressions without
 * disturbing one another. Each negative case changes exactly one pin, revision or member against a
 * passing baseline.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>Forms and the published model: one test per library job, then the rules they rest on.</summary>
public sealed class FormsModelTests
{
    // Model "crm"/m1: class 10 Customer (1 Name, 2 Status) and class 20 Order (1 Customer -> 10, 2 Number).
    private static ClassField Field(string name, LegacyFieldType type, int id) => new(name, type, false) { AttributeId = id };

    /// <summary>
    /// Every class is stamped with the same revision the publication carries. When withStatus is
    /// false, attribute 2 is dropped from class 10 and attribute 1 is kept; the session and
    /// compatibility tests use this to model a field removed in a later revision. Class 10 lists
    /// the reverse reference from attribute 1 of class 20, matching the forward reference on class
    /// 20, so master-detail planning sees the same link in both directions.
    /// </summary>
    private static PublishedModelRevision Model(string revision = "m1", bool withStatus = true) => new(revision,
    [
        new ClassModel(10, "Customer", revision,
            withStatus ? [Field("Name", LegacyFieldType.Text, 1), Field("Status", LegacyFieldType.Text, 2)] : [Field("Name", LegacyFieldType.Text, 1)])
        { ReverseReferences = [new ClassReverseReference(1, 20)] },
        new ClassModel(20, "Order", revision, [Field("Customer", LegacyFieldType.Reference, 1), Field("Number", LegacyFieldType.Text, 2)])
        { References = [new ClassReference(1, "Customer", 10)] },
    ]);

    /// <summary>
    /// Wraps the model under context "crm". The same context string reappears in the session, the
    /// registry, the pins and the scopes below, and the passing cases rely on all of them matching.
    /// </summary>
    private static SavedFilterPublication Publication(string revision = "m1", bool withStatus = true) => new("crm", Model(revision, withStatus));

    /// <summary>
    /// Adapter id a1 and version V11 repeat the values given in the registry snapshot and in the
    /// record-mutation scopes below.
    /// </summary>
    private static readonly AdapterDescriptor Adapter = new(1, "a1", LegacyDatabaseVersion.V11, LegacyCapabilityStatus.Exact);

    /// <summary>
    /// Declares what installed components may do. A panel is a container whose rows binding names
    /// no field type. A textBox accepts only a numeric width property, marked as layout or
    /// appearance, and a Text value binding that supports state selection. A form or draft that
    /// goes beyond these declarations, such as the color property tried later, is expected to be
    /// refused.
    /// </summary>
    private static InstalledFormComponentRegistrySnapshot Registry(string revision = "m1") => new(1, "crm", revision, 1, "a1", LegacyDatabaseVersion.V11,
    [
        new InstalledFormComponentDefinition("panel", true, [], [new InstalledFormBindingDefinition("rows", [])]),
        new InstalledFormComponentDefinition("textBox", false,
            [new InstalledFormPropertyDefinition("width", "number", [JsonValueKind.Number]) { IsLayoutOrAppearance = true }],
            [new InstalledFormBindingDefinition("value", [LegacyFieldType.Text]) { SupportsStateSelection = true }]),
    ]);

    /// <summary>
    /// Form card at revision r1 has two root panels: customers bound to class 10 rows and orders
    /// bound to class 20 rows. Inside customers sit the name and status text boxes at order 0 and
    /// 1, whose value bindings point at attributes 1 and 2 of class 10. Form spare has no
    /// placement, so ListUnplacedForms is expected to return it.
    /// </summary>
    private static PublishedFormCatalogSnapshot Snapshot(string revision = "m1") => new(1, revision,
    [
        new PublishedFormSchema("card", "r1",
        [
            new PublishedFormComponent("customers", "panel", null, 0, true) { Bindings = [new PublishedFormBinding("rows", 10)] },
            new PublishedFormComponent("name", "textBox", "customers", 0)
            {
                Labels = new Dictionary<string, string> { ["en"] = "Name" },
                Properties = [new PublishedFormProperty("width", "number", JsonSerializer.SerializeToElement(120))],
                Bindings = [new PublishedFormBinding("value", 10, 1, LegacyFieldType.Text)],
            },
            new PublishedFormComponent("status", "textBox", "customers", 1) { Bindings = [new PublishedFormBinding("value", 10, 2, LegacyFieldType.Text)] },
            new PublishedFormComponent("orders", "panel", null, 1, true) { Bindings = [new PublishedFormBinding("rows", 20)] },
        ])
        {
            // ClassId ties card to class 10. The placement strings are what FindByFolder and
            // ResolveMenuItem look up in the catalog test.
            ClassId = 10,
            Placements = [new PublishedFormPlacement("customers", "main", "customers")],
        },
        new PublishedFormSchema("spare", "s1", [new PublishedFormComponent("root", "panel", null, 0, true)]),
    ]);

    /// <summary>
    /// Catalog is dereferenced with the null-forgiving operator. If the shared inputs ever produce
    /// a load diagnostic, every test using this helper would fail with a null reference rather than
    /// with a load issue.
    /// </summary>
    private static PublishedFormCatalog Catalog(string revision = "m1") =>
        PublishedFormCatalog.Load(Publication(revision), Snapshot(revision), Adapter, Registry(revision)).Catalog!;

    [Fact] // C-FORMCAT
    public void Form_catalog_loads_finds_forms_by_folder_and_menu_and_exports_what_it_imports()
    {
        var catalog = Catalog();

        // The asserted root and child orders match the order values 0 and 1 given in the snapshot,
        // and the children are the two components whose ParentId is customers.
        var tree = catalog.ReadComponentTree("card", "r1")!;
        Assert.Equal(["customers", "orders"], tree.Roots.Select(node => node.Component.Id));
        Assert.Equal(["name", "status"], tree.Roots[0].Children.Select(node => node.Component.Id));
        Assert.Equal("card", Assert.Single(catalog.FindByFolder("customers")).FormId);
        Assert.Equal("r1", catalog.ResolveMenuItem("main", "customers").Form.Revision);
        Assert.Equal("spare", Assert.Single(catalog.ListUnplacedForms()).FormId);
        // Reading a revision that was never published yields null instead of falling back to
        // another revision.
        Assert.Null(catalog.ReadForm("card", "stale"));

        // Round trip: Export serializes the catalog to JSON and Import rebuilds it against the
        // same model. The second export must be deep-equal to the first, so the exchange format
        // neither loses nor reorders anything.
        var reimported = PublishedFormCatalog.Import(Model(), catalog.Export().GetRawText()).Catalog!;
        Assert.True(JsonElement.DeepEquals(catalog.Export(), reimported.Export()));
    }

    [Fact]
    public void Form_catalog_rejects_a_binding_to_an_unpublished_field_and_a_model_of_another_revision()
    {
        // Attribute 9 does not exist on class 10, so this one bad form keeps the whole catalog
        // from loading and yields exactly one diagnostic. This Load call takes only the model and
        // the snapshot, without adapter or registry.
        var snapshot = Snapshot() with { Forms = [new PublishedFormSchema("bad", "b1",
            [new PublishedFormComponent("x", "textBox", null, 0) { Bindings = [new PublishedFormBinding("value", 10, 9, LegacyFieldType.Text)] }])] };
        var load = PublishedFormCatalog.Load(Model(), snapshot);
        Assert.Null(load.Catalog);
        Assert.Equal(PublishedFormIssue.AttributeNotPublished, Assert.Single(load.Diagnostics).Issue);

        // The model says m2 while the snapshot's forms were published against m1, and the mismatch
        // is reported among the diagnostics.
        Assert.Contains(PublishedFormCatalog.Load(Model("m2"), Snapshot()).Diagnostics, item => item.Issue == PublishedFormIssue.ModelRevisionMismatch);
    }

    [Fact] // C-FORMDRAFT
    public void Form_draft_edits_are_published_into_a_new_catalog_under_a_new_revision()
    {
        var catalog = Catalog();
        // Each edit takes the revision the caller last saw and returns a new draft with a new
        // DraftRevision. The chain therefore always passes the revision of the draft just
        // returned, and the source catalog is left unchanged throughout, as the last assertion
        // confirms.
        var draft = PublishedFormDraft.Open(catalog, "card", "r1")!;
        draft = draft.EditLabel(draft.DraftRevision, "name", "en", "Customer name").Draft!;
        draft = draft.EditComponentProperties(draft.DraftRevision, "name", [new FormDraftPropertyEdit("width", JsonSerializer.SerializeToElement(240))]).Draft!;
        // The parent customers and position 2 are passed as arguments, while the component itself
        // carries nulls for both. After publishing, the test only checks that note is present.
        draft = draft.AddComponent(draft.DraftRevision, "customers", 2, new PublishedFormComponent("note", "textBox", null, null)).Draft!;
        // Moves status under the orders panel at position 0; the published form is later checked
        // through status's ParentId.
        draft = draft.Move(draft.DraftRevision, "status", "orders", 0).Draft!;
        // Export and Reopen show that a draft survives serialization, including its revision,
        // because the publish below uses the reopened draft's DraftRevision.
        var reopened = PublishedFormDraft.Reopen(catalog, draft.Export().GetRawText());
        Assert.Null(reopened.Issue);

        // Publish takes both the catalog revision the draft was based on and the current draft
        // revision. It returns a new catalog and a new form revision instead of changing the
        // catalog it was called on.
        var published = catalog.Publish(reopened.Draft!, catalog.CatalogRevision, reopened.Draft!.DraftRevision);

        Assert.Null(published.Issue);
        var form = published.Catalog!.ReadForm("card", published.FormRevision!)!;
        var name = form.Components.Single(component => component.Id == "name");
        Assert.Equal("Customer name", name.Labels!["en"]);
        Assert.Equal(240, name.Properties!.Single().Value.GetInt32());
        Assert.Equal("orders", form.Components.Single(component => component.Id == "status").ParentId);
        Assert.Contains(form.Components, component => component.Id == "note");
        // The new catalog no longer serves r1 of card, while the old catalog still does for anyone
        // holding it.
        Assert.Null(published.Catalog.ReadForm("card", "r1"));
        Assert.NotNull(catalog.ReadForm("card", "r1"));
    }

    [Fact]
    public void Form_draft_refuses_stale_revisions_a_container_cycle_and_a_property_not_declared_for_layout()
    {
        var catalog = Catalog();
        var draft = PublishedFormDraft.Open(catalog, "card", "r1")!;
        // Passing null instead of a component id is accepted and produces a new draft revision.
        var edited = draft.EditLabel(draft.DraftRevision, null, "en", "Card").Draft!;

        // The edited draft no longer accepts the pre-edit revision, so every edit must be made
        // against the latest one.
        Assert.Equal(FormDraftEditIssue.RevisionMismatch, edited.EditLabel(draft.DraftRevision, null, "en", "Again").Issue);
        // Publishing checks two revisions separately. A stale draft revision fails as
        // DraftRevisionMismatch. In the next line, publishing the same draft into a separately
        // loaded catalog is refused as BaseRevisionMismatch even with the current draft revision.
        Assert.Equal(FormDraftPublishIssue.DraftRevisionMismatch, catalog.Publish(edited, catalog.CatalogRevision, draft.DraftRevision).Issue);
        Assert.Equal(FormDraftPublishIssue.BaseRevisionMismatch, Catalog().Publish(edited, catalog.CatalogRevision, edited.DraftRevision).Issue);
        // The registry declares no color property for textBox. The edit fails at draft level and
        // also carries a component diagnostic naming the invalid property.
        var property = edited.EditComponentProperties(edited.DraftRevision, "name", [new FormDraftPropertyEdit("color", JsonSerializer.SerializeToElement("red"))]);
        Assert.Equal(FormDraftEditIssue.InvalidPropertyEdit, property.Issue);
        Assert.Equal(PublishedFormIssue.InvalidProperty, property.ComponentDiagnostic!.Issue);
    }

    /// <summary>
    /// Pins context, model revision, form and form revision. The state, session and master-detail
    /// tests compare against these same four values.
    /// </summary>
    private static readonly PublishedFormSessionRevision Session = new("crm", "m1", "card", "r1");

    /// <summary>
    /// Text convenience overload. The other overload lets a test put a non-text value, such as an
    /// integer, into Status.
    /// </summary>
    private static RecordMutationRead Read(string revision, string status) => Read(revision, LegacyValue.FromText(status));

    /// <summary>
    /// A read of record 7 in class 10 under the same publication pin, database version and adapter
    /// as the catalog. Only the record revision and the Status value vary between calls.
    /// </summary>
    private static RecordMutationRead Read(string revision, LegacyValue status) => new(
        new RecordMutationScope(new ExchangePublicationPin("crm", "m1"), 10, LegacyDatabaseVersion.V11, "a1", 1),
        revision,
        new LegacyRecord(7, new Dictionary<string, LegacyValue> { ["Name"] = LegacyValue.FromText("Ada"), ["Status"] = status }));

    [Fact] // C-FORMSTATE
    public void Form_state_is_read_through_its_binding_and_a_proposal_on_a_moved_record_is_stale()
    {
        var catalog = Catalog();
        // The form's state lives in the value binding of status, which binds attribute 2 of class
        // 10, and only open and closed are allowed values.
        var declaration = new PublishedFormStateDeclaration(Session, new FormBindingSlot("status", "value"), "c1",
            [LegacyValue.FromText("open"), LegacyValue.FromText("closed")]);

        // Both reads use the same declaration. v1 is the record the user was shown, and v2 is what
        // the store holds now.
        var displayed = PublishedFormStateReview.Read(catalog, declaration, Read("v1", "open"));
        var current = PublishedFormStateReview.Read(catalog, declaration, Read("v2", "closed"));
        Assert.Null(displayed.Issue);
        Assert.Equal(LegacyValue.FromText("open"), displayed.State!.Value);

        // Review compares the displayed state with the current one. Their record revisions differ,
        // so the proposal was made on a record that changed after it was shown. It is refused as
        // stale even though closed is an allowed value.
        var change = PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("closed"), current.State!);
        Assert.Equal(PublishedFormStateIssue.StaleRevision, change.Issue);
        // With the same state as both displayed and current, closed passes, while lost is rejected
        // because it is not in the declared set.
        Assert.Null(PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("closed"), displayed.State).Issue);
        Assert.Equal(PublishedFormStateIssue.InvalidProposedState,
            PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("lost"), displayed.State).Issue);
        // An integer in the Text-bound state field is refused at read time, before any proposal is
        // reviewed.
        Assert.Equal(PublishedFormStateIssue.InvalidObservedState,
            PublishedFormStateReview.Read(catalog, declaration, Read("v3", LegacyValue.FromInteger(3))).Issue);
    }

    [Fact] // C-MASTER
    public void Master_detail_plan_queries_the_orders_of_the_selected_customer()
    {
        // Binds the customers rows as master of the orders rows through attribute 1, the reference
        // from class 20 back to class 10.
        var bindings = new PublishedMasterDetailBindings("crm", "m1", "card", "r1",
            [new PublishedMasterDetailBinding(new FormBindingSlot("customers", "rows"), new FormBindingSlot("orders", "rows"), 1)]);
        // Selection revision 1 points at record 7 of class 10 in the customers rows slot; the
        // trailing list is empty.
        var selection = new MasterDetailSelection("crm", "m1", "card", "r1", 1,
            new MasterDetailKey(new FormBindingSlot("customers", "rows"), 10, 7), []);

        // Plan takes the catalog, the bindings, the model and the selection, and yields one detail
        // request per binding whose master is the selected slot.
        var plan = MasterDetailRefreshPlanner.Plan(Catalog(), bindings, Model(), selection);

        Assert.Null(plan.Diagnostic);
        var detail = Assert.Single(plan.Details);
        Assert.Equal(20, detail.DetailClassId);
        // The reverse link reads as class 10, record 7, attribute 1: the orders whose attribute 1
        // refers to customer 7.
        Assert.Equal(new QueryReverseLink(10, 7, 1), detail.Request.ReverseLink);
        // MatchesResult is tied to the selection revision. A result checked against selection
        // revision 2, the user's next pick, does not match and must not be shown for it.
        Assert.True(detail.MatchesResult(selection));
        Assert.False(detail.MatchesResult(selection with { SelectionRevision = 2 }));

        // A second master for the same orders slot leaves no single source for the detail, so
        // planning reports AmbiguousBinding.
        var twoMasters = bindings with { Bindings = [.. bindings.Bindings, new PublishedMasterDetailBinding(new FormBindingSlot("card", "rows"), new FormBindingSlot("orders", "rows"), 1)] };
        Assert.Equal(MasterDetailIssue.AmbiguousBinding, MasterDetailRefreshPlanner.Plan(Catalog(), twoMasters, Model(), selection).Diagnostic.Issue);
        // A selection pinned to form revision r0 does not match bindings declared for r1.
        Assert.Equal(MasterDetailIssue.PublicationMismatch,
            MasterDetailRefreshPlanner.Plan(Catalog(), bindings, Model(), selection with { FormRevision = "r0" }).Diagnostic.Issue);
    }

    [Fact] // C-SESSION
    public void Session_fields_conflict_when_the_current_model_dropped_a_field_the_form_binds()
    {
        var catalog = Catalog();
        // Intent to save attributes 1 and 2 of class 10, both bound by the card form opened under
        // m1.
        var intent = new PublishedSessionFieldIntent(PublishedSessionFieldAccess.Save, [new PublishedAttributeId(10, 1), new PublishedAttributeId(10, 2)]);

        // Moving to m2 with the same fields is compatible, because both attribute ids still exist.
        Assert.True(catalog.ValidateSessionFields(Session, Publication("m2"), intent).IsCompatible);

        // Without Status, the current model lacks attribute 2, so exactly that attribute is
        // reported as removed and attribute 1 yields no diagnostic.
        var conflict = catalog.ValidateSessionFields(Session, Publication("m2", withStatus: false), intent).Conflict!;
        var diagnostic = Assert.Single(conflict.Diagnostics);
        Assert.Equal(PublishedSessionFieldIssue.FieldRemoved, diagnostic.Issue);
        Assert.Equal(new PublishedAttributeId(10, 2), diagnostic.Attribute);
        // A session opened on form revision r0, which the catalog never published, fails on the
        // opening artifact itself.
        Assert.Equal(PublishedSessionFieldIssue.OpeningArtifactNotPublished,
            catalog.ValidateSessionFields(Session with { FormRevision = "r0" }, Publication("m2"), intent).Conflict!.Diagnostics.Single().Issue);
    }

    // Operation "orders.read" uses Order.Customer (20, 1); "customers.read" uses Customer.Name (10, 1).
    private static PublishedOperationDependencyMap Dependencies(string revision = "m1") => new(1, "1.0", revision, ["orders.read", "customers.read"],
        new Dictionary<string, PublishedOperationDependencies>
        {
            ["orders.read"] = new(true, [new PublishedAttributeId(20, 1)]),
            ["customers.read"] = new(true, [new PublishedAttributeId(10, 1)]),
        });

    [Fact] // C-COMPAT
    public void Compatibility_reports_a_removed_field_with_its_operation_as_breaking()
    {
        // The candidate keeps only Status in class 10, removing Name (10, 1), which customers.read
        // depends on. orders.read depends on (20, 1), which survives.
        var compatibility = PublishedModelCompatibilityAnalyzer.Analyze(Model(), Model("m2") with
        {
            Classes = [Model("m2").Classes[0] with { Fields = [Field("Status", LegacyFieldType.Text, 2)] }, Model("m2").Classes[1]],
        }, Dependencies());

        // One removal that a mapped operation depends on makes the whole result Breaking. Only the
        // operations that touch the removed attribute are listed as affected.
        Assert.Equal(PublishedModelCompatibilityStatus.Breaking, compatibility.Status);
        var change = Assert.Single(compatibility.AttributeChanges);
        Assert.Equal((new PublishedAttributeId(10, 1), PublishedAttributeChangeKind.Removed, PublishedOperationImpact.Affected),
            (change.Attribute, change.Kind, change.Impact));
        Assert.Equal(["customers.read"], compatibility.AffectedOperationIds);

        // The same fields under a new revision string are Compatible, so a changed revision alone
        // is not a change.
        Assert.Equal(PublishedModelCompatibilityStatus.Compatible, PublishedModelCompatibilityAnalyzer.Analyze(Model(), Model("m2"), Dependencies()).Status);
        // Without a dependency map, the removal of Status cannot be matched to operations. The
        // status is therefore Indeterminate, and the change's impact says dependencies were
        // unavailable rather than claiming nothing is affected.
        var unmapped = PublishedModelCompatibilityAnalyzer.Analyze(Model(), Model("m2", withStatus: false), null);
        Assert.Equal(PublishedModelCompatibilityStatus.Indeterminate, unmapped.Status);
        Assert.Equal(PublishedOperationImpact.UnavailableBecauseModelOrDependencyInvalid, unmapped.AttributeChanges.Single().Impact);
    }

    [Fact] // C-RELEASE
    public void A_breaking_release_needs_a_major_transition_and_its_declared_contracts_resolve_inside_the_overlap()
    {
        // The same breaking candidate as in the compatibility test: Name removed from class 10.
        var candidate = Model("m2") with { Classes = [Model("m2").Classes[0] with { Fields = [Field("Status", LegacyFieldType.Text, 2)] }, Model("m2").Classes[1]] };
        // Going from 1.0 to 1.1 with no policy: once PolicyMissing is filtered out, the only
        // remaining issue is that a breaking change needs a major version.
        Assert.Equal([PublishedModelReleaseIssue.BreakingChangeRequiresMajorVersion],
            PublishedModelContractRelease.Decide(Model(), candidate, Dependencies(), "1.0", "1.1", null).Issues.Where(issue => issue != PublishedModelReleaseIssue.PolicyMissing));

        var previous = new PublishedModelContractRevision("1.0", "m1");
        var next = new PublishedModelContractRevision("2.0", "m2");
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The major transition names the old and new contract revisions and a window of twelve
        // months from start. The publication scope public matches the scope of the operation
        // contracts below.
        var policy = new PublishedModelReleasePolicy(new PublishedModelMajorTransition(previous, next, "drop name", start, start.AddMonths(12), "journal/7"))
        { PublicationScope = "public" };
        var release = PublishedModelContractRelease.Decide(Model(), candidate, Dependencies(), "1.0", "2.0", policy);
        Assert.Equal(PublishedModelReleaseStatus.MajorVersionTransition, release.Status);

        // Local factory for one customers.read contract per revision. Each is valid over the same
        // twelve-month window and carries a minimal object schema.
        PublishedOperationContract Contract(PublishedModelContractRevision revision) => new(
            new PublishedOperationRevisionDeclaration("public", "customers.read", revision, start, start.AddMonths(12)),
            JsonDocument.Parse("{\"type\":\"object\"}").RootElement);
        var contracts = new PublishedOperationContractCatalog("public", [Contract(previous), Contract(next)]);
        // Both revisions named by the transition have declarations valid one day into the window,
        // and the overlap is reported as declared and proven.
        var overlap = PublishedModelContractOverlap.Evaluate(release, [.. new[] { previous, next }.Select(revision => Contract(revision).Declaration)], start.AddDays(1));
        Assert.Equal(PublishedModelOverlapStatus.DeclaredAndProven, overlap.Status);

        // Inside the window, resolving the previous revision returns that revision's own contract,
        // so older callers still get the schema they were built against.
        var resolved = contracts.Resolve(release, "customers.read", previous, start.AddDays(1));
        Assert.Null(resolved.Issue);
        Assert.Equal(previous, resolved.Contract!.Declaration.Revision);
        // Thirteen months on, beyond the twelve-month window, the previous contract has expired.
        // orders.read was never given a declared contract, so it resolves to RevisionNotPublished.
        Assert.Equal(PublishedOperationContractIssue.Expired, contracts.Resolve(release, "customers.read", previous, start.AddMonths(13)).Issue);
        Assert.Equal(PublishedOperationContractIssue.RevisionNotPublished, contracts.Resolve(release, "orders.read", previous, start.AddDays(1)).Issue);
    }

    [Fact] // C-MODELDRAFT
    public void Model_draft_with_a_class_and_a_field_added_publishes_a_new_revision()
    {
        // Open requires the caller to name the revision it expects; m1 matches the publication.
        var draft = PublishedModelDraft.Open(Publication(), "m1").Draft!;
        draft = draft.AddClass(draft.DraftRevision, new ModelDraftClassDeclaration(30, "Invoice", "Invoices")).Draft!;
        // Class 30 gets a Reference field targeting class 20. The published class's References
        // entry is derived from that field, as the TargetClassId assertion shows.
        draft = draft.AddField(draft.DraftRevision, 30, new ModelDraftFieldDeclaration(1, "Order", LegacyFieldType.Reference, false, 20)).Draft!;
        draft = draft.RenameField(draft.DraftRevision, 20, 2, "OrderNumber").Draft!;

        // Publish takes the current draft revision, the base publication and the dependency map.
        // It returns the new publication together with the previous one.
        var published = draft.Publish(draft.DraftRevision, Publication(), Dependencies());

        Assert.Null(published.Issue);
        var model = published.Publication!.Model;
        Assert.NotEqual("m1", model.ModelRevision);
        var invoice = model.Classes.Single(item => item.Id == 30);
        Assert.Equal(("Order", LegacyFieldType.Reference), (invoice.Fields.Single().Name, invoice.Fields.Single().Type));
        Assert.Equal(20, invoice.References!.Single().TargetClassId);
        // Every class, including the unchanged classes 10 and 20, carries the new revision, so one
        // model never mixes revisions.
        Assert.All(model.Classes, item => Assert.Equal(model.ModelRevision, item.ModelRevision));
        Assert.Equal("m1", published.PreviousPublication!.Model.ModelRevision);
    }

    [Fact]
    public void Model_draft_refuses_colliding_names_stale_revisions_and_the_removal_of_a_used_field()
    {
        var draft = PublishedModelDraft.Open(Publication(), "m1").Draft!;
        // Opening against m0 fails because the publication is at m1.
        Assert.Equal(ModelDraftIssue.BaseRevisionMismatch, PublishedModelDraft.Open(Publication(), "m0").Issue);
        // The names Order and Name already exist in their scopes, so these additions collide.
        Assert.Equal(ModelDraftIssue.ClassNameCollision, draft.AddClass(draft.DraftRevision, new ModelDraftClassDeclaration(30, "Order")).Issue);
        Assert.Equal(ModelDraftIssue.FieldNameCollision, draft.AddField(draft.DraftRevision, 10, new ModelDraftFieldDeclaration(3, "Name", LegacyFieldType.Text, true)).Issue);
        // A revision string the draft never issued is refused before the rename is looked at.
        Assert.Equal(ModelDraftIssue.DraftRevisionMismatch, draft.RenameClass("old", 10, "Client").Issue);

        // Preflight looks the field up in the artifact usage snapshot. Name (10, 1) is bound by
        // card, so removal is blocked. RemoveField takes the preflight result rather than raw ids,
        // so the usage check travels with the removal request.
        var preflight = draft.PreflightFieldRemoval(draft.DraftRevision, 10, 1, Usage());
        Assert.False(preflight.CanRemoveFromDraft);
        Assert.Equal(ModelDraftIssue.FieldRemovalBlocked, draft.RemoveField(preflight, Dependencies()).Issue);
    }

    // The form "card" binds Customer.Name; the report "daily" is built on the form.
    private static PublishedArtifactDependencySnapshot Usage() => new(1, Model(), "m1", true,
        [new PublishedArtifactId(PublishedArtifactKind.Form, "card"), new PublishedArtifactId(PublishedArtifactKind.Report, "daily")],
        [
            new PublishedArtifactDependencies(new PublishedArtifactId(PublishedArtifactKind.Form, "card"), true, [new PublishedAttributeId(10, 1)], []),
            new PublishedArtifactDependencies(new PublishedArtifactId(PublishedArtifactKind.Report, "daily"), true, [],
                [new PublishedArtifactId(PublishedArtifactKind.Form, "card")]),
        ])
    { ModelContext = "crm" };

    [Fact] // C-USAGE
    public void Attribute_usage_finds_the_form_that_binds_it_and_the_report_built_on_that_form()
    {
        // Direct matches are artifacts that list the attribute itself. Transitive matches are
        // artifacts that depend on a direct match, here the daily report built on card.
        var usage = PublishedAttributeUsageLookup.Find(Usage(), new PublishedAttributeId(10, 1));

        Assert.True(usage.IsComplete);
        Assert.Equal([new PublishedArtifactId(PublishedArtifactKind.Form, "card")], usage.DirectArtifactIds);
        Assert.Equal([new PublishedArtifactId(PublishedArtifactKind.Report, "daily")], usage.TransitiveArtifactIds);
        // Status (10, 2) is bound by no artifact, so there are no matches.
        Assert.Empty(PublishedAttributeUsageLookup.Find(Usage(), new PublishedAttributeId(10, 2)).Matches);

        // Two independent faults are both reported, in this order: the snapshot's dependency
        // revision m0 differs from m1, and attribute 9 is not in the model. A broken snapshot
        // yields no matches at all.
        var broken = PublishedAttributeUsageLookup.Find(Usage() with { DependencyModelRevision = "m0" }, new PublishedAttributeId(10, 9));
        Assert.Equal([PublishedAttributeUsageIssueCode.DependencyRevisionMismatch, PublishedAttributeUsageIssueCode.AttributeNotPublished],
            broken.Issues.Select(issue => issue.Code));
        Assert.Empty(broken.Matches);
        // An incomplete inventory still returns both matches, card and daily, but flags that more
        // users may exist.
        var partial = PublishedAttributeUsageLookup.Find(Usage() with { IsInventoryComplete = false }, new PublishedAttributeId(10, 1));
        Assert.Equal(PublishedAttributeUsageIssueCode.ArtifactInventoryIncomplete, Assert.Single(partial.Issues).Code);
        Assert.Equal(2, partial.Matches.Count);
    }

    /// <summary>
    /// Scope for the new Quantity field, attribute 3 of class 20, pinned to data snapshot snap-1.
    /// The request and the projection must carry equal scopes.
    /// </summary>
    private static FieldTypeImpactScope TypeScope => new(new ExchangePublicationPin("crm", "m1"), new PublishedAttributeId(20, 3), "snap-1");

    [Fact] // C-FIELDTYPE
    public void Field_type_impact_counts_the_values_that_would_not_fit_the_new_decimal()
    {
        // Adds Quantity as an Integer field, so the conversion under test starts from an integer
        // type.
        var publication = new SavedFilterPublication("crm", Model() with
        {
            Classes = [Model().Classes[0], Model().Classes[1] with { Fields = [.. Model().Classes[1].Fields, Field("Quantity", LegacyFieldType.Integer, 3)] }],
        });
        // The assertions below show that under this policy 999 and -5 convert, while 1234 exceeds
        // the target decimal's precision.
        var request = new FieldTypeImpactRequest(TypeScope, LegacyFieldType.Decimal, false,
            new FieldTypeConversionPolicy(1, FieldTypeConversionRule.IntegerToFixedDecimal, 5, 2));
        // A complete snapshot of three values for records 1, 2 and 3; the declared count 3 matches
        // the list length.
        var projection = new FieldTypeValueProjection(TypeScope, FieldValueCoverage.CompleteSnapshot, 3,
            [new(1, LegacyValue.FromInteger(999)), new(2, LegacyValue.FromInteger(1234)), new(3, LegacyValue.FromInteger(-5))]);
        // The dependency snapshot must describe the same model as the publication. A plain
        // Usage(), built on the model without Quantity, is rejected below as a dependency scope
        // mismatch.
        var dependencies = Usage() with { Model = publication.Model };

        var result = PublishedFieldTypeImpact.Evaluate(publication, request, projection, dependencies);

        Assert.Null(result.Diagnostic);
        Assert.True(result.Report!.IsComplete);
        // Three values are examined, two convert and one does not fit. Only the offending value is
        // listed, with its record id and failure.
        Assert.Equal((3, 2, 1), (result.Report.ExaminedCount, result.Report.ConvertibleCount, result.Report.NonrepresentableCount));
        Assert.Equal(new FieldTypeImpactExample(2, LegacyValue.FromInteger(1234), FieldTypeValueFailure.DecimalPrecisionExceeded, false),
            Assert.Single(result.Report.OffendingExamples));
        // A projection taken from another data snapshot is refused rather than mixed into the
        // counts.
        Assert.Equal(FieldTypeImpactIssue.ProjectionScopeMismatch,
            PublishedFieldTypeImpact.Evaluate(publication, request, projection with { Scope = TypeScope with { DataSnapshotRevision = "snap-2" } }, dependencies).Diagnostic!.Issue);
        Assert.Equal(FieldTypeImpactIssue.DependencyScopeMismatch,
            PublishedFieldTypeImpact.Evaluate(publication, request, projection, Usage()).Diagnostic!.Issue);
    }

    // A package holds a schema script and its undo script; rollback is a reverse migration with no data loss.
    private static ModelPackageInput Package(string id, string version, params ModelPackageRelease[] dependencies)
    {
        // Each member digest is the lowercase hex SHA-256 of exactly the bytes supplied as
        // evidence, so the manifest and the evidence agree.
        byte[] schema = [.. "create table invoice"u8], undo = [.. "drop table invoice"u8];
        // The rollback refers to the package's own undo member by id and declares no data loss
        // through a reverse migration.
        var manifest = new ModelPackageManifest(1, new ModelPackageRelease(id, Version.Parse(version)), new Version(1, 0, 0), dependencies,
            [new ModelPackageMember(id + "/schema.sql", Convert.ToHexStringLower(SHA256.HashData(schema))),
             new ModelPackageMember(id + "/undo.sql", Convert.ToHexStringLower(SHA256.HashData(undo)))],
            new ModelPackageRollback(ModelPackageDataImpact.NoDataLoss, ModelPackageRollbackMethod.ReverseMigration, id + "/undo.sql"));
        return new ModelPackageInput(manifest,
            [new ModelPackageMemberEvidence(id + "/schema.sql", ModelPackageMemberEvidenceKind.SuppliedContent, schema),
             new ModelPackageMemberEvidence(id + "/undo.sql", ModelPackageMemberEvidenceKind.SuppliedContent, undo)]);
    }

    [Fact] // C-PKG
    public void Package_written_to_a_stream_reads_back_with_the_same_manifest_and_members()
    {
        using var stream = new MemoryStream();
        // A null result means the write succeeded.
        Assert.Null(ModelPackagePlanner.WritePackage(stream, Package("billing", "1.0.0")));
        var bytes = stream.ToArray();

        var read = ModelPackagePlanner.ReadPackage(new MemoryStream(bytes));

        Assert.Null(read.Issue);
        // Exports of the written input and of the read-back input are compared as manifest JSON
        // text and as member id plus hex content, so the round trip must keep every byte.
        var original = ModelPackagePlanner.ExportPackage(Package("billing", "1.0.0"));
        var again = ModelPackagePlanner.ExportPackage(read.Input);
        Assert.Equal(original.ManifestJson, again.ManifestJson);
        Assert.Equal(original.Members.Select(member => (member.MemberId, Convert.ToHexString(member.Content.Span))),
            again.Members.Select(member => (member.MemberId, Convert.ToHexString(member.Content.Span))));
    }

    [Fact]
    public void Package_reader_rejects_a_changed_manifest_a_truncated_stream_and_trailing_bytes()
    {
        using var stream = new MemoryStream();
        ModelPackagePlanner.WritePackage(stream, Package("billing", "1.0.0"));
        var bytes = stream.ToArray();
        var tampered = bytes.ToArray();
        // Flips one bit at a fixed offset in a copy; for this change the reader reports a manifest
        // digest mismatch.
        tampered[20] ^= 1;

        Assert.Equal(ModelPackageIssueCode.PackageManifestDigestMismatch, ModelPackagePlanner.ReadPackage(new MemoryStream(tampered)).Issue!.Code);
        // Dropping the last three bytes and appending one zero byte are both rejected, so a valid
        // stream has to end exactly where the package ends.
        Assert.Equal(ModelPackageIssueCode.InvalidPackageArtifact, ModelPackagePlanner.ReadPackage(new MemoryStream(bytes[..^3])).Issue!.Code);
        Assert.Equal(ModelPackageIssueCode.InvalidPackageArtifact, ModelPackagePlanner.ReadPackage(new MemoryStream([.. bytes, 0])).Issue!.Code);
    }

    /// <summary>
    /// Target model m1 at version 1.2.0, shared by the package and administrative plan tests.
    /// </summary>
    private static readonly ModelPackageTarget Target = new("m1", new Version(1, 2, 0));
    private static readonly ModelPackageRelease CoreV1 = new("core", new Version(1, 0, 0));

    /// <summary>
    /// billing 1.0.0 requires core 2.0.0. core 2.0.0 is in the same batch while core 1.0.0 is
    /// installed, so the plan upgrades core and adds billing.
    /// </summary>
    private static ModelPackagePreflightResult Preflight() => ModelPackagePlanner.Preflight(Target,
        [Package("billing", "1.0.0", new ModelPackageRelease("core", new Version(2, 0, 0))), Package("core", "2.0.0")], [CoreV1]);

    [Fact] // C-PKGPLAN
    public void Package_plan_installs_dependencies_first_and_its_rollback_restores_the_installed_inventory()
    {
        var preflight = Preflight();
        // Dependencies install first, so core precedes billing even though billing is listed first
        // in the batch.
        Assert.Equal(["core", "billing"], preflight.InstallationOrder.Select(step => step.Release.Id));

        // The predicted inventory replaces core 1.0.0 with 2.0.0 and adds billing 1.0.0.
        var prediction = ModelPackagePlanner.PredictInventory(preflight, Target, [CoreV1]);
        Assert.Equal(["billing 1.0.0", "core 2.0.0"], prediction.After.Select(release => $"{release.Id} {release.Version}"));

        // Rehearsing rollback from the prediction ends at the installed baseline, core 1.0.0
        // alone.
        var rehearsal = ModelPackagePlanner.RehearseRollback(preflight, prediction);
        Assert.Equal(ModelPackageRollbackRehearsalStatus.BaselineRestored, rehearsal.Status);
        Assert.Equal([CoreV1], rehearsal.RestoredInventory);

        // Without core 2.0.0 in the batch, the installed core 1.0.0 cannot satisfy billing's
        // dependency.
        var missing = ModelPackagePlanner.Preflight(Target, [Package("billing", "1.0.0", new ModelPackageRelease("core", new Version(2, 0, 0)))], [CoreV1]);
        Assert.Equal(ModelPackageIssueCode.DependencyVersionMismatch, Assert.Single(missing.PreflightIssues).Code);
        // The plan was made against an installed core 1.0.0, so predicting against an empty
        // inventory is refused.
        Assert.Equal(ModelPackageIssueCode.InstalledInventoryMismatch,
            ModelPackagePlanner.PredictInventory(preflight, Target, []).Issues.Single().Code);
    }

    [Fact] // C-ADMPLAN
    public void Administrative_plan_matches_when_confirmed_with_its_digest_and_the_state_is_unchanged()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The state pins scope public, the package target and data snapshot snap-1.
        var state = new AdministrativePlanState("public", Target, "snap-1");
        var operation = new PublishedOperationRevisionDeclaration("public", "packages.install", new PublishedModelContractRevision("1.0", "m1"), start, start.AddDays(30));
        var plan = new AdministrativePackagePlan(Preflight(), state, operation, "admin-1");
        // The digest is computed from the plan. Review receives that expected digest, and the
        // confirmation must repeat both the actor and the same digest.
        var digest = AdministrativePackagePlanReview.ComputeDigest(plan)!;
        // The current snapshot is taken one day in, inside the thirty-day window of the install
        // operation.
        var current = new AdministrativePlanSnapshot(state, operation, [CoreV1], start.AddDays(1));

        var review = AdministrativePackagePlanReview.Review(plan, digest, new AdministrativePlanConfirmation("admin-1", digest), current);

        Assert.Null(review.Conflict);
        Assert.Equal(digest, review.Match!.ConfirmedSha256);
        // A changed data snapshot invalidates the confirmed plan, and a confirmation from an actor
        // other than the plan's admin-1 does not match.
        Assert.Equal(AdministrativePlanConflictCode.SnapshotChanged, AdministrativePackagePlanReview.Review(plan, digest,
            new AdministrativePlanConfirmation("admin-1", digest), current with { State = state with { SnapshotRevision = "snap-2" } }).Conflict!.Code);
        Assert.Equal(AdministrativePlanConflictCode.ActorReferenceMismatch, AdministrativePackagePlanReview.Review(plan, digest,
            new AdministrativePlanConfirmation("admin-2", digest), current).Conflict!.Code);
    }

    /// <summary>
    /// Record 5 of class 10, the identity that has to survive migration.
    /// </summary>
    private static readonly MigrationPublicId CustomerRecord = new(MigrationPublicIdKind.Record, 10, 5);

    /// <summary>
    /// Builds one review in which only the target record can differ. It holds the route from V11
    /// adapter a1 to V12 adapter a2, source and target pins, one external key linked to the record
    /// on each side, and rollback evidence made of the undo package and the reverse route.
    /// </summary>
    private static DatabaseMigrationPlanReview Migrate(MigrationPublicId targetRecord)
    {
        var route = new MigrationRoutePin("v11-to-v12", "r1");
        var source = new MigrationPublicationPin("db", "snap-1", LegacyDatabaseVersion.V11, "a1", new ModelPackageTarget("m1", new Version(1, 0, 0)));
        var target = new MigrationPublicationPin("db", "snap-2", LegacyDatabaseVersion.V12, "a2", new ModelPackageTarget("m2", new Version(1, 0, 0)));
        var plan = new DatabaseMigrationPlanPin(route, source, target);
        var key = new MigrationExternalKey("crm", "customer-5");
        return DatabaseMigrationPlanner.Review(plan,
            new MigrationRouteDeclaration(route, LegacyDatabaseVersion.V11, "a1", LegacyDatabaseVersion.V12, "a2"),
            new MigrationPublication(source, Model("m1"), true, [CustomerRecord], [new MigrationExternalLink(key, CustomerRecord)]),
            new MigrationPublication(target, Model("m2"), true, [targetRecord], [new MigrationExternalLink(key, targetRecord)]),
            [],
            new MigrationRollbackEvidence(plan, source, Package("undo", "1.0.0"),
                new MigrationRouteDeclaration(new MigrationRoutePin("v12-to-v11", "r1"), LegacyDatabaseVersion.V12, "a2", LegacyDatabaseVersion.V11, "a1")));
    }

    [Fact] // C-MIGRATE
    public void Migration_plan_keeps_every_record_and_external_key_and_has_a_reverse_route()
    {
        // With the same record on both sides, every identity and key corresponds, and the rollback
        // members are the undo package's two members.
        var review = Migrate(CustomerRecord);

        Assert.True(review.HasValidDeclarations, string.Join(", ", review.Blockers));
        Assert.Contains(new MigrationIdCorrespondence(CustomerRecord, CustomerRecord), review.Identities);
        Assert.Equal(["undo/schema.sql", "undo/undo.sql"], review.RollbackMembers.Select(member => member.Id));

        // Moving the record to id 6 leaves record 5 without a target identity and points the
        // external key at a different record. Both blockers are reported, in that order.
        var moved = Migrate(CustomerRecord with { RecordId = 6 });
        Assert.Equal([DatabaseMigrationIssueCode.MissingTargetIdentity, DatabaseMigrationIssueCode.ExternalKeyTargetMismatch],
            moved.Blockers.Select(issue => issue.Code));
    }

    [Fact] // C-FORMULA
    public void Formula_plan_lists_dependencies_before_their_dependents_and_reports_a_cycle()
    {
        // Every catalog call must pass this same scope.
        var scope = new FormulaPublicationScope(new ExchangePublicationPin("crm", "m1"), LegacyDatabaseVersion.V11, 1, "a1", "formulas-1");
        var signature = new PublishedFormulaSignature([], new PublishedFormulaValueType(LegacyFieldType.Decimal));
        // Every item is a decimal value formula that depends on the listed ids and reads attribute
        // (20, 2).
        PublishedFormulaDeclaration Item(string id, params string[] dependencies) =>
            new(id, PublishedFormulaKind.Value, signature, null, [.. dependencies], [new PublishedAttributeId(20, 2)]);
        // total needs tax and net, tax needs net, net needs nothing, and loop and back need each
        // other.
        var catalog = PublishedFormulaCatalog.Open(Publication(), new FormulaCatalogPublication(scope,
            [Item("total", "tax", "net"), Item("tax", "net"), Item("net"), Item("loop", "back"), Item("back", "loop")])).Catalog;

        // ListIds returns all five ids in ordinal order here, independent of declaration order and
        // of dependencies.
        Assert.Equal(["back", "loop", "net", "tax", "total"], catalog.ListIds(scope).ItemIds.ToArray());
        Assert.Equal("tax", catalog.Read(scope, "tax").Declaration!.Id);
        // Recalculating total covers only what total reaches, dependencies first: net, then tax,
        // then total. loop and back are left out.
        Assert.Equal(["net", "tax", "total"], catalog.PlanRecalculation(scope, "total").Plan.Order.ToArray());

        // Planning from loop reaches loop again through back, and the reported path starts and
        // ends at the repeated id.
        var cycle = catalog.PlanRecalculation(scope, "loop");
        Assert.Equal(FormulaCatalogIssue.DependencyCycle, cycle.Diagnostic.Issue);
        Assert.Equal(["loop", "back", "loop"], cycle.CyclePath.ToArray());
        // A scope with another catalog revision is refused even for a plain listing.
        Assert.Equal(FormulaCatalogIssue.PublicationMismatch, catalog.ListIds(scope with { CatalogRevision = "formulas-2" }).Diagnostic.Issue);
    }
}
