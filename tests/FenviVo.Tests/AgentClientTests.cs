/*
 * Exercises AgentClient against an AgentStandIn that the xUnit IAsyncLifetime hooks start fresh
 * for each test, so no phone state carries between tests. Each test first binds the session with
 * TryMasterConnectAsync. It then changes the phone side directly (profile choice, unlock, stop
 * press, app close) and reads the effect back through the client. A second client with another
 * token shows that a bound session shuts every other caller out until it is disconnected.
 */
using Phone;

namespace FenviVo.Tests;

/// <summary>AgentClient against the phone app's agent stand-in (stubs/Phone), as MainWindow drives it.</summary>
public class AgentClientTests : IAsyncLifetime
{
    private AgentStandIn _phone = null!;
    /// <summary>
    /// xUnit builds a new class instance for each test, so this token and session id pair is bound
    /// at most once per phone instance.
    /// </summary>
    private readonly AgentClient _agent = new() { SessionToken = "a1b2c3d4e5f60718293a4b5c6d7e8f90", SessionId = "20261214T020000Z-0A1B2C3D" };

    public async Task InitializeAsync() => _phone = await AgentStandIn.StartAsync();
    public async Task DisposeAsync() => await _phone.DisposeAsync();

    [Fact]
    public async Task Connect_reads_state_unlocks_and_telemetry()
    {
        Assert.True(await _agent.TryHealthAsync(_phone.Port));
        Assert.True(await _agent.TryMasterConnectAsync(_phone.Port));

        _phone.ChooseProfile("low");
        var state = await _agent.TryGetStateAsync(_phone.Port);
        Assert.Equal("low", state!.selectedProfileId);
        Assert.False(state.stopRequested);

        _phone.Unlock();
        // userPresentSeq only has to grow after Unlock, so the check compares against the earlier
        // reading rather than a fixed value.
        Assert.True((await _agent.TryGetStateAsync(_phone.Port))!.userPresentSeq > state.userPresentSeq);

        var t = await _agent.TryGetTelemetryAsync(_phone.Port);
        // The tuples group related telemetry fields so that one assertion covers each group, with
        // the figures AgentStandIn reports.
        Assert.Equal((31.5, 7.25, 182.4, 63.3), (t!.cpuTotalPctAvg, t.cpuProcPctAvg, t.pssMb, t.ramUsedPctAvg));
        Assert.Equal((2870L, 7640L), (t.ramAvailMb, t.ramTotalMb));
        Assert.Equal((34, 81, 1), (t.batteryTempC, t.batteryLevelPct, t.thermalStatus));
    }

    [Fact]
    public async Task A_chosen_profile_is_pushed_to_the_phone()
    {
        Assert.True(await _agent.TryMasterConnectAsync(_phone.Port));
        Assert.True(await _agent.TrySetProfileAsync("wifi-high", _phone.Port));
        Assert.Equal("wifi-high", (await _agent.TryGetStateAsync(_phone.Port))!.selectedProfileId);
    }

    [Fact]
    public async Task A_stop_pressed_on_the_phone_is_acked_and_the_session_unbound()
    {
        Assert.True(await _agent.TryMasterConnectAsync(_phone.Port));
        _phone.PressStop();
        Assert.True((await _agent.TryGetStateAsync(_phone.Port))!.stopRequested);

        Assert.True(await _agent.TryStopAckAsync(_phone.Port));
        Assert.False((await _agent.TryGetStateAsync(_phone.Port))!.stopRequested);

        // The reason text sent with a forced disconnect comes back as LastDisconnectReason. A
        // fresh client with another token can then bind, which shows the session was released.
        Assert.True(await _agent.TryMasterDisconnectAsync(_phone.Port, reason: "Parar solicitado no Desktop", force: true));
        Assert.Equal("Parar solicitado no Desktop", _phone.LastDisconnectReason);
        var next = new AgentClient { SessionToken = "ffff", SessionId = "next" };
        Assert.True(await next.TryMasterConnectAsync(_phone.Port));
    }

    [Fact]
    public async Task Another_session_is_refused_and_a_closed_app_gives_false_and_null()
    {
        Assert.True(await _agent.TryMasterConnectAsync(_phone.Port));
        // This client has the same SessionId but a different token. Health needs no session and
        // succeeds, while every session call returns false or null instead of throwing.
        var other = new AgentClient { SessionToken = "0000", SessionId = _agent.SessionId };

        Assert.True(await other.TryHealthAsync(_phone.Port));
        Assert.False(await other.TryMasterConnectAsync(_phone.Port));
        Assert.Null(await other.TryGetStateAsync(_phone.Port));
        Assert.Null(await other.TryGetTelemetryAsync(_phone.Port));
        Assert.False(await other.TrySetProfileAsync("low", _phone.Port));
        Assert.False(await other.TryStopAckAsync(_phone.Port));
        Assert.False(await other.TryMasterDisconnectAsync(_phone.Port, "x", true));

        // Once the app is closed, the calls report failure as false or null rather than as an
        // exception.
        await _phone.CloseAppAsync();
        Assert.False(await _agent.TryHealthAsync(_phone.Port));
        Assert.Null(await _agent.TryGetStateAsync(_phone.Port));
    }
}
