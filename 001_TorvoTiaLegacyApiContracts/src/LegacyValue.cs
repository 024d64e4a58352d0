/*
 * Holds one response value that is text, a 64-bit integer, a boolean or null, and writes it to
 * JSON through its nested converter. Decimals are stored as invariant-culture text, so they are
 * written as JSON strings. Reading JSON into this type is refused.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(Converter))]
public readonly struct LegacyValue
{
    private readonly object? value;

    private LegacyValue(object? value)
    {
        this.value = value;
    }

    public static LegacyValue FromText(string? value) => new(value);
    public static LegacyValue FromInteger(long value) => new(value);
    /// <summary>
    /// Example: 1.50m is stored as the string "1.50", so GetString returns "1.50" and GetInteger
    /// returns null.
    /// </summary>
    public static LegacyValue FromDecimal(decimal value) => new(value.ToString(CultureInfo.InvariantCulture));
    public static LegacyValue FromBoolean(bool value) => new(value);

    public bool IsNull => value is null;
    public string? GetString() => value as string;
    public long? GetInteger() => value is long number ? number : null;
    public bool? GetBoolean() => value is bool flag ? flag : null;

    public sealed class Converter : JsonConverter<LegacyValue>
    {
        public override LegacyValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("LegacyValue is a response value.");

        /// <summary>
        /// The stored object is serialized by its runtime type, so a long is written as a number
        /// and an empty value as JSON null.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, LegacyValue value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.value, options);
    }
}
