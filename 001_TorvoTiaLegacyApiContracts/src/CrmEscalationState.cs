/*
 * Records operator acknowledgements of escalation levels and groups them into a snapshot that ties
 * the entries to an input pin, the snapshot's own revision, the timing and escalation policy
 * revisions, and an evidence window. Both types store what their constructors receive without any
 * checks, and expose it again through init properties and through Deconstruct in constructor
 * order.
 */
using System;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One operator acknowledgement of a specific escalation level.
/// </summary>
public sealed record CrmEscalationAcknowledgement
{
    public CrmEscalationAcknowledgement(string LevelKey, DateTimeOffset AcknowledgedAt)
    {
        this.LevelKey = LevelKey;
        this.AcknowledgedAt = AcknowledgedAt;
    }

    /// <summary>
    /// LevelKey is stored as given, and nothing here checks that it matches a level in any policy.
    /// </summary>
    public string LevelKey { get; init; }

    public DateTimeOffset AcknowledgedAt { get; init; }

    public void Deconstruct(out string LevelKey, out DateTimeOffset AcknowledgedAt)
    {
        LevelKey = this.LevelKey;
        AcknowledgedAt = this.AcknowledgedAt;
    }
}

/// <summary>
/// Immutable snapshot of operator acknowledgements observed at a single input
/// moment, bound to a <see cref="CrmTimingInputPin"/>. Arrival time is
/// deliberately not part of this contract.
/// </summary>
public sealed record CrmEscalationAcknowledgementSnapshot
{
    public CrmEscalationAcknowledgementSnapshot(
        CrmTimingInputPin Input,
        string Revision,
        string TimingPolicyRevision,
        string EscalationPolicyRevision,
        CrmTimingEvidenceWindow Window,
        ImmutableArray<CrmEscalationAcknowledgement> Entries)
    {
        this.Input = Input;
        this.Revision = Revision;
        this.TimingPolicyRevision = TimingPolicyRevision;
        this.EscalationPolicyRevision = EscalationPolicyRevision;
        this.Window = Window;
        this.Entries = Entries;
    }

    public CrmTimingInputPin Input { get; init; }

    public string Revision { get; init; }

    public string TimingPolicyRevision { get; init; }

    public string EscalationPolicyRevision { get; init; }

    public CrmTimingEvidenceWindow Window { get; init; }

    /// <summary>
    /// Record equality compares this ImmutableArray by its underlying array, so two snapshots with
    /// equal entries held in different arrays are not equal.
    /// </summary>
    public ImmutableArray<CrmEscalationAcknowledgement> Entries { get; init; }

    /// <summary>
    /// The out parameters follow constructor order, so positional deconstruction yields Input first
    /// and Entries last.
    /// </summary>
    public void Deconstruct(
        out CrmTimingInputPin Input,
        out string Revision,
        out string TimingPolicyRevision,
        out string EscalationPolicyRevision,
        out CrmTimingEvidenceWindow Window,
        out ImmutableArray<CrmEscalationAcknowledgement> Entries)
    {
        Input = this.Input;
        Revision = this.Revision;
        TimingPolicyRevision = this.TimingPolicyRevision;
        EscalationPolicyRevision = this.EscalationPolicyRevision;
        Window = this.Window;
        Entries = this.Entries;
    }
}
