using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace PuenteGalvilix.Tests;

public class AppTests
{
    [Fact]
    public void SavedConfigLoadsBackAtStartAndAnUnreadableOneGivesTheDefaults()
    {
        var cfg = new AppConfig { Code = "LUXI1A5730DA", Plan = "Pro", PlanExpiry = "31/12/2026", ServerIp = "127.0.0.1", PublicUrl = "https://demo.example" };
        cfg.Tunnels.Add(new TunnelConfig { Name = "web", LocalPort = 3000, RemotePort = 18080 });
        var id = cfg.EnsureMachineId();
        ConfigStore.Save(cfg);

        var loaded = ConfigStore.Load();
        Assert.Equal(("LUXI1A5730DA", "Pro", "31/12/2026", "127.0.0.1", "https://demo.example"),
            (loaded.Code, loaded.Plan, loaded.PlanExpiry, loaded.ServerIp, loaded.PublicUrl));
        Assert.Equal(id, loaded.EnsureMachineId());
        Assert.Equal(18080, Assert.Single(loaded.Tunnels).RemotePort);

        File.WriteAllText(Path.Combine(ConfigStore.Dir, "config.json"), "{ roto");
        var defaults = ConfigStore.Load();
        Assert.Equal(("", 7000), (defaults.Code, defaults.ServerPort));
    }

    [Fact]
    public void LogLineIsInTheFileThatVerLogsOpens()
    {
        var mark = "GALVILIX (consola) abierto. " + Guid.NewGuid();
        new AppLog().Info(mark);
        var newest = Directory.EnumerateFiles(ConfigStore.LogsDir, "puente-*.log").OrderByDescending(File.GetLastWriteTime).First();
        Assert.Contains("[INFO] " + mark, File.ReadAllText(newest));
    }

    [Fact]
    public void EffectiveTokenIsTheSessionElseTheLicence()
    {
        var cfg = new AppConfig { LicenseKey = "LIC" };
        Assert.Equal("LIC", cfg.EffectiveToken());
        cfg.SessionToken = "SES";
        Assert.Equal("SES", cfg.EffectiveToken());
    }

    [Fact]
    public async Task SessionRefusalKeepsReasonAndBoundName()
    {
        var url = Helpers.Serve(Encoding.UTF8.GetBytes("{\"valid\":false,\"reason\":\"device_locked\",\"boundName\":\"PC-OFICINA\"}"));
        var r = await LicenseClient.SessionAsync(url, "LUXI12345678", "id", "pc");
        Assert.Equal((false, "device_locked", "PC-OFICINA"), (r!.Valid, r.Reason, r.BoundName));
    }

    [Fact]
    public void IsNewerComparesByNumber()
    {
        Assert.True(Updater.IsNewer("1.0.1", "1.0.0"));
        Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));
        Assert.False(Updater.IsNewer("1.0.0", "1.0.0"));
        Assert.False(Updater.IsNewer("1.0.0.0", "1.0.0"));
        Assert.False(Updater.IsNewer("0.9.9", "1.0.0"));
        Assert.False(Updater.IsNewer(null, "1.0.0"));
        Assert.False(Updater.IsNewer("nueva", "1.0.0"));
    }

    [Fact]
    public async Task DownloadChecksTheSha256()
    {
        var bytes = Encoding.UTF8.GetBytes("PuenteGalvilix 1.0.1");
        var url = Helpers.Serve(bytes) + "PuenteGalvilix-1.0.1.exe";
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        var percents = new List<int>();

        var file = await Updater.DownloadAsync(url, sha, percents.Add);
        Assert.Equal(bytes, File.ReadAllBytes(file));
        Assert.Equal(100, percents.Last());

        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(url, new string('0', 64), _ => { }));
    }

    [Fact]
    public void AutoStartTaskIsCreatedAndDeletedThroughSchtasks()
    {
        Environment.SetEnvironmentVariable("PATH", ConfigStore.Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SCHTASKS_STORE", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));

        Assert.True(AutoStart.Enable("/opt/galvilix/PuenteGalvilix.exe").ok);
        Assert.True(AutoStart.IsEnabled());
        Assert.True(AutoStart.Disable().ok);
        Assert.False(AutoStart.IsEnabled());
        Assert.False(AutoStart.Disable().ok);
    }

    [Fact]
    public void CloseHidesToTrayButShutdownLetsTheWindowClose()
    {
        using var form = new MainForm(new AppConfig(), new AppLog());
        var onClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var user = new FormClosingEventArgs(CloseReason.UserClosing, false);
        var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        onClosing.Invoke(form, new object[] { user });
        onClosing.Invoke(form, new object[] { shutdown });
        Assert.Equal((true, false), (user.Cancel, shutdown.Cancel));
    }
}
