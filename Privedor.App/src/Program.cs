using Avalonia;
using Privedor.Core.Update;

namespace Privedor.App;

class Program
{
    // Punto de entrada. Si se arranca con --apply-update, sustituye el ejecutable por
    // la actualización pendiente, lo relanza y termina, sin levantar la interfaz.
    [STAThread]
    public static void Main(string[] args)
    {
        // Both paths are required; a shorter argument list falls through to a normal start instead
        // of failing.
        if (args.Length >= 3 && args[0] == "--apply-update")
        {
            ApplyUpdate(args[1], args[2]);
            return;
        }

        // Arranque normal: si hay una actualización pendiente que requiere elevación,
        // se relanza elevado antes de abrir la ventana.
        ApplyPendingAtStartup();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Intenta aplicar la actualización pendiente; si hace falta elevación, lanza el
    // mismo .exe elevado con --apply-update y termina este proceso.
    private static void ApplyPendingAtStartup()
    {
        try
        {
            var target = Environment.ProcessPath;
            if (string.IsNullOrEmpty(target)) return;
            // Only the NeedsElevation result leads to a relaunch; every other result, including
            // success, continues into the normal startup.
            var result = UpdateService.ApplyPendingSwap(target);
            if (result != UpdateService.UpdateApplyResult.NeedsElevation) return;
            var pending = UpdateService.PendingUpdatePath();
            try
            {
                // The elevated copy receives both paths quoted so that spaces survive; this
                // process exits at once so it stops holding the executable file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    target, $"--apply-update \"{pending}\" \"{target}\"")
                    { UseShellExecute = true, Verb = "runas" });
                Environment.Exit(0);
            }
            catch
            {
                // El lanzamiento falló: se sigue arrancando sin actualizar.
            }
        }
        catch
        {
            // No pasa nada: se arranca sin actualizar.
        }
    }

    /// <summary>
    /// Runs in the elevated process. The program is relaunched whether or not the swap succeeded,
    /// so the user always gets a running copy; on Windows the desktop shell starts it, so it runs
    /// with the user's own rights instead of inheriting administrator rights.
    /// </summary>
    private static void ApplyUpdate(string pending, string target)
    {
        try
        {
            if (System.IO.File.Exists(pending) && System.IO.File.Exists(target))
            {
                // The update takes the program's Unix file mode, so it stays executable.
                var mode = OperatingSystem.IsWindows() ? default : System.IO.File.GetUnixFileMode(target);
                try
                {
                    System.IO.File.Replace(pending, target, null, true);
                }
                catch
                {
                    // Fallback when Replace fails; it overwrites the target without keeping a
                    // backup.
                    System.IO.File.Move(pending, target, true);
                }
                if (!OperatingSystem.IsWindows())
                    System.IO.File.SetUnixFileMode(target, mode);
            }
            System.Diagnostics.Process.Start(OperatingSystem.IsWindows()
                ? new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { ArgumentList = { target } }
                : new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            // No pasa nada: se arranca el programa con lo que haya en su sitio.
        }
    }

    // Avalonia necesita conocer la configuración también en diseñadores / runtime.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
