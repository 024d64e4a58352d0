/*
 * Enumerations for directory entry kinds and for the issues raised when checking directory data;
 * members take implicit integer values in declaration order.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

public enum AdminDirectoryKind
{
    User,
    Group,
    ServiceApplication
}

public enum AdminDirectoryIssue
{
    InvalidPin, ForeignContext, StaleRevision, InvalidSnapshot,
    LimitExceeded, InvalidEntry, DuplicateIdentity,
    ConflictingIdentity, InvalidMembership, MissingMember,
    DuplicateMembership, InvalidReference, NotVisible,
    NotAGroup, InvalidFilter,

    /// <summary>
    /// DuplicateEntry is last, so its value, 15, comes after InvalidFilter and leaves the earlier
    /// members' numbers unchanged.
    /// </summary>
    DuplicateEntry

}
