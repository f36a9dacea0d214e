/*
 * Plain data holders for backend responses about licenses, releases, trials and sessions. Their
 * properties are settable, so any field the response lacks stays null, zero or false. The session
 * result carries the plan, tunnel counts, server and public URL that AppConfig stores, plus one
 * proxy's name, protocol and ports.
 */
namespace PuenteGalvilix;

// Respuestas del backend, tal como las llena LicenseClient.

internal sealed class LicenseResult
{
    public bool Valid { get; set; }
    public string? Reason { get; set; }
    public ReleaseInfo? Latest { get; set; }
    public string? Status { get; set; }
    public string? ExpiresAt { get; set; }
    public int MaxTunnels { get; set; }
    public string? CustomerName { get; set; }
}

internal sealed class ReleaseInfo
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Updater.DownloadAsync checks the downloaded file against this hash only when the value is
    /// not blank, comparing the hex digits without regard to case.
    /// </summary>
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public bool Mandatory { get; set; }
}

internal sealed class TrialResult
{
    public bool Ok { get; set; }
    public bool Found { get; set; }
    public string? Reason { get; set; }
    public string? Status { get; set; }
    public string? ExpiresAt { get; set; }
    public string? TrialId { get; set; }
    public int Days { get; set; }
}

internal sealed class SessionResult
{
    public bool Valid { get; set; }
    public string? Reason { get; set; }
    public string? BoundName { get; set; }
    public string? Status { get; set; }
    public string? Plan { get; set; }
    public string? ExpiresAt { get; set; }
    public string? ExpiresAtDate { get; set; }
    public int TunnelLimit { get; set; }
    public int ActiveTunnels { get; set; }
    public int TotalTunnels { get; set; }
    public string? PublicUrl { get; set; }
    public string? SessionToken { get; set; }
    public string? ServerIp { get; set; }
    /// <summary>
    /// Zero when the response omits it, unlike AppConfig, whose ServerPort defaults to 7000.
    /// </summary>
    public int ServerPort { get; set; }
    public string? ProxyName { get; set; }
    public string? Protocol { get; set; }
    public string? LocalIp { get; set; }
    public int LocalPort { get; set; }
    public int RemotePort { get; set; }
}
