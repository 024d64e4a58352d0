/*
 * Builds an immutable, pin-bound admin directory view from a caller-supplied snapshot and answers
 * discovery, lookup and membership queries against it. Open checks the expected pin, the
 * snapshot's shape, its size bounds, every entry and then every membership, and stops at the first
 * problem with one issue, so no partly built view is ever returned. Entries are indexed by ordinal
 * id, and memberships are indexed both ways, group to members and member to groups, with every
 * stored list sorted by kind and then id. Find is the one resolution path, and MembersOf and
 * GroupsOf reuse it, so the same pin and identity checks apply to them; each success echoes the
 * view's pin.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One closed result item for the read-only admin directory adapter seam.
/// </summary>
public sealed record AdminDirectoryItem(
    AdminDirectoryReference Reference,
    string DisplayName,
    string DeclaredStatus);

/// <summary>
/// Optional filter for an already opened directory view.  Any of the fields
/// may be supplied; every supplied field must match.
/// </summary>
public sealed record AdminDirectoryFilter(
    AdminDirectoryKind? Kind = null,
    string? DeclaredStatus = null,
    string? DisplayNameContains = null);

/// <summary>
/// A completed, bounded, pin-bound selection.  The pin is echoed so callers
/// can refuse using this result with another directory context/revision.
/// </summary>
public sealed record AdminDirectorySelection(
    AdminDirectoryPin Pin,
    ImmutableArray<AdminDirectoryItem> Items);

/// <summary>
/// Value-or-refusal result for a lookup/operation.
/// </summary>
public sealed record AdminDirectoryResult<T>(
    T? Value,
    AdminDirectoryIssue? Issue) where T : class;

/// <summary>
/// Immutable open-time view over one caller-supplied snapshot.
/// </summary>
public sealed class AdminDirectoryView
{
    /// <summary>
    /// Fail-closed bounds for the open and validation phase.
    /// </summary>
    public const int MaxEntries = 10_000;
    /// <summary>
    /// Both counts are checked in Open before any entry or membership is examined.
    /// </summary>
    public const int MaxMemberships = 100_000;

    /// <summary>
    /// These private limits are applied through ValidText; identifiers, pin fields and revisions
    /// share the 256-character limit.
    /// </summary>
    private const int MaxIdCharacters = 256;
    private const int MaxDisplayCharacters = 512;
    private const int MaxStatusCharacters = 128;
    /// <summary>
    /// Every item, sorted by kind then ordinal id; an unfiltered Discover returns this array as it
    /// is.
    /// </summary>
    private readonly ImmutableArray<AdminDirectoryItem> entries;
    /// <summary>
    /// Keyed by id alone, so two identities that differ only in kind cannot both exist; lookups
    /// then compare the full identity.
    /// </summary>
    private readonly ImmutableDictionary<string, AdminDirectoryItem> byId;
    /// <summary>
    /// Group id to its direct members, and member id to the groups that directly contain it; an id
    /// with no memberships has no key, which queries treat as an empty list.
    /// </summary>
    private readonly ImmutableDictionary<string, ImmutableArray<AdminDirectoryItem>> members;
    private readonly ImmutableDictionary<string, ImmutableArray<AdminDirectoryItem>> groups;

    private AdminDirectoryView(
        AdminDirectoryPin pin,
        ImmutableArray<AdminDirectoryItem> entries,
        ImmutableDictionary<string, AdminDirectoryItem> byId,
        ImmutableDictionary<string, ImmutableArray<AdminDirectoryItem>> members,
        ImmutableDictionary<string, ImmutableArray<AdminDirectoryItem>> groups)
    {
        Pin = pin;
        this.entries = entries;
        this.byId = byId;
        this.members = members;
        this.groups = groups;
    }

    /// <summary>The immutable version identity for every result it returns.</summary>
    public AdminDirectoryPin Pin { get; }

    /// <summary>
    /// Atomically opens a caller-supplied, already-read, bounded snapshot against
    /// one expected pin before exposing any entry, group, or member.
    /// </summary>
    public static AdminDirectoryResult<AdminDirectoryView> Open(
        AdminDirectoryPin expected,
        AdminDirectorySnapshot snapshot)
    {
        // The expected pin is checked first, so a bad expectation reports InvalidPin rather than
        // any snapshot problem.
        if (!ValidPin(expected))
        {
            return Refuse<AdminDirectoryView>(AdminDirectoryIssue.InvalidPin);
        }

        // The snapshot is supplied entirely by an adapter and must reject
        // declared nulls before pin matching or model use.
        if (snapshot is null || !ValidPin(snapshot.Pin) ||
            snapshot.Entries.IsDefault || snapshot.Memberships.IsDefault)
        {
            return Refuse<AdminDirectoryView>(AdminDirectoryIssue.InvalidSnapshot);
        }

        // Both pins are valid at this point; a differing context wins over a differing revision,
        // so the issue is ForeignContext before StaleRevision is considered.
        if (Match(expected, snapshot.Pin) is { } pinIssue)
        {
            return Refuse<AdminDirectoryView>(pinIssue);
        }

        // Counts are bounded before iteration; for example, 10,001 entries are refused with
        // LimitExceeded without validating any of them.
        if (snapshot.Entries.Length > MaxEntries ||
            snapshot.Memberships.Length > MaxMemberships)
        {
            return Refuse<AdminDirectoryView>(
                AdminDirectoryIssue.LimitExceeded);
        }

        // Ordinal comparison makes ids that differ only in letter case distinct keys.
        var index = ImmutableDictionary.CreateBuilder<string, AdminDirectoryItem>(
            StringComparer.Ordinal);

        foreach (var declaration in snapshot.Entries)
        {
            if (declaration is null ||
                !ValidIdentity(declaration.Identity) ||
                !ValidText(declaration.DisplayName, MaxDisplayCharacters) ||
                !ValidText(declaration.DeclaredStatus, MaxStatusCharacters))
            {
                return Refuse<AdminDirectoryView>(
                    AdminDirectoryIssue.InvalidEntry);
            }

            // A repeated id is never merged: an exact repeat of identity, display name and status
            // reports DuplicateEntry, and any other difference, such as a different kind under the
            // same id, reports ConflictingIdentity.
            if (index.TryGetValue(declaration.Identity.Id, out var existing))
            {
                return Refuse<AdminDirectoryView>(
                    existing.Reference.Identity == declaration.Identity &&
                    existing.DisplayName == declaration.DisplayName &&
                    existing.DeclaredStatus == declaration.DeclaredStatus
                        ? AdminDirectoryIssue.DuplicateEntry
                        : AdminDirectoryIssue.ConflictingIdentity);
            }

            // Each item's reference carries the snapshot pin, which Match has already shown equal
            // to the expected pin.
            index.Add(
                declaration.Identity.Id,
                new AdminDirectoryItem(
                    new AdminDirectoryReference(
                        snapshot.Pin,
                        declaration.Identity),
                    declaration.DisplayName,
                    declaration.DeclaredStatus));
        }

        // Duplicate relations are detected through the membership type's own equality.
        var seenMemberships = new HashSet<AdminDirectoryMembership>();
        var membersIndex = new Dictionary<string, List<AdminDirectoryItem>>(
            StringComparer.Ordinal);
        var groupsIndex = new Dictionary<string, List<AdminDirectoryItem>>(
            StringComparer.Ordinal);

        foreach (var relation in snapshot.Memberships)
        {
            // The group side must have kind Group and may not be its own member; the member's kind
            // is not restricted, so a group can contain another group.
            if (relation is null ||
                !ValidIdentity(relation.Group) ||
                !ValidIdentity(relation.Member) ||
                relation.Group.Kind != AdminDirectoryKind.Group ||
                relation.Group == relation.Member)
            {
                return Refuse<AdminDirectoryView>(
                    AdminDirectoryIssue.InvalidMembership);
            }

            // Both ends must be declared entries; either one being absent reports MissingMember.
            if (!index.TryGetValue(relation.Group.Id, out var groupItem) ||
                !index.TryGetValue(relation.Member.Id, out var memberItem))
            {
                return Refuse<AdminDirectoryView>(
                    AdminDirectoryIssue.MissingMember);
            }

            // The id exists but its stored identity differs, for example in kind, so the relation
            // names something other than the declared entry.
            if (groupItem.Reference.Identity != relation.Group ||
                memberItem.Reference.Identity != relation.Member)
            {
                return Refuse<AdminDirectoryView>(
                    AdminDirectoryIssue.ConflictingIdentity);
            }

            // The duplicate check runs after the validity checks, so a repeated bad relation
            // reports its first failing check instead.
            if (!seenMemberships.Add(relation))
            {
                return Refuse<AdminDirectoryView>(
                    AdminDirectoryIssue.DuplicateMembership);
            }

            // Both direction indexes are filled in the same pass from the same accepted relation.
            Add(membersIndex, relation.Group.Id, memberItem);
            Add(groupsIndex, relation.Member.Id, groupItem);
        }

        // The view is built only after every entry and membership has passed; sorting here makes
        // results independent of the snapshot's order.
        return new AdminDirectoryResult<AdminDirectoryView>(
            new AdminDirectoryView(
                snapshot.Pin,
                Ordered(index.Values),
                index.ToImmutable(),
                Freeze(membersIndex),
                Freeze(groupsIndex)),
            null);
    }

    /// <summary>
    /// Disclose a pin-bound, filtered selection of directory entries.
    /// No filter means "every entry this view exposes," not a UI window.
    /// </summary>
    public AdminDirectoryResult<AdminDirectorySelection> Discover(
        AdminDirectoryFilter? filter = null)
    {
        // Filter fields are held to the same rules as the entry fields they are compared with, and
        // the kind must be a defined enum value.
        if (filter is not null &&
            ((filter.Kind is { } kind && !Enum.IsDefined(typeof(AdminDirectoryKind), kind)) ||
             (filter.DeclaredStatus is not null &&
              !ValidText(filter.DeclaredStatus, MaxStatusCharacters)) ||
             (filter.DisplayNameContains is not null &&
              !ValidText(filter.DisplayNameContains, MaxDisplayCharacters))))
        {
            return Refuse<AdminDirectorySelection>(
                AdminDirectoryIssue.InvalidFilter);
        }

        // With no filter, the precomputed sorted array is returned with no extra work.
        if (filter is null)
        {
            return new AdminDirectoryResult<AdminDirectorySelection>(
                new AdminDirectorySelection(Pin, entries),
                null);
        }

        // Every supplied criterion must hold: kind and status match exactly, and the display name
        // is a case-insensitive ordinal substring test. Order of entries is kept, and no match
        // gives an empty selection, not a refusal.
        var items = entries.Where(item =>
            (filter.Kind is null || item.Reference.Identity.Kind == filter.Kind.Value) &&
            (filter.DeclaredStatus is null ||
                item.DeclaredStatus == filter.DeclaredStatus) &&
            (filter.DisplayNameContains is null ||
                item.DisplayName.Contains(
                    filter.DisplayNameContains,
                    StringComparison.OrdinalIgnoreCase)));

        return new AdminDirectoryResult<AdminDirectorySelection>(
            new AdminDirectorySelection(
                Pin,
                ImmutableArray.CreateRange(items)),
            null);
    }

    /// <summary>
    /// Resolve one same-pin, exact reference only through the open snapshot's
    /// precomputed identity index.
    /// </summary>
    public AdminDirectoryResult<AdminDirectoryItem> Find(
        AdminDirectoryReference reference)
    {
        // Shape is checked before pin matching, so a malformed reference reports InvalidReference
        // rather than a pin issue.
        if (reference is null || !ValidPin(reference.Pin) ||
            !ValidIdentity(reference.Identity))
        {
            return Refuse<AdminDirectoryItem>(
                AdminDirectoryIssue.InvalidReference);
        }

        // A reference from another context or revision is refused before the index is consulted.
        if (Match(Pin, reference.Pin) is { } issue)
        {
            return Refuse<AdminDirectoryItem>(issue);
        }

        // An unknown id and a known id with a different kind both report NotVisible.
        if (!byId.TryGetValue(reference.Identity.Id, out var result) ||
            result.Reference.Identity != reference.Identity)
        {
            return Refuse<AdminDirectoryItem>(
                AdminDirectoryIssue.NotVisible);
        }

        return new AdminDirectoryResult<AdminDirectoryItem>(result, null);
    }

    /// <summary>Return the deterministic membership list for a definitely supplied admin group.</summary>
    public AdminDirectoryResult<AdminDirectorySelection> MembersOf(
        AdminDirectoryReference group)
    {
        // Find's issue is passed through unchanged; Issue is set whenever Value is null because
        // Refuse is the only failure path.
        var result = Find(group);
        if (result.Value is null)
        {
            return Refuse<AdminDirectorySelection>(result.Issue!.Value);
        }

        // A resolved non-group is refused with NotAGroup, while a group with no memberships yields
        // an empty selection.
        return result.Value.Reference.Identity.Kind != AdminDirectoryKind.Group
            ? Refuse<AdminDirectorySelection>(
                AdminDirectoryIssue.NotAGroup)
            : new AdminDirectoryResult<AdminDirectorySelection>(
                new AdminDirectorySelection(
                    Pin,
                    members.TryGetValue(
                        result.Value.Reference.Identity.Id,
                        out var items)
                        ? items
                        : []),
                null);
    }

    /// <summary>Return this view's groups for one resolved user or group reference.</summary>
    public AdminDirectoryResult<AdminDirectorySelection> GroupsOf(
        AdminDirectoryReference member)
    {
        // Any kind may be looked up; the result lists only groups that directly contain the
        // member.
        var result = Find(member);
        if (result.Value is null)
        {
            return Refuse<AdminDirectorySelection>(result.Issue!.Value);
        }

        return new AdminDirectoryResult<AdminDirectorySelection>(
            new AdminDirectorySelection(
                Pin,
                groups.TryGetValue(
                    result.Value.Reference.Identity.Id,
                    out var items)
                    ? items
                    : []),
            null);
    }

    /// <summary>
    /// Returns null when context and revision both match, otherwise the first mismatch found.
    /// </summary>
    private static AdminDirectoryIssue? Match(
        AdminDirectoryPin expected,
        AdminDirectoryPin supplied)
    {
        if (expected.Context != supplied.Context)
        {
            return AdminDirectoryIssue.ForeignContext;
        }

        return expected.Revision == supplied.Revision
            ? null
            : AdminDirectoryIssue.StaleRevision;
    }

    /// <summary>
    /// Fails on a null pin or context, an alias rejected by LegacyDatabaseAlias, an undefined
    /// database version, or any text field failing ValidText at 256 characters.
    /// </summary>
    private static bool ValidPin(AdminDirectoryPin? pin) =>
        pin is not null && pin.Context is { } context &&
        LegacyDatabaseAlias.IsValid(context.DatabaseAlias) &&
        Enum.IsDefined(typeof(LegacyDatabaseVersion), context.DbVersion) &&
        ValidText(context.AdapterVersion, MaxIdCharacters) &&
        ValidText(context.DirectoryScope, MaxIdCharacters) &&
        ValidText(context.VisibilityScope, MaxIdCharacters) &&
        ValidText(pin.Revision, MaxIdCharacters);

    /// <summary>
    /// Kind must be a defined enum value and the id must pass the identifier text bound.
    /// </summary>
    private static bool ValidIdentity(AdminDirectoryIdentity? identity) =>
        identity is not null && Enum.IsDefined(typeof(AdminDirectoryKind), identity.Kind) &&
        ValidText(identity.Id, MaxIdCharacters);

    /// <summary>Bounded opaque-token text without control characters.</summary>
    private static bool ValidText(string? value, int maxCharacters) =>
        OpaqueQueryToken.IsValid(value, maxCharacters) &&
        !value!.Any(char.IsControl);

    /// <summary>
    /// Kinds sort by their underlying enum value, then ids by ordinal comparison, giving a fixed
    /// order for every list.
    /// </summary>
    private static ImmutableArray<AdminDirectoryItem> Ordered(
        IEnumerable<AdminDirectoryItem> items) =>
        [.. items.OrderBy(item => item.Reference.Identity.Kind)
            .ThenBy(item => item.Reference.Identity.Id, StringComparer.Ordinal)];

    /// <summary>
    /// Creates the list on first use of an id, then appends in relation order; Freeze sorts it
    /// later.
    /// </summary>
    private static void Add(
        Dictionary<string, List<AdminDirectoryItem>> index,
        string id,
        AdminDirectoryItem value)
    {
        if (!index.TryGetValue(id, out var items))
        {
            index.Add(id, items = []);
        }

        items.Add(value);
    }

    /// <summary>
    /// Each list is sorted by Ordered and the result keeps ordinal key comparison for lookups.
    /// </summary>
    private static ImmutableDictionary<string, ImmutableArray<AdminDirectoryItem>> Freeze(
        Dictionary<string, List<AdminDirectoryItem>> index) =>
        index.ToImmutableDictionary(
            pair => pair.Key,
            pair => Ordered(pair.Value),
            StringComparer.Ordinal);

    /// <summary>
    /// A refusal always carries a null value and the given issue.
    /// </summary>
    private static AdminDirectoryResult<T> Refuse<T>(AdminDirectoryIssue issue)
        where T : class => new(null, issue);
}
