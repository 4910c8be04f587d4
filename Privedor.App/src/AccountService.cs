/*
 * Keeps the signed-in account, its profile lists (favorites, session history and devices) and a
 * JSON file that lets a session survive restarts. The constructor loads that file. If it holds a
 * user, token and URL, Load rebuilds an AccountClient and restores its session. Login,
 * registration and email verification replace the user and token, save the file and then fetch the
 * profile into the three lists. Mutating methods update the lists locally first and raise Changed.
 * They then push the change to the service and swallow its errors. Logout clears everything and
 * saves the empty state.
 */
using System.Text.Json;
using Privedor.Core.Accounts;

namespace Privedor.App;

internal sealed class AccountService
{
    private readonly string _file;
    private AccountClient? _client;
    /// <summary>
    /// Token, pin and insecure flag are kept here only so Save can write them back, because
    /// AccountClient holds its own copies.
    /// </summary>
    private string? _savedToken;
    private string? _savedPin;
    private bool _savedInsecure;

    public AccountService(string file)
    {
        _file = file;
        Load();
    }

    public event Action? Changed;
    public AccountUser? User { get; private set; }
    public string Url { get; private set; } = string.Empty;
    /// <summary>True when logged in with an account.</summary>
    public bool IsLoggedIn => User is not null;
    public List<FavoriteDevice> Favorites { get; } = new();
    public List<SessionRecord> History { get; } = new();
    public List<AccountDevice> Devices { get; } = new();

    /// <summary>Creates the client for the given service URL unless one already exists for it.</summary>
    public Task EnsureClientAsync(string url, string fingerprint, bool insecure)
    {
        // The client is rebuilt only when none exists or the URL differs, ignoring case. A new
        // fingerprint or insecure flag for the same URL keeps the existing client.
        if (_client is null || !string.Equals(Url, url, StringComparison.OrdinalIgnoreCase))
            _client = new AccountClient(url, fingerprint, insecure);
        Url = url;
        return Task.CompletedTask;
    }

    /// <summary>Refreshes the profile of the restored session, ignoring failures.</summary>
    public async Task TryRestoreAsync(CancellationToken ct = default)
    {
        // With no client, no session was loaded from disk, so there is nothing to refresh.
        if (_client is null)
            return;
        try
        {
            await RefreshAsync(ct);
        }
        catch
        {
            // Expired token or unreachable service: the user will log in manually.
        }
    }

    public async Task LoginAsync(string url, string user, string password, string fingerprint, bool insecure, CancellationToken ct = default)
    {
        _client = new AccountClient(url, fingerprint, insecure);
        // Pin and flag are stored before the network call so the next Save persists the settings
        // this client was built with.
        _savedPin = fingerprint;
        _savedInsecure = insecure;
        AuthResult result = await _client.LoginAsync(user, password, ct);
        Url = url;
        // Login treats User and Token as present on success; unlike registration, it does not
        // check them for null.
        SetUser(result.User!, result.Token!);
        Save();
        await RefreshAsync(ct);
    }

    public async Task RegisterAsync(string url, string user, string email, string password, string fingerprint, bool insecure, CancellationToken ct = default)
    {
        _client = new AccountClient(url, fingerprint, insecure);
        _savedPin = fingerprint;
        _savedInsecure = insecure;
        AuthResult result = await _client.RegisterAsync(user, email, password, ct);
        Url = url;
        // Registration can succeed without a session, for example when verification or approval is
        // pending. The client and Url stay set, so VerifyEmailAsync can use them next.
        if (result.Token is null || result.User is null)
            throw new AccountException(result.Message ?? "Cuenta creada, pero requiere verificación o aprobación.");
        SetUser(result.User, result.Token);
        Save();
        await RefreshAsync(ct);
    }

    public async Task VerifyEmailAsync(string user, string code, CancellationToken ct = default)
    {
        if (_client is null)
            throw new AccountException("Configura el servicio de cuentas primero");
        AuthResult result = await _client.VerifyEmailAsync(user, code, ct);
        if (result.Token is null || result.User is null)
            throw new AccountException(result.Message ?? "Correo verificado, pero la cuenta requiere aprobación.");
        SetUser(result.User, result.Token);
        Save();
        await RefreshAsync(ct);
    }

    public void Logout()
    {
        _client = null;
        User = null;
        Url = string.Empty;
        Favorites.Clear();
        History.Clear();
        Devices.Clear();
        _savedToken = null;
        _savedPin = null;
        // Save now writes an empty Url and no token or pin, and Load rejects an empty Url, so the
        // next launch starts signed out.
        Save();
        Changed?.Invoke();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Returns quietly when signed out. Errors from GetProfileAsync propagate to the caller,
        // and TryRestoreAsync swallows them.
        if (_client is null || User is null)
            return;
        ProfileResponse profile = await _client.GetProfileAsync(ct);
        Favorites.Clear();
        Favorites.AddRange(profile.Favorites);
        History.Clear();
        History.AddRange(profile.History);
        Devices.Clear();
        Devices.AddRange(profile.Devices);
        Changed?.Invoke();
    }

