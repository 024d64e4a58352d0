using System.Collections.Immutable;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>Forms and the published model: one test per library job, then the rules they rest on.</summary>
public sealed class FormsModelTests
{
    // Model "crm"/m1: class 10 Customer (1 Name, 2 Status) and class 20 Order (1 Customer -> 10, 2 Number).
    private static ClassField Field(string name, LegacyFieldType type, int id) => new(name, type, false) { AttributeId = id };

    private static PublishedModelRevision Model(string revision = "m1", bool withStatus = true) => new(revision,
    [
        new ClassModel(10, "Customer", revision,
            withStatus ? [Field("Name", LegacyFieldType.Text, 1), Field("Status", LegacyFieldType.Text, 2)] : [Field("Name", LegacyFieldType.Text, 1)])
        { ReverseReferences = [new ClassReverseReference(1, 20)] },
        new ClassModel(20, "Order", revision, [Field("Customer", LegacyFieldType.Reference, 1), Field("Number", LegacyFieldType.Text, 2)])
        { References = [new ClassReference(1, "Customer", 10)] },
    ]);

    private static SavedFilterPublication Publication(string revision = "m1", bool withStatus = true) => new("crm", Model(revision, withStatus));

    private static readonly AdapterDescriptor Adapter = new(1, "a1", LegacyDatabaseVersion.V11, LegacyCapabilityStatus.Exact);

