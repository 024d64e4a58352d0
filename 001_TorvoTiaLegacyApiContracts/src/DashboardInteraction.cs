using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>The immutable identities that bind every pending dashboard selection.</summary>
public sealed record DashboardInteractionScope(
  string ModelContext,
  string ModelRevision,
  string PanelId,
  string PanelRevision,
  string SelectionId,
  string SelectionRevision);

/// <summary>A resolved field identity and parser type for one interaction value.</summary>
public sealed record DashboardSelectionField(
  PublishedAttributeId Attribute,
  LegacyFieldType Type,
  bool Nullable);

/// <summary>One predetermined equality comparison owned by a resolved selection port.</summary>
public sealed record DashboardInteractionSelection(
  DashboardSelectionField Field,
  QueryCondition Condition);

/// <summary>A predetermined inclusive calendar range.</summary>
public sealed record DashboardDateRange(string Start, string End);
