/*
 * Review checks a requested exchange profile pin against a support declaration and a mapping
 * history, returning at the first failed check. Absent inputs give status Missing and present but
 * invalid or mismatched inputs give Unsupported, each with a diagnostic code and a pointer path
 * naming the offending field. The checks run in this order: pin shape, mapping revision lookup,
 * publication match, the support declaration and its evidence, capabilities, supported objects and
 * document lines, and finally each mapping line's parent attribute. Only when every check passes
 * does it return ReadyForReview. The helpers share no state; each call builds its own sets and
 * dictionaries.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static class ExchangeProfileReview
{
    public static ExchangeProfileReviewResult Review(
        ExchangeProfilePin requested,
        ImmutableArray<string> requiredCapabilities,
        ExchangeProfileSupport support,
        ExchangeMappingHistory history)
    {
        // Missing profile scope is absence. Exact declarations then fail closed
        // before capability checks.
        if (requested?.Scope is null || !HasProfileMetadata(requested))
        {
            // Any blank metadata field lands here, but HasProfileMetadata only tests presence, so
            // a present but malformed value falls through and is reported as INVALID_PROFILE_PIN
            // instead.
            return Missing("MISSING_PROFILE_PIN", "/profile");
        }

        if (requested.Kind is not (ExchangeProfileKind.Import or ExchangeProfileKind.Export)
            || requested.ExternalSide is not (ExchangeProfileSide.Source or ExchangeProfileSide.Destination)
            || !requested.Scope.HasValidIdentity()
            || !OpaqueQueryToken.IsValid(requested.Scope.MappingRevision)
            || !OpaqueQueryToken.IsValid(requested.Platform)
            || !OpaqueQueryToken.IsValid(requested.PlatformVersion)
            || !OpaqueQueryToken.IsValid(requested.Configuration)
            || !OpaqueQueryToken.IsValid(requested.ConfigurationVersion)
            || !OpaqueQueryToken.IsValid(requested.FormatId)
            || !OpaqueQueryToken.IsValid(requested.FormatVersion))
        {
            return Unsupported("INVALID_PROFILE_PIN", "/profile");
        }

        // A null history is treated the same as an unknown revision, so both give
        // MAPPING_REVISION_NOT_FOUND.
        var revision = history?.Find(requested.Scope.MappingRevision);
        if (revision is null)
        {
            return Missing("MAPPING_REVISION_NOT_FOUND", "/profile/scope/mappingRevision");
        }

        var mapping = revision.Mapping;
        // The requested scope is checked against the mapping of the revision it names, before the
        // support declaration is looked at.
        if (!requested.Scope.MatchesPublications(mapping))
        {
            return Unsupported("PROFILE_PUBLICATION_MISMATCH", "/profile/scope");
        }

        if (support?.Pin?.Scope is null || !HasProfileMetadata(support.Pin))
        {
            return Missing("MISSING_SUPPORT_DECLARATION", "/support");
        }

        // The support must declare the very pin that was requested; any field that differs under
        // the pin type's != operator rejects it.
        if (support.Pin != requested)
        {
            return Unsupported("PROFILE_DECLARATION_MISMATCH", "/support/pin");
        }

        // All presence checks run before any validity check, so a blank licensing ref together
        // with an invalid format ref reports MISSING_LICENSING_EVIDENCE, not
        // INVALID_FORMAT_EVIDENCE.
        if (string.IsNullOrWhiteSpace(support.FormatEvidenceRef))
        {
            return Missing("MISSING_FORMAT_EVIDENCE", "/support/formatEvidenceRef");
        }

        if (string.IsNullOrWhiteSpace(support.LicensingEvidenceRef))
        {
            return Missing("MISSING_LICENSING_EVIDENCE", "/support/licensingEvidenceRef");
        }

        if (support.LicenseAllowsProfile is null)
        {
            return Missing("MISSING_LICENSE_DECLARATION", "/support/licenseAllowsProfile");
        }

        if (!OpaqueQueryToken.IsValid(support.FormatEvidenceRef))
        {
            return Unsupported("INVALID_FORMAT_EVIDENCE", "/support/formatEvidenceRef");
        }

        if (!OpaqueQueryToken.IsValid(support.LicensingEvidenceRef))
        {
            return Unsupported("INVALID_LICENSING_EVIDENCE", "/support/licensingEvidenceRef");
        }

        // Null was already reported as Missing, so false is the only value left to reject here.
        if (support.LicenseAllowsProfile == false)
        {
            return Unsupported("LICENSE_DOES_NOT_ALLOW_PROFILE", "/support/licenseAllowsProfile");
        }

        // Only a default array counts as absent; an empty required list passes and, as the empty
        // set, is a subset of any supported set.
        if (requiredCapabilities.IsDefault)
        {
            return Missing("MISSING_REQUIRED_CAPABILITIES", "/requiredCapabilities");
        }

        if (support.Capabilities.IsDefault)
        {
            return Missing("MISSING_SUPPORTED_CAPABILITIES", "/support/capabilities");
        }

        if (!TryIndexCapabilities(
                requiredCapabilities,
                out var required))
        {
            return Unsupported("INVALID_REQUIRED_CAPABILITIES", "/requiredCapabilities");
        }

        if (!TryIndexCapabilities(support.Capabilities, out var supported))
        {
            return Unsupported("INVALID_SUPPORTED_CAPABILITIES", "/support/capabilities");
        }

        // Capabilities are compared ordinally and without order; for example, required {"a","b"}
        // against supported {"a"} fails here.
        if (!required.IsSubsetOf(supported))
        {
            return Unsupported("CAPABILITY_NOT_SUPPORTED", "/support/capabilities");
        }

        if (support.Objects.IsDefault)
        {
            return Missing("MISSING_SUPPORTED_OBJECTS", "/support/objects");
        }

        if (support.DocumentLines.IsDefault)
        {
            return Missing("MISSING_SUPPORTED_DOCUMENT_LINES", "/support/documentLines");
        }

        // Holds the supported object class ids; a zero id or a repeated one, as in [3, 3], rejects
        // the whole list.
        var documentClasses = new HashSet<int>();
        foreach (var classId in support.Objects)
        {
            if (classId == 0 || !documentClasses.Add(classId))
            {
                return Unsupported("INVALID_SUPPORTED_OBJECTS", "/support/objects");
            }
        }

        // Maps each declared parent attribute to its single document class. An attribute may
        // appear only once, even under another class, and its class must already be a supported
        // object.
        var parentClasses = new Dictionary<PublishedAttributeId, int>();
        foreach (var documentLine in support.DocumentLines)
        {
            if (documentLine is null
                || !documentClasses.Contains(documentLine.DocumentClassId)
                || documentLine.ParentAttribute.ClassId == 0
                || documentLine.ParentAttribute.AttributeId == 0
                || !parentClasses.TryAdd(
                    documentLine.ParentAttribute,
                    documentLine.DocumentClassId))
            {
                return Unsupported("INVALID_SUPPORTED_DOCUMENT_LINES", "/support/documentLines");
            }
        }

        // ExternalSide picks the side of the mapping header and lines to check: Source uses source
        // class ids and source parent attributes, Destination uses the destination ones.
        var sourceSide = requested.ExternalSide == ExchangeProfileSide.Source;
        var externalClassId = sourceSide
            ? mapping.Header.SourceClassId
            : mapping.Header.DestinationClassId;
        // Exact class ids are the supported-object contract.
        if (!documentClasses.Contains(externalClassId))
        {
            return Unsupported("OBJECT_NOT_SUPPORTED", "/support/objects");
        }

        // Every mapping line's parent attribute must be declared and must belong to the external
        // class; a parent declared under class 7 fails when the header class is 5. A mapping with
        // no lines passes.
        foreach (var line in mapping.Lines)
        {
            var parent = sourceSide
                ? new PublishedAttributeId(
                    line.Row.SourceClassId,
                    line.SourceParentAttributeId)
                : new PublishedAttributeId(
                    line.Row.DestinationClassId,
                    line.DestinationParentAttributeId);
            if (!parentClasses.TryGetValue(parent, out var documentClassId)
                || documentClassId != externalClassId)
            {
                return Unsupported("DOCUMENT_LINE_NOT_SUPPORTED", "/support/documentLines");
            }
        }

        return new ExchangeProfileReviewResult(
            ExchangeProfileReviewStatus.ReadyForReview,
            null);
    }

    /// <summary>
    /// Tests presence only, with Scope left to the callers; validity is checked later with
    /// OpaqueQueryToken.
    /// </summary>
    private static bool HasProfileMetadata(ExchangeProfilePin pin) =>
        pin.Kind is not null
        && pin.ExternalSide is not null
        && !string.IsNullOrWhiteSpace(pin.Platform)
        && !string.IsNullOrWhiteSpace(pin.PlatformVersion)
        && !string.IsNullOrWhiteSpace(pin.Configuration)
        && !string.IsNullOrWhiteSpace(pin.ConfigurationVersion)
        && !string.IsNullOrWhiteSpace(pin.FormatId)
        && !string.IsNullOrWhiteSpace(pin.FormatVersion);

    /// <summary>
    /// Builds the set with ordinal comparison, so strings that differ in case are distinct. It
    /// returns false at the first invalid token or duplicate, leaving the set partial, which the
    /// callers then ignore.
    /// </summary>
    private static bool TryIndexCapabilities(
        ImmutableArray<string> capabilities,
        out HashSet<string> index)
    {
        index = new HashSet<string>(StringComparer.Ordinal);
        foreach (var capability in capabilities)
        {
            if (!OpaqueQueryToken.IsValid(capability)
                || !index.Add(capability))
            {
                return false;
            }
        }

        return true;
    }

    private static ExchangeProfileReviewResult Missing(string code, string pointer) =>
        new(
            ExchangeProfileReviewStatus.Missing,
            new ExchangeProjectionDiagnostic(code, pointer));

    private static ExchangeProfileReviewResult Unsupported(string code, string pointer) =>
        new(
            ExchangeProfileReviewStatus.Unsupported,
            new ExchangeProjectionDiagnostic(code, pointer));
}
