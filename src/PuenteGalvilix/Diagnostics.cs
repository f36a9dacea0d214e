/*
 * Runs a fixed sequence of connection checks for the diagnose action. It calls the API version
 * endpoint, checks that a credential exists, tests TCP reachability of the tunnel server and of
 * each enabled local service, and confirms that frpc.exe sits beside the program. Each check
 * reports its name through the progress callback before running. Its outcome or its exception
 * becomes one DiagnosticItem, kept in run order.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace PuenteGalvilix;

/// <summary>
/// One row of the diagnostics report: pass or fail, the check's name and a human-readable
/// explanation.
/// </summary>
internal sealed record DiagnosticItem(bool Ok, string Name, string Detail);

/// Chequeos de la conexión para DIAGNOSTICAR: cada uno es un resultado, nunca una excepción.
internal static class Diagnostics
{
    /// <summary>
    /// Shared across runs; the ten-second timeout bounds the API check.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<List<DiagnosticItem>> RunAllAsync(AppConfig cfg, string token, Action<string> progress, CancellationToken ct)
    {
        var items = new List<DiagnosticItem>();
        async Task Check(string name, Func<Task<(bool, string)>> run)
        {
            progress(name);
            // Exceptions are reduced to the innermost message, so a failed HTTP call shows the
            // underlying socket error rather than the wrapper's text.
            try { var (ok, detail) = await run(); items.Add(new DiagnosticItem(ok, name, detail)); }
            catch (Exception e) { items.Add(new DiagnosticItem(false, name, e.GetBaseException().Message)); }
        }

        await Check("Servidor GALVILIX", async () =>
        {
            using var resp = await Http.GetAsync(cfg.ApiBase.TrimEnd('/') + "/api/puente/version", ct);
            // Any HTTP response proves the server was reached, but only a 2xx status passes. The
            // detail shows the numeric code, for example 404.
            return (resp.IsSuccessStatusCode, $"{cfg.ApiBase} respondió {(int)resp.StatusCode}.");
        });
        await Check("Credencial", () => Task.FromResult(string.IsNullOrWhiteSpace(token)
            ? (false, "No hay código ni licencia. Conectá con tu código permanente.")
            : (true, "Hay una credencial cargada.")));
        await Check("Servidor del túnel", () => string.IsNullOrWhiteSpace(cfg.ServerIp)
            ? Task.FromResult((false, "Sin servidor asignado. Conectá con tu código primero."))
            : TcpAsync(cfg.ServerIp, cfg.ServerPort, ct));
        foreach (var t in cfg.Tunnels.Where(t => t.Enabled))
            await Check("Servicio local " + t.Name, () => TcpAsync(t.LocalIp, t.LocalPort, ct));
        await Check("frpc.exe", () => Task.FromResult(File.Exists(Path.Combine(ConfigStore.Dir, "frpc.exe"))
            ? (true, "Está junto al programa.")
            : (false, "No está junto al programa. Reinstalá GALVILIX.")));
        return items;
    }

    private static async Task<(bool, string)> TcpAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        var connect = client.ConnectAsync(host, port);
        // Races the connect against a three-second delay. Cancelling ct ends the delay early, and
        // that is also reported as no answer in time.
        if (await Task.WhenAny(connect, Task.Delay(3000, ct)) != connect)
            return (false, $"{host}:{port} no respondió a tiempo.");
        // Awaiting the finished connect turns a refused connection or a name-resolution error into
        // a failed result instead of an exception.
        try { await connect; }
        catch (Exception e) { return (false, $"No se pudo conectar a {host}:{port}: {e.Message}"); }
        return (true, $"{host}:{port} acepta conexiones.");
    }
}
