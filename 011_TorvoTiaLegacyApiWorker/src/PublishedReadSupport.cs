namespace TorvoTia.LegacyApi.Worker;

/// <summary>
/// What a caller's protocol version may read from a publication. NumericTemporalComparison and
/// ResultShaping name the flags that a descriptor without temporal comparisons or native
/// projection takes away.
/// </summary>
[Flags]
internal enum PublishedReadSupport
{
    None = 0,
    TemporalFields = 1,
    TemporalComparisons = 2,
    ReferenceValues = 4,
    ReverseLinks = 8,
    NativeProjection = 16,
    Temporal = TemporalFields | TemporalComparisons,
    NumericTemporalComparison = TemporalComparisons,
    ResultShaping = NativeProjection,
    All = TemporalFields | TemporalComparisons | ReferenceValues | ReverseLinks | NativeProjection
}