    /// <summary>Registers (or updates) a device in "My devices". If <paramref name="hosting"/> is null, keeps it as is.</summary>
    public async Task RegisterDeviceAsync(string deviceId, string name, bool? hosting = null, CancellationToken ct = default)
    {
        if (_client is null || User is null || string.IsNullOrWhiteSpace(deviceId))
            return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Reads the previous entry's Online state before it is removed, and uses false when the
        // device is not listed yet.
        bool preservedHosting = (Devices.FirstOrDefault(d => d.DeviceId == deviceId)?.Online) ?? false;
        Devices.RemoveAll(d => d.DeviceId == deviceId);
        // The entry moves to the front. A blank name falls back to the id. Example: with hosting
        // null and an old entry that was Online, the new entry stays Online; with hosting false it
        // is offline regardless.
        Devices.Insert(0, new AccountDevice(deviceId, string.IsNullOrWhiteSpace(name) ? deviceId : name.Trim(), now, hosting ?? (!hosting.HasValue && preservedHosting)));
        Changed?.Invoke();
        try
        {
            await _client.RegisterDeviceAsync(deviceId, name, hosting, ct);
        }
        catch
        {
            // Best effort: the local list remains updated even without the service.
        }
    }

    /// <summary>Removes a device from "My devices".</summary>
    public async Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        if (_client is null || User is null)
            return;
        // The local list changes before the service call, so the UI updates even if the call
        // fails.
        Devices.RemoveAll(d => d.DeviceId == deviceId);
        Changed?.Invoke();
        try
        {
            await _client.RemoveDeviceAsync(deviceId, ct);
        }
        catch
        {
            // Best effort.
        }
    }

    public async Task AddFavoriteAsync(string deviceId, string name, CancellationToken ct = default)
    {
        if (User is null)
            return;
        // Removing first keeps one entry per device id, with the newest at index 0.
        Favorites.RemoveAll(f => f.DeviceId == deviceId);
        Favorites.Insert(0, new FavoriteDevice(deviceId, name, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        Changed?.Invoke();
        await SaveFavoritesAsync(ct);
    }

    public async Task RemoveFavoriteAsync(string deviceId, CancellationToken ct = default)
    {
        // Unlike AddFavoriteAsync, this runs without a signed-in user, and SaveFavoritesAsync
        // skips the upload when there is no client.
        Favorites.RemoveAll(f => f.DeviceId == deviceId);
        Changed?.Invoke();
        await SaveFavoritesAsync(ct);
    }

    public async Task RecordSessionAsync(SessionRecord record, CancellationToken ct = default)
    {
        // Replaces any record with the same Id and puts it first.
        History.RemoveAll(h => h.Id == record.Id);
        History.Insert(0, record);
        // Keeps the 300 newest entries; for example, 301 entries drop index 300, the oldest.
        if (History.Count > 300)
            History.RemoveRange(300, History.Count - 300);
        Changed?.Invoke();
        if (_client is not null)
        {
            try
            {
                await _client.AddHistoryAsync(record, ct);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sends the whole Favorites list rather than a single change.
    /// </summary>
    private async Task SaveFavoritesAsync(CancellationToken ct)
    {
        if (_client is null)
            return;
        try
        {
            await _client.SaveFavoritesAsync(Favorites, ct);
        }
        catch
        {
        }
    }

    private void SetUser(AccountUser user, string token)
    {
        User = user;
        // The client receives the token so later profile and device calls are authenticated.
        _client?.RestoreSession(token, user);
        _savedToken = token;
    }

    public void Save()
    {
        try
        {
            // Creates the parent directory, since File.WriteAllText fails when it is missing.
            string? dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            PersistedState state = new(Url, _savedPin, _savedInsecure, _savedToken, User);
            File.WriteAllText(_file, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_file))
                return;
            PersistedState? state = JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_file));
            // A file missing the user, token or URL leaves the service signed out with no client.
            if (state?.User is null || string.IsNullOrEmpty(state.Token) || string.IsNullOrEmpty(state.Url))
                return;
            Url = state.Url;
            _savedPin = state.Pin;
            _savedInsecure = state.Insecure;
            _savedToken = state.Token;
            User = state.User;
            _client = new AccountClient(state.Url, state.Pin, state.Insecure);
            _client.RestoreSession(state.Token, state.User);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shape of the JSON file; the Pin field carries the fingerprint passed to AccountClient.
    /// </summary>
    private sealed record PersistedState(string Url, string? Pin, bool Insecure, string? Token, AccountUser? User);
}
