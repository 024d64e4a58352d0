namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The only accepted database-alias spelling: 1 to 64 ASCII letters, digits, '-', '.' or '_',
/// starting with a letter or digit.
/// </summary>
public static class LegacyDatabaseAlias
{
    public static bool IsValid(string? value)
    {
        // Length 1 to 64, with a letter or digit first, so ".db" and "-db" are refused.
        if (value is not { Length: >= 1 and <= 64 } ||
            !char.IsAsciiLetterOrDigit(value[0]))
            return false;

        // Only ASCII counts; a letter such as 'é' is refused.
        return value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');
    }
}

/// <summary>A form-local control purpose.</summary>
public sealed record FormBindingSlot(string ComponentId, string Slot);

/// <summary>A published master-detail edge between two form binding slots.</summary>
public sealed record PublishedMasterDetailBinding(
    FormBindingSlot Master,
    FormBindingSlot Detail,
    int LinkAttributeId);

/// <summary>The master-detail edges published for one form revision.</summary>
public sealed record PublishedMasterDetailBindings(
    string Scope,
    string ModelRevision,
    string FormId,
    string FormRevision,
    IReadOnlyList<PublishedMasterDetailBinding> Bindings);
