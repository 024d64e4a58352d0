using System;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A single request for reaching escalation candidates. It carries a scope,
/// both policy revisions, and the evaluation moment, which is always supplied
/// by the caller.
/// </summary>
public sealed record CrmEscalationRequest
{
    public CrmEscalationRequest(
        CrmTimingScope Scope,
        string TimingPolicyRevision,
        string EscalationPolicyRevision,
        DateTimeOffset EvaluatedAt)
    {
        this.Scope = Scope;
        this.TimingPolicyRevision = TimingPolicyRevision;
        this.EscalationPolicyRevision = EscalationPolicyRevision;
        this.EvaluatedAt = EvaluatedAt;
    }

    public CrmTimingScope Scope { get; init; }

    public string TimingPolicyRevision { get; init; }

    public string EscalationPolicyRevision { get; init; }

    /// <summary>
    /// Equality compares instants, not offsets: 12:00+00:00 and 14:00+02:00 make equal requests.
    /// </summary>
    public DateTimeOffset EvaluatedAt { get; init; }

    /// <summary>
    /// Out order matches the constructor. Both revisions are strings, so swapping them compiles and
    /// silently exchanges timing and escalation values.
    /// </summary>
    public void Deconstruct(
        out CrmTimingScope Scope,
        out string TimingPolicyRevision,
        out string EscalationPolicyRevision,
        out DateTimeOffset EvaluatedAt)
    {
        Scope = this.Scope;
        TimingPolicyRevision = this.TimingPolicyRevision;
        EscalationPolicyRevision = this.EscalationPolicyRevision;
        EvaluatedAt = this.EvaluatedAt;
    }
}
