/*
 * Immutable records name a message asset by kind and version and pin that version, optionally with
 * attachment evidence. Pins are paired with an operation capability, and a template declaration
 * carries a list of pins.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Version-addressable message asset.</summary>
public sealed record MessagePreparationAssetId(
    MessagePreparationAssetKind Kind,
    MessageAssetVersion Version);

/// <summary>
/// Both values are stored as given, and the record itself does no hashing or length check.
/// </summary>
public sealed record MessageAttachmentEvidence(string Sha256, long ByteLength);

/// <summary>Pins an asset version, optionally with evidence of its attachment bytes.</summary>
public sealed record MessagePreparationAssetPin(
    MessagePreparationAssetId Id,
    MessageAttachmentEvidence? Attachment = null);

public sealed record MessagePreparationAssetDeclaration(
    MessagePreparationAssetPin Pin,
    OperationCapability Capability);

public sealed record MessageCatalogTemplate(
    MessageTemplateDeclaration Declaration,
    ImmutableArray<MessagePreparationAssetPin> Pins);
