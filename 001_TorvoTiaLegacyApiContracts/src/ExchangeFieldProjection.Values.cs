namespace TorvoTia.LegacyApi.Contracts;

public static partial class ExchangeFieldProjection
{
    /// <summary>
    /// True when value has the form that a record read gives the field's type: null only on a
    /// nullable field, a whole number for integer and reference, a flag for boolean, and invariant
    /// text for text, decimal and the temporal types.
    /// </summary>
    internal static bool MatchesField(ClassField field, LegacyValue value) =>
        value.IsNull ? field.Nullable : field.Type switch
        {
            LegacyFieldType.Integer or LegacyFieldType.Reference => value.GetInteger() is not null,
            LegacyFieldType.Boolean => value.GetBoolean() is not null,
            LegacyFieldType.Text => value.GetString() is { } text && text.Length <= (field.MaxTextLength ?? int.MaxValue),
            LegacyFieldType.Decimal => value.GetString() is { } number && NativeReadPayload.IsInvariantDecimal(number.AsSpan()),
            _ => value.GetString() is { } temporal && NativeReadPayload.IsInvariantTemporal(field.Type, temporal)
        };
}
