using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Privedor.Core.Crypto;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol.Session;
using Privedor.Core.Update;
using Privedor.Client;
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Privedor.App;

// Partial class – secciones de actualización y direcciones.
public partial class MainWindow : Window
{
    private async Task CheckForUpdateAsync(bool manual = false)
    {
        try
        {
            var manifest = await UpdateService.FetchManifestAsync(ReadUpdateUrl());
            var current = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

            if (manifest is null)
            {
                if (manual) SetStatus("No se pudo consultar el servidor de actualizaciones");
                return;
            }

            if (!UpdateService.IsNewer(manifest.Version, current))
            {
                if (manual) SetStatus($"Estás en la última versión ({current})");
                return;
            }

            // The signature covers the manifest's SHA-256. A manifest with a bad signature is
            // dropped before anything is downloaded or shown.
            if (!UpdateService.VerifySignature(UpdateSettings.ReleasePublicKey, manifest.Sha256, manifest.Signature))
            {
                if (manual) SetStatus("Actualización disponible con firma inválida (descartada)");
                return;
            }

            // Avisa al usuario y pre-descarga y verifica la versión nueva
            // (el usuario controla cuándo se aplica: ahora o al reiniciar).
            ShowUpdatePrompt(manifest.Version);
            await PreDownloadAsync(manifest);
        }
        catch
        {
            if (manual) SetStatus("No se pudo consultar el servidor de actualizaciones");
        }
    }

    // ---- Actualización en segundo plano: la versión nueva se descarga y
    // verifica; cuando ya está lista se aplica en el próximo reinicio. ----

    private static string PendingUpdatePath() => UpdateService.PendingUpdatePath();

    /// <summary>
    /// Pre-descarga y verifica la versión nueva en segundo plano y la deja
    /// lista para aplicarse en el próximo reinicio.
    /// </summary>
    private async Task PreDownloadAsync(UpdateManifest manifest)
    {
        var target = PendingUpdatePath();

        // A file left by an earlier run that already matches the signed hash is used as it is, so
        // nothing is downloaded again.
        if (UpdateService.FileMatches(target, manifest.Sha256))
        {
            // Ya estaba preparada de antes (descarga previa) - lista al instante.
            MarkUpdateReady(manifest.Version);
            return;
        }

        SetStatus($"Descargando actualización {manifest.Version} en segundo plano...");
        var ok = await UpdateService.DownloadAndVerifyAsync(
            manifest, target, UpdateSettings.ReleasePublicKey);

        if (ok) MarkUpdateReady(manifest.Version);
        else SetStatus($"No se pudo descargar la actualización {manifest.Version}");
    }

    /// <summary>Avisa al usuario de que hay una versión nueva (mostrando el
    /// banner con la opción de actualizar ahora o posponer).</summary>
    private void ShowUpdatePrompt(string version)
    {
        // Once the user postpones, no later check shows the banner again during this session.
        if (_updatePostponed) return;
        Dispatcher.UIThread.Post(() =>
        {
            UpdateBanner.IsVisible = true;
            UpdateButton.IsEnabled = true;
            UpdateText.Text = $"Hay una versión nueva disponible ({version}). " +
                              "Puedes instalarla ahora o dejarla para después.";
        });
    }

    /// <summary>El usuario pospone la actualización: el banner se oculta y se
    /// aplicará en el próximo reinicio.</summary>
    private void PostponeUpdate()
    {
        _updatePostponed = true;
        UpdateBanner.IsVisible = false;
        SetStatus("Actualización pospuesta; se aplicará en el próximo reinicio.");
    }

    /// <summary>La versión nueva está descargada y verificada: queda lista para
    /// aplicarse en el próximo reinicio, y se avisa al usuario para que decida
    /// si actualizar ya (reinicio) o después.</summary>
    private void MarkUpdateReady(string version)
    {
        // Posted to the UI thread because this is reached after awaiting a background download.
        Dispatcher.UIThread.Post(() =>
        {
            SetStatus($"Actualización {version} lista; se aplicará al reiniciar.");
            // The status line is still updated when the update is postponed. Only the banner stays
            // hidden.
            if (_updatePostponed) return;   // el usuario decidió después: silencio
            UpdateBanner.IsVisible = true;
            UpdateButton.IsEnabled = true;
            UpdateText.Text = $"Actualización {version} descargada y verificada. " +
                              "Se aplicará ahora o en el próximo reinicio.";
        });
    }

