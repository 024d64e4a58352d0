/*
 * Serializes both enums as member names. The disposition records how a callback identity compares
 * with earlier occurrences, and the issue enum is a bit set of review problems.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CallbackIdentityDisposition>))]
public enum CallbackIdentityDisposition { Unresolved, FirstOccurrence, IdenticalRepeat, ConflictingDuplicate }

/// <summary>
/// Each issue owns one bit and None is 0, so problems combine; MissingRecord with OutOfOrder is 1 +
/// 512 = 513.
/// </summary>
[Flags, JsonConverter(typeof(JsonStringEnumConverter<CallbackReviewIssue>))]
public enum CallbackReviewIssue
{
    None, MissingRecord = 1 << 0, InvalidScope = 1 << 1, InvalidEventIdentity = 1 << 2,
    InvalidContentKey = 1 << 3, MissingOrInvalidCallIdentity = 1 << 4,
    AmbiguousCallIdentity = 1 << 5, MissingOrInvalidCallSequence = 1 << 6,
    IncompleteDuplicateEvidence = 1 << 7, ConflictingCallSequence = 1 << 8,
    OutOfOrder = 1 << 9
}
