/*
 * Immutable positional records carry account data: credentials, token replies, devices, sessions,
 * and a profile bundling them; record equality compares List members by reference.
 */
using System.Collections.Generic;

namespace Privedor.Core.Accounts;

public sealed record FavoriteDevice(string DeviceId, string Name, long AddedUtc);
public sealed record SessionRecord(string Id, string RemoteDeviceId, string RemoteName, long StartedUtc, long EndedUtc, string Result);
public sealed record AccountDevice(string DeviceId, string Name, long LastSeenUtc, bool Online);
/// <summary>
/// Hosting defaults to null, so callers can omit it instead of choosing true or false.
/// </summary>
public sealed record DeviceRequest(string DeviceId, string Name, bool? Hosting = null);
public sealed record AuthRequest(string Username, string Password);
public sealed record AuthResponse(string Token, AccountUser User);
public sealed record ProfileResponse(AccountUser User, List<FavoriteDevice> Favorites, List<SessionRecord> History, List<AccountDevice> Devices);
public sealed record FavoritesRequest(List<FavoriteDevice> Favorites);
