/*
 * Keeps an append-only, revisioned catalog of message channels, templates and preparation assets
 * for one campaign audience publication, and resolves a template with its channel and pinned
 * assets for preview. Open checks the audience pin and channel keys, checks that the model
 * publication matches the pin, and builds the model index that template validation uses. Publish
 * merges an update into a chosen revision with optimistic concurrency and appends the result only
 * when it extends the latest revision. Resolve and Preview read one stored revision and check that
 * every referenced item is published in it and can be prepared. A single lock guards the history
 * list.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class MessageAssetCatalog
{
    /// <summary>
    /// Publication the catalog was opened for; Publish and Resolve require callers to present its
    /// Pin, and Preview passes it to evaluation.
    /// </summary>
    private readonly CampaignAudiencePublication audience;
    /// <summary>
    /// Model index built in Open; ValidateTemplateEntry checks each template declaration against
    /// it.
    /// </summary>
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
    /// <summary>
    /// Channel keys from the audience, compared ordinally; ValidateChannel rejects any channel
    /// whose version key is not in this set.
    /// </summary>
    private readonly ImmutableHashSet<string> channelKeys;
    /// <summary>
    /// Each snapshot's position in this list equals its Revision, because revision 0 is seeded here
    /// and Publish appends only baseline.Revision + 1 on top of the last entry.
    /// </summary>
    private readonly List<MessageAssetCatalogSnapshot> history;
    /// <summary>
    /// Guards every read and append of history.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Seeds history with revision 0, which has no channels, templates or assets, so revision 0
    /// always exists and is the first valid expectedRevision.
    /// </summary>
    private MessageAssetCatalog(
        CampaignAudiencePublication audience,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        ImmutableHashSet<string> channelKeys)
    {
        this.audience = audience;
        this.model = model;
        this.channelKeys = channelKeys;
        history = new List<MessageAssetCatalogSnapshot>
        { new(0, audience, ImmutableDictionary<MessageAssetVersion, MessageChannelDeclaration>.Empty,
            ImmutableDictionary<MessageAssetVersion, MessageCatalogTemplate>.Empty,
            ImmutableDictionary<MessagePreparationAssetId, MessagePreparationAssetDeclaration>.Empty) };
    }

    /// <summary>
    /// Returns either a catalog or a diagnostic, never both; checks run in a fixed order: audience
    /// pin, channel keys, model presence, model scope, model indexing.
    /// </summary>
    public static MessageAssetCatalogOpenResult Open(
        SavedFilterPublication publication,
        CampaignAudiencePublication audience)
    {
        // A null audience or null pin fails here, as does any pin token that OpaqueQueryToken
        // rejects or a default (uninitialised) ChannelKeys array.
        var pin = audience?.Pin;
        if (pin is null || !OpaqueQueryToken.IsValid(pin.ModelContext)
            || !OpaqueQueryToken.IsValid(pin.ModelRevision)
            || !OpaqueQueryToken.IsValid(pin.CampaignKey)
            || !OpaqueQueryToken.IsValid(pin.CampaignRevision)
            || audience.ChannelKeys.IsDefault)
        {
            return new(null, new("INVALID_PUBLICATION", "/audience"));
        }

        // An invalid key or a repeated key fails at its index, e.g. a duplicate at position 2
        // reports "/audience/channelKeys/2".
        var channels = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
        for (var index = 0; index < audience.ChannelKeys.Length; index++)
        {
            var key = audience.ChannelKeys[index];
            if (!OpaqueQueryToken.IsValid(key) || !channels.Add(key))
            {
                return new(null, new("INVALID_PUBLISHED_CHANNEL", $"/audience/channelKeys/{index}"));
            }
        }

        // Only after the audience checks pass is the model publication examined.
        var model = publication?.Model;
        if (model is null)
        {
            return new(null, new("INVALID_MODEL_PUBLICATION", "/model"));
        }
        // The model must come from the same model context and revision that the audience pin
        // names, otherwise MODEL_SCOPE_MISMATCH.
        if (publication.ModelContext != pin.ModelContext || model.ModelRevision != pin.ModelRevision)
        {
            return new(null, new("MODEL_SCOPE_MISMATCH", "/model"));
        }

        // A null index is reported with the same code as a missing model.
        var modelIndex = PublishedModelCompatibilityAnalyzer.IndexModel(
            model,
            PublishedModelEvidenceSource.CurrentModel,
            []);
        if (modelIndex is null)
        {
            return new(null, new("INVALID_MODEL_PUBLICATION", "/model"));
        }
        // Goes over a ToArray of the entries so each class definition can be reassigned without
        // changing the collection being enumerated, and rebuilds its Fields, References,
        // ReverseReferences, unique-constraint attribute lists and Extensions through ToArray.
        foreach (var (id, definition) in modelIndex.Classes.ToArray())
        {
            modelIndex.Classes[id] = definition with
            {
                Fields = definition.Fields.ToArray(),
                References = definition.References?.ToArray(),
                ReverseReferences = definition.ReverseReferences?.ToArray(),
                UniqueConstraints = definition.UniqueConstraints?.Select(
                    constraint => constraint?.AttributeIds is null
                    ? constraint
                    : constraint with { AttributeIds = constraint.AttributeIds.ToArray() }).ToArray(),
                Extensions = definition.Extensions?.ToArray()
            };
        }

        // The channel set built above becomes the catalog's fixed channel-key set.
        return new(
            new MessageAssetCatalog(audience, modelIndex, channels.ToImmutable()),
            null);
    }

    /// <summary>
    /// Latest revision, read under the lock.
    /// </summary>
    public MessageAssetCatalogSnapshot Current
    {
        get
        {
            lock (gate)
            {
                return history[^1];
            }
        }
    }

    /// <summary>
    /// Returns null for a negative revision or one not yet published, rather than throwing.
    /// </summary>
    public MessageAssetCatalogSnapshot Get(int revision)
    {
        lock (gate)
        {
            return revision >= 0 && revision < history.Count ? history[revision] : null;
        }
    }

    /// <summary>
    /// Optimistic publish: the caller names the revision its update was built on. The result says
    /// whether a new revision was appended; a replay or no-op returns an existing snapshot with
    /// false.
    /// </summary>
    public MessageAssetCatalogPublishResult Publish(
        int expectedRevision,
        MessageAssetCatalogUpdate update)
    {
        // Shape checks need no shared state, so they run before taking the lock.
        if (update is null || update.Channels.IsDefault || update.Templates.IsDefault
            || update.PreparationAssets.IsDefault)
        {
            return new(
                null,
                false,
                new CampaignAudiencePreviewDiagnostic(
                    "INVALID_CATALOG_UPDATE",
                    "/update"));
        }
        // An update must carry the exact pin the catalog was opened with.
        if (update.Publication != audience.Pin)
        {
            return new(
                null,
                false,
                new CampaignAudiencePreviewDiagnostic(
                    "PUBLICATION_MISMATCH",
                    "/update/publication"));
        }

        lock (gate)
        {
            // An expected revision that was never published is reported as stale.
            if (expectedRevision < 0 || expectedRevision >= history.Count)
            {
                return new(
                    null,
                    false,
                    new CampaignAudiencePreviewDiagnostic(
                        "STALE_CATALOG_REVISION",
                        "/expectedRevision"));
            }
            var baseline = history[expectedRevision];
            // Apply always runs against the named baseline, even when newer revisions exist, so a
            // retried update can be compared with what it produced before.
            var validation = Apply(baseline, update, out var proposed);
            // Baseline is not the latest: the update can only succeed as a replay. Example:
            // history holds 0..3, expectedRevision is 2; if applying the update to revision 2
            // yields a change and revision 3 matches it, revision 3 is returned with false.
            if (expectedRevision != history[^1].Revision)
            {
                var nextRevision = history[expectedRevision + 1];
                // A failed validation or a no-op against an old baseline both come back as
                // STALE_CATALOG_REVISION, not as the validation diagnostic.
                return proposed is not null && proposed != baseline
                    && IsReplay(nextRevision, proposed, update)
                    ? new(nextRevision, false, null)
                    : new(null, false,
                        new CampaignAudiencePreviewDiagnostic(
                            "STALE_CATALOG_REVISION",
                            "/expectedRevision"));
            }
            // Validation failed against the latest revision, so its diagnostic is returned
            // unchanged.
            if (proposed is null)
            {
                return new(null, false, validation);
            }
            // Apply hands back the baseline itself when nothing new was added, so no empty
            // revision is appended.
            if (proposed == baseline)
            {
                return new(baseline, false, null);
            }
            // Appended under the same lock that checked it was the latest, so revisions stay
            // contiguous.
            history.Add(proposed);
            return new(proposed, true, null);
        }
    }

    /// <summary>
    /// Reads one snapshot through Get and then works on that snapshot only, so later publishes do
    /// not affect this result.
    /// </summary>
    public MessageAssetCatalogResolveResult Resolve(int revision, MessageAssetScope scope)
    {
        var snapshot = Get(revision);
        if (snapshot is null)
        {
            return new(
                null,
                new CampaignAudiencePreviewDiagnostic(
                    "CATALOG_REVISION_NOT_PUBLISHED",
                    "/catalogRevision"));
        }
        // The revision is checked first, so an unknown revision wins over a malformed scope.
        if (scope is null || !MessageAssetPreview.IsValid(scope.Channel)
            || !MessageAssetPreview.IsValid(scope.Template)
            || !OpaqueQueryToken.IsValid(scope.TopicKey))
        {
            return new(null, new("INVALID_PREVIEW_SCOPE", "/request/scope"));
        }
        // The scope must name the pin stored in the snapshot's audience.
        if (scope.Publication != snapshot.Audience.Pin)
        {
            return new(
                null,
                new("PUBLICATION_MISMATCH", "/request/scope/publication"));
        }
        // MissingVersion tells apart an unknown channel key from a known key whose requested
        // version is not in this revision.
        if (!snapshot.Channels.TryGetValue(scope.Channel, out var channel))
        {
            return new(
                null,
                MissingVersion(
                    snapshot.Channels.Keys,
                    scope.Channel,
                    "CHANNEL",
                    "/request/scope/channel"));
        }
        if (!snapshot.Templates.TryGetValue(scope.Template, out var template))
        {
            return new(
                null,
                MissingVersion(
                    snapshot.Templates.Keys,
                    scope.Template,
                    "TEMPLATE",
                    "/request/scope/template"));
        }
        // A template is only usable through the channel and topic it was declared for.
        if (template.Declaration.Channel != scope.Channel
            || template.Declaration.TopicKey != scope.TopicKey)
        {
            return new(
                null,
                new("TEMPLATE_SCOPE_MISMATCH", "/catalog/template"));
        }
        // Only Ready and DataDependent channels pass; otherwise the channel's own reason code is
        // reported at the channel path.
        if (!CanPrepare(channel.Capability))
        {
            return new(
                null,
                new CampaignAudiencePreviewDiagnostic(
                    channel.Capability.ReasonCode,
                    "/request/scope/channel"));
        }

        // Builder is sized to the pin count so MoveToImmutable can hand over the filled array.
        var assets = ImmutableArray.CreateBuilder<MessagePreparationAssetDeclaration>(
            template.Pins.Length);
        for (var index = 0; index < template.Pins.Length; index++)
        {
            // The indexer relies on Publish having checked that every pin of a template names an
            // asset present in the same merged snapshot.
            var asset = snapshot.PreparationAssets[template.Pins[index].Id];
            if (!CanPrepare(asset.Capability))
            {
                return new(
                    null,
                    new CampaignAudiencePreviewDiagnostic(
                        asset.Capability.ReasonCode,
                        $"/catalog/template/pins/{index}"));
            }
            assets.Add(asset);
        }
        return new(
            new MessageAssetCatalogSelection(channel, template, assets.MoveToImmutable()),
            null);
    }

    /// <summary>
    /// Adds request checks to Resolve and then evaluates against the resolved channel and template
    /// declaration.
    /// </summary>
    public MessageAssetPreviewResult Preview(int revision, MessageAssetPreviewRequest request)
    {
        // A default EvaluatedAt counts as a missing request.
        if (request is null || request.EvaluatedAt == default)
        {
            return new(
                null,
                new CampaignAudiencePreviewDiagnostic(
                    "INVALID_PREVIEW_SCOPE",
                    "/request"));
        }
        var resolved = Resolve(revision, request.Scope);
        if (resolved.Selection is null)
        {
            return new(null, resolved.Diagnostic);
        }
        // Only the template declaration is passed on; the resolved assets are not used by this
        // evaluation call.
        return MessageAssetPreview.EvaluateResolved(
            audience,
            request,
            resolved.Selection.Channel,
            resolved.Selection.Template.Declaration,
            "/catalog/template/declaration");
    }

    /// <summary>
    /// Merges an update into a baseline in three steps and returns the first diagnostic; proposed
    /// stays null on failure, is the baseline itself when nothing was added, and otherwise is a new
    /// snapshot one revision higher.
    /// </summary>
    private CampaignAudiencePreviewDiagnostic Apply(
        MessageAssetCatalogSnapshot baseline,
        MessageAssetCatalogUpdate update,
        out MessageAssetCatalogSnapshot proposed)
    {
        proposed = null;
        // Channels are merged first because template validation needs the merged channel set.
        var channelDiagnostic = Merge(
            baseline.Channels,
            update.Channels,
            channel => channel.Version,
            ValidateChannel,
            (left, right) => left == right,
            "/update/channels",
            out var mergedChannels);
        if (channelDiagnostic is not null)
        {
            return channelDiagnostic;
        }
        // Assets are keyed by pin id and compared by capability and pin evidence.
        var assetDiagnostic = Merge(
            baseline.PreparationAssets,
            update.PreparationAssets,
            asset => asset.Pin.Id,
            ValidateAsset,
            SameAsset,
            "/update/preparationAssets",
            out var mergedAssets);
        if (assetDiagnostic is not null)
        {
            return assetDiagnostic;
        }
        // Templates come last, checked against the merged channels and assets, so one update can
        // add a template together with the channel and assets it uses.
        var templateDiagnostic = Merge(
            baseline.Templates,
            update.Templates,
            template => template.Declaration.Version,
            (template, path) => ValidateTemplateEntry(
                template,
                path,
                mergedChannels,
                mergedAssets),
            SameTemplate,
            "/update/templates",
            out var mergedTemplates);
        if (templateDiagnostic is not null)
        {
            return templateDiagnostic;
        }
        // Merge returns the previous dictionary instance when it adds nothing, so three reference
        // matches mean the update changed nothing.
        proposed = ReferenceEquals(mergedChannels, baseline.Channels)
            && ReferenceEquals(mergedTemplates, baseline.Templates)
            && ReferenceEquals(mergedAssets, baseline.PreparationAssets)
            ? baseline
            : new MessageAssetCatalogSnapshot(
                baseline.Revision + 1,
                baseline.Audience,
                mergedChannels,
                mergedTemplates,
                mergedAssets);
        return null;
    }

    /// <summary>
    /// A channel must have a valid version, a key published by the audience and a valid capability,
    /// checked in that order.
    /// </summary>
    private CampaignAudiencePreviewDiagnostic ValidateChannel(
        MessageChannelDeclaration channel,
        string path)
    {
        if (!MessageAssetPreview.IsValid(channel.Version))
        {
            return new("INVALID_CHANNEL_DECLARATION", path);
        }
        if (!channelKeys.Contains(channel.Version.Key))
        {
            return new("CHANNEL_NOT_PUBLISHED", path + "/version");
        }
        return !MessageAssetPreview.IsValidCapability(channel.Capability)
            ? new("INVALID_CHANNEL_CAPABILITY", path + "/capability")
            : null;
    }

    /// <summary>
    /// Any pin problem is reported before the capability is checked.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic ValidateAsset(
        MessagePreparationAssetDeclaration asset,
        string path)
    {
        var pinFailure = ValidatePin(asset.Pin, path + "/pin");
        return pinFailure ?? (MessageAssetPreview.IsValidCapability(asset.Capability)
            ? null
            : new("INVALID_ASSET_CAPABILITY", path + "/capability"));
    }

    /// <summary>
    /// Checks a template in order: declaration shape, channel present in the merged channels, model
    /// check, sample parts, then each pin; the first failure is returned.
    /// </summary>
    private CampaignAudiencePreviewDiagnostic ValidateTemplateEntry(
        MessageCatalogTemplate entry,
        string path,
        ImmutableDictionary<MessageAssetVersion, MessageChannelDeclaration> channels,
        ImmutableDictionary<MessagePreparationAssetId, MessagePreparationAssetDeclaration> assets)
    {
        var valuePath = path + "/declaration";
        var declaration = entry.Declaration;
        // A ClassId of 0 is rejected as a missing class.
        if (declaration is null || !MessageAssetPreview.IsValid(declaration.Version)
            || !MessageAssetPreview.IsValid(declaration.Channel)
            || !OpaqueQueryToken.IsValid(declaration.TopicKey)
            || declaration.ClassId == 0 || declaration.Fields.IsDefault
            || entry.Pins.IsDefault)
        {
            return new("INVALID_TEMPLATE_DECLARATION", path);
        }
        // Checked against the merged channels, so a channel added in the same update counts.
        if (!channels.ContainsKey(declaration.Channel))
        {
            return MissingVersion(
                channels.Keys,
                declaration.Channel,
                "CHANNEL",
                valuePath + "/channel");
        }
        var templateDiagnostic = MessageAssetPreview.ValidateTemplate(declaration, model, valuePath);
        if (templateDiagnostic is not null)
        {
            return templateDiagnostic;
        }
        var sampleDiagnostic = ValidateSampleParts(declaration, valuePath);
        if (sampleDiagnostic is not null)
        {
            return sampleDiagnostic;
        }
        // Key is (kind, version key) for attachments and (kind, null) for every other kind, so a
        // template may pin at most one asset of each non-attachment kind and one attachment per
        // key.
        var seenPins = new HashSet<(MessagePreparationAssetKind, string)>();
        for (var index = 0; index < entry.Pins.Length; index++)
        {
            var pin = entry.Pins[index];
            var pinPath = $"{path}/pins/{index}";
            var failure = ValidatePin(pin, pinPath);
            if (failure is not null)
            {
                return failure;
            }
            var assetId = pin.Id;
            if (!seenPins.Add((
                assetId.Kind,
                assetId.Kind == MessagePreparationAssetKind.Attachment
                ? assetId.Version.Key
                : null)))
            {
                return new("AMBIGUOUS_PREPARATION_ASSET_PIN", pinPath);
            }
            // A topic pin must point at the template's own topic key.
            if (assetId.Kind == MessagePreparationAssetKind.Topic
                && assetId.Version.Key != declaration.TopicKey)
            {
                return new("TEMPLATE_TOPIC_PIN_MISMATCH", pinPath);
            }
            // When missing, only keys of the same asset kind decide between the NOT_PUBLISHED and
            // REVISION_NOT_PUBLISHED codes.
            if (!assets.TryGetValue(assetId, out var prepared))
            {
                return MissingVersion(
                    assets.Keys.Where(key => key.Kind == assetId.Kind)
                        .Select(key => key.Version),
                    assetId.Version,
                    "PREPARATION_ASSET",
                    pinPath);
            }
            // The template's pin must match the published asset's attachment evidence as well as
            // its id.
            if (!SamePin(pin, prepared.Pin))
            {
                return new("ATTACHMENT_EVIDENCE_MISMATCH", pinPath + "/attachment");
            }
        }
        return null;
    }

    /// <summary>
    /// Each sample part must be a non-null literal with text or a field output whose key is among
    /// the template's declared fields.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic ValidateSampleParts(
        MessageTemplateDeclaration template,
        string path)
    {
        // Missing or empty sample parts are accepted without further checks.
        if (template.SampleParts.IsDefaultOrEmpty)
        {
            return null;
        }
        var fields = template.Fields.Select(field => field.Key)
            .ToHashSet(StringComparer.Ordinal);
        for (var index = 0; index < template.SampleParts.Length; index++)
        {
            var part = template.SampleParts[index];
            var partPath = $"{path}/sampleParts/{index}";
            switch (part)
            {
                // Case order matters: null-content guards come first, then the undeclared-field
                // check, then the plain cases that accept.
                case MessageSamplePart.Literal literal when literal.Text is null:
                case MessageSamplePart.Field output when output.Key is null:
                    return new("INVALID_SAMPLE_PART", partPath);
                case MessageSamplePart.Field output when !fields.Contains(output.Key):
                    return new("SAMPLE_FIELD_NOT_DECLARED", partPath + "/key");
                case MessageSamplePart.Literal:
                case MessageSamplePart.Field:
                    break;
                // Reached by a null part or any other part type.
                default:
                    return new("INVALID_SAMPLE_PART", partPath);
            }
        }
        return null;
    }

    /// <summary>
    /// An id must have a defined kind and valid version; attachments must carry evidence and other
    /// kinds must carry none.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic ValidatePin(
        MessagePreparationAssetPin pin,
        string path)
    {
        var id = pin?.Id;
        if (id is null || !Enum.IsDefined(id.Kind) || !MessageAssetPreview.IsValid(id.Version))
        {
            return new("INVALID_PREPARATION_ASSET_PIN", path);
        }
        // Evidence needs a 64-character Sha256 made only of ASCII hex digits, in either case, and
        // a non-negative ByteLength.
        if (id.Kind == MessagePreparationAssetKind.Attachment)
        {
            return pin.Attachment is { Sha256: { Length: 64 } } evidence
                && evidence.ByteLength >= 0
                && evidence.Sha256.All(char.IsAsciiHexDigit)
                ? null
                : new("INVALID_ATTACHMENT_EVIDENCE", path + "/attachment");
        }
        return pin.Attachment is null
            ? null
            : new("INVALID_ATTACHMENT_EVIDENCE", path + "/attachment");
    }

    /// <summary>
    /// Adds new declarations to a copy of previous; a key already present is accepted only when it
    /// equals the stored entry. An update cannot replace or remove an entry, only add or repeat it.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic Merge<TKey, T>(
        ImmutableDictionary<TKey, T> previous,
        ImmutableArray<T> declarations,
        Func<T, TKey> identity,
        Func<T, string, CampaignAudiencePreviewDiagnostic> validate,
        Func<T, T, bool> same,
        string path,
        out ImmutableDictionary<TKey, T> merged) where T : class
    {
        // merged stays the previous instance until the first Add, which lets Apply detect a no-op
        // by reference.
        merged = previous;
        var seen = new HashSet<TKey>();
        for (var index = 0; index < declarations.Length; index++)
        {
            var declaration = declarations[index];
            var valuePath = $"{path}/{index}";
            if (declaration is null)
            {
                return new("INVALID_ASSET_DECLARATION", valuePath);
            }
            var failure = validate(declaration, valuePath);
            if (failure is not null)
            {
                return failure;
            }
            var key = identity(declaration);
            // The same key twice in one update fails even if both declarations are identical.
            if (!seen.Add(key))
            {
                return new("AMBIGUOUS_ASSET_DECLARATION", valuePath);
            }
            if (!merged.TryGetValue(key, out var accepted))
            {
                merged = merged.Add(key, declaration);
                continue;
            }
            // Repeating an accepted entry unchanged is allowed; a differing one is a conflict.
            if (!same(accepted, declaration))
            {
                return new("ASSET_REVISION_CONFLICT", valuePath);
            }
        }
        return null;
    }

    /// <summary>
    /// Picks the error code by key: e.g. kind "CHANNEL" gives CHANNEL_REVISION_NOT_PUBLISHED when
    /// some published version shares the requested key, else CHANNEL_NOT_PUBLISHED.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic MissingVersion(
        IEnumerable<MessageAssetVersion> versions,
        MessageAssetVersion requested,
        string kind,
        string path)
    {
        return new(
            versions.Any(version => version.Key == requested.Key)
            ? kind + "_REVISION_NOT_PUBLISHED"
            : kind + "_NOT_PUBLISHED",
            path);
    }

    /// <summary>
    /// Ready and DataDependent are the only statuses that allow preparation.
    /// </summary>
    private static bool CanPrepare(OperationCapability capability)
    {
        return capability.Status is LegacyCapabilityStatus.Ready
            or LegacyCapabilityStatus.DataDependent;
    }

    /// <summary>
    /// Two null attachments count as equal; Sha256 is compared ignoring case, so upper- and
    /// lower-case hex digests of the same value match.
    /// </summary>
    private static bool SamePin(
        MessagePreparationAssetPin left,
        MessagePreparationAssetPin right)
    {
        return left.Id == right.Id
            && left.Attachment?.ByteLength == right.Attachment?.ByteLength
            && string.Equals(
                left.Attachment?.Sha256,
                right.Attachment?.Sha256,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Capability uses ==, and pins go through SamePin for case-insensitive evidence.
    /// </summary>
    private static bool SameAsset(
        MessagePreparationAssetDeclaration left,
        MessagePreparationAssetDeclaration right)
    {
        return left.Capability == right.Capability && SamePin(left.Pin, right.Pin);
    }

    /// <summary>
    /// Compares fields and sample parts in order and pins position by position, so reordered pins
    /// make templates differ.
    /// </summary>
    private static bool SameTemplate(MessageCatalogTemplate left, MessageCatalogTemplate right)
    {
        var a = left.Declaration;
        var b = right.Declaration;
        return a.Version == b.Version && a.Channel == b.Channel
            && a.TopicKey == b.TopicKey && a.ClassId == b.ClassId
            && a.Fields.SequenceEqual(b.Fields)
            && a.SampleParts.AsSpan().SequenceEqual(b.SampleParts.AsSpan())
            && left.Pins.Length == right.Pins.Length
            && left.Pins.Zip(right.Pins).All(pair => SamePin(pair.First, pair.Second));
    }

    /// <summary>
    /// Treats an update as already applied when the revision after its baseline has exactly as many
    /// channels, templates and assets as the proposal, and holds an equal entry for every supplied
    /// item.
    /// </summary>
    private static bool IsReplay(
        MessageAssetCatalogSnapshot accepted,
        MessageAssetCatalogSnapshot proposed,
        MessageAssetCatalogUpdate update)
    {
        return MatchesUpdate(
                accepted.Channels,
                proposed.Channels.Count,
                update.Channels,
                channel => channel.Version,
                (left, right) => left == right)
            && MatchesUpdate(
                accepted.Templates,
                proposed.Templates.Count,
                update.Templates,
                template => template.Declaration.Version,
                SameTemplate)
            && MatchesUpdate(
                accepted.PreparationAssets,
                proposed.PreparationAssets.Count,
                update.PreparationAssets,
                asset => asset.Pin.Id,
                SameAsset);
    }

    /// <summary>
    /// Equal counts rule out a later revision that also contains other additions; supplied items
    /// may repeat entries that were already in the baseline.
    /// </summary>
    private static bool MatchesUpdate<TKey, T>(
        ImmutableDictionary<TKey, T> accepted,
        int proposedCount,
        ImmutableArray<T> supplied,
        Func<T, TKey> identity,
        Func<T, T, bool> same)
    {
        return accepted.Count == proposedCount
            && supplied.All(item => accepted.TryGetValue(identity(item), out var stored)
                && same(stored, item));
    }
}
