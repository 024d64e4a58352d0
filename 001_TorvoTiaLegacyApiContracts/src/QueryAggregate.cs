using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Allow-listed grouped aggregate operation and projected field.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryAggregate(string Operation, string Field)
{
    /// <summary>Maximum aggregates in one request.</summary>
    public const int MaxTerms = 8;

    internal bool IsValid()
    {
        // Only these four lowercase names pass, so "Sum" fails; Field is checked as a one-item
        // projection.
        var operationValid = Operation is "sum" or "min" or "max" or "avg";
        return operationValid && QueryProjection.IsValid([Field]);
    }
}
