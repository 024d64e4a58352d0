/*
 * Immutable record contracts that pin an exchange profile to a scope and optional platform,
 * configuration and format versions, and pair that pin with the supported objects, document lines,
 * capabilities and evidence.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeProfilePin(ExchangeBatchScope Scope, ExchangeProfileKind? Kind,
    ExchangeProfileSide? ExternalSide, string? Platform, string? PlatformVersion,
    string? Configuration, string? ConfigurationVersion, string? FormatId,
    string? FormatVersion);

public sealed record ExchangeProfileDocumentLine(int DocumentClassId, PublishedAttributeId ParentAttribute);

/// <summary>
/// Because LicenseAllowsProfile is a bool?, a null value stays distinct from an explicit false.
/// </summary>
public sealed record ExchangeProfileSupport(ExchangeProfilePin Pin, ImmutableArray<int> Objects,
    ImmutableArray<ExchangeProfileDocumentLine> DocumentLines, ImmutableArray<string> Capabilities,
    string? FormatEvidenceRef, string? LicensingEvidenceRef, bool? LicenseAllowsProfile);

public sealed record ExchangeProfileReviewResult(ExchangeProfileReviewStatus Status,
    ExchangeProjectionDiagnostic? Diagnostic);
