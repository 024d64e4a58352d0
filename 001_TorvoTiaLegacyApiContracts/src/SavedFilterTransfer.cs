using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Transports a saved filter as a versioned JSON document bound to a published model revision.
/// </summary>
public static class SavedFilterTransfer
{
    /// <summary>
    /// Imports carrying any other schema version are rejected with UnsupportedSchemaVersion;
    /// exports always write this value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Captures the original native filter and serializes it together with its field bindings.
    /// </summary>
    public static SavedFilterExport Export(
        SavedFilterPublication? publication,
        PublishedSavedFilter? definition)
    {
        if (definition == null)
        {
            return new SavedFilterExport(null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.InvalidDefinition));
        }

        var availability = CheckPublication(publication, definition.Revision);
        if (availability.HasValue)
        {
            return new SavedFilterExport(null,
                new SavedFilterTransferDiagnostic(availability.Value));
        }

        // The publication is non-null here because CheckPublication only passes when its model is
        // present.
        var (capture, diagnostic) = Bind(
            publication!,
            definition.ClassId,
            definition.Condition);
        if (capture?.Filter is not { } filter)
            return new SavedFilterExport(null, diagnostic);

        var document = CreateDocument(definition.Revision, filter);
        return new SavedFilterExport(
            JsonSerializer.Serialize(document, JsonFormat),
            null);
    }

    /// <summary>
    /// Validates a client-supplied filter export against the current model context and model
    /// revision, then binds it to exact publication attribute metadata.
    /// </summary>
    public static SavedFilterImport Import(
        SavedFilterPublication? publication,
        string? json)
    {
        if (json == null)
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.InvalidJson));
        }

        Document? document;
        try
        {
            // A JSON literal null deserializes to a null document, which ImportDocument reports as
            // InvalidDefinition.
            document = JsonSerializer.Deserialize<Document>(json, JsonFormat);
        }
        catch (JsonException exception)
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.InvalidJson, null, exception.Path));
        }

        return ImportDocument(publication, document);
    }

    internal static Document CreateDocument(
        SavedFilterRevision revision,
        SavedFilter filter)
    {
        return new Document(
            CurrentSchemaVersion,
            revision,
            filter.ClassId,
            filter.OriginalCondition,
            filter.OriginalBindings);
    }

    internal static SavedFilterImport ImportDocument(
        SavedFilterPublication? publication,
        Document? document,
        PublishedModelCompatibilityAnalyzer.ModelIndex? index = null)
    {
        if (document == null)
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.InvalidDefinition));
        }
        if (document.SchemaVersion != CurrentSchemaVersion)
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(
                    SavedFilterTransferIssue.UnsupportedSchemaVersion));
        }

        var availability = CheckPublication(publication, document.Revision);
        if (availability.HasValue)
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(availability.Value));
        }

        var (capture, diagnostic) = Bind(
            publication!,
            document.ClassId,
            document.Condition,
            index);
        if (capture?.Filter is not { } filter)
            return new SavedFilterImport(null, null, diagnostic);
        // Bindings re-derived from the current publication must equal the stored ones element by
        // element and in the same order. A missing bindings list counts as a mismatch, not as
        // invalid JSON.
        if (document.Bindings == null ||
            !filter.OriginalBindings.SequenceEqual(document.Bindings))
        {
            return new SavedFilterImport(null, null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.BindingsMismatch));
        }

        // The returned revision is the document's own, already known to match the publication's
        // context and model revision.
        return new SavedFilterImport(document.Revision, filter, null);
    }

    private static SavedFilterTransferIssue? CheckPublication(
        SavedFilterPublication? publication,
        SavedFilterRevision? revision)
    {
        // All four revision tokens are checked before the publication is looked at, so a malformed
        // document reports InvalidDefinition even when the publication is also unusable.
        if (revision == null ||
            !OpaqueQueryToken.IsValid(revision.ModelContext) ||
            !OpaqueQueryToken.IsValid(revision.ModelRevision) ||
            !OpaqueQueryToken.IsValid(revision.FilterId) ||
            !OpaqueQueryToken.IsValid(revision.FilterRevision))
        {
            return SavedFilterTransferIssue.InvalidDefinition;
        }
        if (publication?.Model is not { } model ||
            !OpaqueQueryToken.IsValid(publication.ModelContext) ||
            !OpaqueQueryToken.IsValid(model.ModelRevision))
        {
            return SavedFilterTransferIssue.InvalidPublication;
        }
        if (!string.Equals(
            revision.ModelContext,
            publication.ModelContext,
            StringComparison.Ordinal))
        {
            return SavedFilterTransferIssue.ModelContextMismatch;
        }
        // Null only when both context and model revision match ordinally, so a difference in case
        // is a mismatch.
        return !string.Equals(
            revision.ModelRevision,
            model.ModelRevision,
            StringComparison.Ordinal) ?
            SavedFilterTransferIssue.ModelRevisionMismatch : null;
    }

    private static (SavedFilterCapture? Capture,
        SavedFilterTransferDiagnostic? Diagnostic) Bind(
        SavedFilterPublication publication,
        int classId,
        QueryCondition condition,
        PublishedModelCompatibilityAnalyzer.ModelIndex? index = null)
    {
        var capture = index == null ?
            SavedFilter.Capture(publication, classId, condition) :
            SavedFilter.Capture(publication, classId, condition, index);
        if (capture.Filter == null)
        {
            return (null,
                new SavedFilterTransferDiagnostic(
                    SavedFilterTransferIssue.InvalidBinding, capture.Validation));
        }

        // Single requires exactly one class entry with this id when no index is supplied.
        var @class = index == null ?
            publication.Model.Classes.Single(entry => entry.Id == classId) :
            index.Classes[classId];
        // A class that fails the payload check after a successful capture is reported against the
        // publication, not the binding.
        if (!NativeReadPayload.IsValidClass(@class, classId))
        {
            return (null,
                new SavedFilterTransferDiagnostic(SavedFilterTransferIssue.InvalidPublication));
        }
        return (capture, null);
    }

    /// <summary>
    /// Missing constructor properties, unknown or duplicate properties and nesting beyond 16 levels
    /// all raise JsonException, which Import reports as InvalidJson.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonFormat = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        MaxDepth = 16,
    };

    internal sealed record Document(
        int SchemaVersion,
        SavedFilterRevision Revision,
        int ClassId,
        QueryCondition Condition,
        IReadOnlyList<SavedFilterField> Bindings);
}
