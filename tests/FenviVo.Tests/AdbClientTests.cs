namespace FenviVo.Tests;

/// <summary>AdbClient against stubs/adb (adb with the phones behind it), one state folder a test.</summary>
public class AdbClientTests
{
    private readonly string _state;
    private readonly AdbClient _adb;

    public AdbClientTests()
    {
        var exe = TestEnv.LinkStub("adb", out var dir);
        _state = Path.Combine(dir, "state");
        _adb = new AdbClient(exe);
        Write("devices", "R58N device product:dm3q model:Galaxy_S23 device:dm3q transport_id:1\n");
    }

    private void Write(string rel, string text)
    {
        var p = Path.Combine(_state, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    private string Read(string rel) => File.ReadAllText(Path.Combine(_state, rel));

    [Fact]
    public async Task ListDevices_names_each_phone_and_leaves_an_unauthorized_one_unqueried()
    {
        Write("devices",
            "R58N device product:dm3q model:Galaxy_S23 device:dm3q transport_id:1\n" +
            "PX7 device product:panther transport_id:2\n" +
            "ZY22 unauthorized usb:1-1 transport_id:3\n");
        Write("phones/R58N/settings/global/device_name", "Sala\n");
        Write("phones/PX7/settings/secure/bluetooth_name", "Pixel do Léo\n");
        Write("phones/PX7/props/ro.product.model", "Pixel 7\n");

        var list = await _adb.ListDevicesAsync();

        Assert.Equal(new[] { "R58N", "PX7", "ZY22" }, list.Select(d => d.Serial));
        Assert.Equal(("device", "Galaxy_S23", "Sala"), (list[0].State, list[0].Model, list[0].DeviceName));
        Assert.Equal(("Pixel 7", "Pixel do Léo"), (list[1].Model, list[1].DeviceName));
        Assert.Equal("unauthorized", list[2].State);
        Assert.Null(list[2].DeviceName);
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(_state, "commands")), c => c.Contains("ZY22"));
        Assert.Equal("Sala • Galaxy_S23 (R58N) [dispositivo]", list[0].Display);
        Assert.Equal("ZY22 [não autorizado]", list[2].Display);
    }

    [Fact]
    public async Task WifiIpv4_comes_from_ip_addr_then_from_the_route_source()
    {
        Write("phones/R58N/wlan0", "47: wlan0: <BROADCAST,UP> mtu 1500\n    inet 10.20.30.40/24 brd 10.20.30.255 scope global wlan0\n");
        Assert.Equal("10.20.30.40", await _adb.TryGetWifiIpv4Async("R58N"));

        File.Delete(Path.Combine(_state, "phones/R58N/wlan0"));
        Write("phones/R58N/route", "10.20.31.0/24 dev wlan0 proto kernel scope link src 10.20.31.9\n");
        Assert.Equal("10.20.31.9", await _adb.TryGetWifiIpv4Async("R58N"));
    }

    [Fact]
    public async Task WirelessDebugging_ports_pair_with_the_phone_code_and_connect_to_its_endpoint()
    {
        Write("phones/R58N/props/persist.adb.tls.port", "41234\n");
        Write("phones/R58N/props/service.adb.tls.pairing.port", "37011\n");
        Write("phones/R58N/pair", "10.20.30.40:37011 482913\n");
        Write("phones/R58N/connect", "10.20.30.40:41234");

        Assert.Equal((37011, 41234), await _adb.TryGetWirelessDebuggingPortsAsync("R58N"));

        Assert.False(await _adb.TryPairWirelessAsync("10.20.30.40", 37011, "111111"));
        Assert.False(await _adb.TryPairWirelessAsync("10.20.30.40", 37011, "482 913"));
        Assert.Single(File.ReadAllLines(Path.Combine(_state, "commands")), c => c.StartsWith("pair"));
        Assert.True(await _adb.TryPairWirelessAsync("10.20.30.40", 37011, "482913"));

        Assert.False(await _adb.TryConnectWirelessAsync("10.20.30.40:5555"));
        Assert.True(await _adb.TryConnectWirelessAsync("10.20.30.40:41234"));
        var wifi = (await _adb.ListDevicesAsync(hydrate: false)).Single(d => d.Serial == "10.20.30.40:41234");
        Assert.Equal("Galaxy_S23", wifi.Model);
    }

    [Fact]
    public async Task DynamicForward_gives_the_local_port_from_stdout_or_from_the_list_and_is_removed()
    {
        Write("phones/R58N/ports/27193", "45123");
        Assert.Equal(45123, await _adb.ForwardAgentPortDynamicAsync("R58N"));
        Assert.Equal("R58N tcp:45123 tcp:27193", Read("forwards").Trim());

        await _adb.RemoveForwardAgentPortLocalAsync("R58N", 45123);
        Assert.Equal("", Read("forwards").Trim());

        Write("phones/R58N/quiet-forward", "");
        Assert.Equal(45123, await _adb.ForwardAgentPortDynamicAsync("R58N"));
    }

    [Fact]
    public async Task Agent_bootstrap_delivers_component_and_extras_and_the_fixed_forward_comes_and_goes()
    {
        await _adb.ArmAgentBootstrapAsync("R58N", "com.galrelor.bralenor.plus", "com.galrelor.bralenor.plus.agent.AgentService", "tok en", "20261214T020000Z-0A1B2C3D");
        var received = File.ReadAllLines(Path.Combine(_state, "phones/R58N/received"));
        Assert.Equal(new[]
        {
            "component=com.galrelor.bralenor.plus/com.galrelor.bralenor.plus.agent.AgentService",
            "bralenor_token=tok en",
            "bralenor_sid=20261214T020000Z-0A1B2C3D",
        }, received);
        await Assert.ThrowsAsync<ArgumentException>(() => _adb.ArmAgentBootstrapAsync(" ", "p", "c", "t", "s"));

        await _adb.ForceStopPackageAsync("R58N", "com.galrelor.bralenor.plus");
        Assert.Contains("force-stop=com.galrelor.bralenor.plus", File.ReadAllLines(Path.Combine(_state, "phones/R58N/received")));

        await _adb.ForwardAgentPortAsync("R58N");
        Assert.Equal("R58N tcp:27193 tcp:27193", Read("forwards").Trim());
        await _adb.RemoveForwardAgentPortAsync("R58N");
        Assert.Equal("", Read("forwards").Trim());
    }
}
