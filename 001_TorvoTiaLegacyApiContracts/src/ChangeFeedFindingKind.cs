/*
 * Outcome of matching an item in a change feed, serialized by member name.
 */
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ChangeFeedFindingKind>))]
public enum ChangeFeedFindingKind
{
    Matched, Unmatched, Ambiguous, Conflicting
}