    private string ReadUpdateUrl()
    {
        var args = Environment.GetCommandLineArgs();
        // A "--update-url" flag with no value after it falls back to the default address.
        var index = Array.IndexOf(args, "--update-url");
        if (index >= 0 && index + 1 < args.Length) return args[index + 1];
        return UpdateSettings.ManifestUrl;
    }

    /// <summary>Instala la actualización pendiente (descargándola y
    /// verificándola si aún no está lista) y reinicia la aplicación.</summary>
    private async Task InstallUpdateAsync()
    {
        try
        {
            // Re-comprobación de seguridad (protege el fichero que ESTÉ listo).
            var manifest = await UpdateService.FetchManifestAsync(ReadUpdateUrl());
            if (manifest is null)
            {
                SetStatus("Actualización: manifiesto no disponible");
                return;
            }
            if (!UpdateService.VerifySignature(
                    UpdateSettings.ReleasePublicKey, manifest.Sha256, manifest.Signature))
            {
                SetStatus("Actualización rechazada: firma inválida");
                return;
            }

            var target = PendingUpdatePath();

            // A pending file is reused only if its hash matches the current manifest. Any other
            // file is downloaded again and verified before restarting.
            if (!UpdateService.FileMatches(target, manifest.Sha256))
            {
                // No debería pasar: si está lista es porque se verificó. Como
                // red de seguridad, se descarga y verifica aquí mismo.
                SetStatus($"Descargando {manifest.Version}...");
                var ok = await UpdateService.DownloadAndVerifyAsync(
                    manifest, target, UpdateSettings.ReleasePublicKey);
                if (!ok)
                {
                    SetStatus("Actualización fallida: verificación no superada");
                    return;
                }
            }

            // El fichero está descargado y verificado: aplicarlo y reiniciar.
            UpdateButton.IsEnabled = false;
            UpdateLaterButton.IsEnabled = false;
            UpdateText.Text = "Actualización lista. Reiniciando...";
            SetStatus("Actualización lista. Reiniciando...");

            // The restart runs off the UI thread: it waits 800 ms, starts a new instance of the
            // current executable, then posts Close back to the UI thread. Close is posted even
            // when the new process cannot be started, so the window always closes.
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                try
                {
                    var exe = Process.GetCurrentProcess().MainModule?.FileName;
                    if (exe is not null) Process.Start(exe);
                }
                catch { }
                Dispatcher.UIThread.Post(Close);
            });
        }
        catch (Exception ex)
        {
            SetStatus($"Actualización: {ex.Message}");
        }
    }

    // ---------- Libreta de direcciones (favoritos) ----------

    private async void SavePeer()
    {
        var idText = (FavoriteIdBox.Text ?? string.Empty).Trim();
        // The favourite ID box takes priority. When it is empty, the ID of the current remote
        // target is used instead.
        var target = idText.Length > 0 ? idText : (RemoteIdBox.Text ?? string.Empty).Trim();
        if (target.Length == 0)
        {
            FavoritesEmptyText.IsVisible = true;
            FavoritesEmptyText.Text = "Indica un ID para añadir el favorito.";
            return;
        }

        if (!_account.IsLoggedIn)
        {
            FavoritesEmptyText.IsVisible = true;
            FavoritesEmptyText.Text = "Inicia sesión para guardar favoritos.";
            return;
        }

        var label = (PeerNameBox.Text ?? string.Empty).Trim();
        try
        {
            // An empty label falls back to the ID itself. The input boxes are cleared only after
            // the account call succeeds.
            await _account.AddFavoriteAsync(target, label.Length == 0 ? target : label);
            PeerNameBox.Text = string.Empty;
            FavoriteIdBox.Text = string.Empty;
        }
        catch (Exception ex)
        {
            FavoritesEmptyText.IsVisible = true;
            FavoritesEmptyText.Text = $"Error: {ex.Message}";
        }
    }

    private void ApplyPermissions()
    {
        var perms = _permissions;
        // With no permissions set (null), both input and file transfer default to allowed. The
        // input sender is skipped while it does not exist.
        if (_inputSender is not null) _inputSender.Enabled = perms?.AllowInput ?? true;
        var transfers = perms?.AllowFileTransfer ?? true;
        DownloadButton.IsEnabled = transfers;
        UploadButton.IsEnabled = transfers;
    }

    private RemoteCertificateValidationCallback RelayValidator()
        => RelayTrust.Create(_relayFingerprint, _insecure);
}
