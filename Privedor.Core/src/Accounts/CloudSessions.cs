/*
 * Declares immutable record types for account data: registration and verification inputs,
 * authentication outcomes, an admin view of users, error text and mail server settings.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privedor.Core.Accounts;

public sealed record HistoryRequest(SessionRecord Record);

public sealed record ApiError(string Error);
public sealed record RegisterRequest(string Username, string Email, string Password);
public sealed record VerifyRequest(string Username, string Code);
/// <summary>
/// User, Token, Error and Message are all nullable, so callers must check each one rather than rely
/// on Ok alone.
/// </summary>
public sealed record AuthResult(bool Ok, AccountUser? User, string? Token, string? Error, string? Message);

public sealed record AdminUserView(
    string Id,
    string Username,
    string Email,
    string State,
    bool IsAdmin,
    long CreatedUtc,
    long? VerifiedUtc);

public sealed record SmtpSettings(
    string Host,
    int Port,
    bool UseSsl,
    string User,
    string Password,
    string From);
