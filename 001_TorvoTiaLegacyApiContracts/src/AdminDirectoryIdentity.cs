namespace TorvoTia.LegacyApi.Contracts;

/// <summary>The identity of one admin principal or group.</summary>
/// <param name="Kind">The category (Principal or Group) of the entry.</param>
/// <param name="Id">The legacy admin id.</param>
public sealed record AdminDirectoryIdentity(AdminDirectoryKind Kind, string Id);
