/*
 * Checks a message asset preview request without sending anything and builds an eligibility report
 * with an optional rendered sample. Evaluate checks the publication, the request scope and the
 * model pin in a fixed order. ValidateAssets then finds the requested channel and template
 * versions, gates on channel capability and binds template fields to the indexed model through
 * ValidateTemplate. EvaluateResolved checks the eligibility snapshot window, maps entries into
 * campaign eligibility, runs the audience preview, optionally calls RenderSample and sorts the
 * per-recipient decisions. Every failure stops at the first check that fails and returns a result
 * with a null report and one diagnostic holding a code and a pointer path.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// No-send validation, eligibility and deterministic sample evidence for
/// immutable message asset versions bound to one exclusive saved-filter
/// publication. Channel capability remains evidence; callers may not turn it
/// into send/support authority.
/// </summary>
public static class MessageAssetPreview
{
    /// <summary>
    /// The checks run from the outside in: publication shape, then request scope, then pin
    /// agreement, then model identity, then asset declarations. A request that is wrong in several
    /// places therefore reports only the earliest code.
    /// </summary>
    public static MessageAssetPreviewResult Evaluate(
        SavedFilterPublication? model,
        MessageAssetPublication? publication,
        MessageAssetPreviewRequest? request)
    {
        // Default (uninitialized) immutable arrays are rejected here because ValidateAssets later
        // reads their Length, which throws on a default array.
        if (publication?.Audience?.Pin is not CampaignPublicationPin audiencePin
            || publication.Channels.IsDefault || publication.Templates.IsDefault)
        {
            return Reject("INVALID_ASSET_PUBLICATION", "/publication");
        }
        if (request?.Scope is not MessageAssetScope scope
            || !IsValid(scope.Channel) || !IsValid(scope.Template)
            || !OpaqueQueryToken.IsValid(scope.TopicKey)
            || request.EvaluatedAt == default)
        {
            return Reject("INVALID_PREVIEW_SCOPE", "/request");
        }
        // The request must target exactly the audience pin the asset publication carries. A pin
        // that differs in any compared part is rejected before the model is looked at.
        if (scope.Publication != audiencePin)
        {
            return Reject("PUBLICATION_MISMATCH", "/request/scope/publication");
        }
        // The token checks run on the pin's model context and revision, not on the model's own
        // values. The next check then requires the model to equal those pinned values.
        if (model?.Model is not PublishedModelRevision publishedModel
            || !OpaqueQueryToken.IsValid(audiencePin.ModelContext)
            || !OpaqueQueryToken.IsValid(audiencePin.ModelRevision))
        {
            return Reject("INVALID_MODEL_PUBLICATION", "/model");
        }
        if (model.ModelContext != audiencePin.ModelContext
            || publishedModel.ModelRevision != audiencePin.ModelRevision)
        {
            return Reject("MODEL_SCOPE_MISMATCH", "/model");
        }

        // When ValidateAssets returns null it has set channel and template, so the null-forgiving
        // operators below rely on that contract.
        var assetDiagnostic = ValidateAssets(
            publication, scope, publishedModel,
            out var channel, out var template, out var templateIndex);
        return assetDiagnostic is not null
            ? new MessageAssetPreviewResult(null, assetDiagnostic)
            : EvaluateResolved(
                publication.Audience, request, channel!, template!,
                $"/publication/templates/{templateIndex}");
    }

    /// <summary>
    /// Assumes the channel and template are already resolved and validated for this scope and does
    /// not check them again. Only the eligibility evidence, the audience preview and the sample are
    /// checked here.
    /// </summary>
    internal static MessageAssetPreviewResult EvaluateResolved(
        CampaignAudiencePublication publication,
        MessageAssetPreviewRequest request,
        MessageChannelDeclaration channel,
        MessageTemplateDeclaration template,
        string templatePointer)
    {
        var scope = request.Scope;
        var audiencePin = publication.Pin;
        var snapshot = request.Eligibility;
        if (snapshot is null
            || snapshot.Entries.IsDefault || snapshot.Exclusions.IsDefault)
        {
            return Reject("MISSING_ELIGIBILITY_SNAPSHOT", "/request/eligibility");
        }
        if (snapshot.Scope != scope)
        {
            return Reject("ELIGIBILITY_SCOPE_MISMATCH", "/request/eligibility/scope");
        }
        // The evidence is usable only while ObservedAt <= EvaluatedAt < ValidThrough. With an
        // observation at 10:00 and validity through 11:00, an evaluation at 11:00 is stale and one
        // at 09:59 is not yet effective.
        if (snapshot.ObservedAt == default
            || snapshot.ValidThrough <= snapshot.ObservedAt)
        {
            return Reject("INVALID_ELIGIBILITY_WINDOW", "/request/eligibility");
        }
        if (request.EvaluatedAt < snapshot.ObservedAt)
        {
            return Reject(
                "ELIGIBILITY_NOT_YET_EFFECTIVE", "/request/eligibility/observedAt");
        }
        if (request.EvaluatedAt >= snapshot.ValidThrough)
        {
            return Reject(
                "STALE_ELIGIBILITY_EVIDENCE", "/request/eligibility/validThrough");
        }
        var entries = ImmutableArray.CreateBuilder<CampaignEligibility>(
            snapshot.Entries.Length);
        for (var i = 0; i < snapshot.Entries.Length; i++)
        {
            // Because && binds tighter than ||, an entry is rejected when it is not a
            // MessageRecipientEligibility, or when it has a consent value outside the defined enum
            // members. A null consent is accepted.
            if (snapshot.Entries[i] is not MessageRecipientEligibility entry
                || entry.Consent is { } entryConsent
                && !Enum.IsDefined(entryConsent))
            {
                return Reject(
                    "INVALID_ELIGIBILITY_EVIDENCE",
                    $"/request/eligibility/entries/{i}");
            }
            // Consent collapses to a nullable bool. Granted maps to true, any other defined value
            // maps to false, and null stays null so the audience preview can tell absent evidence
            // from a refusal.
            entries.Add(new CampaignEligibility(
                entry.Recipient, entry.EvidenceKey,
                entry.Consent is { } c
                    ? c == MessageConsent.Granted
                    : null,
                entry.DestinationValid)
            { DestinationGroupKey = entry.DestinationGroupKey });
        }

        // The preview is keyed by the requested channel's key and reuses the same audience pin for
        // the request and for the rebuilt eligibility snapshot.
        var preview = CampaignAudiencePreview.Preview(
            publication,
            new CampaignAudiencePreviewRequest(
                audiencePin,
                request.Selections,
                snapshot.Exclusions,
                new CampaignEligibilitySnapshot(audiencePin, entries.MoveToImmutable())),
            scope.Channel.Key);
        if (preview.Report is not CampaignAudiencePreviewReport report)
        {
            var audienceDiagnostic = preview.Diagnostic;
            // Exclusions come from the eligibility snapshot, so their pointers are moved under it.
            // For example, "/request/exclusions/2" becomes "/request/eligibility/exclusions/2".
            // The slice assumes the audience pointer starts with "/request".
            if (audienceDiagnostic.Code == "INVALID_EXCLUSION")
            {
                audienceDiagnostic = audienceDiagnostic with
                {
                    Pointer = "/request/eligibility"
                        + audienceDiagnostic.Pointer["/request".Length..]
                };
            }
            return new MessageAssetPreviewResult(null, audienceDiagnostic);
        }
        // The included set serves both the sample recipient check and the inclusion flag on each
        // decision.
        var included = report.Audience.ToHashSet();

        MessagePersonalizationSample? sample = null;
        // The sample is optional, but when one is requested any sample diagnostic replaces the
        // whole report.
        if (request.Sample is { } sampleRequest)
        {
            var sampleDiagnostic = RenderSample(
                sampleRequest, scope, template, templatePointer, included,
                out sample);
            if (sampleDiagnostic is not null)
            {
                return new MessageAssetPreviewResult(null, sampleDiagnostic);
            }
        }

        // ToDictionary throws an ArgumentException if two snapshot entries share a recipient.
        // Entries are known to be non-null here because the loop above rejected null ones.
        var byRecipient = snapshot.Entries.ToDictionary(entry => entry.Recipient);
        // Recipients that are in the audience and also listed as exclusions appear once. Ordinal
        // ordering by recipient key and then channel key keeps the decision list deterministic.
        // Any consent other than Granted, including null, gets the reason CONSENT_MISSING.
        var decisions = report.Audience
            .Union(report.Exclusions.Select(entry => entry.Recipient))
            .OrderBy(recipient => recipient.RecipientKey, StringComparer.Ordinal)
            .ThenBy(recipient => recipient.ChannelKey, StringComparer.Ordinal)
            .Select(recipient =>
            {
                // A recipient reported by the preview may have no snapshot entry, and then its
                // evidence key and consent are null.
                var entry = byRecipient.GetValueOrDefault(recipient);
                var consent = entry?.Consent;
                return new MessageRecipientDecision(
                    recipient,
                    included.Contains(recipient),
                    entry?.EvidenceKey,
                    consent,
                    consent == MessageConsent.Granted
                        ? null : "CONSENT_MISSING");
            });
        return new MessageAssetPreviewResult(
            new MessageAssetPreviewReport(
                scope,
                channel.Capability,
                template,
                request.EvaluatedAt,
                snapshot.ObservedAt,
                snapshot.ValidThrough,
                report,
                decisions.ToArray().ToImmutableArray())
            {
                Sample = sample
            },
            null);
    }

    /// <summary>
    /// Renders one sample text for one included recipient. It first checks that scope and class
    /// match, then collects the supplied values by attribute id, then walks the template's sample
    /// parts in order, appending literal text or formatted field values. On any failure, sample
    /// stays null and a diagnostic is returned.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic? RenderSample(
        MessageSampleRequest request,
        MessageAssetScope scope,
        MessageTemplateDeclaration template,
        string templatePointer,
        HashSet<CampaignRecipientKey> included,
        out MessagePersonalizationSample? sample)
    {
        sample = null;
        if (request.Scope != scope)
        {
            return new CampaignAudiencePreviewDiagnostic(
                "SAMPLE_SCOPE_MISMATCH", "/request/sample/scope");
        }
        if (request.ClassId != template.ClassId)
        {
            return new CampaignAudiencePreviewDiagnostic(
                "SAMPLE_CLASS_MISMATCH", "/request/sample/classId");
        }
        if (request.Recipient is not CampaignRecipientKey recipient
            || !included.Contains(recipient))
        {
            return new CampaignAudiencePreviewDiagnostic(
                "SAMPLE_RECIPIENT_NOT_INCLUDED", "/request/sample/recipient");
        }

        var samplePointer = templatePointer + "/sampleParts";
        if (template.SampleParts.IsDefaultOrEmpty)
        {
            return new CampaignAudiencePreviewDiagnostic(
                "SAMPLE_NOT_DECLARED", samplePointer);
        }
        if (request.Values.IsDefault)
        {
            return new CampaignAudiencePreviewDiagnostic(
                "MISSING_SAMPLE_VALUES", "/request/sample/values");
        }
        // Values are keyed by attribute id. An id of 0 is invalid, and a second value for the same
        // id is ambiguous rather than silently overriding the first.
        var values = new Dictionary<int, LegacyValue>();
        for (var i = 0; i < request.Values.Length; i++)
        {
            if (request.Values[i] is not MessageSampleValue value
                || value.AttributeId == 0)
            {
                return new CampaignAudiencePreviewDiagnostic(
                    "INVALID_SAMPLE_VALUE",
                    $"/request/sample/values/{i}");
            }
            if (!values.TryAdd(value.AttributeId, value.Value))
            {
                return new CampaignAudiencePreviewDiagnostic(
                    "AMBIGUOUS_SAMPLE_VALUE",
                    $"/request/sample/values/{i}");
            }
        }
        // On the Evaluate path ValidateTemplate has already rejected duplicate field keys, so this
        // ToDictionary does not throw there.
        var fields = template.Fields.ToDictionary(
            field => field.Key, StringComparer.Ordinal);
        var text = new StringBuilder();
        for (var i = 0; i < template.SampleParts.Length; i++)
        {
            switch (template.SampleParts[i])
            {
                // A literal with null text, a field with a null key, or any other part type falls
                // through to the default branch and yields INVALID_SAMPLE_PART.
                case MessageSamplePart.Literal literal
                    when literal.Text is not null:
                    text.Append(literal.Text);
                    break;
                case MessageSamplePart.Field field when field.Key is not null:
                    if (!fields.TryGetValue(field.Key, out var declaration))
                    {
                        return new CampaignAudiencePreviewDiagnostic(
                            "SAMPLE_FIELD_NOT_DECLARED",
                            $"{samplePointer}/{i}/key");
                    }
                    // A missing value and an explicit null value are treated alike. An optional
                    // field then contributes nothing, so parts ["Hi ", optional name] with no name
                    // render "Hi ". A required field fails instead.
                    if (!values.TryGetValue(
                            declaration.AttributeId, out var value) || value.IsNull)
                    {
                        if (!field.Required)
                        {
                            break;
                        }
                        return new CampaignAudiencePreviewDiagnostic(
                            "REQUIRED_SAMPLE_VALUE_MISSING",
                            $"{samplePointer}/{i}");
                    }
                    // Formatting uses the field type from the template declaration, which
                    // ValidateTemplate has matched to the published attribute type.
                    var rendered = FormatSampleValue(declaration.Type, value);
                    if (rendered is null)
                    {
                        return new CampaignAudiencePreviewDiagnostic(
                            "SAMPLE_VALUE_TYPE_MISMATCH",
                            $"{samplePointer}/{i}");
                    }
                    text.Append(rendered);
                    break;
                default:
                    return new CampaignAudiencePreviewDiagnostic(
                        "INVALID_SAMPLE_PART", $"{samplePointer}/{i}");
            }
        }
        sample = new MessagePersonalizationSample(recipient, text.ToString());
        return null;
    }

    /// <summary>
    /// Returns null when the value does not fit the declared type. Integers and references use
    /// invariant culture. A reference must be a non-zero integer within Int32 range, so 3000000000
    /// or 0 returns null. Booleans render lowercase. Decimal and temporal strings pass through
    /// unchanged only if NativeReadPayload accepts their invariant form.
    /// </summary>
    private static string? FormatSampleValue(LegacyFieldType type, LegacyValue value) =>
        type switch
        {
            LegacyFieldType.Text => value.GetString(),
            LegacyFieldType.Integer => value.GetInteger()?.ToString(
                CultureInfo.InvariantCulture),
            LegacyFieldType.Reference
                when value.GetInteger() is >= int.MinValue and <= int.MaxValue
                    and not 0 => value.GetInteger()!.Value.ToString(
                        CultureInfo.InvariantCulture),
            LegacyFieldType.Boolean
                when value.GetBoolean() is bool b => b ? "true" : "false",
            LegacyFieldType.Decimal
                when value.GetString() is string decimalText
                    && NativeReadPayload.IsInvariantDecimal(decimalText)
                        => decimalText,
            LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime
                when value.GetString() is string temporal
                    && NativeReadPayload.IsInvariantTemporal(type, temporal)
                        => temporal,
            _ => null
        };

    /// <summary>
    /// Makes two passes, one over channels and one over templates. Each pass rejects null or
    /// invalid versions and duplicate versions across the whole array, even after a match has been
    /// found, and records the match and its index. The seen set is cleared between passes, so a
    /// channel and a template may share a version.
    /// </summary>
    private static CampaignAudiencePreviewDiagnostic? ValidateAssets(
        MessageAssetPublication publication,
        MessageAssetScope scope,
        PublishedModelRevision publishedModel,
        out MessageChannelDeclaration? channel,
        out MessageTemplateDeclaration? template,
        out int templateIndex)
    {
        channel = null;
        template = null;
        templateIndex = -1;
        var seen = new HashSet<MessageAssetVersion>();
        var channelIndex = -1;
        for (var i = 0; i < publication.Channels.Length; i++)
        {
            if (publication.Channels[i] is not MessageChannelDeclaration candidate
                || !IsValid(candidate.Version))
            {
                return new(
                    "INVALID_CHANNEL_DECLARATION",
                    $"/publication/channels/{i}");
            }
            if (!seen.Add(candidate.Version))
            {
                return new(
                    "AMBIGUOUS_CHANNEL_DECLARATION",
                    $"/publication/channels/{i}");
            }
            if (candidate.Version == scope.Channel)
            {
                channel = candidate;
                channelIndex = i;
            }
        }
        if (channel is null)
        {
            return new("CHANNEL_VERSION_NOT_PUBLISHED", "/request/scope/channel");
        }
        // The capability is checked only for the selected channel. Malformed capabilities on other
        // channels are not inspected.
        if (!IsValidCapability(channel.Capability))
        {
            return new(
                "INVALID_CHANNEL_CAPABILITY",
                $"/publication/channels/{channelIndex}/capability");
        }
        // Only Supported or Advisory lets a preview proceed. Any other valid status returns the
        // capability's own ReasonCode as the diagnostic code.
        if (channel.Capability.Status is not
            (LegacyCapabilityStatus.Supported or LegacyCapabilityStatus.Advisory))
        {
            return new(
                channel.Capability.ReasonCode, "/request/scope/channel");
        }

        seen.Clear();
        for (var i = 0; i < publication.Templates.Length; i++)
        {
            if (publication.Templates[i] is not MessageTemplateDeclaration candidate
                || !IsValid(candidate.Version))
            {
                return new(
                    "INVALID_TEMPLATE_DECLARATION",
                    $"/publication/templates/{i}");
            }
            if (!seen.Add(candidate.Version))
            {
                return new(
                    "AMBIGUOUS_TEMPLATE_DECLARATION",
                    $"/publication/templates/{i}");
            }
            if (candidate.Version == scope.Template)
            {
                template = candidate;
                templateIndex = i;
            }
        }
        if (template is null)
        {
            return new("TEMPLATE_VERSION_NOT_PUBLISHED", "/request/scope/template");
        }
        var templatePointer = $"/publication/templates/{templateIndex}";
        // The template must be declared for the very channel version and topic that the request
        // scope names.
        if (template.Channel != scope.Channel
            || template.TopicKey != scope.TopicKey)
        {
            return new("TEMPLATE_SCOPE_MISMATCH", templatePointer);
        }
        if (template.ClassId == 0 || template.Fields.IsDefault)
        {
            return new("INVALID_TEMPLATE_DECLARATION", templatePointer);
        }

        // The issue list is discarded. A null index only maps to a model-level rejection.
        var model = PublishedModelCompatibilityAnalyzer.IndexModel(
            publishedModel, PublishedModelEvidenceSource.CurrentModel,
            new List<PublishedModelCompatibilityIssue>());
        return model is null
            ? new("INVALID_MODEL_PUBLICATION", "/model")
            : ValidateTemplate(template, model, templatePointer);
    }

    /// <summary>
    /// Binds a template to the indexed model. The class must exist and pass the class integrity
    /// check. Each field must have a valid key, a non-zero attribute id and a defined type, have a
    /// key unique under ordinal comparison, exist as a published attribute of that class, and share
    /// its type exactly.
    /// </summary>
    internal static CampaignAudiencePreviewDiagnostic? ValidateTemplate(
        MessageTemplateDeclaration template,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        string templatePointer)
    {
        if (!model.Classes.TryGetValue(template.ClassId, out var classModel))
        {
            return new(
                "TEMPLATE_CLASS_NOT_PUBLISHED", templatePointer + "/classId");
        }
        if (!NativeReadPayload.IsValidClass(classModel, template.ClassId))
        {
            // Template bindings cannot repair model integrity defects. Keep
            // every model-owned rejection on the entire immutable model.
            return new("INVALID_MODEL_PUBLICATION", "/model");
        }
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < template.Fields.Length; i++)
        {
            var field = template.Fields[i];
            var pointer = $"{templatePointer}/fields/{i}";
            if (field is null || !OpaqueQueryToken.IsValid(field.Key)
                || field.AttributeId == 0
                || !Enum.IsDefined(typeof(LegacyFieldType), field.Type))
            {
                return new("INVALID_TEMPLATE_FIELD", pointer);
            }
            if (!keys.Add(field.Key))
            {
                return new("AMBIGUOUS_TEMPLATE_FIELD", pointer);
            }
            if (!model.Fields.TryGetValue(
                    new PublishedAttributeId(
                        template.ClassId, field.AttributeId), out var attribute))
            {
                return new("TEMPLATE_FIELD_NOT_PUBLISHED", pointer);
            }
            if (field.Type != attribute.Type)
            {
                return new("TEMPLATE_FIELD_TYPE_MISMATCH", pointer);
            }
        }
        return null;
    }

    /// <summary>
    /// A version counts as valid only when both its key and its revision are valid opaque tokens.
    /// </summary>
    internal static bool IsValid(MessageAssetVersion? version) =>
        version is not null
        && OpaqueQueryToken.IsValid(version.Key)
        && OpaqueQueryToken.IsValid(version.Revision);

    /// <summary>
    /// The status must be a defined enum value, and the capability must match either its own status
    /// or a null status.
    /// </summary>
    internal static bool IsValidCapability(OperationCapability? capability) =>
        capability is not null
        && Enum.IsDefined(capability.Status)
        && (capability.Matches(capability.Status)
            || capability.Matches((LegacyCapabilityStatus?)null));

    /// <summary>
    /// Every rejection built here carries a null report, so callers test the report to tell success
    /// from failure.
    /// </summary>
    private static MessageAssetPreviewResult Reject(string code, string pointer) =>
        new(null, new CampaignAudiencePreviewDiagnostic(code, pointer));
}
