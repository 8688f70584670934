/*
 * Checks four startup helpers: ToolLocator's hash check on a bundled tool, ProcessUtil's timeout,
 * the BralenorSettingsStore save and load round trip, and the scrcpy arguments Profiles builds.
 * The settings test reads and writes under the temporary HOME and config folder that TestEnv's
 * module initializer sets.
 */
using System.Security.Cryptography;

namespace FenviVo.Tests;

public class StartupTests
{
    [Fact]
    public async Task ToolLocator_takes_the_bundled_tool_by_hash_and_refuses_another_hash()
    {
        // A unique folder under the app base directory keeps this tool file apart from other runs.
        var rel = Path.Combine("tools", Guid.NewGuid().ToString("N"));
        var file = Path.Combine(AppContext.BaseDirectory, rel, "adb.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "adb build");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

        // The first candidate path does not exist, so the locator has to skip it and take the
        // second. The expected hash is given in lowercase.
        var found = await ToolLocator.ResolveRequiredAsync("adb.exe", new[] { rel + @"\missing.exe", rel + @"\adb.exe" }, sha.ToLowerInvariant(), false);
        Assert.Equal(file, found.Path);
        Assert.True(found.IsBundled);

        var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            ToolLocator.ResolveRequiredAsync("adb.exe", new[] { rel + @"\adb.exe" }, new string('0', 64), false));
        Assert.Contains("adb.exe", ex.Message);
        Assert.Contains("SHA-256 diferente", ex.Message);
    }

    [Fact]
    public async Task ProcessUtil_returns_a_failure_code_on_timeout_instead_of_throwing()
    {
        var started = DateTime.UtcNow;
        // The shell prints a line, then sleeps far past the 500 ms limit. The result must keep the
        // output printed before the timeout and a non-zero exit code, and the call must return
        // well within 10 seconds.
        var r = await ProcessUtil.RunAsync("sh", "-c \"echo antes; sleep 20\"", timeoutMs: 500);
        Assert.NotEqual(0, r.ExitCode);
        Assert.Contains("antes", r.Stdout);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void SettingsStore_keeps_the_endpoint_and_the_screen_off_list()
    {
        var saved = new BralenorSettings
        {
            LastWifiEndpoint = "192.0.2.7:37099",
            LastWifiEndpointSavedAtUtc = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc),
            ScreenOffUnsupportedDeviceKeys = new() { "Pixel|Pixel_7" },
        };
        // Save and Load both go through the settings file under the temporary config folder.
        BralenorSettingsStore.Save(saved);

        var loaded = BralenorSettingsStore.Load();
        Assert.Equal(saved.LastWifiEndpoint, loaded.LastWifiEndpoint);
        Assert.Equal(saved.LastWifiEndpointSavedAtUtc, loaded.LastWifiEndpointSavedAtUtc);
        Assert.Equal(saved.ScreenOffUnsupportedDeviceKeys, loaded.ScreenOffUnsupportedDeviceKeys);
    }

    [Fact]
    public void Profiles_give_scrcpy_args_and_the_codec_override_replaces_the_codec()
    {
        var high = Profiles.All.Single(p => p.Id == "high");
        var args = Profiles.ToScrcpyArgs(high, "R58N");
        // The order of the arguments is part of the expected result.
        Assert.Equal(new[] { "--serial=R58N", "--video-codec=h265", "--video-bit-rate=16M", "--max-size=1920", "--max-fps=60" }, args);

        // videoCodecOverride replaces the codec argument instead of adding a second one.
        var fallback = Profiles.ToScrcpyArgs(high, "R58N", videoCodecOverride: "h264");
        Assert.Contains("--video-codec=h264", fallback);
        Assert.DoesNotContain("--video-codec=h265", fallback);
    }
}
