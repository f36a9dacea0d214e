/*
 * Manages a Windows scheduled task named GALVILIX by running schtasks. Querying the task tells
 * whether startup is enabled, creating it registers the given executable to run at boot as SYSTEM,
 * and deleting it turns that off. Success is judged by the tool's exit code, and the tool's
 * combined output becomes the failure message.
 */
using System.Diagnostics;

namespace PuenteGalvilix;

/// Tarea GALVILIX del Programador de tareas: arranca el programa con el sistema, como SYSTEM y sin sesión.
internal static class AutoStart
{
    private const string TaskName = "GALVILIX";

    public static bool IsEnabled() => Schtasks($"/Query /TN {TaskName}").ok;

    public static (bool ok, string message) Enable(string exePath)
    {
        // /F overwrites an existing task of the same name, so enabling twice just replaces it with
        // the new path.
        var (ok, output) = Schtasks($"/Create /F /TN {TaskName} /SC ONSTART /RU SYSTEM /TR \"{exePath}\"");
        return ok ? (true, "Inicio con Windows activado: GALVILIX arranca con el sistema, sin sesión.")
                  : (false, "No se pudo activar el inicio con Windows: " + output);
    }

    public static (bool ok, string message) Disable()
    {
        var (ok, output) = Schtasks($"/Delete /F /TN {TaskName}");
        return ok ? (true, "Inicio con Windows desactivado.")
                  : (false, "No se pudo desactivar el inicio con Windows: " + output);
    }

    private static (bool ok, string output) Schtasks(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            // Stderr is read asynchronously while stdout is read synchronously, so neither pipe
            // can fill up and block schtasks before it exits.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return (p.ExitCode == 0, output.Trim());
        }
        catch (Exception e) { return (false, e.Message); }
    }
}
