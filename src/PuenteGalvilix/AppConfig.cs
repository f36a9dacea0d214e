/*
 * Holds the settings that are read from and written to config.json as one mutable object. The
 * tunnel runner, the diagnostics and the session code read its fields, and the two Ensure methods
 * fill the identity fields when they are first needed. The effective credential prefers the
 * session token over the license key.
 */
namespace PuenteGalvilix;

/// Configuración guardada en config.json (código, sesión, túneles, prueba y licencia).
internal sealed class AppConfig
{
    public string Code { get; set; } = "";
    public string Plan { get; set; } = "";
    public string PlanExpiry { get; set; } = "";
    public int TunnelLimit { get; set; }
    public int ActiveTunnels { get; set; }
    public int TotalTunnels { get; set; }
    public string PublicUrl { get; set; } = "";
    public string SessionToken { get; set; } = "";
    public string ServerIp { get; set; } = "";
    public int ServerPort { get; set; } = 7000;
    public List<TunnelConfig> Tunnels { get; set; } = new();
    public string ApiBase { get; set; } = "https://tunnel-bridge.example";
    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string TrialId { get; set; } = "";
    public string TrialStatus { get; set; } = "";
    public string TrialExpiry { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string LicenseStatus { get; set; } = "";
    public string LicenseExpiry { get; set; } = "";

    /// Identificador del equipo: se genera una sola vez.
    public string EnsureMachineId()
    {
        // Whitespace counts as missing, so a blank or spaces-only id is replaced by a new GUID.
        // The id lasts across runs only once the config is saved.
        if (string.IsNullOrWhiteSpace(MachineId)) MachineId = Guid.NewGuid().ToString();
        return MachineId;
    }

    public string EnsureMachineName()
    {
        // Uses the OS machine name only when none is stored, so a name already saved is kept even
        // if the computer is renamed.
        if (string.IsNullOrWhiteSpace(MachineName)) MachineName = Environment.MachineName;
        return MachineName;
    }

    /// Credencial vigente: el token de sesión; si no hay, la clave de licencia.
    public string EffectiveToken() => string.IsNullOrWhiteSpace(SessionToken) ? LicenseKey : SessionToken;
}

/// <summary>
/// One forwarded port. FrpcRunner writes each enabled entry as a [[proxies]] section, and
/// Diagnostics probes LocalIp:LocalPort for each enabled entry.
/// </summary>
internal sealed class TunnelConfig
{
    public string Name { get; set; } = "";
    public string LocalIp { get; set; } = "127.0.0.1";
    public int LocalPort { get; set; }
    public string Protocol { get; set; } = "tcp";
    public int RemotePort { get; set; }
    /// <summary>
    /// Disabled entries stay in config.json but are left out of frpc.toml and out of the
    /// diagnostics checks.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
