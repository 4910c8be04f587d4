// Stand-in for Privedor's accounts server (this repo does not have it): the REST API, in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Privedor.Core.Accounts;
using Privedor.Core.Crypto;

namespace PrivedorRelay;

/// <summary>
/// The accounts REST API that AccountClient calls, kept in memory. Passwords are hashed with
/// Core's PasswordHasher; the policy is the ServerConfig chosen at start.
/// </summary>
public static class AccountsApi
{
    private sealed class Account
    {
        public required AccountUser User;
        public required string Email;
        public required byte[] Salt;
        public required byte[] Hash;
        public string? PendingCode;
        public List<FavoriteDevice> Favorites = new();
        public List<SessionRecord> History = new();
        public Dictionary<string, AccountDevice> Devices = new();
    }

    public static WebApplication Build(IPAddress bind, int port, X509Certificate2 certificate, ServerConfig config, Action<string> log)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(bind, port, l => l.UseHttps(certificate)));
        var app = builder.Build();

        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var tokens = new ConcurrentDictionary<string, Account>();

        AuthResult Issue(Account account)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = account;
            return new AuthResult(true, account.User, token, null, null);
        }

        Account? Caller(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var account) ? account : null;
        }

        IResult Fail(int status, string error) => Results.Json(new AuthResult(false, null, null, error, null), statusCode: status);
        IResult Unauthorized() => Results.Json(new ApiError("Sesión no válida"), statusCode: 401);

        app.MapPost("/api/register", (RegisterRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
                return Fail(400, "Usuario y contraseña son obligatorios");
            var salt = PasswordHasher.GenerateSalt();
            var account = new Account
            {
                User = new AccountUser(Guid.NewGuid().ToString("N"), request.Username, DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                Email = request.Email,
                Salt = salt,
                Hash = PasswordHasher.HashPassword(request.Password, salt),
            };
            if (!accounts.TryAdd(request.Username, account))
                return Fail(409, "El usuario ya existe");
            if (!config.RequireEmailVerification)
                return Results.Json(Issue(account));
            account.PendingCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            log($"Código de verificación para {request.Username} <{request.Email}>: {account.PendingCode}");
            return Results.Json(new AuthResult(true, null, null, null, "Te enviamos un código de verificación por correo"));
        });

        app.MapPost("/api/verify", (VerifyRequest request) =>
        {
            if (!accounts.TryGetValue(request.Username, out var account) || account.PendingCode is null || account.PendingCode != request.Code)
                return Fail(400, "Código de verificación incorrecto");
            account.PendingCode = null;
            return Results.Json(Issue(account));
        });

        app.MapPost("/api/login", (AuthRequest request) =>
        {
            if (!accounts.TryGetValue(request.Username, out var account) || !PasswordHasher.Verify(request.Password ?? "", account.Salt, account.Hash))
                return Fail(401, "Usuario o contraseña incorrectos");
            if (account.PendingCode is not null)
                return Fail(403, "La cuenta no está verificada");
            return Results.Json(Issue(account));
        });

        app.MapGet("/api/profile", (HttpContext http) =>
        {
            if (Caller(http) is not { } account) return Unauthorized();
            lock (account)
                return Results.Json(new ProfileResponse(account.User, account.Favorites.ToList(), account.History.ToList(), account.Devices.Values.ToList()));
        });

        app.MapPut("/api/favorites", (HttpContext http, FavoritesRequest request) =>
        {
            if (Caller(http) is not { } account) return Unauthorized();
            lock (account) account.Favorites = request.Favorites ?? new();
            return Results.Ok();
        });

        app.MapPost("/api/history", (HttpContext http, HistoryRequest request) =>
        {
            if (Caller(http) is not { } account) return Unauthorized();
            lock (account) account.History.Insert(0, request.Record); // newest first
            return Results.Ok();
        });

        app.MapPost("/api/devices", (HttpContext http, DeviceRequest request) =>
        {
            if (Caller(http) is not { } account) return Unauthorized();
            lock (account)
            {
                // Online is the last hosting flag the device sent.
                var online = request.Hosting ?? (account.Devices.TryGetValue(request.DeviceId, out var known) && known.Online);
                account.Devices[request.DeviceId] = new AccountDevice(request.DeviceId, request.Name, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), online);
            }
            return Results.Ok();
        });

        app.MapDelete("/api/devices/{id}", (HttpContext http, string id) =>
        {
            if (Caller(http) is not { } account) return Unauthorized();
            bool removed;
            lock (account) removed = account.Devices.Remove(id);
            return removed ? Results.Ok() : Results.Json(new ApiError("Equipo no encontrado"), statusCode: 404);
        });

        return app;
    }
}
