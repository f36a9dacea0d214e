using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace PuenteGalvilix;

/// Versión actual, descarga verificada y reemplazo del programa.
internal static class Updater
{
    private static readonly HttpClient Http = new();

    public static string CurrentVersion => typeof(Updater).Assembly.GetName().Version!.ToString(3);

    /// Compara por número; una versión faltante o ilegible no es más nueva.
    public static bool IsNewer(string? candidate, string current)
        => Parse(candidate) is { } c && Parse(current) is { } cur && c > cur;

    private static Version? Parse(string? v)
        => Version.TryParse(v, out var r) ? new Version(r.Major, r.Minor, Math.Max(r.Build, 0), Math.Max(r.Revision, 0)) : null;

    /// Descarga a una carpeta temporal informando el porcentaje y verifica el SHA-256 si vino.
    public static async Task<string> DownloadAsync(string url, string? sha256, Action<int> progress)
    {
        var dir = Path.Combine(Path.GetTempPath(), "galvilix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "PuenteGalvilix.exe");
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(file);
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await dst.WriteAsync(buf, 0, n);
                done += n;
                if (total > 0) progress((int)(done * 100 / total));
            }
        }
        if (!string.IsNullOrWhiteSpace(sha256))
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(file);
            var hex = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!hex.Equals(sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("el SHA-256 de la descarga no coincide. Verificá tu conexión y probá de nuevo.");
        }
        return file;
    }

    /// Aparta el programa en uso, pone el nuevo en su lugar, lo inicia y termina este proceso.
    public static void ApplyAndRestart(string exe)
    {
        var current = Application.ExecutablePath;
        var old = current + ".old";
        File.Delete(old);
        File.Move(current, old);
        File.Copy(exe, current);
        Process.Start(new ProcessStartInfo(current) { UseShellExecute = false, WorkingDirectory = ConfigStore.Dir });
        // Termina el bucle de mensajes (Environment.Exit se cuelga bajo Mono).
        Application.ExitThread();
    }
}
