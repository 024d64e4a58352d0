using System;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Queue and assignee keys name the target of an escalation level; both are
/// opaque strings.
/// </summary>
public sealed record CrmEscalationDestination
{
    public CrmEscalationDestination(string QueueKey, string AssigneeKey)
    {
        this.QueueKey = QueueKey;
        this.AssigneeKey = AssigneeKey;
    }

    public string QueueKey { get; init; }

    public string AssigneeKey { get; init; }

    public void Deconstruct(out string QueueKey, out string AssigneeKey)
    {
        QueueKey = this.QueueKey;
        AssigneeKey = this.AssigneeKey;
    }
}

/// <summary>
/// One escalation level inside a revision-gated policy, with an optional delay
/// after the SLA and the destination it escalates to.
/// </summary>
public sealed record CrmEscalationLevel
{
    public CrmEscalationLevel(
        string LevelKey,
        TimeSpan? DelayAfterSla,
        CrmEscalationDestination Destination)
    {
        this.LevelKey = LevelKey;
        this.DelayAfterSla = DelayAfterSla;
        this.Destination = Destination;
    }

    public string LevelKey { get; init; }

    /// <summary>
    /// Null stays distinct from TimeSpan.Zero, so two otherwise equal levels differ under equality.
    /// </summary>
    public TimeSpan? DelayAfterSla { get; init; }

    public CrmEscalationDestination Destination { get; init; }

    public void Deconstruct(
        out string LevelKey,
        out TimeSpan? DelayAfterSla,
        out CrmEscalationDestination Destination)
    {
        LevelKey = this.LevelKey;
        DelayAfterSla = this.DelayAfterSla;
        Destination = this.Destination;
    }
}

/// <summary>
/// Revision-gated escalation policy made of a declared list of levels.
/// </summary>
public sealed record CrmEscalationPolicy
{
    public CrmEscalationPolicy(
        CrmTimingScope Scope,
        string Revision,
        string TimingPolicyRevision,
        ImmutableArray<CrmEscalationLevel> Levels)
    {
        this.Scope = Scope;
        this.Revision = Revision;
        this.TimingPolicyRevision = TimingPolicyRevision;
        // No argument is checked. A default Levels array or null revisions are stored as given,
        // and enumerating a default array throws.
        this.Levels = Levels;
    }

    public CrmTimingScope Scope { get; init; }

    public string Revision { get; init; }

    public string TimingPolicyRevision { get; init; }

    /// <summary>
    /// ImmutableArray compares by array reference, so equal levels in separate arrays make unequal
    /// policies. A with-expression keeps the same array and stays equal.
    /// </summary>
    public ImmutableArray<CrmEscalationLevel> Levels { get; init; }

    /// <summary>
    /// Revision and TimingPolicyRevision are both strings; keep this order matching the
    /// constructor, or deconstruction swaps them without a compile error.
    /// </summary>
    public void Deconstruct(
        out CrmTimingScope Scope,
        out string Revision,
        out string TimingPolicyRevision,
        out ImmutableArray<CrmEscalationLevel> Levels)
    {
        Scope = this.Scope;
        Revision = this.Revision;
        TimingPolicyRevision = this.TimingPolicyRevision;
        Levels = this.Levels;
    }
}
