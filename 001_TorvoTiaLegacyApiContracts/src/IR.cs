/*
 * Records describing a published command's signature and a graph of command steps, where each step
 * argument comes either from a literal value or from a named result of an earlier step. Equivalent
 * compares two signatures by the contents of their arrays.
 */
using System;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedCommandSignature(
    CommandGraphScope Scope,
    OperationCapability Capability,
    bool SupportsAtomicTransaction,
    ImmutableArray<PublishedCommandParameter> Parameters,
    ImmutableArray<PublishedCommandResultField> Results,
    bool ReturnsJobReceipt = false)
{
    /// <summary>
    /// Record equality compares ImmutableArray fields by their underlying array reference, so this
    /// method compares parameters and results element by element instead.
    /// </summary>
    internal static bool Equivalent(PublishedCommandSignature? first, PublishedCommandSignature? second)
    {
        if (first is null || second is null)
        {
            // True when both are null, false when only one is.
            return first == second;
        }

        return first.Scope == second.Scope
            && first.Capability == second.Capability
            && first.SupportsAtomicTransaction == second.SupportsAtomicTransaction
            && first.ReturnsJobReceipt == second.ReturnsJobReceipt
            && first.Parameters.IsDefault == second.Parameters.IsDefault
            && first.Parameters.AsSpan().SequenceEqual(second.Parameters.AsSpan())
            && first.Results.IsDefault == second.Results.IsDefault
            && first.Results.AsSpan().SequenceEqual(second.Results.AsSpan());
    }
}

public abstract record CommandArgumentSource
{
    /// <summary>
    /// The private constructor leaves the two nested records as the only kinds of source.
    /// </summary>
    private CommandArgumentSource()
    {
    }

    public sealed record Literal(LegacyFieldType Type, LegacyValue Value) : CommandArgumentSource;

    public sealed record PriorResult(string StepId, string ResultName) : CommandArgumentSource;
}

public sealed record CommandGraphArgument(string Name, CommandArgumentSource Source);

public sealed record CommandGraphStep(
    string Id,
    string OperationId,
    ImmutableArray<CommandGraphArgument> Arguments);

public sealed record CommandGraphIntent(
    CommandGraphScope Scope,
    bool Atomic,
    ImmutableArray<CommandGraphStep> Steps);
