using System.Net.Sockets;

namespace PuenteGalvilix.Tests;

// Un solo grupo: los casos comparten frpc.toml en la carpeta del programa.
public class TunnelTests
{
    private static AppConfig SessionConfig(int serverPort, int localPort = 3000)
    {
        // Como la deja ConnectAsync tras aceptar un código.
        var cfg = new AppConfig { ServerIp = "127.0.0.1", ServerPort = serverPort, SessionToken = "tok" };
        cfg.Tunnels.Add(new TunnelConfig { Name = "web", LocalPort = localPort, RemotePort = 18080 });
        cfg.Tunnels.Add(new TunnelConfig { Name = "ssh", LocalPort = 22, RemotePort = 18022 });
        cfg.Tunnels.Add(new TunnelConfig { Name = "off", LocalPort = 23, RemotePort = 18023, Enabled = false });
        return cfg;
    }

    [Fact]
    public async Task RunnerConnectsCountsProxiesAndStopEndsFrpc()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var runner = new FrpcRunner(SessionConfig(((IPEndPoint)server.LocalEndpoint).Port), new AppLog());
        runner.Start();
        using var frpc = await server.AcceptTcpClientAsync();
        Assert.True(await Helpers.WaitUntil(() => runner.Snapshot.ActiveProxies == 2));
        Assert.Equal(BridgeStatus.Connected, runner.Snapshot.Status);

        runner.Stop();
        Assert.False(runner.IsRunning);
        Assert.Equal(BridgeStatus.Stopped, runner.Snapshot.Status);
        // frpc terminó: su conexión al servidor se cierra.
        frpc.ReceiveTimeout = 5000;
        Assert.Equal(0, frpc.GetStream().Read(new byte[1], 0, 1));
        server.Stop();
    }

    [Fact]
    public async Task RunnerWithNoServerIsNotConnectedAndSaysWhy()
    {
        var runner = new FrpcRunner(SessionConfig(Helpers.FreePort()), new AppLog());
        runner.Start();
        Assert.True(await Helpers.WaitUntil(() => runner.Snapshot.LastError != null));
        Assert.NotEqual(BridgeStatus.Connected, runner.Snapshot.Status);
        Assert.Contains("login to the server failed", runner.Snapshot.LastError);
        runner.Stop();
    }

    [Fact]
    public async Task DiagnosticsReportsEachCheck()
    {
        var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        var cfg = SessionConfig(Helpers.FreePort(), ((IPEndPoint)local.LocalEndpoint).Port);
        cfg.Tunnels.RemoveAt(1);
        cfg.ApiBase = $"http://127.0.0.1:{Helpers.FreePort()}";
        var reported = new List<string>();

        var items = await Diagnostics.RunAllAsync(cfg, cfg.EffectiveToken(), reported.Add, CancellationToken.None);
        local.Stop();

        Assert.Equal(reported, items.Select(i => i.Name));
        Assert.False(items.Single(i => i.Name == "Servidor GALVILIX").Ok);
        Assert.True(items.Single(i => i.Name == "Servicio local web").Ok);
        Assert.False(items.Single(i => i.Name == "Servidor del túnel").Ok);
        Assert.True(items.Single(i => i.Name == "frpc.exe").Ok);
    }
}
