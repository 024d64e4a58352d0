/*
 * Validates query tokens by counting Unicode scalar values rather than UTF-16 units, rejecting
 * malformed surrogate pairs and, by default, text that is only whitespace. Immutable records then
 * nest a provider command profile inside an identity, and that identity inside a declaration that
 * carries its capability.
 */
using System;
using System.Buffers;
using System.Text;

namespace TorvoTia.LegacyApi.Contracts;

public static class OpaqueQueryToken
{
    public const int MaxCharacters = 4096;

    public static bool IsValid(string? value) =>
        IsValid(value, MaxCharacters, allowBlank: false);

    internal static bool IsValid(
        string? value,
        int maxCharacters,
        bool allowBlank = false)
    {
        // Each scalar takes at most two UTF-16 units, so a string longer than twice the limit must
        // exceed it and is rejected before decoding.
        if (value is null || value.Length > maxCharacters * 2) return false;
        var text = value.AsSpan();
        var characters = 0;
        var hasVisible = false;
        while (!text.IsEmpty)
        {
            // An unpaired surrogate stops decoding and fails the token; with the public limit of
            // 4096, the 4097th scalar fails.
            if (++characters > maxCharacters ||
                Rune.DecodeFromUtf16(text, out var rune, out var consumed) != OperationStatus.Done)
                return false;
            hasVisible |= !Rune.IsWhiteSpace(rune);
            text = text[consumed..];
        }
        return allowBlank || hasVisible;
    }
}

public sealed record ProviderCommandProfile(
    ExchangePublicationPin Publication,
    string ProviderKey,
    string ProfileKey,
    string ProfileRevision,
    string ProviderVersion,
    int AdapterContractVersion,
    string AdapterVersion,
    string OperationId);

public sealed record ProviderCommandIdentity(
    ProviderCommandProfile Profile,
    string ExternalKey,
    string RequestKey);

public sealed record ProviderCommandDeclaration(
    ProviderCommandIdentity Command,
    OperationCapability Capability,
    bool SameKeyReplayGuaranteed);
