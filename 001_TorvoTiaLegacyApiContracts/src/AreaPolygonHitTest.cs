/*
 * Tests whether a point lies in a polygon whose vertices are first mapped through the viewport,
 * answering true, false, or null when the answer is undefined. Contains runs an even-odd ray cast
 * toward larger X and also flags points that lie on an edge, calling Orientation for every side
 * test. Orientation falls back to exact integers from ToBinaryUnits when its float estimate is too
 * near zero.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

internal static class AreaPolygonHitTest
{
    /// <summary>
    /// Returns null for fewer than three vertices, for any vertex the viewport cannot project, or
    /// when all vertices are collinear; points on an edge count as inside.
    /// </summary>
    internal static bool? Contains(ImmutableArray<AreaVertex> vertices, AreaVertex point, AreaViewport viewport) {
        if (vertices.IsEmpty) return false;
        if (vertices.Length < 3) return null;
        // Starting at the last vertex makes the loop include the closing edge back to vertex zero.
        AreaVertex? projectedPrevious = viewport.Project(vertices[^1]);
        if (projectedPrevious is null) return null;
        AreaVertex previous = projectedPrevious.Value;
        AreaVertex first = previous;
        AreaVertex second = previous;
        var hasNonZero = false;
        var inside = false;
        var boundary = false;
        foreach (AreaVertex raw in vertices)
        {
            AreaVertex? projected = viewport.Project(raw);
            if (projected is null) return null;
            AreaVertex current = projected.Value;
            if (second == first) second = current;
            else if (!hasNonZero) hasNonZero = Orientation(first, second, current) != 0;
            if (previous != current
                && point.Y >= Math.Min(previous.Y, current.Y) && point.Y <= Math.Max(previous.Y, current.Y)
                && point.X <= Math.Max(previous.X, current.X))
            {
                int side = Orientation(previous, current, point);
                if (side == 0 && point.X >= Math.Min(previous.X, current.X)) boundary = true;
                // The test is half-open in Y, so a vertex on the ray is counted once where the
                // boundary passes through it, and zero or two times where the boundary only
                // touches it.
                if (previous.Y > point.Y != current.Y > point.Y)
                {
                    bool crosses = current.Y > previous.Y ? side > 0 : side < 0;
                    if (crosses) inside = !inside;
                }
            }
            previous = current;
        }
        return hasNonZero ? boundary || inside : null;
    }

    private static int Orientation(AreaVertex start, AreaVertex end, AreaVertex point) {
        if (start.Y == end.Y) return end.X.CompareTo(start.X) * point.Y.CompareTo(start.Y);
        if (start.X == end.X) return start.Y.CompareTo(end.Y) * point.X.CompareTo(start.X);
        if (point == start || point == end) return 0;
        double lhs = (end.X - start.X) * (point.Y - start.Y);
        double rhs = (end.Y - start.Y) * (point.X - start.X);
        double estimate = lhs - rhs;
        // The float sign is used only when it is finite, at least the smallest normal double, and
        // above a 1e-15 share of the operands; e.g. (0,0),(2,1),(1,1) gives 2-1, so +1.
        if (double.IsFinite(estimate) && Math.Abs(estimate) >= 2.2250738585072014e-308 && Math.Abs(estimate) > (Math.Abs(lhs) + Math.Abs(rhs)) * 1e-15)
            return Math.Sign(estimate);
        System.Numerics.BigInteger startX = ToBinaryUnits(start.X), startY = ToBinaryUnits(start.Y);
        System.Numerics.BigInteger lhsExact = (ToBinaryUnits(end.X) - startX) * (ToBinaryUnits(point.Y) - startY);
        System.Numerics.BigInteger rhsExact = (ToBinaryUnits(end.Y) - startY) * (ToBinaryUnits(point.X) - startX);
        return lhsExact.CompareTo(rhsExact);
    }

    /// <summary>
    /// Gives the double exactly as an integer count of 2^-1074 steps, so the products in
    /// Orientation keep their true sign.
    /// </summary>
    private static System.Numerics.BigInteger ToBinaryUnits(double value)
    {
        ulong bits = BitConverter.DoubleToUInt64Bits(value);
        int exponent = (int)((bits >> 52) & 0x7ff);
        ulong fraction = bits & 0x000fffffffffffff;
        if (exponent != 0) fraction |= 0x0010000000000000UL;
        System.Numerics.BigInteger magnitude = new System.Numerics.BigInteger(fraction) << Math.Max(0, exponent - 1);
        return (bits >> 63) != 0 ? -magnitude : magnitude;
    }
}
