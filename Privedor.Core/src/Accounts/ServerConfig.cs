/*
 * Declares immutable positional records, compared by value: a server configuration that combines
 * three account policy flags with SMTP settings, and small single-purpose message and request
 * payloads.
 */
namespace Privedor.Core.Accounts;

public sealed record ServerConfig(bool RequireEmailVerification, bool RequireManualApproval, bool AllowAnonymous,
                                  SmtpSettings Smtp);

public sealed record AdminMessage(string Message);
public sealed record StateRequest(string State);
public sealed record AdminFlagRequest(bool IsAdmin);
public sealed record AdminCreateUserRequest(string Username, string Email, string Password, bool IsAdmin);
public sealed record PasswordChangeRequest(string CurrentPassword, string NewPassword);
