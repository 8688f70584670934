// Stand-in for the phone app's agent service (reached by the desktop through the adb forward), for
// the tests: the paths AgentClient calls, the session binding, and what a person does on the phone.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Phone;

public sealed class AgentStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();
    private string? _token, _sessionId;
    private string _profileId = "high";
    private long _userPresentSeq;
    private bool _stopRequested;

    /// <summary>What the phone reports at /v1/telemetry (JSON names as the app sends them).</summary>
    public Dictionary<string, object> Telemetry { get; } = new()
    {
        ["cpuTotalPctAvg"] = 31.5, ["cpuProcPctAvg"] = 7.25, ["pssMb"] = 182.4, ["ramUsedPctAvg"] = 63.3,
        ["ramAvailMb"] = 2870L, ["ramTotalMb"] = 7640L, ["batteryTempC"] = 34, ["batteryLevelPct"] = 81, ["thermalStatus"] = 1,
    };

    public int Port { get; private set; }
    public string? LastDisconnectReason { get; private set; }

    private AgentStandIn()
    {
        _app = LoopbackApp.Create();

        // Once a master is bound, only its token and session id get through (health answers anyone).
        _app.Use(async (ctx, next) =>
        {
            var bearer = ctx.Request.Headers.Authorization.ToString();
            var sid = ctx.Request.Headers["X-Bralenor-Session-Id"].ToString();
            lock (_gate)
            {
                if (ctx.Request.Path != "/v1/health" && _token is not null && (bearer != "Bearer " + _token || sid != _sessionId))
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
            }
            await next();
        });

        _app.MapGet("/v1/health", () => Results.Json(new { ok = true }));
        _app.MapPost("/v1/master/connect", (HttpRequest req) =>
        {
            var bearer = req.Headers.Authorization.ToString();
            var sid = req.Headers["X-Bralenor-Session-Id"].ToString();
            if (!bearer.StartsWith("Bearer ") || bearer.Length <= 7 || sid.Length == 0) return Results.StatusCode(401);
            lock (_gate) { _token = bearer[7..]; _sessionId = sid; }
            return Results.Json(new { ok = true });
        });
        _app.MapPost("/v1/master/disconnect", (DisconnectBody body) =>
        {
            lock (_gate) { _token = null; _sessionId = null; LastDisconnectReason = body.reason; }
            return Results.Json(new { ok = true });
        });
        _app.MapGet("/v1/state", () =>
        {
            lock (_gate) return Results.Json(new { selectedProfileId = _profileId, userPresentSeq = _userPresentSeq, stopRequested = _stopRequested });
        });
        _app.MapPost("/v1/profile", (ProfileBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.profileId)) return Results.BadRequest();
            ChooseProfile(body.profileId);
            return Results.Json(new { ok = true });
        });
        _app.MapPost("/v1/stop/ack", () =>
        {
            lock (_gate) _stopRequested = false;
            return Results.Json(new { ok = true });
        });
        _app.MapGet("/v1/telemetry", () => Results.Json(Telemetry));
    }

    public sealed record DisconnectBody(string? reason, bool force);
    public sealed record ProfileBody(string? profileId);

    /// <summary>Opens the app's agent on a free port of 127.0.0.1.</summary>
    public static async Task<AgentStandIn> StartAsync()
    {
        var agent = new AgentStandIn();
        agent.Port = await LoopbackApp.StartAsync(agent._app);
        return agent;
    }

    // What a person does on the phone.
    public void PressStop() { lock (_gate) _stopRequested = true; }
    public void Unlock() { lock (_gate) _userPresentSeq++; }
    public void ChooseProfile(string profileId) { lock (_gate) _profileId = profileId; }
    public Task CloseAppAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
