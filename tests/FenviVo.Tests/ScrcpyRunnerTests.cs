/*
 * Runs ScrcpyRunner against the scrcpy stub, linked into a folder of its own. The tests watch the
 * OutputLine and ErrorLine events to see the process report frame rates or end on an error.
 */
using System.Text.RegularExpressions;

namespace FenviVo.Tests;

/// <summary>ScrcpyRunner against stubs/scrcpy.</summary>
public class ScrcpyRunnerTests
{
    // MainWindow.FpsRegex's pattern.
    private static readonly Regex FpsRegex = new(@"(?i)\b(\d+(?:\.\d+)?)\s*fps\b");

    [Fact]
    public async Task Mirrors_with_the_high_profile_reports_fps_and_stops()
    {
        var runner = new ScrcpyRunner(TestEnv.LinkStub("scrcpy", out _));
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
        // runner's event thread. TrySetResult ignores any fps lines after the first.
        var fps = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.OutputLine += line => { if (FpsRegex.IsMatch(line)) fps.TrySetResult(line); };

        var args = Profiles.ToScrcpyArgs(Profiles.All.Single(p => p.Id == "high"), "R58N").Append("--print-fps").ToArray();
        runner.Start(args);
        Assert.True(runner.IsRunning);
        // Calling Start again while the process is running must throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => runner.Start(args));

        var line = await fps.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.InRange(int.Parse(FpsRegex.Match(line).Groups[1].Value), 1, 1000);

        runner.Stop();
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public async Task A_phone_that_cannot_turn_its_screen_off_ends_the_mirroring_at_once()
    {
        var runner = new ScrcpyRunner(TestEnv.LinkStub("scrcpy", out var dir));
        // The screen-off-unsupported file in this test's private stub folder sets up the case the
        // test name describes.
        File.WriteAllText(Path.Combine(dir, "screen-off-unsupported"), "");
        var errors = new List<string>();
        runner.ErrorLine += line => { lock (errors) errors.Add(line); };

        runner.Start(new[] { "--serial=R58N", "--print-fps", "--turn-screen-off" });

        var until = DateTime.UtcNow.AddSeconds(5);
        // Polls in 50 ms steps for at most 5 seconds until the process ends.
        while (runner.IsRunning && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.False(runner.IsRunning);
        // The short wait lets error lines still in flight reach the list. The lock is the same one
        // the handler takes.
        await Task.Delay(200);
        lock (errors) Assert.Contains(errors, e => e.Contains("screen off"));
    }
}
