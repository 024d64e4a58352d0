using System.Collections.Generic;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Compact and immutable identity for an internally owned Area selection.</summary>
/// <param name="Set">Exact stable key of the owning Area set.</param>
/// <param name="BackgroundId">Canonical opaque background identity.</param>
/// <param name="RecordId">Integral key owned by <see cref="AreaSet.RecordIds"/>.</param>
public sealed record AreaPolygonSelection(AreaSetKey Set, string BackgroundId, int RecordId);

/// <summary>Bounded UI details refreshed by an Area display mutation.</summary>
/// <param name="Selection">Immutable selected Area identity.</param>
/// <param name="Details">Visible UI descriptors in deterministic caller order.</param>
/// <param name="Diagnostic">Neutral diagnostic or none.</param>
public sealed record AreaSelectionPlan(
    MasterDetailSelection Selection,
    IReadOnlyList<DetailRefreshDescriptor> Details,
    AreaSetDiagnostic Diagnostic);

/// <summary>Result of an explicit active Area set switch and validation decision.</summary>
/// <param name="ActiveSet">Immutable target display snapshot.</param>
/// <param name="Selection">Exact key and validated selection identity.</param>
/// <param name="Diagnostic">Neutral diagnostic or none.</param>
public sealed record AreaSetSwitch(
    AreaSet ActiveSet,
    AreaPolygonSelection? Selection,
    AreaSetDiagnostic? Diagnostic);

/// <summary>Complete cache-owned read-only result admitted for settings-neutral display.</summary>
/// <param name="Set">Active flat-file set referenced by the filter.</param>
/// <param name="BackgroundId">Opaque background identity referenced by the filter.</param>
/// <param name="SelectionRevision">Selection revision referenced by the filter.</param>
/// <param name="VisibleRecordIds">Visible integral keys, or none for a settings-empty match.</param>
public sealed record AreaSetFilterResult(
    AreaSetKey Set,
    string BackgroundId,
    long SelectionRevision,
    ImmutableArray<int>? VisibleRecordIds);

/// <summary>Result of a complete-filter transaction and selection validation decision.</summary>
/// <param name="DisplayedSet">Immutable display snapshot retaining previous rows on failure.</param>
/// <param name="Selection">Exact identity left in or selected into the validated snapshot.</param>
/// <param name="Diagnostic">Neutral nonfatal diagnostic or none.</param>
public sealed record AreaSetFilterApplication(
    AreaSet DisplayedSet,
    AreaPolygonSelection? Selection,
    AreaSetDiagnostic? Diagnostic);

/// <summary>Immutable display context consumed by the settings-free polygon renderer.</summary>
/// <param name="DisplayedSet">Active flat-file display snapshot.</param>
/// <param name="SelectionRevision">Current internal selection revision.</param>
/// <param name="Order">Requested deterministic stroke ordering.</param>
public sealed record AreaDisplayContext(
    AreaSet DisplayedSet,
    long SelectionRevision,
    AreaDisplayOrder Order = AreaDisplayOrder.Unspecified);

/// <summary>Finite view-transform inputs for the nonfatal no-clear selected overlay.</summary>
/// <param name="Scale">Strictly positive finite scale.</param>
/// <param name="PanX">Finite x translation.</param>
/// <param name="PanY">Finite y translation.</param>
public readonly record struct AreaViewport(double Scale, double PanX, double PanY)
{
    /// <summary>Transforms a finite source coordinate with a positive finite viewport.</summary>
    public AreaVertex? Project(AreaVertex vertex)
    {
        // Reject the viewport before any arithmetic. NaN fails Scale <= 0 (every comparison with
        // NaN is false), so the IsFinite check is what keeps a NaN scale out. A zero scale would
        // collapse every vertex onto the pan point, and a negative one would mirror the shape.
        if (!double.IsFinite(Scale) || Scale <= 0 || !double.IsFinite(PanX) || !double.IsFinite(PanY) || !vertex.IsFinite)
        {
            return null;
        }

        // Scale first, then pan: vertex (2, 3) with Scale 1.5 and Pan (10, -4) gives (13, 0.5).
        var projected = new AreaVertex(vertex.X * Scale + PanX, vertex.Y * Scale + PanY);
        // Finite inputs can still overflow. For example, X = 1e308 at Scale 10 becomes positive
        // infinity. That result yields null rather than a non-finite point.
        return projected.IsFinite ? projected : null;
    }
}