    private static InstalledFormComponentRegistrySnapshot Registry(string revision = "m1") => new(1, "crm", revision, 1, "a1", LegacyDatabaseVersion.V11,
    [
        new InstalledFormComponentDefinition("panel", true, [], [new InstalledFormBindingDefinition("rows", [])]),
        new InstalledFormComponentDefinition("textBox", false,
            [new InstalledFormPropertyDefinition("width", "number", [JsonValueKind.Number]) { IsLayoutOrAppearance = true }],
            [new InstalledFormBindingDefinition("value", [LegacyFieldType.Text]) { SupportsStateSelection = true }]),
    ]);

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
            ClassId = 10,
            Placements = [new PublishedFormPlacement("customers", "main", "customers")],
        },
        new PublishedFormSchema("spare", "s1", [new PublishedFormComponent("root", "panel", null, 0, true)]),
    ]);

    private static PublishedFormCatalog Catalog(string revision = "m1") =>
        PublishedFormCatalog.Load(Publication(revision), Snapshot(revision), Adapter, Registry(revision)).Catalog!;

    [Fact] // C-FORMCAT
    public void Form_catalog_loads_finds_forms_by_folder_and_menu_and_exports_what_it_imports()
    {
        var catalog = Catalog();

        var tree = catalog.ReadComponentTree("card", "r1")!;
        Assert.Equal(["customers", "orders"], tree.Roots.Select(node => node.Component.Id));
        Assert.Equal(["name", "status"], tree.Roots[0].Children.Select(node => node.Component.Id));
        Assert.Equal("card", Assert.Single(catalog.FindByFolder("customers")).FormId);
        Assert.Equal("r1", catalog.ResolveMenuItem("main", "customers").Form.Revision);
        Assert.Equal("spare", Assert.Single(catalog.ListUnplacedForms()).FormId);
        Assert.Null(catalog.ReadForm("card", "stale"));

        var reimported = PublishedFormCatalog.Import(Model(), catalog.Export().GetRawText()).Catalog!;
        Assert.True(JsonElement.DeepEquals(catalog.Export(), reimported.Export()));
    }

    [Fact]
    public void Form_catalog_rejects_a_binding_to_an_unpublished_field_and_a_model_of_another_revision()
    {
        var snapshot = Snapshot() with { Forms = [new PublishedFormSchema("bad", "b1",
            [new PublishedFormComponent("x", "textBox", null, 0) { Bindings = [new PublishedFormBinding("value", 10, 9, LegacyFieldType.Text)] }])] };
        var load = PublishedFormCatalog.Load(Model(), snapshot);
        Assert.Null(load.Catalog);
        Assert.Equal(PublishedFormIssue.AttributeNotPublished, Assert.Single(load.Diagnostics).Issue);

        Assert.Contains(PublishedFormCatalog.Load(Model("m2"), Snapshot()).Diagnostics, item => item.Issue == PublishedFormIssue.ModelRevisionMismatch);
    }

    [Fact] // C-FORMDRAFT
    public void Form_draft_edits_are_published_into_a_new_catalog_under_a_new_revision()
    {
        var catalog = Catalog();
        var draft = PublishedFormDraft.Open(catalog, "card", "r1")!;
        draft = draft.EditLabel(draft.DraftRevision, "name", "en", "Customer name").Draft!;
        draft = draft.EditComponentProperties(draft.DraftRevision, "name", [new FormDraftPropertyEdit("width", JsonSerializer.SerializeToElement(240))]).Draft!;
        draft = draft.AddComponent(draft.DraftRevision, "customers", 2, new PublishedFormComponent("note", "textBox", null, null)).Draft!;
        draft = draft.Move(draft.DraftRevision, "status", "orders", 0).Draft!;
        var reopened = PublishedFormDraft.Reopen(catalog, draft.Export().GetRawText());
        Assert.Null(reopened.Issue);

        var published = catalog.Publish(reopened.Draft!, catalog.CatalogRevision, reopened.Draft!.DraftRevision);

        Assert.Null(published.Issue);
        var form = published.Catalog!.ReadForm("card", published.FormRevision!)!;
        var name = form.Components.Single(component => component.Id == "name");
        Assert.Equal("Customer name", name.Labels!["en"]);
        Assert.Equal(240, name.Properties!.Single().Value.GetInt32());
        Assert.Equal("orders", form.Components.Single(component => component.Id == "status").ParentId);
        Assert.Contains(form.Components, component => component.Id == "note");
        Assert.Null(published.Catalog.ReadForm("card", "r1"));
        Assert.NotNull(catalog.ReadForm("card", "r1"));
    }

    [Fact]
    public void Form_draft_refuses_stale_revisions_a_container_cycle_and_a_property_not_declared_for_layout()
    {
        var catalog = Catalog();
        var draft = PublishedFormDraft.Open(catalog, "card", "r1")!;
        var edited = draft.EditLabel(draft.DraftRevision, null, "en", "Card").Draft!;

        Assert.Equal(FormDraftEditIssue.RevisionMismatch, edited.EditLabel(draft.DraftRevision, null, "en", "Again").Issue);
        Assert.Equal(FormDraftPublishIssue.DraftRevisionMismatch, catalog.Publish(edited, catalog.CatalogRevision, draft.DraftRevision).Issue);
        Assert.Equal(FormDraftPublishIssue.BaseRevisionMismatch, Catalog().Publish(edited, catalog.CatalogRevision, edited.DraftRevision).Issue);
        var property = edited.EditComponentProperties(edited.DraftRevision, "name", [new FormDraftPropertyEdit("color", JsonSerializer.SerializeToElement("red"))]);
        Assert.Equal(FormDraftEditIssue.InvalidPropertyEdit, property.Issue);
        Assert.Equal(PublishedFormIssue.InvalidProperty, property.ComponentDiagnostic!.Issue);
    }

    private static readonly PublishedFormSessionRevision Session = new("crm", "m1", "card", "r1");

    private static RecordMutationRead Read(string revision, string status) => Read(revision, LegacyValue.FromText(status));

    private static RecordMutationRead Read(string revision, LegacyValue status) => new(
        new RecordMutationScope(new ExchangePublicationPin("crm", "m1"), 10, LegacyDatabaseVersion.V11, "a1", 1),
        revision,
        new LegacyRecord(7, new Dictionary<string, LegacyValue> { ["Name"] = LegacyValue.FromText("Ada"), ["Status"] = status }));

    [Fact] // C-FORMSTATE
    public void Form_state_is_read_through_its_binding_and_a_proposal_on_a_moved_record_is_stale()
    {
        var catalog = Catalog();
        var declaration = new PublishedFormStateDeclaration(Session, new FormBindingSlot("status", "value"), "c1",
            [LegacyValue.FromText("open"), LegacyValue.FromText("closed")]);

        var displayed = PublishedFormStateReview.Read(catalog, declaration, Read("v1", "open"));
        var current = PublishedFormStateReview.Read(catalog, declaration, Read("v2", "closed"));
        Assert.Null(displayed.Issue);
        Assert.Equal(LegacyValue.FromText("open"), displayed.State!.Value);

        var change = PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("closed"), current.State!);
        Assert.Equal(PublishedFormStateIssue.StaleRevision, change.Issue);
        Assert.Null(PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("closed"), displayed.State).Issue);
        Assert.Equal(PublishedFormStateIssue.InvalidProposedState,
            PublishedFormStateReview.Review(displayed.State, LegacyValue.FromText("lost"), displayed.State).Issue);
        Assert.Equal(PublishedFormStateIssue.InvalidObservedState,
            PublishedFormStateReview.Read(catalog, declaration, Read("v3", LegacyValue.FromInteger(3))).Issue);
    }

    [Fact] // C-MASTER
    public void Master_detail_plan_queries_the_orders_of_the_selected_customer()
    {
        var bindings = new PublishedMasterDetailBindings("crm", "m1", "card", "r1",
            [new PublishedMasterDetailBinding(new FormBindingSlot("customers", "rows"), new FormBindingSlot("orders", "rows"), 1)]);
        var selection = new MasterDetailSelection("crm", "m1", "card", "r1", 1,
            new MasterDetailKey(new FormBindingSlot("customers", "rows"), 10, 7), []);

        var plan = MasterDetailRefreshPlanner.Plan(Catalog(), bindings, Model(), selection);

        Assert.Null(plan.Diagnostic);
        var detail = Assert.Single(plan.Details);
        Assert.Equal(20, detail.DetailClassId);
        Assert.Equal(new QueryReverseLink(10, 7, 1), detail.Request.ReverseLink);
        Assert.True(detail.MatchesResult(selection));
        Assert.False(detail.MatchesResult(selection with { SelectionRevision = 2 }));

        var twoMasters = bindings with { Bindings = [.. bindings.Bindings, new PublishedMasterDetailBinding(new FormBindingSlot("card", "rows"), new FormBindingSlot("orders", "rows"), 1)] };
        Assert.Equal(MasterDetailIssue.AmbiguousBinding, MasterDetailRefreshPlanner.Plan(Catalog(), twoMasters, Model(), selection).Diagnostic.Issue);
        Assert.Equal(MasterDetailIssue.PublicationMismatch,
            MasterDetailRefreshPlanner.Plan(Catalog(), bindings, Model(), selection with { FormRevision = "r0" }).Diagnostic.Issue);
    }

    [Fact] // C-SESSION
    public void Session_fields_conflict_when_the_current_model_dropped_a_field_the_form_binds()
    {
        var catalog = Catalog();
        var intent = new PublishedSessionFieldIntent(PublishedSessionFieldAccess.Save, [new PublishedAttributeId(10, 1), new PublishedAttributeId(10, 2)]);

        Assert.True(catalog.ValidateSessionFields(Session, Publication("m2"), intent).IsCompatible);

        var conflict = catalog.ValidateSessionFields(Session, Publication("m2", withStatus: false), intent).Conflict!;
        var diagnostic = Assert.Single(conflict.Diagnostics);
        Assert.Equal(PublishedSessionFieldIssue.FieldRemoved, diagnostic.Issue);
        Assert.Equal(new PublishedAttributeId(10, 2), diagnostic.Attribute);
        Assert.Equal(PublishedSessionFieldIssue.OpeningArtifactNotPublished,
            catalog.ValidateSessionFields(Session with { FormRevision = "r0" }, Publication("m2"), intent).Conflict!.Diagnostics.Single().Issue);
    }
}
