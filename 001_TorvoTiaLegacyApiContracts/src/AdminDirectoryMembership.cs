namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One membership edge from a group to one of its members.</summary>
/// <param name="Group">The identity of the containing group.</param>
/// <param name="Member">The identity of the member principal or group.</param>
public sealed record AdminDirectoryMembership(AdminDirectoryIdentity Group, AdminDirectoryIdentity Member);
