/*
 * Represents one node of a query filter tree, either a leaf comparison on a numeric attribute id
 * or an "and"/"or"/"not" group of child conditions, and maps it to and from JSON. The JSON "value"
 * field is split into a text literal and a non-text literal, and deserialization rejects non-text
 * literals on operators that are not typed comparisons. IsValid walks the tree under depth and
 * node budgets and checks each leaf's attribute and literal. The IsSupported overloads then
 * compare the operators used against an adapter's capability statuses.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryCondition : IJsonOnDeserialized
{
    public const int MaxDepth = 6;
    public const int MaxNodes = 16;
    /// <summary>
    /// At most one of these two fields is non-null: every setter of Value or Literal assigns both,
    /// clearing the other.
    /// </summary>
    private string? textValue;
    private JsonElement? otherValue;

    /// <summary>
    /// Used by the serializer, which then fills the init-only properties from JSON.
    /// </summary>
    [JsonConstructor]
    private QueryCondition()
    {
    }

    public QueryCondition(string Op, string? Attribute = null, string? Value = null)
    {
        this.Op = Op;
        this.Attribute = Attribute;
        this.Value = Value;
    }

    /// <summary>
    /// Yields the text literal only, so a condition built with a number or boolean literal
    /// deconstructs with a null value.
    /// </summary>
    public void Deconstruct(out string op, out string? attribute, out string? value)
    {
        op = Op;
        attribute = Attribute;
        value = Value;
    }

    public string Op { get; init; } = null!;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Attribute { get; init; }

    /// <summary>
    /// Hidden from JSON; the text literal travels through Literal under the name "value".
    /// </summary>
    [JsonIgnore]
    public string? Value
    {
        get => textValue;
        init
        {
            textValue = value;
            otherValue = null;
        }
    }

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Literal
    {
        // A text literal is turned back into a JSON string element on each read, so Literal
        // reports text and non-text literals alike.
        get => textValue is null
            ? otherValue
            : JsonSerializer.SerializeToElement(textValue);
        init
        {
            try
            {
                // A JSON string goes to textValue; a JSON null or a missing element leaves both
                // fields null.
                textValue = value is { ValueKind: JsonValueKind.String } text
                    ? text.GetString()
                    : null;
                // Cloned so the stored element does not depend on the JsonDocument it was read
                // from.
                otherValue = value is { ValueKind: not (JsonValueKind.String or JsonValueKind.Null) }
                    ? value.Value.Clone()
                    : null;
            }
            catch (InvalidOperationException ex)
            {
                // Rewrapped so the failure surfaces as a JSON error during deserialization.
                throw new JsonException("Invalid query condition value.", ex);
            }
        }
    }

    // Typed equality sugar serializes its value into Literal. The public Value
    // property stays textual.
    public static QueryCondition Equal(string attribute, long value)
        => Compare("eq", attribute, value);

    /// <summary>
    /// The object initializer runs after the constructor, so Literal replaces the null Value and
    /// Value stays null.
    /// </summary>
    public static QueryCondition Equal(string attribute, bool value)
        => new("eq", attribute)
        {
            Literal = JsonSerializer.SerializeToElement(value)
        };

    public static QueryCondition Compare(string op, string attribute, long value)
        => new(op, attribute)
        {
            Literal = JsonSerializer.SerializeToElement(value)
        };

    public static QueryCondition ReferenceEqual(string attribute, int objectId)
        => new("refEq", attribute)
        {
            Literal = JsonSerializer.SerializeToElement(objectId)
        };

    public static QueryCondition OnRelativeDay(
        string attribute,
        QueryRelativeDay day)
        => new("onRelativeDay", attribute)
        {
            RelativeDay = day
        };

    /// <summary>
    /// Runs after all properties are set, so the check sees the final Op: a number or boolean
    /// literal is kept only for "eq", "refEq" and the four range operators.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        if (!IsTypedComparison && otherValue is not null)
            throw new JsonException("This query condition expects a string or null value.");
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<QueryCondition>? Terms { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QueryRelativeDay? RelativeDay { get; init; }

    /// <summary>
    /// Any other Op, known or not, is treated as a leaf.
    /// </summary>
    [JsonIgnore]
    public bool IsGroup => Op is "and" or "or" or "not";

    /// <summary>
    /// "onRelativeDay" counts as equality, so it is gated by the equality capability. Null terms
    /// are skipped by the null-conditional.
    /// </summary>
    [JsonIgnore]
    public bool UsesEquality
        => Op is "eq" or "onRelativeDay"
            || (IsGroup && Terms is not null &&
                Terms.Any(term => term?.UsesEquality == true));

    [JsonIgnore]
    public bool UsesRelativeDay
        => Op == "onRelativeDay"
            || (IsGroup && Terms is not null &&
                Terms.Any(term => term?.UsesRelativeDay == true));

    [JsonIgnore]
    public bool IsRange => Op is "lt" or "lte" or "gt" or "gte";

    [JsonIgnore]
    public bool IsTypedComparison => Op is "eq" or "refEq" || IsRange;

    [JsonIgnore]
    public bool UsesRange
        => IsRange || (IsGroup && Terms is not null &&
            Terms.Any(term => term?.UsesRange == true));

    [JsonIgnore]
    public bool UsesReferenceEquality
        => Op == "refEq" || (IsGroup && Terms is not null &&
            Terms.Any(term => term?.UsesReferenceEquality == true));

    /// <summary>
    /// Succeeds only for "startsWith", although the text check also accepts "contains".
    /// </summary>
    public bool TryGetPrefixAttributeId(out int id)
        => TryGetTextAttributeId(out id)
            && Op == "startsWith";

    [JsonIgnore]
    public bool IsNullTest => Op is "isNull" or "isNotNull";

    /// <summary>
    /// Each shorter overload passes null for the capabilities it lacks, and a null status never
    /// matches Verified or Available, so operators needing those capabilities report unsupported.
    /// </summary>
    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains)
        => IsSupported(startsWith, contains, null, null, null, null);

    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains,
        LegacyCapabilityStatus? nullFilter) =>
        IsSupported(startsWith, contains, nullFilter, null, null, null);

    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains,
        LegacyCapabilityStatus? nullFilter,
        LegacyCapabilityStatus? conditionTree) =>
        IsSupported(
            startsWith,
            contains,
            nullFilter,
            conditionTree,
            null,
            null);

    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains,
        LegacyCapabilityStatus? nullFilter,
        LegacyCapabilityStatus? conditionTree,
        LegacyCapabilityStatus? equality) =>
        IsSupported(
            startsWith,
            contains,
            nullFilter,
            conditionTree,
            equality,
            null);

    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains,
        LegacyCapabilityStatus? nullFilter,
        LegacyCapabilityStatus? conditionTree,
        LegacyCapabilityStatus? equality,
        LegacyCapabilityStatus? range) =>
        IsSupported(
            startsWith,
            contains,
            nullFilter,
            conditionTree,
            equality,
            range,
            null);

    /// <summary>
    /// A leaf needs its own capability to be Verified or Available. A group needs the
    /// condition-tree capability plus equality, range and reference-equality capability whenever
    /// any descendant uses them. Unknown operators return false.
    /// </summary>
    public bool IsSupported(
        LegacyCapabilityStatus? startsWith,
        LegacyCapabilityStatus? contains,
        LegacyCapabilityStatus? nullFilter,
        LegacyCapabilityStatus? conditionTree,
        LegacyCapabilityStatus? equality,
        LegacyCapabilityStatus? range,
        LegacyCapabilityStatus? referenceEquality) =>
        Op switch
        {
            "startsWith" => startsWith is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "contains" => contains is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "isNull" or "isNotNull" => nullFilter is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "eq" or "onRelativeDay" => equality is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "lt" or "gt" or "lte" or "gte" => range is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "refEq" => referenceEquality is LegacyCapabilityStatus.Verified or
                LegacyCapabilityStatus.Available,
            "or" or "and" or "not" =>
                conditionTree is LegacyCapabilityStatus.Verified
                    or LegacyCapabilityStatus.Available &&
                (!UsesEquality ||
                    equality is LegacyCapabilityStatus.Verified or
                        LegacyCapabilityStatus.Available) &&
                (!UsesRange ||
                    range is LegacyCapabilityStatus.Verified or
                        LegacyCapabilityStatus.Available) &&
                (!UsesReferenceEquality ||
                    referenceEquality is LegacyCapabilityStatus.Verified or
                        LegacyCapabilityStatus.Available),
            _ => false
        };

    /// <summary>
    /// When the tree uses a relative day, the descriptor's temporal comparison status must be
    /// present; otherwise the check goes straight to the per-operator statuses.
    /// </summary>
    public bool IsSupported(AdapterDescriptor descriptor)
        => !UsesRelativeDay ||
           descriptor.QueryTemporalComparisonStatus is not null
            ? IsSupported(
                descriptor.QueryStartsWithStatus,
                descriptor.QueryContainsStatus,
                descriptor.QueryNullFilterStatus,
                descriptor.QueryConditionTreeStatus,
                descriptor.QueryEqualityStatus,
                descriptor.QueryRangeStatus,
                descriptor.QueryReferenceEqualityStatus)
            : false;

    public bool IsValid()
        => IsValid(1, 0);

    /// <summary>
    /// Depth starts at rootDepth and the node budget at MaxNodes minus reservedNodes, so an
    /// embedding caller can charge its own levels and nodes against the same limits.
    /// </summary>
    internal bool IsValid(
        int rootDepth,
        int reservedNodes,
        Func<string, bool>? hasOperandSlot = null)
    {
        int remaining = MaxNodes - reservedNodes;
        return IsValid(rootDepth, ref remaining, hasOperandSlot, "");
    }

    private bool IsValid(
        int depth,
        ref int remaining,
        Func<string, bool>? hasOperandSlot,
        string path)
    {
        // Every node, group or leaf, costs one unit. Example: an "and" root with two leaves takes
        // the budget 16 to 15, then 14 and 13, and reaches depth 2.
        if (depth > MaxDepth || --remaining < 0) return false;
        if (Op != "onRelativeDay" && RelativeDay is not null)
            return false;
        if (!IsGroup)
        {
            // When the caller marks this path as an operand slot, the leaf must carry an attribute
            // but no literal; otherwise the leaf's full attribute and literal check applies.
            return Terms is null &&
                (hasOperandSlot?.Invoke(path) == true
                    ? TryGetOperandSlotAttributeId(out _)
                    : TryGetAttributeId(out _));
        }

        // A group carries only Op and Terms; an attribute or literal on it is rejected.
        if (Attribute is not null || Value is not null || otherValue is not null ||
            Terms is null)
            return false;

        int count = Terms.Count;
        // Rejects before recursing when the children alone exceed the budget left. "not" takes
        // exactly one term, "and"/"or" at least two.
        if (count > remaining || (Op == "not" ? count != 1 : count < 2))
            return false;

        int childIndex = 0;
        foreach (QueryCondition term in Terms)
        {
            // Paths are built only when a slot callback exists, e.g. "/terms/1/terms/0" for the
            // first child of the second root term.
            string childPath = hasOperandSlot is null
                ? ""
                : TermPath(path, childIndex++);
            if (term is null ||
                !term.IsValid(depth + 1, ref remaining, hasOperandSlot, childPath))
                return false;
        }

        return true;
    }

    internal static string TermPath(string path, int index)
        => path + "/terms/" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Slot leaves must have no literal and use a typed comparison, "startsWith" or "contains".
    /// </summary>
    internal bool TryGetOperandSlotAttributeId(out int id)
        => TryGetCanonicalAttributeId(out id) &&
            Value is null &&
            otherValue is null &&
            (IsTypedComparison || Op is "startsWith" or "contains");

    /// <summary>
    /// Requires a non-empty text value with no NUL character that passes OpaqueQueryToken.IsValid
    /// with 512 and true.
    /// </summary>
    public bool TryGetTextAttributeId(out int id)
        => TryGetCanonicalAttributeId(out id) && Op is "startsWith" or "contains" &&
            Value is { Length: > 0 } text && !text.Contains('\0') &&
            OpaqueQueryToken.IsValid(text, 512, true);

    /// <summary>
    /// Unlisted operators fall through to the text check, which succeeds only for "startsWith" and
    /// "contains", so unknown operators are invalid.
    /// </summary>
    public bool TryGetAttributeId(out int id) => Op switch
    {
        "onRelativeDay" =>
            TryGetCanonicalAttributeId(out id) && Value is null &&
                otherValue is null && RelativeDay is { } day &&
                day.HasValidArguments(),
        "isNull" or "isNotNull" => TryGetCanonicalAttributeId(out id) && Value is null &&
            otherValue is null,
        "eq" => TryGetCanonicalAttributeId(out id) &&
            ((Value is not null && !Value.Contains('\0') &&
              OpaqueQueryToken.IsValid(Value, 512, true)) ||
             (otherValue is { ValueKind: JsonValueKind.Number } number &&
                number.TryGetInt64(out _)) ||
             otherValue is { ValueKind: JsonValueKind.True or JsonValueKind.False }),
        "lt" or "gt" or "lte" or "gte" =>
            TryGetCanonicalAttributeId(out id) &&
            (HasRangeLiteralFor(LegacyFieldType.Integer) ||
             HasRangeLiteralFor(LegacyFieldType.Decimal) ||
             HasRangeLiteralFor(LegacyFieldType.Date) ||
             HasRangeLiteralFor(LegacyFieldType.Time) ||
             HasRangeLiteralFor(LegacyFieldType.DateTime)),
        "refEq" => TryGetCanonicalAttributeId(out id) && otherValue is
            { ValueKind: JsonValueKind.Number } number &&
            number.TryGetInt32(out int objectId) && objectId != 0,
        _ => TryGetTextAttributeId(out id)
    };

    /// <summary>
    /// Integer and Boolean read the non-text literal; Decimal and the temporal types read the text
    /// literal, so a decimal must arrive as a JSON string.
    /// </summary>
    public bool HasEqualityLiteralFor(LegacyFieldType type) => type switch
    {
        LegacyFieldType.Text => Value is not null,
        LegacyFieldType.Decimal => Value is
            { } decimalText && NativeReadPayload.IsInvariantDecimal(decimalText),
        LegacyFieldType.Integer => otherValue is
            { ValueKind: JsonValueKind.Number } number && number.TryGetInt64(out _),
        LegacyFieldType.Boolean => otherValue is
            { ValueKind: JsonValueKind.True or JsonValueKind.False },
        LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime =>
            Value is { } temporal && NativeReadPayload.IsInvariantTemporal(type, temporal),
        _ => false
    };

    /// <summary>
    /// A range accepts the equality literal of the same type. Decimal text is also capped at 512
    /// characters; Text and Boolean never form a range.
    /// </summary>
    public bool HasRangeLiteralFor(LegacyFieldType type) => type switch
    {
        LegacyFieldType.Integer or
        LegacyFieldType.Date or
        LegacyFieldType.Time or
        LegacyFieldType.DateTime => HasEqualityLiteralFor(type),
        LegacyFieldType.Decimal => Value is { Length: <= 512 } decimalText &&
            HasEqualityLiteralFor(type),
        _ => false
    };

    /// <summary>
    /// The id must parse, be non-zero and print back to exactly the same text: "42" and "-3" pass,
    /// while "042", "+42" and "-0" fail the round-trip check.
    /// </summary>
    private bool TryGetCanonicalAttributeId(out int id)
        => int.TryParse(
                Attribute, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out id)
            && id != 0 && id.ToString(CultureInfo.InvariantCulture) == Attribute;
}
