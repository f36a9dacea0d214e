/*
 * Wraps the backend's licensing, trial, update and client-session HTTP endpoints in static async
 * methods that share one HttpClient. Each public method builds its URL from apiBase, either posts
 * a JSON body built from its arguments or issues a GET, and hands the response text to a private
 * parser (ParseLatest, ParseTrial or ParseSession). The parser fills a result object field by
 * field and leaves absent or wrongly typed fields null, false or 0. Every exception is caught
 * inside the public method, so result-returning calls give null and heartbeat and revoke give no
 * signal. The trialId and sessionToken arguments match the TrialId and SessionToken fields exposed
 * by the trial and session results.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PuenteGalvilix;

/// Cliente de activación/suscripción/actualización.
internal static class LicenseClient
{
    /// <summary>
    /// One shared client for every call; a request that takes longer than 15 seconds throws, and
    /// the catch in each method turns that into null or silence.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// Activa la clave contra el backend (POST /api/puente/activate).
    public static async Task<LicenseResult> ActivateAsync(string apiBase, string key, string machineId, string hostname, string version)
    {
        try
        {
            // The anonymous object's member names become the JSON keys as written, so renaming a
            // parameter changes the wire format.
            var body = JsonSerializer.Serialize(new { key, machineId, hostname, version });
            using var resp = await Http.PostAsync(apiBase.TrimEnd('/') + "/api/puente/activate",
                new StringContent(body, Encoding.UTF8, "application/json"));
            var txt = await resp.Content.ReadAsStringAsync();
            // A body that is not JSON throws here and ends in the catch, which returns null rather
            // than a result with Valid false.
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            // Valid is true only for a JSON true; a string "true", a missing key or null all give
            // false.
            var r = new LicenseResult
            {
                Valid = root.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True,
                Reason = root.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String ? rs.GetString() : null,
                Latest = ParseLatest(root),
            };
            // Without a license object, Status, ExpiresAt, MaxTunnels and CustomerName keep their
            // defaults.
            if (root.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
            {
                r.Status = lic.TryGetProperty("status", out var st) ? st.GetString() : null;
                r.ExpiresAt = lic.TryGetProperty("expiresAt", out var ex) && ex.ValueKind == JsonValueKind.String ? ex.GetString() : null;
                // A missing maxTunnels gives 0, so the caller cannot tell an absent limit from a
                // limit of zero.
                r.MaxTunnels = lic.TryGetProperty("maxTunnels", out var mx) && mx.TryGetInt32(out var mt) ? mt : 0;
                r.CustomerName = lic.TryGetProperty("customerName", out var cn) && cn.ValueKind == JsonValueKind.String ? cn.GetString() : null;
            }
            return r;
        }
        catch
        {
            return null;
        }
    }

    /// Consulta la última versión (GET /api/puente/version).
    public static async Task<ReleaseInfo?> CheckVersionAsync(string apiBase)
    {
        try
        {
            // Unlike the POST calls, GetStringAsync throws on a non-success status, so an HTTP
            // error here yields null.
            var txt = await Http.GetStringAsync(apiBase.TrimEnd('/') + "/api/puente/version");
            using var doc = JsonDocument.Parse(txt);
            // A successful response with neither latestVersion nor latest as an object also yields
            // null.
            return ParseLatest(doc.RootElement);
        }
        catch { return null; }
    }

    /// Heartbeat ligero (POST /api/puente/heartbeat); la respuesta se ignora.
    public static async Task HeartbeatAsync(string apiBase, string key, string machineId, string version, string hostname)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { key, machineId, version, hostname });
            // The response is neither read nor checked; a failed heartbeat is indistinguishable
            // from a successful one.
            await Http.PostAsync(apiBase.TrimEnd('/') + "/api/puente/heartbeat",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { /* ignorar fallos de red puntuales */ }
    }

    /// <summary>
    /// Requests a trial for this machine; the returned TrialId is what TrialHeartbeatAsync and
    /// TrialStatusAsync take afterwards.
    /// </summary>
    public static async Task<TrialResult?> StartTrialAsync(string apiBase, string machineId, string hostname, string version)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { machineId, hostname, version });
            using var resp = await Http.PostAsync(apiBase.TrimEnd('/') + "/api/puente/trial/start",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return ParseTrial(await resp.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    public static async Task<TrialResult?> TrialHeartbeatAsync(string apiBase, string trialId, string machineId, string version)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { trialId, machineId, version });
            using var resp = await Http.PostAsync(apiBase.TrimEnd('/') + "/api/puente/trial/heartbeat",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return ParseTrial(await resp.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    public static async Task<TrialResult?> TrialStatusAsync(string apiBase, string trialId, string machineId)
    {
        try
        {
            // EscapeDataString keeps ids with reserved characters such as "&" or "=" from
            // splitting the query; a null id throws there and the catch returns null.
            var url = $"{apiBase.TrimEnd('/')}/api/puente/trial/status?trialId={Uri.EscapeDataString(trialId)}&machineId={Uri.EscapeDataString(machineId)}";
            return ParseTrial(await Http.GetStringAsync(url));
        }
        catch { return null; }
    }

    /// <summary>
    /// Has no catch of its own and relies on each caller's try block to absorb invalid JSON or a
    /// non-object root.
    /// </summary>
    private static TrialResult? ParseTrial(string txt)
    {
        using var doc = JsonDocument.Parse(txt);
        var root = doc.RootElement;
        var r = new TrialResult
        {
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Found = root.TryGetProperty("found", out var found) && found.ValueKind == JsonValueKind.True,
            Reason = root.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null,
            Status = root.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String ? status.GetString() : null,
            ExpiresAt = root.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.String ? exp.GetString() : null,
        };
        // Values inside a trial object override the top-level status and expiresAt, so
        // {"status":"active","trial":{"status":"expired"}} gives Status "expired"; a nested field
        // that is missing or not a string keeps the top-level value.
        if (root.TryGetProperty("trial", out var trial) && trial.ValueKind == JsonValueKind.Object)
        {
            r.TrialId = trial.TryGetProperty("trialId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            r.Status = trial.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : r.Status;
            r.ExpiresAt = trial.TryGetProperty("expiresAt", out var exp2) && exp2.ValueKind == JsonValueKind.String ? exp2.GetString() : r.ExpiresAt;
            if (trial.TryGetProperty("days", out var days) && days.TryGetInt32(out var d)) r.Days = d;
        }
        // A top-level trialId is used only when the trial object supplied none, for example
        // {"ok":true,"trialId":"t1"}.
        if (r.TrialId is null && root.TryGetProperty("trialId", out var topId) && topId.ValueKind == JsonValueKind.String)
            r.TrialId = topId.GetString();
        return r;
    }

    /// Canjea un código por la URL pública y la configuración del túnel. POST /api/client/session.
    public static async Task<SessionResult?> SessionAsync(string apiBase, string code, string machineId, string machineName)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { code, machineId, machineName });
            using var resp = await Http.PostAsync(apiBase.TrimEnd('/') + "/api/client/session",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return ParseSession(await resp.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    /// Reautoriza una sesión ya canjeada (validez momento a momento). POST /api/client/authorize.
    public static async Task<SessionResult?> AuthorizeAsync(string apiBase, string sessionToken, string machineId)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { sessionToken, machineId });
            using var resp = await Http.PostAsync(apiBase.TrimEnd('/') + "/api/client/authorize",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return ParseSession(await resp.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    private static SessionResult? ParseSession(string txt)
    {
        using var doc = JsonDocument.Parse(txt);
        var root = doc.RootElement;
        // Plan takes planName first and falls back to plan; all numeric fields read through Int,
        // so absent counts show up as 0.
        var r = new SessionResult
        {
            Valid = root.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True,
            Reason = Str(root, "reason"),
            BoundName = Str(root, "boundName"),
            Status = Str(root, "status"),
            Plan = Str(root, "planName") ?? Str(root, "plan"),
            ExpiresAt = Str(root, "expiresAt"),
            ExpiresAtDate = Str(root, "expiresAtDate"),
            TunnelLimit = Int(root, "tunnelLimit"),
            ActiveTunnels = Int(root, "activeTunnels"),
            TotalTunnels = Int(root, "totalTunnels"),
            PublicUrl = Str(root, "publicUrl"),
        };
        // The token is read only from the nested session object; a top-level token key is ignored.
        if (root.TryGetProperty("session", out var ses) && ses.ValueKind == JsonValueKind.Object)
            r.SessionToken = ses.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
        // The tunnel connection settings are filled only when a config object is present;
        // otherwise they keep their defaults.
        if (root.TryGetProperty("config", out var cfg) && cfg.ValueKind == JsonValueKind.Object)
        {
            r.ServerIp = Str(cfg, "serverIp");
            r.ServerPort = Int(cfg, "serverPort");
            r.ProxyName = Str(cfg, "proxyName");
            r.Protocol = Str(cfg, "protocol");
            r.LocalIp = Str(cfg, "localIp");
            r.LocalPort = Int(cfg, "localPort");
            r.RemotePort = Int(cfg, "remotePort");
        }
        return r;
    }

    /// Revocación best-effort. POST /api/client/revoke.
    public static async Task RevokeAsync(string apiBase, string sessionToken)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { sessionToken });
            // The caller is never told whether the revocation reached the backend.
            await Http.PostAsync(apiBase.TrimEnd('/') + "/api/client/revoke",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns null both for a missing key and for a value that is JSON null, a number or an
    /// object.
    /// </summary>
    private static string? Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// <summary>
    /// Gives 0 when the key is missing or the number does not fit a 32-bit integer, for example
    /// 3000000000.
    /// </summary>
    private static int Int(JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.TryGetInt32(out var n) ? n : 0;

    private static ReleaseInfo? ParseLatest(JsonElement root)
    {
        // El backend responde { latestVersion: {...} } (y a veces { latest: {...} }).
        if (!root.TryGetProperty("latestVersion", out var l) || l.ValueKind != JsonValueKind.Object)
        {
            // The fallback also runs when latestVersion exists but is not an object, such as a
            // string or null.
            if (!root.TryGetProperty("latest", out l) || l.ValueKind != JsonValueKind.Object) return null;
        }
        // Mandatory becomes true only for a JSON true, so an absent flag means the update is
        // optional.
        return new ReleaseInfo
        {
            Version = l.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null,
            Url = l.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null,
            Sha256 = l.TryGetProperty("sha256", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null,
            Notes = l.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
            Mandatory = l.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
        };
    }
}
