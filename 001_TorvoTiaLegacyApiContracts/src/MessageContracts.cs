/*
 * Immutable records describe versioned message channels and templates for System.Text.Json; a
 * template names its channel by key and revision, lists typed fields, and may hold sample parts
 * mixing literal text with field references.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record MessageAssetVersion(string Key, string Revision);

public sealed record MessageAssetScope(
    CampaignPublicationPin Publication,
    MessageAssetVersion Channel,
    MessageAssetVersion Template,
    string TopicKey);

public sealed record MessageChannelDeclaration(
    MessageAssetVersion Version,
    OperationCapability Capability);

public sealed record MessageTemplateField(string Key, int AttributeId, LegacyFieldType Type);

/// <summary>
/// Each serialized part carries a discriminator, "literal" or "field", so a mixed array
/// deserializes back to the right subtypes.
/// </summary>
[JsonDerivedType(typeof(Literal), "literal")]
[JsonDerivedType(typeof(Field), "field")]
public abstract record MessageSamplePart
{
    public sealed record Literal(string Text) : MessageSamplePart;
    public sealed record Field(string Key, bool Required = true) : MessageSamplePart;
}

public sealed record MessageTemplateDeclaration(
    MessageAssetVersion Version,
    MessageAssetVersion Channel,
    string TopicKey,
    int ClassId,
    ImmutableArray<MessageTemplateField> Fields)
{
    /// <summary>
    /// Omitted on write only while the array is default (uninitialized); an initialized empty array
    /// is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<MessageSamplePart> SampleParts { get; init; }
}
