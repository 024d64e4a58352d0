/*
 * Immutable records that nest: a document pin sits inside a receipt reference, which sits inside a
 * receipt pin, and a selection holds one posting pin plus an optional reversal.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpPostingDocumentPin(
    ErpDocumentScope Scope,
    string DocumentRevision,
    LegacyDatabaseVersion DbVersion,
    int AdapterContractVersion,
    string AdapterVersion);

public sealed record ErpPostingReceiptReference(
    ErpPostingDocumentPin Document,
    string ReceiptId,
    long Order);

public sealed record ErpPostingReceiptPin(
    ErpPostingReceiptReference Receipt,
    string BeforeRevision,
    string AfterRevision);

/// <summary>
/// Reversal defaults to null, so a selection built with one argument carries no reversal.
/// </summary>
public sealed record ErpPostingSelection(
    ErpPostingReceiptPin Posting,
    ErpPostingReceiptPin? Reversal = null);

/// <summary>
/// Only ScopeKey is required; the other four parts default to null.
/// </summary>
public sealed record ErpPostingBalanceKey(
    string ScopeKey,
    string? Unit = null,
    string? Currency = null,
    int? ItemClassId = null,
    int? ItemId = null);

public sealed record ErpPostingDeclaration(
    ErpPostingDocumentPin Document,
    ImmutableArray<ErpPostingBalanceKey> Balances);

public sealed record ErpPostingValue(
    ErpPostingBalanceKey Key,
    LegacyValue Value);
