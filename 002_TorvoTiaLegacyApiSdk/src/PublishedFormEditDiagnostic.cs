/*
 * Describes one published-form edit problem; binding, attribute and mutation details default to
 * null when absent.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed record PublishedFormEditDiagnostic(
    PublishedFormEditIssue Issue,
    FormBindingSlot? Binding = null,
    PublishedAttributeId? Attribute = null,
    RecordMutationDiagnostic? MutationDiagnostic = null);
