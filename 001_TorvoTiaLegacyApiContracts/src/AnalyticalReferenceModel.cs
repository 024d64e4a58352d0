/*
 * Represents exact decimal values as a BigInteger coefficient with a count of fractional digits,
 * and declares records for analytical queries, their scope and projected rows. Arithmetic aligns
 * operands to the larger scale first, so no precision is lost, while Round and Average apply their
 * midpoint rule explicitly.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;

namespace TorvoTia.LegacyApi.Contracts;

internal readonly record struct AnalyticalNumber(BigInteger Coefficient, int Scale)
{
    /// <summary>
    /// Rejects null, text over 512 characters, or text failing NativeReadPayload.IsInvariantDecimal
    /// before parsing.
    /// </summary>
    internal static bool TryParse(string text, out AnalyticalNumber number)
    {
        number = default;
        if (text is null || text.Length > 512 ||
            !NativeReadPayload.IsInvariantDecimal(text.AsSpan()))
            return false;
        number = ParseCalculated(text);
        return true;
    }

    /// <summary>
    /// Drops the decimal point and keeps the digit count after it as Scale: "-12.340" gives
    /// coefficient -12340 at scale 3, keeping trailing zeros. BigInteger.Parse throws on text that
    /// is not already valid.
    /// </summary>
    internal static AnalyticalNumber ParseCalculated(string text)
    {
        var separator = text.IndexOf('.');
        var digits = separator < 0 ? text : text.Remove(separator, 1);
        return new AnalyticalNumber(
            BigInteger.Parse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
            separator < 0 ? 0 : text.Length - separator - 1);
    }

    internal int CompareTo(AnalyticalNumber other)
    {
        // Both operands are raised to the larger scale, so comparison and results are exact.
        var scale = Math.Max(Scale, other.Scale);
        return AtScale(scale).CompareTo(other.AtScale(scale));
    }

    internal AnalyticalNumber Add(AnalyticalNumber other)
    {
        var scale = Math.Max(Scale, other.Scale);
        return new AnalyticalNumber(AtScale(scale) + other.AtScale(scale), scale);
    }

    internal AnalyticalNumber Subtract(AnalyticalNumber other)
    {
        var scale = Math.Max(Scale, other.Scale);
        return new AnalyticalNumber(AtScale(scale) - other.AtScale(scale), scale);
    }

    internal AnalyticalNumber PadToScale(int scale) => new(AtScale(scale), scale);

    internal AnalyticalNumber Round(int scale, MidpointRounding mode)
    {
        if (scale >= Scale) return PadToScale(scale);
        // DivRem truncates toward zero and the remainder keeps the dividend's sign; twice compares
        // 2|r| with the divisor. For 25 at scale 1 rounded to 0: quotient 2, remainder 5, a tie,
        // so ToEven keeps 2 and AwayFromZero gives 3.
        var divisor = BigInteger.Pow(10, Scale - scale);
        var quotient = BigInteger.DivRem(Coefficient, divisor, out var remainder);
        var twice = (BigInteger.Abs(remainder) * 2).CompareTo(divisor);
        if (twice > 0 || (twice == 0 && (mode == MidpointRounding.AwayFromZero || !quotient.IsEven)))
            quotient += remainder.Sign;
        return new AnalyticalNumber(quotient, scale);
    }

    internal string Average(long count)
    {
        // Returns the mean at six decimals, ties away from zero: a sum of 10 at scale 0 over 3
        // becomes 10000000 / 3, quotient 3333333 remainder 1, so "3.333333". A zero count makes
        // the division throw.
        var outputScale = Math.Max(Scale, 6);
        var divisor = new BigInteger(count) * BigInteger.Pow(10, outputScale - 6);
        var quotient = BigInteger.DivRem(AtScale(outputScale), divisor, out var remainder);
        if (BigInteger.Abs(remainder) * 2 >= divisor) quotient += remainder.Sign;
        return Format(quotient, 6);
    }

    internal string ToInvariantString(int scale) => Format(AtScale(scale), scale);

    /// <summary>
    /// Only raises scale; a target below Scale gives BigInteger.Pow a negative exponent, which
    /// throws.
    /// </summary>
    private BigInteger AtScale(int scale) =>
        Scale == scale ? Coefficient : Coefficient * BigInteger.Pow(10, scale - Scale);

    private static string Format(BigInteger coefficient, int scale)
    {
        // Padding to scale+1 digits keeps one integer digit: -5 at scale 3 becomes "0005", then
        // "0.005", then "-0.005".
        var magnitude = BigInteger.Abs(coefficient).ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
        if (scale > 0) magnitude = magnitude.Insert(magnitude.Length - scale, ".");
        return coefficient.Sign < 0 ? "-" + magnitude : magnitude;
    }
}

public sealed record AnalyticalQuery(int ClassId)
{
    public IReadOnlyList<string>? Select { get; init; }
    public QueryCondition? Where { get; init; }
    public IReadOnlyDictionary<string, string>? Operands { get; init; }
    public IReadOnlyList<string>? GroupBy { get; init; }
    public IReadOnlyList<QueryAggregate>? Measures { get; init; }
    public IReadOnlyList<QueryOrder>? OrderBy { get; init; }
}

public sealed record AnalyticalQueryScope(
    string ModelContext,
    string ModelRevision,
    int ClassId);

public sealed record AnalyticalRowProjection(
    AnalyticalQueryScope Scope,
    IReadOnlyList<LegacyRecord> Rows);
