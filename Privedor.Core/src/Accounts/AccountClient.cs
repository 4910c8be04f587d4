/*
 * Wraps the account REST API in one HttpClient whose base address, 20-second timeout and
 * certificate check are fixed at construction. Register, login and email verification post JSON
 * and read an AuthResult. When that result carries both a token and a user, it becomes the
 * client's default Bearer header, so later profile, favorites, history and device calls go out
 * authenticated. RestoreSession installs a saved session without a request, and Logout clears it.
 * Non-success responses become an AccountException with the server's error text or the numeric
 * status code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using Privedor.Core.Networking;

namespace Privedor.Core.Accounts;

/// <summary>Fallo devuelto por el API de cuentas.</summary>
public sealed class AccountException : Exception
{
	public AccountException(string message) : base(message) { }
}

public sealed record AccountUser(string Id, string Username, long CreatedUtc);

/// <summary>
/// Cliente REST de las cuentas: registro, login y sincronizacion del perfil (favoritos + historial).
/// Usa la misma politica TLS que el relay: fingerprint fijado; sin fingerprint, validacion normal salvo allowInsecure.
/// </summary>
public sealed class AccountClient : IDisposable
{
	private readonly HttpClient _http;

	/// <summary>
	/// Every request's certificate goes through ValidateCertificate with the pin and flag captured
	/// here, and they cannot be changed afterwards.
	/// </summary>
	public AccountClient(string baseUrl, string? pinnedFingerprint = null, bool allowInsecure = false)
	{
		HttpClientHandler handler = new()
		{
			ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
				ValidateCertificate(certificate, errors, pinnedFingerprint, allowInsecure)
		};
		_http = new HttpClient(handler)
		{
			BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
			Timeout = TimeSpan.FromSeconds(20)
		};
	}

	/// <summary>Sesion activa (tras login, registro o restauracion persistida).</summary>
	public string? Token { get; private set; }
	public AccountUser? User { get; private set; }
	public bool IsLoggedIn => Token != null;

	/// <summary>Restaura una sesion previamente persistida (sin tocar la red).</summary>
	public void RestoreSession(string token, AccountUser user)
	{
		Token = token;
		User = user;
		// The header is set on the shared client, so it applies to every later request until
		// Logout or another session replaces it.
		_http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
	}

	public async Task<AuthResult> RegisterAsync(string username, string email, string password, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PostAsJsonAsync("api/register", new RegisterRequest(username, email, password), ct);
		AuthResult result = await ReadResultAsync(response, ct);
		Apply(result);
		return result;
	}

	public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PostAsJsonAsync("api/login", new AuthRequest(username, password), ct);
		AuthResult result = await ReadResultAsync(response, ct);
		Apply(result);
		return result;
	}

	public async Task<AuthResult> VerifyEmailAsync(string username, string code, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PostAsJsonAsync("api/verify", new VerifyRequest(username, code), ct);
		AuthResult result = await ReadResultAsync(response, ct);
		Apply(result);
		return result;
	}

	/// <summary>
	/// A result missing either the token or the user leaves any existing session and header as they
	/// were.
	/// </summary>
	private void Apply(AuthResult result)
	{
		if (result.Token != null && result.User != null)
			RestoreSession(result.Token, result.User);
	}

	public async Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.GetAsync("api/profile", ct);
		return await ReadAsync<ProfileResponse>(response, ct);
	}

	public async Task SaveFavoritesAsync(IEnumerable<FavoriteDevice> favorites, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PutAsJsonAsync("api/favorites", new FavoritesRequest(favorites.ToList()), ct);
		await EnsureSuccessAsync(response, ct);
	}

	public async Task AddHistoryAsync(SessionRecord record, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PostAsJsonAsync("api/history", new HistoryRequest(record), ct);
		await EnsureSuccessAsync(response, ct);
	}

	public async Task RegisterDeviceAsync(string deviceId, string name, bool? hosting = null, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.PostAsJsonAsync("api/devices", new DeviceRequest(deviceId, name, hosting), ct);
		await EnsureSuccessAsync(response, ct);
	}

	public async Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default)
	{
		HttpResponseMessage response = await _http.DeleteAsync("api/devices/" + deviceId, ct);
		await EnsureSuccessAsync(response, ct);
	}

	/// <summary>Cierra la sesion local.</summary>
	public void Logout()
	{
		// Only local state is cleared, and no request is sent.
		Token = null;
		User = null;
		_http.DefaultRequestHeaders.Authorization = null;
	}

	/// <summary>
	/// The body is parsed before the status is checked, because failed replies are read as the same
	/// AuthResult shape. An unreadable body is swallowed and the message falls back to the status
	/// code, so a 502 with an HTML body gives "Error del servidor (502)". On a failed status the
	/// text comes from Error, then Message, then a fixed message.
	/// </summary>
	private static async Task<AuthResult> ReadResultAsync(HttpResponseMessage response, CancellationToken ct)
	{
		AuthResult? result = null;
		try { result = await response.Content.ReadFromJsonAsync<AuthResult>(ct); } catch { }
		if (result == null)
			throw new AccountException($"Error del servidor ({(int)response.StatusCode})");
		if (!response.IsSuccessStatusCode)
			throw new AccountException(result.Error ?? result.Message ?? "Operación no completada");
		return result;
	}

	/// <summary>
	/// Unlike ReadResultAsync, this checks the status first, so error bodies are never parsed as T.
	/// A success body of JSON null also throws.
	/// </summary>
	private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
	{
		if (!response.IsSuccessStatusCode)
			throw new AccountException(await ErrorMessageAsync(response, ct));
		T? value = await response.Content.ReadFromJsonAsync<T>(ct);
		return value ?? throw new AccountException("Respuesta vacía del servidor");
	}

	private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
	{
		if (!response.IsSuccessStatusCode)
			throw new AccountException(await ErrorMessageAsync(response, ct));
	}

	/// <summary>
	/// A parse failure or a missing or blank error field falls back to the status-code message, so
	/// a bad body does not throw.
	/// </summary>
	private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
	{
		try
		{
			ApiError? error = await response.Content.ReadFromJsonAsync<ApiError>(ct);
			if (!string.IsNullOrWhiteSpace(error?.Error))
				return error!.Error!;
		}
		catch
		{
		}
		return $"Error del servidor ({(int)response.StatusCode})";
	}

	/// <summary>
	/// A null certificate is refused. When a normalized pin exists, it alone decides: the
	/// fingerprint must match it ignoring case, chain errors are ignored, and a mismatch is refused
	/// even if the chain validates. With no pin, allowInsecure accepts any certificate, and
	/// otherwise only a certificate with no policy errors passes.
	/// </summary>
	private static bool ValidateCertificate(X509Certificate2? certificate, System.Net.Security.SslPolicyErrors errors, string? pinnedFingerprint, bool allowInsecure)
	{
		if (certificate == null)
			return false;
		string? expected = RelayTrust.Normalize(pinnedFingerprint);
		if (expected != null)
			return string.Equals(RelayTrust.Fingerprint(certificate), expected, StringComparison.OrdinalIgnoreCase);
		return allowInsecure || errors == System.Net.Security.SslPolicyErrors.None;
	}

	public void Dispose() => _http.Dispose();
}
