using System.Collections.Generic;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class NativeReadPayload
{
    /// <summary>
    /// No default passes. A default must have the form a record read gives the field, so a null
    /// default needs a nullable field.
    /// </summary>
    private static bool IsValidDefaultValue(ClassField field) =>
        field.DefaultValue is not { } value || ExchangeFieldProjection.MatchesField(field, value);

    /// <summary>
    /// The same limits ReadExtensions applies to the wire: absent, or 1 to 16 entries, each with a
    /// kind, a positive version and a Base64 payload of at most 4096 bytes. An attribute id must
    /// name one of the class's fields.
    /// </summary>
    private static bool IsValidExtensions(
        IReadOnlyList<ClassModelExtension>? extensions,
        IEnumerable<int?> attributeIds)
    {
        if (extensions is null)
            return true;
        if (extensions.Count is < 1 or > MaxExtensions)
            return false;
        var known = attributeIds.OfType<int>().ToHashSet();
        var buffer = new byte[MaxExtensionBytes];
        return extensions.All(extension =>
            extension is not null &&
            OpaqueQueryToken.IsValid(extension.Kind) &&
            extension.Version > 0 &&
            extension.Payload is { Length: <= MaxExtensionEncodedLength } payload &&
            Convert.TryFromBase64String(payload, buffer, out _) &&
            (extension.AttributeId is not { } id || known.Contains(id)));
    }
}
