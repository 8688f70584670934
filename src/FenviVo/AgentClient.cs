using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenviVo;

/// <summary>
/// Cliente do Agent no Android, via adb forward em http://127.0.0.1:{port}. Toda requisição leva
/// Bearer {SessionToken} + X-Bralenor-Session-Id; todo Try* devolve false/null em falha, sem lançar.
/// </summary>
public sealed class AgentClient
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    public string? SessionToken { get; set; }
    public string? SessionId { get; set; }

    public async Task<bool> TryHealthAsync(int port) =>
        await TrySendAsync(HttpMethod.Get, port, "/v1/health").ConfigureAwait(false) is not null;

    public async Task<bool> TryMasterConnectAsync(int port) =>
        await TrySendAsync(HttpMethod.Post, port, "/v1/master/connect").ConfigureAwait(false) is not null;

    public async Task<bool> TryMasterDisconnectAsync(int port, string reason, bool force) =>
        await TrySendAsync(HttpMethod.Post, port, "/v1/master/disconnect", new { reason, force }).ConfigureAwait(false) is not null;

    public async Task<bool> TrySetProfileAsync(string profileId, int port) =>
        await TrySendAsync(HttpMethod.Post, port, "/v1/profile", new { profileId }).ConfigureAwait(false) is not null;

    public async Task<bool> TryStopAckAsync(int port) =>
        await TrySendAsync(HttpMethod.Post, port, "/v1/stop/ack").ConfigureAwait(false) is not null;

    public Task<AgentStateDto?> TryGetStateAsync(int port) => TryGetJsonAsync<AgentStateDto>(port, "/v1/state");

    public Task<TelemetryDto?> TryGetTelemetryAsync(int port) => TryGetJsonAsync<TelemetryDto>(port, "/v1/telemetry");

    private async Task<T?> TryGetJsonAsync<T>(int port, string path) where T : class
    {
        var body = await TrySendAsync(HttpMethod.Get, port, path).ConfigureAwait(false);
        try { return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonOpts); }
        catch { return null; }
    }

    /// <summary>Devolve o corpo da resposta 2xx, ou null em qualquer falha.</summary>
    private async Task<string?> TrySendAsync(HttpMethod method, int port, string path, object? json = null)
    {
        try
        {
            using var req = new HttpRequestMessage(method, $"http://127.0.0.1:{port}{path}");
            if (SessionToken is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
            if (SessionId is not null)
                req.Headers.TryAddWithoutValidation("X-Bralenor-Session-Id", SessionId);
            if (json is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(json, JsonOpts), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>GET /v1/state.</summary>
public sealed class AgentStateDto
{
    public string? selectedProfileId { get; set; }
    public long userPresentSeq { get; set; }
    public bool stopRequested { get; set; }
}

/// <summary>GET /v1/telemetry; campo ausente fica null e a UI mostra "-".</summary>
public sealed class TelemetryDto
{
    public double? cpuTotalPctAvg { get; set; }
    public double? cpuProcPctAvg { get; set; }
    public double? pssMb { get; set; }
    public double? ramUsedPctAvg { get; set; }
    public long? ramAvailMb { get; set; }
    public long? ramTotalMb { get; set; }
    public int? batteryTempC { get; set; }
    public int? batteryLevelPct { get; set; }
    public int? thermalStatus { get; set; }
}
