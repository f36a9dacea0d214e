/*
 * Supervises the frpc.exe child process. Start writes frpc.toml from the config and launches a
 * background loop that runs frpc and relaunches it five seconds after each exit, until Stop
 * cancels. Output lines are logged and parsed to move a shared StatusSnapshot between Connecting
 * and Connected, to count started proxies and to keep the latest warning or error. Every snapshot
 * change goes through one locked update that raises SnapshotChanged on the calling thread, often a
 * background one.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PuenteGalvilix;

internal enum BridgeStatus { Stopped, Connecting, Connected }

internal sealed record StatusSnapshot(BridgeStatus Status, string? LastError, int ActiveProxies);

/// Corre frpc con la config del túnel, lee su salida y lo relanza si se cae.
internal sealed class FrpcRunner
{
    /// <summary>
    /// Matches frpc log lines shaped like "[I] [source] message", capturing the one-letter level
    /// and the message text.
    /// </summary>
    private static readonly Regex LogLine = new(@"\[([IWED])\] \[[^\]]*\] (.*)");
    private readonly AppConfig _cfg;
    private readonly AppLog _log;
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private Process? _proc;

    public FrpcRunner(AppConfig cfg, AppLog log)
    {
        _cfg = cfg; _log = log;
        // Al salir del programa (Salir, actualización) no queda un frpc huérfano.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    public event Action<StatusSnapshot>? SnapshotChanged;
    public StatusSnapshot Snapshot { get; private set; } = new(BridgeStatus.Stopped, null, 0);
    /// <summary>
    /// True from Start until Stop; a crash of frpc between retries does not clear it.
    /// </summary>
    public bool IsRunning => _cts != null;
    private static string TomlPath => Path.Combine(ConfigStore.Dir, "frpc.toml");

    public void Start()
    {
        // A second Start while running is ignored, so tunnel edits take effect only through
        // Restart.
        if (_cts != null) return;
        File.WriteAllText(TomlPath, Toml());
        // The local copy lets the loop keep its own token even after Stop clears the field.
        var cts = _cts = new CancellationTokenSource();
        Update(_ => new StatusSnapshot(BridgeStatus.Connecting, null, 0));
        Task.Run(() => LoopAsync(cts.Token));
    }

    public void Stop()
    {
        Process? p;
        lock (_lock)
        {
            if (_cts is null) return;
            // The loop starts frpc under this same lock. So either the loop sees the cancellation
            // and never starts frpc, or Stop receives the started process and kills it.
            _cts.Cancel(); _cts = null;
            p = _proc; _proc = null;
        }
        // Kill throws if the process has already exited; the wait then gives it up to five seconds
        // to finish.
        try { p?.Kill(); p?.WaitForExit(5000); } catch { /* ya terminó */ }
        Update(s => s with { Status = BridgeStatus.Stopped, ActiveProxies = 0 });
    }

    public void Restart() { Stop(); Start(); }

    private string Toml()
    {
        // JSON string escaping produces a quoted string with backslash escapes that a TOML basic
        // string also accepts, so quotes or backslashes in names and IPs keep the file valid.
        static string Q(string s) => JsonSerializer.Serialize(s);
        var toml = $"serverAddr = {Q(_cfg.ServerIp)}\nserverPort = {_cfg.ServerPort}\nauth.token = {Q(_cfg.EffectiveToken())}\n";
        foreach (var t in _cfg.Tunnels.Where(t => t.Enabled))
            toml += $"\n[[proxies]]\nname = {Q(t.Name)}\ntype = {Q(t.Protocol)}\nlocalIP = {Q(t.LocalIp)}\nlocalPort = {t.LocalPort}\nremotePort = {t.RemotePort}\n";
        return toml;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (true)
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(ConfigStore.Dir, "frpc.exe"), $"-c \"{TomlPath}\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                },
            };
            p.OutputDataReceived += (_, e) => OnLine(e.Data);
            p.ErrorDataReceived += (_, e) => OnLine(e.Data);
            try
            {
                lock (_lock)
                {
                    if (ct.IsCancellationRequested) return;
                    p.Start(); _proc = p;
                }
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                await Task.Run(() => p.WaitForExit());
                // An exit after cancellation is the normal Stop path, so it is neither logged nor
                // retried.
                if (ct.IsCancellationRequested) return;
                _log.Warn($"frpc terminó (código {p.ExitCode}); se reintenta en 5 s.");
            }
            catch (Exception e)
            {
                _log.Error("No se pudo iniciar frpc: " + e.Message);
                Update(s => s with { LastError = "No se pudo iniciar frpc: " + e.Message });
            }
            // Whether frpc exited or failed to start, the status goes back to Connecting with zero
            // proxies during the five-second wait. A cancellation during the wait ends the loop.
            Update(s => s with { Status = BridgeStatus.Connecting, ActiveProxies = 0 });
            try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    private void OnLine(string? line)
    {
        if (line is null || string.IsNullOrWhiteSpace(line)) return;
        _log.Info("frpc: " + line);
        // Lines that arrive after Stop are still logged but no longer change the status.
        if (!IsRunning) return;
        var m = LogLine.Match(line);
        // A successful login clears the error and resets the count, and each "start proxy success"
        // adds one. With two enabled tunnels, that ends with ActiveProxies at 2.
        if (line.Contains("login to server success"))
            Update(s => s with { Status = BridgeStatus.Connected, LastError = null, ActiveProxies = 0 });
        else if (line.Contains("start proxy success"))
            Update(s => s with { Status = BridgeStatus.Connected, ActiveProxies = s.ActiveProxies + 1 });
        else if (m.Success && m.Groups[1].Value is "W" or "E")
            Update(s => s with { LastError = m.Groups[2].Value });
    }

    private void Update(Func<StatusSnapshot, StatusSnapshot> change)
    {
        StatusSnapshot s;
        // The event is raised outside the lock, so handlers can call back into the runner without
        // deadlocking.
        lock (_lock) s = Snapshot = change(Snapshot);
        SnapshotChanged?.Invoke(s);
    }
}
