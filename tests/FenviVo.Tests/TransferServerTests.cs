/*
 * Drives TransferServer over real HTTP on loopback, and TransferPairingStore on disk. The health
 * test restarts one server instance on two ports, then expects a start on an occupied port to
 * fail. The upload test shows the order of the server's refusals, each answered with a JSON error
 * code. The store test shows that device ids match without regard to case, across new store
 * instances on the same folder, and that an unreadable pairings.json is left as it was.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using FenviVo.Transfer;

namespace FenviVo.Tests;

/// <summary>TransferServer as a host program starts it; the upload stops short of DPAPI (Windows only).</summary>
public class TransferServerTests
{
    private static int FreeTcpPort()
    {
        // Binding port 0 makes the OS pick a free port. The port is read from LocalEndpoint before
        // the listener stops, so the server can then bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static TransferPairing Pairing(string deviceId) =>
        new(deviceId, Convert.ToBase64String(new byte[48]), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "Galaxy S23");

    [Fact]
    public async Task Health_answers_the_server_stops_and_starts_again_and_a_busy_port_fails_the_start()
    {
        await using var server = new TransferServer(new TransferPairingStore(TestEnv.NewDir()));
        using var http = new HttpClient();
        // Two rounds show that the same instance can start again after StopAsync.
        for (var round = 0; round < 2; round++)
        {
            var port = FreeTcpPort();
            await server.StartAsync(port);
            var health = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/transfer/v1/health");
            Assert.True(health.GetProperty("ok").GetBoolean());
            Assert.Equal("bralenor-transfer", health.GetProperty("svc").GetString());

            await server.StopAsync();
            Assert.False(server.IsRunning);
            // After StopAsync nothing listens on the port, so HttpClient fails to connect and
            // throws HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}/transfer/v1/health"));
        }

        // The occupying listener binds IPAddress.Any. StartAsync on its port must throw
        // IOException and leave IsRunning false.
        var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        try
        {
            await Assert.ThrowsAsync<IOException>(() => server.StartAsync(((IPEndPoint)busy.LocalEndpoint).Port));
            Assert.False(server.IsRunning);
        }
        finally { busy.Stop(); }
    }

    [Fact]
    public async Task Upload_refuses_in_the_order_the_server_checks()
    {
        var store = new TransferPairingStore(TestEnv.NewDir());
        store.Upsert(Pairing("dev-1"));
        await using var server = new TransferServer(store);
        var port = FreeTcpPort();
        await server.StartAsync(port);
        using var http = new HttpClient();

        // Posts a 16-byte body with whichever headers are given. Returns the status code and the
        // error field of the JSON reply.
        async Task<(int, string?)> Upload(string? deviceId, string? fileName)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/transfer/v1/inbox/upload")
            {
                Content = new ByteArrayContent(new byte[16]),
            };
            if (deviceId is not null) req.Headers.Add("X-Bralenor-Device-Id", deviceId);
            if (fileName is not null) req.Headers.Add("X-Bralenor-File-Name", fileName);
            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return ((int)resp.StatusCode, body.GetProperty("error").GetString());
        }

        // The checks run in this order: device id header, file name header, pairing lookup, then
        // file type. Each later case supplies everything the earlier checks need.
        Assert.Equal((400, "missing_device_id"), await Upload(null, "setup.exe"));
        Assert.Equal((400, "missing_file_name"), await Upload("dev-1", null));
        Assert.Equal((401, "not_paired"), await Upload("dev-2", "setup.exe"));
        // DEV-1 passes the pairing check because lookup ignores case, so the request reaches the
        // file type check. Both setup.exe and the trailing-dot name are refused with 415.
        Assert.Equal((415, "file_not_supported"), await Upload("DEV-1", "setup.exe"));
        Assert.Equal((415, "file_not_supported"), await Upload("dev-1", "setup.exe."));
    }

    [Fact]
    public void PairingStore_finds_a_device_in_any_case_from_a_new_store_and_removes_it_and_keeps_an_unreadable_file()
    {
        var dir = TestEnv.NewDir();
        // Upsert writes to the folder, so a store created afterwards on the same folder finds the
        // device.
        new TransferPairingStore(dir).Upsert(Pairing("Phone-ABC"));

        var store = new TransferPairingStore(dir);
        // A lookup by the lowercase id returns the record with its original casing and name.
        Assert.True(store.TryGet("phone-abc", out var found));
        Assert.Equal(("Phone-ABC", "Galaxy S23"), (found.DeviceId, found.DeviceName));

        Assert.True(store.Remove("PHONE-abc"));
        Assert.False(new TransferPairingStore(dir).TryGet("Phone-ABC", out _));

        var file = Path.Combine(dir, "pairings.json");
        File.WriteAllText(file, "[{\"deviceId\":");
        // With pairings.json cut short, Upsert throws JsonException and the broken text stays on
        // disk unchanged.
        Assert.ThrowsAny<JsonException>(() => store.Upsert(Pairing("Phone-XYZ")));
        Assert.Equal("[{\"deviceId\":", File.ReadAllText(file));
    }
}
