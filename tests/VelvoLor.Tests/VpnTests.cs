using VelvoLor.Services.Vpn;

namespace VelvoLor.Tests;

/// <summary>VpnManager as the app uses it, over the tailscale.exe and wireguard.exe of stubs/vpn.</summary>
[Collection(EnvironmentCollection.Name)]
public sealed class VpnTests : IDisposable
{
    private readonly TestEnv _env = new(Path.Combine(TestEnv.RepoRoot, "stubs", "vpn"));
    private readonly string _state;

    public VpnTests()
    {
        _env.Set("IRONSHIELD_TEST_APPDATA", Path.Combine(_env.Home, "appdata"));
        _state = Path.Combine(_env.Home, "vpn-state");
        _env.Set("VPN_STUB_STATE", _state);
        _env.WriteFile("vpn-state/nodes", "home-server\n");
    }

    public void Dispose() => _env.Dispose();

    private string ExitNodeInUse => File.ReadAllText(Path.Combine(_state, "exit-node"));

    [Fact]
    public async Task TailscaleSlotConnectsThroughItsExitNodeAndDisconnects()
    {
        var vpn = new VpnManager();
        var slot = vpn.Servers.Single(s => s.Kind == VpnKind.Tailscale);
        Assert.False(vpn.IsConfigured(slot));

        vpn.SetTailscaleExitNode(slot, " home-server ");

        Assert.True(vpn.IsConfigured(slot));
        Assert.Equal("home-server", new VpnManager().Servers.Single(s => s.Id == slot.Id).ExitNode);
        Assert.Equal((true, ""), await vpn.ConnectAsync(slot));
        Assert.Equal("home-server", ExitNodeInUse);
        Assert.Same(slot, vpn.Active);
        Assert.True(vpn.GetStatus().Connected);
        Assert.True(await vpn.IsHomeServerReachableAsync());

        Assert.Equal((true, ""), await vpn.DisconnectAsync());
        Assert.Equal("", ExitNodeInUse);
        Assert.Null(vpn.Active);
    }

    [Fact]
    public async Task ConnectingToAnUnknownNodeFailsWithTailscalesMessage()
    {
        var vpn = new VpnManager();
        var slot = vpn.Servers.Single(s => s.Kind == VpnKind.Tailscale);
        vpn.SetTailscaleExitNode(slot, "office-server");

        var (ok, error) = await vpn.ConnectAsync(slot);

        Assert.False(ok);
        Assert.Contains("\"office-server\"", error);
        Assert.Null(vpn.Active);
    }

    [Fact]
    public async Task AnExitNodeInUseIsPickedUpAndDroppedOnceItGoesAway()
    {
        _env.WriteFile("vpn-state/exit-node", "home-server");
        var vpn = new VpnManager();
        vpn.SetTailscaleExitNode(vpn.Servers.Single(s => s.Kind == VpnKind.Tailscale), "home-server");

        await vpn.DetectActiveAsync();

        Assert.Equal(VpnKind.Tailscale, vpn.Active?.Kind);
        _env.WriteFile("vpn-state/nodes", "");
        Assert.False(await vpn.IsHomeServerReachableAsync());
        await vpn.RefreshTailscaleLivenessAsync();
        Assert.Null(vpn.Active);
        Assert.Equal("No VPN connection.", vpn.GetStatus().Detail);
    }

    [Fact]
    public async Task WireGuardSlotInstallsItsImportedTunnelAndRemovesIt()
    {
        var vpn = new VpnManager();
        var slot = vpn.Servers.Single(s => s.Id == "free1");
        Assert.Equal((false, "Import a WireGuard .conf for this server first."), await vpn.ConnectAsync(slot));

        vpn.ImportWireGuardConfig(slot, _env.WriteFile("home.conf", "[Interface]\nPrivateKey = a\n[Peer]\nPublicKey = b\n"));

        Assert.True(vpn.IsConfigured(slot));
        Assert.Equal((true, ""), await vpn.ConnectAsync(slot));
        Assert.True(File.Exists(Path.Combine(_state, "tunnels", "free1.conf")));
        Assert.Same(slot, vpn.Active);
        Assert.Equal((true, ""), await vpn.DisconnectAsync());
        Assert.False(File.Exists(Path.Combine(_state, "tunnels", "free1.conf")));

        var broken = vpn.Servers.Single(s => s.Id == "free2");
        vpn.ImportWireGuardConfig(broken, _env.WriteFile("broken.conf", "[Interface]\nPrivateKey = a\n"));
        Assert.Equal((false, "Invalid configuration: missing Peer"), await vpn.ConnectAsync(broken));
    }

    [Fact]
    public async Task ARunThatCannotStartOrRunsTooLongFails()
    {
        Assert.Equal(-2, (await ProcessRunner.RunElevatedAsync(Path.Combine(_env.Home, "missing.exe"), "")).code);
        Assert.Equal(-1, (await ProcessRunner.RunAsync("sleep", "5", timeoutMs: 200)).code);
    }
}
