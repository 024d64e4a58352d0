/*
 * Carries a typed failure code thrown by legacy adapters and rejects enum values that are not
 * defined.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Typed exception thrown by legacy adapters.</summary>
public sealed class LegacyAdapterException : Exception
{
    public LegacyAdapterException(LegacyAdapterFailure failure)
    {
        if (!Enum.IsDefined(failure)) throw new ArgumentOutOfRangeException(nameof(failure));
        Failure = failure;
    }

    public LegacyAdapterFailure Failure { get; }
    /// <summary>
    /// Only code in this assembly can set this, in an object initializer.
    /// </summary>
    internal int? RetryAfterSeconds { get; init; }
}
