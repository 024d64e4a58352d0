/*
 * Issue codes for validating dashboard catalogs, palettes, panels, elements, settings, bindings,
 * interactions and drafts, together with the source kinds a binding may use and how an empty set
 * is shown.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardCatalogIssue
{
    InvalidJson, InvalidSnapshot, InvalidPublication, ModelContextMismatch, ModelRevisionMismatch,
    InvalidPaletteSchema, DuplicateElementKind, InvalidMeasure, DuplicateMeasureRevision,
    InvalidPanel, DuplicatePanelRevision, InvalidElement, DuplicateElement, UnsupportedElementKind,
    InvalidSetting, DuplicateSetting, SettingTypeMismatch, RequiredSettingMissing, InvalidBinding,
    UnknownBindingSlot, DuplicateBindingSlot, RequiredBindingMissing, UnsupportedBindingSource,
    ClassNotPublished, FieldNotPublished, MeasureRevisionNotPublished, BindingTypeMismatch,
    InvalidElementFilter, InvalidInteractionEdge, DuplicateInteractionEdge, InvalidDrillDownHierarchy,
    UnsupportedSetting,
    /// <summary>
    /// The draft-related codes are the last four members, from 32 to 35, so earlier values keep
    /// their numbers.
    /// </summary>
    InvalidDraft, DraftPublicationMismatch, DraftRevisionMismatch, BasePanelRevisionMismatch
}

[JsonConverter(typeof(JsonStringEnumConverter<DashboardBindingSource>))]
public enum DashboardBindingSource
{
    /// <summary>
    /// These attributes fix the JSON names as lowercase "field" and "measure", whatever naming
    /// policy the serializer options use.
    /// </summary>
    [JsonStringEnumMemberName("field")]
    Field,
    [JsonStringEnumMemberName("measure")]
    Measure
}

/// <summary>
/// Unspecified is 0, the default, so an unset value stays apart from the explicit Null and Zero
/// choices.
/// </summary>
public enum DashboardEmptySetValue { Unspecified, Null, Zero }
