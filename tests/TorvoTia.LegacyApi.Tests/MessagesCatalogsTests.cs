/*
 * Exercises the campaign, messaging, status-review, provider, trigger, parity, admin-directory,
 * area, command-graph and connector reviews with small in-memory fixtures. Each test asserts
 * either the accepted result or the diagnostic that a refusal carries. Static helpers build the
 * shared pins, publications and requests once, and each test then changes a single argument or
 * uses a with-expression so that exactly one check fails. A result carries either a populated
 * payload (Report, State, Plan, Tree, Value) or a diagnostic, and each test reads whichever one
 * its case expects. The message catalog is the only object here whose revision advances across
 * calls within one test.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Contracts.Catalog;
using TorvoTia.LegacyApi.Contracts.Parity;

namespace TorvoTia.LegacyApi.Tests;

/// <summary>Messages, campaigns, reviews, parity and catalogs.</summary>
public class MessagesCatalogsTests
{
    /// <summary>
    /// Fixed base instant for every timestamp in the file. Commands and evidence are placed at
    /// whole-minute or whole-day offsets from it, so their relative order is deterministic.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Every audience request, eligibility evidence, preparation command and message scope below
    /// carries this same pin, so none of the accepted cases fails on a pin mismatch.
    /// </summary>
    static readonly CampaignPublicationPin Pin = new("ctx", "m1", "spring", "c1");
    /// <summary>
    /// Publishes only the "email" channel. A candidate on "sms" is therefore refused with
    /// CANDIDATE_CHANNEL_NOT_PUBLISHED, as the malformed-input test shows.
    /// </summary>
    static readonly CampaignAudiencePublication Audience = new(Pin, ["email"]);
    /// <summary>
    /// Recipient keys are records, so two separate calls such as R("ana") compare equal, and
    /// Assert.Equal can match audience arrays element by element.
    /// </summary>
    static CampaignRecipientKey R(string key) => new(key, "email");
    /// <summary>
    /// Evidence id is "ev-" plus the key, and consent defaults to granted. Passing consent: false
    /// is what produces a ConsentDenied exclusion. A destination group is only set when a
    /// shared-destination case needs one.
    /// </summary>
    static CampaignEligibility Eligible(string key, bool? consent = true, Guid? group = null) =>
        new(R(key), "ev-" + key, consent, true) { DestinationGroupKey = group };

    /// <summary>
    /// The single manual source always lists ana, ben, ana, cid, so every preview sees four
    /// candidate rows, one of which repeats ana. Only the exclusions and the eligibility entries
    /// vary between tests.
    /// </summary>
    static CampaignAudiencePreviewRequest AudienceRequest(
        ImmutableArray<CampaignAudienceExclusion> exclusions, params CampaignEligibility[] entries) =>
        new(Pin, [new("manual", [R("ana"), R("ben"), R("ana"), R("cid")])], exclusions, new(Pin, [.. entries]));

    [Fact] // C-AUDIENCE
    public void AudiencePreviewDeduplicatesAndExcludes()
    {
        // Ben is excluded explicitly with reason key "opt-out" and cid for denied consent, which
        // leaves ana alone. The counts record is compared whole, so any change to how rows are
        // counted breaks this assertion.
        var result = CampaignAudiencePreview.Preview(Audience, AudienceRequest(
            [new(R("ben"), "opt-out")], Eligible("ana"), Eligible("ben"), Eligible("cid", consent: false)));

        // A successful preview carries a Report and no diagnostic. Refusals carry a Diagnostic
        // instead, which is why the malformed-input test reads that member.
        var report = result.Report!;
        Assert.Equal([R("ana")], report.Audience.ToArray());
        Assert.Equal(new CampaignAudienceCounts(4, 3, 1, 2, 1), report.Counts);
        // Exclusions come back in candidate order: ben (index 0) before cid (index 1), matching
        // their order in the manual source.
        Assert.Equal([CampaignAudienceExclusionReason.ExplicitExclusion], report.Exclusions[0].Reasons.ToArray());
        Assert.Equal(["opt-out"], report.Exclusions[0].ExplicitReasonKeys.ToArray());
        Assert.Equal([CampaignAudienceExclusionReason.ConsentDenied], report.Exclusions[1].Reasons.ToArray());
    }

    [Fact]
    public void AudienceSharedDestinationKeepsThePreferredRecipient()
    {
        var shared = Guid.NewGuid();
        // The with-expression keeps the pin and the email channel and only adds a conflict policy
        // that ranks "ben" and excludes all parties to a conflict that has no ranking.
        var publication = Audience with { DestinationConflictPolicy = new(["ben"], CampaignUnrankedDestinationConflict.ExcludeAll) };
        // Ana and ben share one destination group, and cid has none. Under the policy, ranked ben
        // keeps the destination, ana is dropped with ben recorded as the retained recipient, and
        // cid is dropped for missing group evidence.
        var report = CampaignAudiencePreview.Preview(publication, AudienceRequest(
            [], Eligible("ana", group: shared), Eligible("ben", group: shared), Eligible("cid"))).Report!;

        Assert.Equal([R("ben")], report.Audience.ToArray());
        var ana = Assert.Single(report.Exclusions, row => row.Recipient == R("ana"));
        Assert.Equal([CampaignAudienceExclusionReason.SharedDestinationConflict], ana.Reasons.ToArray());
        Assert.Equal(R("ben"), ana.RetainedForDestination);
        Assert.Equal([CampaignAudienceExclusionReason.MissingDestinationGroupEvidence],
            Assert.Single(report.Exclusions, row => row.Recipient == R("cid")).Reasons.ToArray());
        // One pair is lost to the destination conflict (ana) and one to missing group evidence
        // (cid), giving (1, 1).
        Assert.Equal((1, 1), (report.Counts.DestinationConflictExcludedPairs, report.Counts.DestinationGroupEvidenceExcludedPairs));
    }

    [Fact]
    public void AudienceRejectsMalformedInput()
    {
        // An exclusion whose reason key is only whitespace is refused, and the diagnostic path
        // points at exclusion index 0 of the request.
        Assert.Equal(new CampaignAudiencePreviewDiagnostic("INVALID_EXCLUSION", "/request/exclusions/0"),
            CampaignAudiencePreview.Preview(Audience, AudienceRequest([new(R("ben"), " ")], Eligible("ana"))).Diagnostic);
        // Listing the same recipient twice in the eligibility evidence is refused as ambiguous,
        // even though both entries are identical.
        Assert.Equal("AMBIGUOUS_ELIGIBILITY_EVIDENCE",
            CampaignAudiencePreview.Preview(Audience, AudienceRequest([], Eligible("ana"), Eligible("ana"))).Diagnostic!.Code);
        // A candidate on the unpublished "sms" channel is refused before any eligibility is
        // considered. The evidence list here is empty.
        Assert.Equal("CANDIDATE_CHANNEL_NOT_PUBLISHED", CampaignAudiencePreview.Preview(Audience,
            new(Pin, [new("manual", [new("ana", "sms")])], [], new(Pin, []))).Diagnostic!.Code);
    }

    /// <summary>
    /// Evidence covers all three recipients and takes a second timestamp exactly one hour after the
    /// first. The revision and the instant are the caller's to choose.
    /// </summary>
    static CampaignPreparationEvidence Evidence(long revision, DateTimeOffset at) =>
        new(revision, at, at.AddHours(1), new(Pin, [Eligible("ana"), Eligible("ben"), Eligible("cid")]));

    /// <summary>
    /// The expected revision defaults to the state's current revision, so a command is fresh unless
    /// a test passes an explicit stale value. The key must differ from every key already used.
    /// </summary>
    static CampaignPreparationCommand Command(CampaignPreparationState state, string key, int minutes,
        CampaignPreparationAction action, DateTimeOffset? plannedFor = null, long? expected = null) =>
        new(state.PreparationId, Pin, expected ?? state.Revision, key, T0.AddMinutes(minutes), action, plannedFor);

    [Fact] // C-CAMPAIGN
    public void CampaignIsPreviewedScheduledAndPaused()
    {
        // Opening uses key "open-1" at T0 + 1 minute, with evidence captured at T0. Only ana and
        // ben are candidates, so the draft preview holds two audience pairs.
        var opened = CampaignPreparation.Open(Audience, new(Guid.NewGuid(), "open-1", T0.AddMinutes(1),
            [new("manual", [R("ana"), R("ben")])], [], Evidence(1, T0)));
        var state = opened.State!;
        Assert.Equal((CampaignPreparationStatus.Draft, 2), (state.Status, state.CurrentPreview.Report.Counts.AudiencePairs));

        // Scheduling needs a plannedFor instant, here one day after T0, and moves the draft to
        // Scheduled with that instant recorded.
        state = CampaignPreparation.Apply(state, Command(state, "schedule-1", 2, CampaignPreparationAction.Schedule, T0.AddDays(1))).State!;
        Assert.Equal((CampaignPreparationStatus.Scheduled, T0.AddDays(1)), (state.Status, state.PlannedFor));
        // Revisions count every accepted step: open is 1, schedule is 2, pause is 3. That is why
        // the paused state reports 3.
        state = CampaignPreparation.Apply(state, Command(state, "pause-1", 3, CampaignPreparationAction.Pause)).State!;
        Assert.Equal((CampaignPreparationStatus.Paused, 3L), (state.Status, state.Revision));
    }

    [Fact]
    public void CampaignRefusesReplayedStaleAndIllegalCommands()
    {
        var state = CampaignPreparation.Open(Audience, new(Guid.NewGuid(), "open-1", T0.AddMinutes(1),
            [new("manual", [R("ana")])], [], Evidence(1, T0))).State!;

        // The key used to open the preparation counts as already used, so a later command with
        // "open-1" is a replay whatever its action.
        Assert.Equal("REPLAYED_PREPARATION_COMMAND", CampaignPreparation.Apply(state,
            Command(state, "open-1", 2, CampaignPreparationAction.Cancel)).Diagnostic!.Code);
        // Expected revision 7 against an actual revision of 1 is stale, even though the cancel
        // action itself would be legal.
        Assert.Equal("STALE_PREPARATION_REVISION", CampaignPreparation.Apply(state,
            Command(state, "cancel-1", 2, CampaignPreparationAction.Cancel, expected: 7)).Diagnostic!.Code);
        // Pause is refused from Draft. The first test shows it only succeeds after the campaign
        // has been scheduled.
        Assert.Equal("INVALID_PREPARATION_TRANSITION", CampaignPreparation.Apply(state,
            Command(state, "pause-1", 2, CampaignPreparationAction.Pause)).Diagnostic!.Code);
    }

    // Messages: one published model class, one channel, one template.
    static readonly SavedFilterPublication Model = new("ctx", new PublishedModelRevision("m1",
        [new ClassModel(10, "Contact", "m1", [new ClassField("Name", LegacyFieldType.Text, false) { AttributeId = 1 }])]));
    /// <summary>
    /// Scope pairs the shared pin with email channel revision "v1", template "welcome" at revision
    /// "t1", and "news".
    /// </summary>
    static readonly MessageAssetScope Scope = new(Pin, new("email", "v1"), new("welcome", "t1"), "news");
    /// <summary>
    /// The template binds placeholder "name" to attribute 1 of class 10. Its sample parts render as
    /// literal "Hi ", the field value, then "!", so a sample value "Ana" gives "Hi Ana!".
    /// </summary>
    static readonly MessageTemplateDeclaration Template = new(Scope.Template, Scope.Channel, "news", 10,
        [new MessageTemplateField("name", 1, LegacyFieldType.Text)])
    {
        SampleParts = [new MessageSamplePart.Literal("Hi "), new MessageSamplePart.Field("name"), new MessageSamplePart.Literal("!")]
    };

    /// <summary>
    /// Ana's consent is granted and ben's denied, so exactly one recipient can be included. The
    /// sample targets ana, class 10, with attribute 1 set to "Ana".
    /// </summary>
    static MessageAssetPreviewRequest MessageRequest() =>
        new(Scope, T0.AddMinutes(5), [new("manual", [R("ana"), R("ben")])],
            new(Scope, T0, T0.AddHours(1),
                [new(R("ana"), "ev-ana", MessageConsent.Granted, true), new(R("ben"), "ev-ben", MessageConsent.Denied, true)], []))
        {
            Sample = new(Scope, R("ana"), 10, [new(1, LegacyValue.FromText("Ana"))])
        };

    [Fact] // C-MSGPREV
    public void MessagePreviewIncludesOneRecipientAndExcludesTheOther()
    {
        var channel = new MessageChannelDeclaration(Scope.Channel, new(LegacyCapabilityStatus.Supported, "SUPPORTED", false));
        // A Supported channel passes. Ana is included and ben is listed but excluded, in candidate
        // order.
        var result = MessageAssetPreview.Evaluate(Model, new(Audience, [channel], [Template]), MessageRequest());

        var report = result.Report!;
        Assert.Equal([R("ana")], report.Audience.Audience.ToArray());
        Assert.Equal([true, false], report.Decisions.Select(decision => decision.IncludedInPreview));
        // A denied consent is still reported under the code CONSENT_MISSING.
        Assert.Equal("CONSENT_MISSING", report.Decisions[1].ConsentIssueCode);
        Assert.Equal("Hi Ana!", report.Sample!.Text);
        // The preview succeeds and renders a sample, yet the report is still not deliverable, so
        // preview success does not imply deliverability.
        Assert.False(report.IsDeliverable);
    }

    [Fact]
    public void MessagePreviewRefusesBlockedChannelAndUnincludedSample()
    {
        var blocked = new MessageChannelDeclaration(Scope.Channel, new(LegacyCapabilityStatus.MigrationRequired, "MIGRATION_REQUIRED", false));
        // A MigrationRequired channel refuses the whole evaluation, and the diagnostic code is the
        // capability's own code string.
        Assert.Equal("MIGRATION_REQUIRED", MessageAssetPreview.Evaluate(Model, new(Audience, [blocked], [Template]), MessageRequest()).Diagnostic!.Code);

        // Advisory lets the channel check pass, so the next check is reached. The sample now
        // targets ben, whose consent is denied and who is therefore not included.
        var channel = blocked with { Capability = new(LegacyCapabilityStatus.Advisory, "ADVISORY", false) };
        var request = MessageRequest() with { Sample = MessageRequest().Sample! with { Recipient = R("ben") } };
        Assert.Equal("SAMPLE_RECIPIENT_NOT_INCLUDED", MessageAssetPreview.Evaluate(Model, new(Audience, [channel], [Template]), request).Diagnostic!.Code);
    }

    [Fact] // C-MSGCAT
    public void MessageCatalogPublishesResolvesAndPreviews()
    {
        // The catalog opens at revision 0 with nothing published. Publish takes the revision the
        // caller expects to be current.
        var catalog = MessageAssetCatalog.Open(Model, Audience).Catalog!;
        var update = new MessageAssetCatalogUpdate(Pin,
            [new(Scope.Channel, new(LegacyCapabilityStatus.Ready, "READY", false))], [new(Template, [])], []);

        // Publishing against expected revision 0 creates revision 1 and reports a change. Get and
        // Resolve then address that revision number.
        var published = catalog.Publish(0, update);
        Assert.Equal((1, true), (published.Snapshot!.Revision, published.Changed));
        Assert.Same(published.Snapshot, catalog.Get(1));
        Assert.Equal(Template, catalog.Resolve(1, Scope).Selection!.Template.Declaration);
        Assert.Equal("Hi Ana!", catalog.Preview(1, MessageRequest()).Report!.Sample!.Text);

        // A retry of the accepted update returns the same revision; a different one is stale.
        Assert.Equal((1, false), (catalog.Publish(0, update).Snapshot!.Revision, catalog.Publish(0, update).Changed));
        Assert.Equal("STALE_CATALOG_REVISION", catalog.Publish(0, update with { Templates = [] }).Diagnostic!.Code);
        // Only template revision "t1" was published, so asking for "t2" under the same template
        // name fails resolution.
        Assert.Equal("TEMPLATE_REVISION_NOT_PUBLISHED", catalog.Resolve(1, Scope with { Template = new("welcome", "t2") }).Diagnostic!.Code);
    }

    // CRM status review: class 10 holds a text Status field (attribute 2).
    static readonly CrmStatusScope CrmScope = new(new ExchangePublicationPin("ctx", "m1"), 10);
    static readonly SavedFilterPublication CrmModel = new("ctx", new PublishedModelRevision("m1",
        [new ClassModel(10, "Case", "m1", [new ClassField("Status", LegacyFieldType.Text, false) { AttributeId = 2 }])]));
    /// <summary>
    /// Declaration "d1" watches attribute 2, declares the states open and closed, and permits only
    /// the transition from open to closed.
    /// </summary>
    static readonly CrmStatusDeclaration CrmDeclaration = new(CrmScope, "d1", 2,
        [new("open", LegacyValue.FromText("open")), new("closed", LegacyValue.FromText("closed"))], [new("open", "closed")]);

    /// <summary>
    /// Both the proposal and the current record start from the same value, so the record always
    /// agrees with the proposal's starting state. Only the target value and the declaration
    /// revision vary.
    /// </summary>
    static CrmStatusReviewResult CrmReview(string from, string to, string declarationRevision = "d1")
    {
        // Record 5 at revision "r1" is pinned inside the status scope.
        var record = new CrmStatusRecordPin(CrmScope, 5, "r1");
        return CrmStatusReview.Evaluate(CrmModel,
            new(record, declarationRevision, LegacyValue.FromText(from), LegacyValue.FromText(to)), CrmDeclaration,
            new(record, new LegacyRecord(5, new Dictionary<string, LegacyValue> { ["Status"] = LegacyValue.FromText(from) })));
    }

    [Fact] // C-CRMSTATUS
    public void CrmStatusTransitionIsAllowed()
    {
        var result = CrmReview("open", "closed");
        Assert.Equal(CrmStatusReviewDisposition.Allowed, result.Disposition);
        // The report exposes the proposed state's declared key, not just the raw value.
        Assert.Equal("closed", result.Report!.Proposed.Key);
    }

    [Fact]
    public void CrmStatusReviewDispositions()
    {
        // Proposing the current value is reported as Unchanged rather than as a transition.
        Assert.Equal(CrmStatusReviewDisposition.Unchanged, CrmReview("open", "open").Disposition);
        // Closed to open is not declared, so it is Unsupported with a transition diagnostic.
        Assert.Equal((CrmStatusReviewDisposition.Unsupported, "STATUS_TRANSITION_NOT_DECLARED"),
            (CrmReview("closed", "open").Disposition, CrmReview("closed", "open").Diagnostic!.Code));
        // The proposal names declaration "d0" while the declaration is "d1", so the review reports
        // Stale before judging the transition.
        Assert.Equal((CrmStatusReviewDisposition.Stale, "STATUS_DECLARATION_REVISION_MISMATCH"),
            (CrmReview("open", "closed", "d0").Disposition, CrmReview("open", "closed", "d0").Diagnostic!.Code));
    }

    // Provider commands
    static readonly ProviderCommandIdentity Provider = new(
        new(new ExchangePublicationPin("ctx", "m1"), "sms", "default", "p1", "2.0", 1, "a1", "sendSms"), "ext-1", "req-1");
    /// <summary>
    /// A Supported declaration with the flag set lets reviews reach the observation checks.
    /// </summary>
    static readonly ProviderCommandDeclaration ProviderDeclaration = new(Provider, new(LegacyCapabilityStatus.Supported, "SUPPORTED", false), true);

    [Fact] // C-PROVIDER
    public void ProviderCommandUnknownOutcomeProposesSameKeyRetry()
    {
        // A single Unknown observation yields a proposal to retry under the same key, and the
        // provider's retry-after of 12 seconds is carried through unchanged.
        var receipt = ProviderCommandReview.Review(Provider, ProviderDeclaration, new(0, 3, 5),
            [new(Provider, "o1", ProviderCommandOutcome.Unknown, RetryAfterSeconds: 12)]).Receipt!;
        Assert.Equal((ProviderCommandOutcome.Unknown, ProviderCommandProposal.RetrySameKey, 12),
            (receipt.Outcome, receipt.Proposal, receipt.RetryAfterSeconds));
    }

    [Fact]
    public void ProviderCommandConflictsAndRefusals()
    {
        // An Accepted observation with reference "p-1" and a Confirmed one with "p-2" disagree.
        // The combined outcome is Conflicting, and the proposal is quarantine rather than retry.
        var conflicting = ProviderCommandReview.Review(Provider, ProviderDeclaration, new(0, 3, 5),
            [new(Provider, "o1", ProviderCommandOutcome.Accepted, "p-1"), new(Provider, "o2", ProviderCommandOutcome.Confirmed, "p-2", "res")]).Receipt!;
        Assert.Equal((ProviderCommandOutcome.Conflicting, ProviderCommandProposal.Quarantine), (conflicting.Outcome, conflicting.Proposal));

        // The same Accepted observation without its reference argument is refused as invalid, so
        // Accepted requires that value.
        Assert.Equal("INVALID_PROVIDER_OBSERVATION", ProviderCommandReview.Review(Provider, ProviderDeclaration, new(0, 3, 5),
            [new(Provider, "o1", ProviderCommandOutcome.Accepted)]).Diagnostic!.Code);
        // An Unavailable capability refuses the review even with an empty observation list.
        Assert.Equal("PROVIDER_OPERATION_UNAVAILABLE", ProviderCommandReview.Review(Provider,
            ProviderDeclaration with { Capability = OperationCapability.FromStatus(LegacyCapabilityStatus.Unavailable) }, new(0, 3, 5), []).Diagnostic!.Code);
    }

    // Trigger diagnostics
    static readonly TriggerPublicationScope TriggerScope = new("pub", new("c1", "m1"), "db-1", LegacyDatabaseVersion.V12, 1, "a1");
    static readonly TriggerCapturePin TriggerPin = new(TriggerScope, "saveOrder", Guid.NewGuid(), Guid.NewGuid());
    /// <summary>
    /// Event "beforeWrite" runs inside the transaction and "notify" after commit. Captured calls
    /// are checked against these phases.
    /// </summary>
    static readonly TriggerDiagnosticPublication TriggerPublication = new(TriggerScope, "saveOrder",
        [new("beforeWrite", TriggerEventPhase.Transaction), new("notify", TriggerEventPhase.PostCommit)]);

    /// <summary>
    /// A call with no parent becomes a root. A parent id must name another call in the same
    /// capture.
    /// </summary>
    static TriggerInvocationEvidence Call(Guid id, Guid? parent, string eventId, TriggerEventPhase phase, long order) =>
        new(new(TriggerPin, id), parent is { } p ? new(TriggerPin, p) : null, eventId, phase, order, TriggerInvocationOutcome.Completed);

    [Fact] // C-TRIGGER
    public void TriggerCallsDecodeIntoATree()
    {
        Guid root = Guid.NewGuid(), child = Guid.NewGuid(), post = Guid.NewGuid();
        // Calls are listed out of order (orders 4, 2, 1), and the child appears before its parent.
        // Decoding must sort by order and attach children regardless of list position.
        var capture = new TriggerCapture(TriggerPin, new(TriggerTransactionOutcome.Committed, 3),
            TriggerCaptureCoverage.Complete, TriggerCaptureCoverage.Complete,
            [Call(post, null, "notify", TriggerEventPhase.PostCommit, 4), Call(child, root, "beforeWrite", TriggerEventPhase.Transaction, 2),
             Call(root, null, "beforeWrite", TriggerEventPhase.Transaction, 1)]);

        var tree = TriggerDiagnosticReview.Decode(TriggerPublication, TriggerPin, capture).Tree!;
        // Roots are ordered by call order: root (1) before post (4). Child (2) sits under root,
        // not among the roots.
        Assert.Equal([root, post], tree.Roots.Select(node => node.CallId));
        Assert.Equal(child, Assert.Single(tree.Roots[0].Children).CallId);
    }

    [Fact]
    public void TriggerRejectsContradictoryEvidence()
    {
        // The post-commit call carries order 2, below the 3 given with the committed outcome. It
        // is rejected at its phase, with a path pointing at call 0.
        var early = new TriggerCapture(TriggerPin, new(TriggerTransactionOutcome.Committed, 3),
            TriggerCaptureCoverage.Complete, TriggerCaptureCoverage.Partial,
            [Call(Guid.NewGuid(), null, "notify", TriggerEventPhase.PostCommit, 2)]);
        Assert.Equal(new TriggerDiagnosticRejection(TriggerDiagnosticIssue.ContradictoryTransaction, "/capture/calls/0/phase"),
            TriggerDiagnosticReview.Decode(TriggerPublication, TriggerPin, early).Rejection);

        // The parent id is a fresh Guid that matches no call in the capture.
        var orphan = early with { Calls = [Call(Guid.NewGuid(), Guid.NewGuid(), "beforeWrite", TriggerEventPhase.Transaction, 1)] };
        Assert.Equal(TriggerDiagnosticIssue.MissingParent, TriggerDiagnosticReview.Decode(TriggerPublication, TriggerPin, orphan).Rejection!.Issue);
        // The capture still holds the contradictory post-commit call, yet the empty operation id
        // is what gets reported, so selection is checked before the calls.
        Assert.Equal(TriggerDiagnosticIssue.InvalidSelection,
            TriggerDiagnosticReview.Decode(TriggerPublication, TriggerPin with { OperationId = "" }, early).Rejection!.Issue);
    }

    // Parity: the registry is the JSON form ParityRegistryValidator reads (parity-registry.v1.json).
    const string ActiveRevision = ParityScopeRevisionReview.ActiveRevision;
    /// <summary>
    /// Operations the validator treats as registered. A function naming any other operation
    /// produces an error.
    /// </summary>
    static readonly string[] Operations = ["getRecord", "queryRecords", "exportRecords"];

    /// <summary>
    /// Each function is Accepted for version 9 with test ids, evidence and approval "ap-" plus the
    /// id. Versions 10 to 12 are left Unknown with every evidence field null.
    /// </summary>
    static string Function(string id, string operation) => $$"""
        {"functionId":"{{id}}","area":"records","title":"{{id}}","requirementId":"REQ-{{id}}","competitorRef":"C-{{id}}",
         "operationId":"{{operation}}","alternateOperationIds":[],"requiresExternalEvidence":false,
         "assessments":[
          {"targetVersions":[9],"dbVersion":9,"positiveTestId":"pos-{{id}}","negativeTestId":"neg-{{id}}","evidenceRef":"ev-{{id}}",
           "sourceCommit":"abc123","buildSha":"b1","status":"Accepted","reason":null,"approvalRef":"ap-{{id}}"},
          {"targetVersions":[10,11,12],"dbVersion":null,"positiveTestId":null,"negativeTestId":null,"evidenceRef":null,
           "sourceCommit":null,"buildSha":null,"status":"Unknown","reason":null,"approvalRef":null}]}
        """;

    /// <summary>
    /// Both functions always appear in the registry. Only the revision and the backoffice profile's
    /// function list vary. The returned stream is read by the reviewer.
    /// </summary>
    static MemoryStream Registry(string revision, params string[] functionIds) => new(Encoding.UTF8.GetBytes($$"""
        {"schemaVersion":1,"revision":"{{revision}}","specificationSha256":"{{ParityRegistry.ApprovedSpecificationSha256}}",
         "inventoryBaseCommit":"0123456789abcdef0123456789abcdef01234567","targetVersions":[9,10,11,12],
         "functions":[{{Function("read-record", "getRecord")}},{{Function("query-records", "queryRecords")}}],
         "profiles":[{"profileId":"backoffice","targetVersions":[9,10,11,12],"functionIds":[{{string.Join(",", functionIds.Select(id => $"\"{id}\""))}}],
           "scopeStatus":"InScope","approvalRef":"scope-1"}]}
        """));

    /// <summary>Approves every assessment's evidence; only read-record's is independent unless allIndependent.</summary>
    sealed class Approvals(bool allIndependent = true) : IParityApprovals
    {
        /// <summary>
        /// Strips the "ap-" prefix, so "ap-read-record" yields id "read-record". Read-record maps
        /// to getRecord and every other id to queryRecords. Evidence is Recorded rather than
        /// Independent only when allIndependent is false and the id is not read-record.
        /// </summary>
        public ApprovedParityEvidence? FindEvidence(string approvalRef) => approvalRef["ap-".Length..] is var id
            ? new(ActiveRevision, id, "REQ-" + id, "C-" + id, id == "read-record" ? "getRecord" : "queryRecords", "abc123", "b1", LegacyDatabaseVersion.V9,
                "run-1", "fixture-1", "pos-" + id, "neg-" + id, "t1", "t2", "t3",
                allIndependent || id == "read-record" ? ParityEvidenceOrigin.Independent : ParityEvidenceOrigin.Recorded, true, true, true, false)
            : null;
        /// <summary>
        /// Scope approval holds only for the active revision together with approval "scope-1", so a
        /// plan on any other revision is never scope-approved.
        /// </summary>
        public bool IsScopeApproved(string registryRevision, string profileId, LegacyDatabaseVersion version, string approvalRef) =>
            registryRevision == ActiveRevision && approvalRef == "scope-1";
    }

    /// <summary>
    /// One stage-1 combination: backoffice, read-record, version 9, evidence "ev-read-record".
    /// </summary>
    static ParityStagePlan Plan(string revision = ActiveRevision) =>
        new(1, revision, [new("backoffice", "read-record", LegacyDatabaseVersion.V9, "ev-read-record", "qa")]);

    [Fact] // C-PARITY
    public void ParityStageIsReadyWithIndependentApprovals()
    {
        // Version 9 of read-record carries accepted evidence and an approved scope, so nothing
        // blocks the plan.
        var review = ParityStageReadiness.Review(Registry(ActiveRevision, "read-record"), Operations, Plan(), new Approvals());

        Assert.Empty(review.Errors);
        Assert.True(review.AllDeclaredRequirementsAccepted);
        Assert.Equal("ev-read-record", review.Matrix.Single(row => row.FunctionId == "read-record" && row.TargetVersion == LegacyDatabaseVersion.V9).AcceptedEvidenceRef);
        // The profile requires one function and has one accepted.
        Assert.Equal((1, 1), (review.ProfileCoverage[0].RequiredFunctions, review.ProfileCoverage[0].AcceptedFunctions));
    }

    [Fact]
    public void ParityStageBlocksWithoutApprovalOrOnAnotherRevision()
    {
        // Without approvals, the only blocker on the single combination is the unapproved profile
        // scope.
        var unapproved = ParityStageReadiness.Review(Registry(ActiveRevision, "read-record"), Operations, Plan());
        Assert.Equal(["PROFILE_SCOPE_UNAPPROVED"], unapproved.RequiredCombinations[0].Blockers.Select(blocker => blocker.Code));

        // query-records is Accepted in the file, but its evidence was only recorded, not independent.
        var unbacked = ParityStageReadiness.Review(Registry(ActiveRevision, "read-record"), Operations, Plan(), new Approvals(false));
        // The error is raised for query-records even though the profile does not list it, so every
        // Accepted assessment in the registry is checked, not only the required ones.
        Assert.Equal(["'query-records', version 9: the approved evidence is not independent."], unbacked.Errors);
        Assert.False(unbacked.AllDeclaredRequirementsAccepted);

        // Plan revision "old" differs from the registry's, so a revision-mismatch blocker is
        // added, possibly alongside others.
        var stale = ParityStageReadiness.Review(Registry(ActiveRevision, "read-record"), Operations, Plan("old"), new Approvals());
        Assert.Contains("REGISTRY_REVISION_MISMATCH", stale.RequiredCombinations[0].Blockers.Select(blocker => blocker.Code));
        // Registering only getRecord leaves query-records naming an operation the validator does
        // not know.
        Assert.Equal(["'query-records' names operation 'queryRecords', which is not registered."],
            ParityStageReadiness.Review(Registry(ActiveRevision, "read-record"), ["getRecord"], Plan(), new Approvals()).Errors);
        // A numeric revision fails JSON decoding, and the error names the JSON path of the bad
        // member.
        Assert.Equal(["Invalid registry JSON at $.revision."],
            ParityStageReadiness.Review(new MemoryStream("{\"revision\":1}"u8.ToArray()), Operations, Plan()).Errors);
    }

    [Fact] // C-PARITYREV
    public void ParityScopeRevisionReportsTheChangedProfile()
    {
        // The first registry has a different revision and lists both functions, while the active
        // one lists read-record only. The report describes the move to the active registry, so
        // query-records is reported as removed.
        var report = ParityScopeRevisionReview.Review(Registry("2026-11-01-scope-1.3", "read-record", "query-records"),
            Registry(ActiveRevision, "read-record"), Operations);

        Assert.True(report.IsValid);
        Assert.Equal(ActiveRevision, report.Active.Revision);
        // The active registry's digest is reported as 64 hex characters, the length of a SHA-256
        // hex string.
        Assert.Equal(64, report.Active.RegistrySha256.Length);
        Assert.True(report.HasInventoryScopeChanges);
        Assert.Equal(["query-records"], report.Profiles[0].Versions[0].RemovedObligations);
    }

    [Fact]
    public void ParityScopeRevisionRefusesAReusedOrWrongRevision()
    {
        // Both registries share the active revision but differ in scope, which is refused.
        Assert.Equal(["Changed inventory scope requires a distinct registry revision."], ParityScopeRevisionReview.Review(
            Registry(ActiveRevision, "read-record", "query-records"), Registry(ActiveRevision, "read-record"), Operations).Errors);
        // An active registry whose revision is not the expected active revision is reported as an
        // error.
        Assert.Contains("Active: revision does not match the scope decision for specification 1.4.", ParityScopeRevisionReview.Review(
            Registry(ActiveRevision, "read-record"), Registry("2027-scope-2", "read-record"), Operations).Errors);
    }

    // Admin directory
    static readonly AdminDirectoryPin DirectoryPin = new(new("main", LegacyDatabaseVersion.V12, "a1", "site-1", "all"), "r1");
    /// <summary>
    /// One user and one group. The directory below declares the group as containing the user.
    /// </summary>
    static readonly AdminDirectoryIdentity User = new(AdminDirectoryKind.User, "u1"), Group = new(AdminDirectoryKind.Group, "g1");

    /// <summary>
    /// Extra declarations are appended after Ana and Admins, so tests can add a duplicate or a
    /// conflicting entry for the same identity.
    /// </summary>
    static AdminDirectoryResult<AdminDirectoryView> OpenDirectory(params AdminDirectoryDeclaration[] extra) =>
        AdminDirectoryView.Open(DirectoryPin, new(DirectoryPin,
            [new(User, "Ana", "active"), new(Group, "Admins", "active"), .. extra], [new(Group, User)]));

    [Fact] // C-ADMINDIR
    public void AdminDirectoryOpensAndNavigatesMemberships()
    {
        var view = OpenDirectory().Value!;

        // Discovery filtered to users returns only u1, not the group.
        Assert.Equal(["u1"], view.Discover(new(AdminDirectoryKind.User)).Value!.Items.Select(item => item.Reference.Identity.Id));
        Assert.Equal("Admins", view.Find(new(DirectoryPin, Group)).Value!.DisplayName);
        Assert.Equal(User, Assert.Single(view.MembersOf(new(DirectoryPin, Group)).Value!.Items).Reference.Identity);
        Assert.Equal(Group, Assert.Single(view.GroupsOf(new(DirectoryPin, User)).Value!.Items).Reference.Identity);
    }

    [Fact]
    public void AdminDirectoryRefusals()
    {
        // Repeating the user with identical fields is a duplicate, while the same identity with a
        // different display name is a conflict.
        Assert.Equal(AdminDirectoryIssue.DuplicateEntry, OpenDirectory(new AdminDirectoryDeclaration(User, "Ana", "active")).Issue);
        Assert.Equal(AdminDirectoryIssue.ConflictingIdentity, OpenDirectory(new AdminDirectoryDeclaration(User, "Anna", "active")).Issue);
        var view = OpenDirectory().Value!;
        // Lookups carry the pin, and revision "r0" against the opened "r1" is refused as stale.
        Assert.Equal(AdminDirectoryIssue.StaleRevision, view.Find(new(DirectoryPin with { Revision = "r0" }, User)).Issue);
        // Asking for members of a user is refused because only groups have members.
        Assert.Equal(AdminDirectoryIssue.NotAGroup, view.MembersOf(new(DirectoryPin, User)).Issue);
    }

    // Areas: a Site master (class 1) with Room details (class 2) linked by Room.Site (attribute 21).
    static readonly PublishedModelRevision AreaModel = new("m1",
    [
        new ClassModel(1, "Site", "m1", [new ClassField("Name", LegacyFieldType.Text, false) { AttributeId = 1 }])
            { References = [], ReverseReferences = [new ClassReverseReference(21, 2)] },
        new ClassModel(2, "Room", "m1", [new ClassField("Name", LegacyFieldType.Text, false) { AttributeId = 20 },
            new ClassField("Site", LegacyFieldType.Reference, false) { AttributeId = 21 }])
            { References = [new ClassReference(21, "Site", 1)], ReverseReferences = [] }
    ]);
    /// <summary>
    /// Both slots bind the "rows" member. The components below bind "rows" to class 1 (sites) and
    /// class 2 (rooms).
    /// </summary>
    static readonly FormBindingSlot Sites = new("sites", "rows"), Rooms = new("rooms", "rows");
    /// <summary>
    /// Links the sites slot as master to the rooms slot as detail through attribute 21 (Room.Site).
    /// </summary>
    static readonly PublishedMasterDetailBindings AreaBindings = new("scope", "m1", "plan", "f1", [new(Sites, Rooms, 21)]);
    /// <summary>
    /// The master key is class 1, record 100, so a room belongs to this master when its Site value
    /// is 100.
    /// </summary>
    static readonly MasterDetailKey SiteKey = new(Sites, 1, 100);
    /// <summary>
    /// Areas in this scope are rooms (class 2) under master record 100, joined by attribute 21.
    /// </summary>
    static readonly AreaSetScope AreaScope = new("scope", "m1", "plan", "f1", SiteKey, Rooms, 2, 21);
    static readonly AreaSetKey Floor1 = new(AreaScope, "floor-1");
    static readonly MasterDetailSelection SiteSelection = new("scope", "m1", "plan", "f1", 1, SiteKey, []);

    /// <summary>
    /// Loads a form "plan" at revision "f1" with two grids, and fails the test at once if loading
    /// reports any diagnostic.
    /// </summary>
    static PublishedFormCatalog AreaForms()
    {
        var load = PublishedFormCatalog.Load(AreaModel, new PublishedFormCatalogSnapshot(1, "m1",
        [
            new PublishedFormSchema("plan", "f1",
            [
                new PublishedFormComponent("sites", "grid", null, 0) { Bindings = [new("rows", 1)] },
                new PublishedFormComponent("rooms", "grid", null, 1) { Bindings = [new("rows", 2)] }
            ])
        ]));
        Assert.Empty(load.Diagnostics);
        return load.Catalog;
    }

    /// <summary>
    /// Axis-aligned square from (x, y) to (x + size, y + size). Square(20, 0) spans x 20 to 30 and
    /// y 0 to 10.
    /// </summary>
    static AreaGeometry Square(double x, double y, double size = 10) =>
        new([new(x, y), new(x + size, y), new(x + size, y + size), new(x, y + size)], "#00aa00");

    /// <summary>
    /// Every set uses background "bg-1". Select and filter requests must name the same background.
    /// </summary>
    static AreaSet Floor(AreaSetKey key, params AreaShape[] areas) => new(key, [.. areas]) { BackgroundId = "bg-1" };

    [Fact] // C-AREASEL
    public void AreaIsSelectedByAPointInsideItsPolygon()
    {
        var forms = AreaForms();
        var set = Floor(Floor1, new(201, Square(0, 0)), new(202, Square(20, 0)));

        // Point (25, 5) lies inside Square(20, 0) and outside Square(0, 0), so area 202 is picked.
        var picked = AreaSetEditor.SelectAtPoint(forms, AreaBindings, AreaModel, set, SiteSelection,
            new(set, 1, AreaDisplayOrder.FrontToBack), new(25, 5), new(1, 0, 0), 2);
        Assert.Null(picked.Diagnostic);
        // The selection points at room 202 of class 2 and takes selection revision 2 from the last
        // argument. The site key becomes its parent.
        Assert.Equal((2, 202, 2L), (picked.Selection.Master.ClassId, picked.Selection.Master.RecordId, picked.Selection.SelectionRevision));
        Assert.Equal([SiteKey], picked.Selection.ParentKeys.ToArray());

        // Direct selection by record id picks 201 without any geometry test.
        Assert.Equal(201, AreaSetEditor.Select(forms, AreaBindings, AreaModel, set, SiteSelection, new(Floor1, "bg-1", 201), 2).Selection.Master.RecordId);
        Assert.Null(AreaSetEditor.Validate(forms, AreaBindings, AreaModel, Floor1, set));

        // The second set reuses the key with id "floor-2" and holds only area 201.
        var floor2 = Floor(Floor1 with { Id = "floor-2" }, new AreaShape(201, Square(0, 0)));
        // Switching to floor-2 clears the current selection even though 201 also exists there.
        var switched = AreaSetEditor.SwitchSet(forms, AreaBindings, AreaModel, [set, floor2], set, floor2.Key, new(Floor1, "bg-1", 201));
        Assert.Equal((floor2, null), (switched.ActiveSet, switched.Selection));

        // The filter keeps only record 202, so the selected 201 is no longer displayed and the
        // selection is cleared.
        var filtered = AreaSetEditor.ApplyFilter(forms, AreaBindings, AreaModel, set, SiteSelection,
            new(Floor1, "bg-1", 1, ImmutableArray.Create(202)), new(Floor1, "bg-1", 201));
        Assert.Equal([202], filtered.DisplayedSet.Areas.Select(area => area.RecordId));
        Assert.Null(filtered.Selection);
    }

    [Fact]
    public void AreaPickRefusesMissesOverlapsAndStaleDisplays()
    {
        var forms = AreaForms();
        // Square(0, 0) spans 0 to 10 and Square(5, 5) spans 5 to 15, so the point (7, 7) lies
        // inside both areas.
        var set = Floor(Floor1, new(201, Square(0, 0)), new(202, Square(5, 5)));
        // Every pick uses y = 7. Only x, the display order and the display context change.
        AreaSetIssue? Pick(AreaDisplayOrder order, double x, AreaDisplayContext? context = null) => AreaSetEditor.SelectAtPoint(forms, AreaBindings,
            AreaModel, set, SiteSelection, context ?? new(set, 1, order), new(x, 7), new(1, 0, 0), 2).Diagnostic?.Issue;

        // The ambiguous order cannot resolve the overlap at x = 7, so the hit is refused rather
        // than guessed.
        Assert.Equal(AreaSetIssue.AmbiguousAreaHit, Pick(AreaDisplayOrder.AmbiguousMicroStation, 7));
        // Back-to-front order resolves the same overlap without a diagnostic.
        Assert.Null(Pick(AreaDisplayOrder.BackToFront, 7));
        // At x = 50 the point is outside both squares.
        Assert.Equal(AreaSetIssue.AreaNotHit, Pick(AreaDisplayOrder.FrontToBack, 50));
        // A copy of the set made with an empty with-expression is still reported stale, so the
        // display context must carry the same set instance that is being picked in.
        Assert.Equal(AreaSetIssue.StaleDisplay, Pick(AreaDisplayOrder.FrontToBack, 7, new(set with { }, 1, AreaDisplayOrder.FrontToBack)));
        // Bindings at form revision "f0" do not match the catalog's "f1".
        Assert.Equal(AreaSetIssue.PublicationMismatch, AreaSetEditor.Validate(forms, AreaBindings with { FormRevision = "f0" }, AreaModel, Floor1, set)?.Issue);
    }

    [Fact] // C-AREAEDIT
    public void AreaShapesAreAddedMovedReplacedAndRemoved()
    {
        var forms = AreaForms();
        // Starts with 201 at x 0 and 202 at x 20.
        ImmutableArray<AreaSet> sets = [Floor(Floor1, new(201, Square(0, 0)), new(202, Square(20, 0)))];
        // Room 203 has Site 100, which matches the master key, so it may be added.
        var room = new AreaDetailRow(AreaScope, new QueryRow(new Dictionary<string, LegacyValue> { ["Site"] = LegacyValue.FromInteger(100) }) { Id = 203 });

        // The new area is appended, giving the order 201, 202, 203.
        sets = AreaSetEditor.AddShape(forms, AreaBindings, AreaModel, sets, Floor1, room, Square(40, 0)).Sets;
        // Moving 203 to position 0 gives 203, 201, 202.
        sets = AreaSetEditor.MoveShape(forms, AreaBindings, AreaModel, sets, Floor1, 203, 0).Sets;
        // Only 202's geometry changes, to Square(60, 0). Its position is kept.
        sets = AreaSetEditor.ReplaceGeometry(forms, AreaBindings, AreaModel, sets, Floor1, 202, Square(60, 0)).Sets;
        // Removing 201 leaves 203, 202, so index 1 is 202 with its first vertex at x 60.
        var edit = AreaSetEditor.RemoveShape(forms, AreaBindings, AreaModel, sets, Floor1, 201);

        Assert.Null(edit.Diagnostic);
        Assert.Equal([203, 202], edit.Sets[0].Areas.Select(area => area.RecordId));
        Assert.Equal(60, edit.Sets[0].Areas[1].Geometry.Vertices[0].X);
    }

    [Fact]
    public void AreaEditsRefuseForeignRowsAndBadPositions()
    {
        var forms = AreaForms();
        ImmutableArray<AreaSet> sets = [Floor(Floor1, new AreaShape(201, Square(0, 0)))];
        // Site 999 does not match master record 100.
        var foreign = new AreaDetailRow(AreaScope, new QueryRow(new Dictionary<string, LegacyValue> { ["Site"] = LegacyValue.FromInteger(999) }) { Id = 203 });

        // A refused edit returns the input sets unchanged alongside the diagnostic.
        var added = AreaSetEditor.AddShape(forms, AreaBindings, AreaModel, sets, Floor1, foreign, Square(40, 0));
        Assert.Equal((AreaSetIssue.DetailMasterMismatch, 203), (added.Diagnostic.Issue, added.Diagnostic.RecordId));
        Assert.Equal(sets, added.Sets);
        // A set with one area only accepts position 0.
        Assert.Equal(AreaSetIssue.InvalidAreaPosition, AreaSetEditor.MoveShape(forms, AreaBindings, AreaModel, sets, Floor1, 201, 1).Diagnostic.Issue);
        // This row has id 201 and no Site value, yet the issue reported is the duplicate, so
        // identity is checked before the master link.
        Assert.Equal(AreaSetIssue.DuplicateAreaIdentity, AreaSetEditor.AddShape(forms, AreaBindings, AreaModel, sets, Floor1,
            foreign with { Row = foreign.Row with { Id = 201, Values = new Dictionary<string, LegacyValue>() } }, Square(40, 0)).Diagnostic.Issue);
    }

    // Command graphs and transactions
    static readonly CommandGraphScope GraphScope = new("pub", new("c1", "m1"), LegacyDatabaseVersion.V12, 1, "a1");
    static readonly OperationCapability Confirmed = new(LegacyCapabilityStatus.Confirmed, "CONFIRMED", false);

    /// <summary>
    /// Each contract is valid from one day before T0 to thirty days after it. The body is an empty
    /// JSON object.
    /// </summary>
    static PublishedOperationContract Contract(string operationId, ImmutableArray<PublishedCommandParameter> parameters,
        ImmutableArray<PublishedCommandResultField> results) =>
        new(new("pub", operationId, GraphScope.Revision, T0.AddDays(-1), T0.AddDays(30)), JsonDocument.Parse("{}").RootElement)
        {
            Command = new(GraphScope, Confirmed, true, parameters, results)
        };

    /// <summary>
    /// createOrder takes a customer reference to class 7 and returns orderId as a reference to
    /// class 8. addLine takes an order reference to class 8 and an integer quantity.
    /// </summary>
    static readonly CommandGraphPublication Graph = new(GraphScope, Confirmed, new PublishedOperationContractCatalog("pub",
    [
        Contract("createOrder", [new("customer", new(LegacyFieldType.Reference, ReferenceClassId: 7), true)],
            [new("orderId", new(LegacyFieldType.Reference, ReferenceClassId: 8))]),
        Contract("addLine", [new("order", new(LegacyFieldType.Reference, ReferenceClassId: 8), true), new("qty", new(LegacyFieldType.Integer), true)], [])
    ]));

    /// <summary>
    /// Step s2 takes its order from the orderId result of orderSource. The default s1 is the only
    /// step that produces that result.
    /// </summary>
    static CommandGraphIntent Intent(string orderSource = "s1") => new(GraphScope, true,
    [
        new("s1", "createOrder", [new("customer", new CommandArgumentSource.Literal(LegacyFieldType.Reference, LegacyValue.FromInteger(42)))]),
        new("s2", "addLine", [new("order", new CommandArgumentSource.PriorResult(orderSource, "orderId")),
            new("qty", new CommandArgumentSource.Literal(LegacyFieldType.Integer, LegacyValue.FromInteger(3)))])
    ]);

    [Fact] // C-CMDGRAPH
    public void CommandGraphIsPlanned()
    {
        // addLine depends on createOrder's result, so createOrder comes first in the plan.
        var plan = CommandGraphReview.Evaluate(Graph, Intent(), T0).Plan!;
        Assert.Equal(["createOrder", "addLine"], plan.Steps.Select(step => step.Step.OperationId));
    }

    [Fact]
    public void CommandGraphRejections()
    {
        // Naming step "s9" fails, with a path to step 1, argument 0, source step id.
        Assert.Equal(new CommandGraphDiagnostic(CommandGraphIssue.UnknownResultStep, "/intent/steps/1/arguments/0/source/stepId"),
            CommandGraphReview.Evaluate(Graph, Intent("s9"), T0).Diagnostic);
        // Intent revision m0 against the publication's m1 is stale.
        Assert.Equal(CommandGraphIssue.StaleRevision, CommandGraphReview.Evaluate(Graph,
            Intent() with { Scope = GraphScope with { Revision = new("c1", "m0") } }, T0).Diagnostic!.Issue);
        // At T0 + 31 days the contracts are past their T0 + 30 days end, so the contract check
        // reports Expired.
        Assert.Equal((CommandGraphIssue.OperationContractRejected, PublishedOperationContractIssue.Expired),
            (CommandGraphReview.Evaluate(Graph, Intent(), T0.AddDays(31)).Diagnostic!.Issue, CommandGraphReview.Evaluate(Graph, Intent(), T0.AddDays(31)).Diagnostic!.ContractIssue));
    }

    /// <summary>
    /// Only status 201 carries step results, with s1 returning orderId 900 of class 8. Other
    /// statuses carry none.
    /// </summary>
    static CommandTransactionResponse Response(int status, bool? committed, string? transactionId, string key = "k1") =>
        new(GraphScope, new(key, "f1"), status, committed, transactionId, status == 201
            ? [new("s1", "createOrder", [new("orderId", LegacyFieldType.Reference, LegacyValue.FromInteger(900), 8)]), new("s2", "addLine", [])]
            : []);

    [Fact] // C-CMDTXN
    public void CommandTransactionUnknownOutcomeIsProvenByTheRepeat()
    {
        var plan = CommandGraphReview.Evaluate(Graph, Intent(), T0).Plan!;
        // A 500 with no commit flag leaves the outcome open. The repeat under the same key returns
        // 201 committed as "tx-1", which settles it.
        var review = CommandTransactionReview.Evaluate(plan, new("k1", "f1"), Response(500, null, null), Response(201, true, "tx-1"));

        Assert.Equal((CommandTransactionOutcome.Committed, "tx-1"), (review.Outcome, review.TransactionId));
        // Step 1 (addLine) resolves its order argument to s1's returned orderId, 900.
        Assert.Equal(LegacyValue.FromInteger(900), review.Steps[1].ResolvedArguments[0].Value);
        // The 500 response alone, with no repeat, stays Unknown.
        Assert.Equal(CommandTransactionOutcome.Unknown, CommandTransactionReview.Evaluate(plan, new("k1", "f1"), Response(500, null, null)).Outcome);
    }

    [Fact]
    public void CommandTransactionRefusesForeignOrContradictoryResponses()
    {
        var plan = CommandGraphReview.Evaluate(Graph, Intent(), T0).Plan!;
        // A repeat sent under key "k2" does not match the request's "k1", and the path points at
        // the repeat's idempotency key.
        Assert.Equal(new CommandTransactionDiagnostic(CommandTransactionIssue.RequestMismatch, "/repeatedResponse/request/idempotencyKey"),
            CommandTransactionReview.Evaluate(plan, new("k1", "f1"), Response(500, null, null), Response(201, true, "tx-1", "k2")).Diagnostic);
        // Two committed responses naming different transaction ids are refused.
        Assert.Equal(CommandTransactionIssue.TransactionIdMismatch, CommandTransactionReview.Evaluate(plan, new("k1", "f1"),
            Response(201, true, "tx-1"), Response(201, true, "tx-2")).Diagnostic!.Issue);
        // A 201 that says it was not committed contradicts itself.
        Assert.Equal(CommandTransactionIssue.ContradictoryCommit, CommandTransactionReview.Evaluate(plan, new("k1", "f1"),
            Response(201, false, "tx-1")).Diagnostic!.Issue);
    }

    // Connector catalog
    static string Manifest(string version, string kind = "Outbound", string origin = "Vendor") => $$"""
        {"schemaVersion":1,"id":"erp-sync","releaseVersion":"{{version}}","kind":"{{kind}}","origin":"{{origin}}",
         "supportedDatabaseVersions":[11,12],"businessCommands":["createOrder"],"events":["orderCreated"],
         "externalAddresses":[{"id":"api","address":"https://erp.example.com/api"}],
         "settings":[{"id":"token","type":"Secret","required":true}]}
        """;

    [Fact] // C-CONNECTOR
    public void ConnectorCatalogLoadsAndChecksCompatibility()
    {
        // Versions sort by numeric parts, so 1.2.0 comes before 1.10.0 even though it is listed
        // second.
        var catalog = ConnectorCatalog.Load([Manifest("1.10.0"), Manifest("1.2.0")]).Catalog!;

        Assert.Equal(["1.2.0", "1.10.0"], catalog.Entries.Select(entry => entry.ReleaseVersion));
        Assert.Equal(ConnectorSettingType.Secret, catalog.Find("erp-sync", "1.2.0").Settings[0].Type);
        // Version 10 is outside the manifest's supported versions (11 and 12), and that is the
        // only issue.
        Assert.Equal("UNSUPPORTED_DATABASE_VERSION",
            Assert.Single(catalog.CheckCompatibility("erp-sync", "1.2.0", LegacyDatabaseVersion.V10).Issues).Code);
        // Stable for the command and Experimental for the event are both accepted as capabilities.
        Assert.True(catalog.CheckCompatibility("erp-sync", "1.2.0", LegacyDatabaseVersion.V12,
            new Dictionary<string, OperationCapability> { ["createOrder"] = OperationCapability.FromStatus(LegacyCapabilityStatus.Stable) },
            new Dictionary<string, OperationCapability> { ["orderCreated"] = OperationCapability.FromStatus(LegacyCapabilityStatus.Experimental) }).IsCompatible);
    }

    [Fact]
    public void ConnectorCatalogDiagnostics()
    {
        // A load that produces any diagnostic returns no catalog at all, even though the first
        // manifest is sound.
        var load = ConnectorCatalog.Load([Manifest("1.2.0"), Manifest("1.3.0", kind: "Inbound"), Manifest("1.4.0", kind: "Sideways"), Manifest("1.02.0")]);
        Assert.Null(load.Catalog);
        Assert.Equal(["CONFLICTING_IDENTITY", "INVALID_MANIFEST_JSON", "INVALID_DECLARATION"], load.Diagnostics.Select(row => row.Code));

        var catalog = ConnectorCatalog.Load([Manifest("1.2.0")]).Catalog!;
        // Without capability maps, both the command and the event lack metadata, and the operation
        // issue comes before the event issue.
        Assert.Equal(["OPERATION_METADATA_MISSING", "EVENT_METADATA_MISSING"],
            catalog.CheckCompatibility("erp-sync", "1.2.0", LegacyDatabaseVersion.V12).Issues.Select(issue => issue.Code));
    }
}
