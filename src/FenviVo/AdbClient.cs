using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenviVo;

/// <summary>
/// Wraps the adb executable: every operation runs a separate adb process, and most first call
/// EnsureServerAsync, which is throttled.
/// </summary>
public sealed class AdbClient
{
    private readonly string _adbExe;

    public AdbClient(string adbExe)
    {
        _adbExe = adbExe;
    }

    // Evita concorrência e spam de adb start-server/devices.
    private readonly SemaphoreSlim _ensureServerLock = new(1, 1);
    private readonly SemaphoreSlim _listDevicesLock = new(1, 1);
    // Throttle de start-server.
    private long _lastEnsureServerAtMs;
    private const long ENSURE_SERVER_MIN_INTERVAL_MS = 5000;

    // Cache de hidratação (nome/modelo via settings/getprop é lento).
    // Mantemos 10 min.
    private const long HYDRATION_TTL_MS = 10 * 60 * 1000;
    private readonly object _hydrationLock = new();
    private readonly Dictionary<string, HydrationEntry> _hydrationCache = new(StringComparer.Ordinal);
    private sealed class HydrationEntry
    {
        public long FetchedAtMs;
        public string? Model;
        public string? DeviceName;
    }

    /// <summary>
    /// TickCount64 is monotonic, so wall-clock changes cannot stall or skip the throttle; a stored
    /// 0 means start-server has never run.
    /// </summary>
    private static long NowMs() => Environment.TickCount64;

    public async Task EnsureServerAsync()
    {
        var now = NowMs();
        var last = Interlocked.Read(ref _lastEnsureServerAtMs);
        // Lock-free fast path. Example: a call 3000 ms after the last run returns at once, because
        // 3000 is under 5000.
        if (last != 0 && (now - last) < ENSURE_SERVER_MIN_INTERVAL_MS)
            return;

        await _ensureServerLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Reavalia com lock held para reduzir race.
            now = NowMs();
            last = _lastEnsureServerAtMs;
            if (last != 0 && (now - last) < ENSURE_SERVER_MIN_INTERVAL_MS)
                return;

            await ProcessUtil.RunAsync(_adbExe, "start-server", timeoutMs: 30_000).ConfigureAwait(false);
            // Atualiza timestamp mesmo se o comando falhar (evita re-tentativas frenéticas).
            Interlocked.Exchange(ref _lastEnsureServerAtMs, now);
        }
        finally
        {
            _ensureServerLock.Release();
        }
    }

    public Task<IReadOnlyList<AdbDevice>> ListDevicesAsync() => ListDevicesAsync(hydrate: true);

    /// <summary>
    /// Lista devices via <c>adb devices -l</c>.
    /// Quando <paramref name="hydrate"/> é false, retorna apenas o parse básico (serial/state/model).
    /// Serializa todas as chamadas em um lock interno.
    /// Hidratação é best-effort e cacheada por <see cref="HYDRATION_TTL_MS"/>; falha não incomoda porque
    /// isso é metadado de UI, não bloqueador.
    /// </summary>
    public async Task<IReadOnlyList<AdbDevice>> ListDevicesAsync(bool hydrate = true)
    {
        // The lock also covers hydration, so a concurrent caller waits for every shell query of
        // the current pass.
        await _listDevicesLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureServerAsync().ConfigureAwait(false);
            var r = await ProcessUtil.RunAsync(_adbExe, "devices -l").ConfigureAwait(false);
            if (r.ExitCode != 0)
                throw new InvalidOperationException("adb devices falhou: " + r.Stderr);

            var lines = r.Stdout.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<AdbDevice>();

            foreach (var raw in lines.Skip(1)) // primeira linha é header
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines without a state token are skipped instead of failing the whole listing.
                if (parts.Length < 2)
                    continue;

                var serial = parts[0];
                var state = parts[1];
                // Everything after serial and state is kept as one space-joined string, for model
                // parsing and for the device record.
                var rest = parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : "";

                var modelFromDevices = AdbDevice.Sanitize(AdbDevice.TryParseToken(rest, "model:"));

                // DeviceName starts null; only hydration fills it.
                list.Add(new AdbDevice(serial, state, rest, modelFromDevices, null));
            }

            if (!hydrate)
                return list;

            // device_name (nome customizado) e model vêm do cache por serial;
            // só faz as queries adb shell se o cache expirou.
            // Dispositivos não-ready não têm adbd respondendo — não vale chamar `settings get`.
            var now = NowMs();
            var hydrated = new List<AdbDevice>(list.Count);
            foreach (var d in list)
            {
                // Devices that are not ready are returned without hydration and without touching
                // the cache.
                if (!d.IsReady)
                {
                    hydrated.Add(d);
                    continue;
                }

                HydrationEntry? cached;
                lock (_hydrationLock)
                    _hydrationCache.TryGetValue(d.Serial, out cached);
                // Inclusive TTL: an entry fetched at 0 ms is still reused at exactly 600000 ms.
                if (cached is not null && (now - cached.FetchedAtMs) <= HYDRATION_TTL_MS)
                {
                    // A cached null model falls back to the model parsed from devices -l.
                    hydrated.Add(d with { Model = cached.Model ?? d.Model, DeviceName = cached.DeviceName });
                    continue;
                }

                // Stops at the first non-null value, in this order: global device_name, secure
                // device_name, secure bluetooth_name, global bluetooth_name. Each query has a 2 s
                // timeout, so an uncached device can take several seconds.
                var deviceNameRaw = await TryGetSettingsValueAsync(d.Serial, "global", "device_name").ConfigureAwait(false);
                if (deviceNameRaw is null)
                    deviceNameRaw = await TryGetSettingsValueAsync(d.Serial, "secure", "device_name").ConfigureAwait(false);
                if (deviceNameRaw is null)
                    deviceNameRaw = await TryGetSettingsValueAsync(d.Serial, "secure", "bluetooth_name").ConfigureAwait(false);
                if (deviceNameRaw is null)
                    deviceNameRaw = await TryGetSettingsValueAsync(d.Serial, "global", "bluetooth_name").ConfigureAwait(false);

                var modelRaw = d.Model;
                // getprop runs only when devices -l gave no model.
                if (string.IsNullOrWhiteSpace(modelRaw))
                {
                    modelRaw = await TryGetPropAsync(d.Serial, "ro.product.model").ConfigureAwait(false);
                    if (modelRaw is null)
                        modelRaw = await TryGetPropAsync(d.Serial, "ro.product.vendor.model").ConfigureAwait(false);
                }

                var deviceNameFromSettings = AdbDevice.Sanitize(deviceNameRaw);
                var cleanModel = AdbDevice.Sanitize(modelRaw) ?? d.Model;

                // Null results are cached as well, so a device without a name is not queried again
                // until the TTL expires.
                lock (_hydrationLock)
                    _hydrationCache[d.Serial] = new HydrationEntry
                    {
                        FetchedAtMs = now,
                        Model = cleanModel,
                        DeviceName = deviceNameFromSettings,
                    };

                hydrated.Add(d with { Model = cleanModel, DeviceName = deviceNameFromSettings });
            }

            return hydrated;
        }
        finally
        {
            _listDevicesLock.Release();
        }
    }

    public async Task<string?> TryGetWifiIpv4Async(string serial)
    {
        await EnsureServerAsync().ConfigureAwait(false);

        // Short timeout because two more fallbacks follow.
        var r = await ProcessUtil.RunAsync(_adbExe, $"-s {serial} shell ip -f inet addr show wlan0", timeoutMs: 2500)
            .ConfigureAwait(false);
        if (r.ExitCode == 0 && !string.IsNullOrWhiteSpace(r.Stdout))
        {
            // Ex.: "    inet 192.168.15.10/24 brd 192.168.15.255 scope global wlan0"
            // Mais geral: pega o 1º match de IPv4 em "inet".
            var m = InetAddrRegex.Match(r.Stdout);
            if (m.Success) return m.Groups[1].Value.Trim();
        }

        // Fallback (muitos firmwares não expõem wlan0 no `ip addr`):
        // o `ip route` costuma anunciar "src <wifi_ip>" na rota de interface (ex.: "...link ... src 172.17.5.148").
        r = await ProcessUtil.RunAsync(_adbExe, $"-s {serial} shell ip route", timeoutMs: 2500).ConfigureAwait(false);
        if (r.ExitCode == 0 && !string.IsNullOrWhiteSpace(r.Stdout))
        {
            var m = IpRouteSrcRegex.Match(r.Stdout);
            if (m.Success) return m.Groups[1].Value.Trim();
        }

        // Fallback final (alguns OEMs expõem pelo getprop, não por `ip addr/route`).
        var dhcp = await TryGetPropAsync(serial, "dhcp.wlan0.ipaddress").ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(dhcp))
            return dhcp.Trim();

        return null;
    }

    static readonly Regex InetAddrRegex = new(
        @"\binet\s+(\d{1,3}(?:\.\d{1,3}){3})\/",
        RegexOptions.Compiled);

    /// <summary>
    /// Takes the first "src" address found in the route table output.
    /// </summary>
    static readonly Regex IpRouteSrcRegex = new(
        @"\bsrc\s+(\d{1,3}(?:\.\d{1,3}){3})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Lê portas conhecidas do adbd para Wireless Debugging via `getprop`.
    ///
    /// O que o Developer Options usa como "Porta" no pareamento (IP:porta) normalmente corresponde a
    /// props do sistema como `service.adb.tls.port` (e pode existir uma variante de pairing).
    /// </summary>
    public async Task<(int? PairingPort, int? ConnectPort)> TryGetWirelessDebuggingPortsAsync(string serial)
    {
        await EnsureServerAsync().ConfigureAwait(false);

        // "connect port" (daemon ADB TLS listener)
        var connectCandidates = new[]
        {
            "service.adb.tls.port",
            "persist.adb.tls.port",
            "service.adb.tls.server.port",
        };

        // "pair port" (fluxo de pareamento TLS). Alguns builds variam nomes.
        var pairingCandidates = new[]
        {
            "service.adb.tls.pairing.port",
            "service.adb.tls.pairing_port",
            "persist.adb.tls.pairing.port",
        };

        int? connectPort = null;
        foreach (var name in connectCandidates)
        {
            connectPort = await TryGetPropIntAsync(serial, name).ConfigureAwait(false);
            // Null, zero and negative values move on to the next name. If no name yields a
            // positive value, the last name's result is kept, which may be null, zero or negative.
            if (connectPort is > 0)
                break;
        }

        int? pairPort = null;
        foreach (var name in pairingCandidates)
        {
            pairPort = await TryGetPropIntAsync(serial, name).ConfigureAwait(false);
            if (pairPort is > 0)
                break;
        }

        return (pairPort, connectPort);
    }

    /// <summary>
    /// Pareia um endpoint wireless (IP:portaPareamento + código de pareamento).
    /// </summary>
    public async Task<bool> TryPairWirelessAsync(string ip, int pairingPort, string code)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(ip))
            return false;
        if (pairingPort <= 0 || pairingPort > 65535)
            return false;
        if (string.IsNullOrWhiteSpace(code))
            return false;

        // Sem -s — `adb pair` não aceita serial: ele resolve o alvo por `<ip>:<pairingPort>`.
        var endpoint = $"{ip.Trim()}:{pairingPort}";
        var pairCode = code.Trim();
        // adb receives a single argument string, so whitespace or a quote here would split or
        // corrupt the arguments. Such input is rejected instead of quoted.
        if (ContainsArgBreakingChars(endpoint) || ContainsArgBreakingChars(pairCode))
            return false;

        // Timeout curto: se estourar, aborta e pede pra gerar novo código.
        var r = await ProcessUtil.RunAsync(_adbExe, $"pair {endpoint} {pairCode}", timeoutMs: 15000)
            .ConfigureAwait(false);

        if (r.ExitCode != 0)
        {
            return false;
        }

        var outAll = (r.Stdout + "\n" + r.Stderr).ToLowerInvariant();
        // Exit code 0 alone is not taken as success; the combined output, compared
        // case-insensitively, must also contain one of these words.
        return outAll.Contains("success") || outAll.Contains("paired") || outAll.Contains("already");
    }

    /// <summary>
    /// Segue com `adb connect ip:portaConnect` após pareamento.
    /// </summary>
    public async Task<bool> TryConnectWirelessAsync(string endpoint)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(endpoint))
            return false;
        // Same single-string argument rule as pairing: whitespace or a quote rejects the endpoint.
        if (ContainsArgBreakingChars(endpoint.Trim()))
            return false;

        var r = await ProcessUtil.RunAsync(_adbExe, $"connect {endpoint.Trim()}", timeoutMs: 8000)
            .ConfigureAwait(false);
        if (r.ExitCode != 0)
            return false;

        var outAll = (r.Stdout + "\n" + r.Stderr).ToLowerInvariant();
        // Requires both exit code 0 and a "connected" message in stdout or stderr.
        return outAll.Contains("connected") || outAll.Contains("already connected");
    }

    /// <summary>
    /// (Re)inicia o serviço do agente em `<serial>` com session token + id.
    /// Usa `adb shell am start-foreground-service` mesmo que já exista um serviço vivo —
    /// isso é o "arm" que sinaliza pro agente que uma nova sessão começou.
    /// </summary>
    public async Task ArmAgentBootstrapAsync(string serial, string androidPackageName, string agentServiceClassFullName, string sessionToken, string sessionId)
    {
        await EnsureServerAsync().ConfigureAwait(false);

        // The server is already ensured before arguments are validated, so even a call with
        // invalid input can trigger start-server.
        if (string.IsNullOrWhiteSpace(serial))
            throw new ArgumentException("serial inválido");
        if (string.IsNullOrWhiteSpace(androidPackageName))
            throw new ArgumentException("package inválido");
        if (string.IsNullOrWhiteSpace(agentServiceClassFullName))
            throw new ArgumentException("service inválido");
        if (string.IsNullOrWhiteSpace(sessionToken))
            throw new ArgumentException("token inválido");
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ArgumentException("sessionId inválido");

        // Component name takes the form package/class, as am -n expects.
        var component = $"{androidPackageName}/{agentServiceClassFullName}";
        // Token and session id are passed as --es string extras, quoted only when they contain
        // spaces or quotes.
        var args =
            $"-s {serial} shell am start-foreground-service -n {component} " +
            $"--es bralenor_token {EscapeShellArg(sessionToken)} " +
            $"--es bralenor_sid {EscapeShellArg(sessionId)}";

        var r = await ProcessUtil.RunAsync(_adbExe, args, timeoutMs: 8000).ConfigureAwait(false);
        if (r.ExitCode != 0)
            throw new InvalidOperationException("adb arm bootstrap falhou: " + r.Stderr + "\n" + r.Stdout);
    }

    /// <summary>
    /// Uses the same port on both sides. The exit code is not checked, so a failed forward is not
    /// reported here.
    /// </summary>
    public async Task ForwardAgentPortAsync(string serial, int port = 27193)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        await ProcessUtil.RunAsync(_adbExe, $"-s {serial} forward tcp:{port} tcp:{port}", timeoutMs: 8000)
            .ConfigureAwait(false);
    }

    public async Task RemoveForwardAgentPortAsync(string serial, int port = 27193)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        await ProcessUtil.RunAsync(_adbExe, $"-s {serial} forward --remove tcp:{port}", timeoutMs: 8000)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Abre <c>adb forward tcp:0 tcp:&lt;remote&gt;</c> e devolve a porta local realmente alocada pelo adb.
    /// Necessário no Wi‑Fi: a porta 27193 pode estar ocupada na máquina e um <c>forward</c> fixo falha com
    /// <c>Server didn't ACK</c> mesmo quando o listener no Android já escuta.
    /// </summary>
    public async Task<int> ForwardAgentPortDynamicAsync(string serial, int remotePort = 27193)
    {
        await EnsureServerAsync().ConfigureAwait(false);

        var r = await ProcessUtil
            .RunAsync(_adbExe, $"-s {serial} forward tcp:0 tcp:{remotePort}", timeoutMs: 8000)
            .ConfigureAwait(false);
        if (r.ExitCode != 0)
            throw new InvalidOperationException("adb forward (dinâmico) falhou: " + r.Stderr);

        // With tcp:0, the allocated local port is read from the first token of stdout. The forward
        // list is used only when that fails.
        var fromStdout = TryParsePortFromStdout(r.Stdout);
        if (fromStdout is > 0)
            return fromStdout.Value;

        var list = await ProcessUtil
            .RunAsync(_adbExe, $"-s {serial} forward --list", timeoutMs: 8000)
            .ConfigureAwait(false);
        if (list.ExitCode != 0)
            throw new InvalidOperationException("adb forward --list falhou: " + list.Stderr);

        // Expects list lines of the form "<serial> tcp:<local> tcp:<remote>".
        var fromList = TryFindLocalPortFromForwardList(list.Stdout, serial, remotePort);
        if (fromList is > 0)
            return fromList.Value;

        throw new InvalidOperationException("Não foi possível determinar a porta local do forward (tcp:0).");
    }

    /// <summary>
    /// localPort must be the port returned by ForwardAgentPortDynamicAsync, not the remote port.
    /// </summary>
    public async Task RemoveForwardAgentPortLocalAsync(string serial, int localPort)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        await ProcessUtil.RunAsync(_adbExe, $"-s {serial} forward --remove tcp:{localPort}", timeoutMs: 8000)
            .ConfigureAwait(false);
    }

    public async Task ForceStopPackageAsync(string serial, string packageName)
    {
        await EnsureServerAsync().ConfigureAwait(false);
        // Best-effort: o resultado é ignorado.
        await ProcessUtil
            .RunAsync(_adbExe, $"-s {serial} shell am force-stop {packageName}", timeoutMs: 8000)
            .ConfigureAwait(false);
    }

    /// <summary>Lê um valor de <c>settings get</c> e sanitiza. Retorna null se falhar/vazio/inválido.</summary>
    private async Task<string?> TryGetSettingsValueAsync(string serial, string scope, string key)
    {
        try
        {
            // Timeout curto (2s).
            var r = await ProcessUtil
                .RunAsync(_adbExe, $"-s {serial} shell settings get {scope} {key}", timeoutMs: 2000)
                .ConfigureAwait(false);
            if (r.ExitCode != 0)
                return null;

            // Output is sanitized, and the result stays null when nothing usable is left.
            return AdbDevice.Sanitize(r.Stdout);
        }
        catch
        {
            return null;
        }
    }

    /// <summary><c>getprop</c> + sanitize. Retorna null em falha.</summary>
    private async Task<string?> TryGetPropAsync(string serial, string propName)
    {
        try
        {
            var r = await ProcessUtil.RunAsync(_adbExe, $"-s {serial} shell getprop {propName}", timeoutMs: 2000)
                .ConfigureAwait(false);
            if (r.ExitCode != 0)
                return null;
            return AdbDevice.Sanitize(r.Stdout);
        }
        catch
        {
            return null;
        }
    }

    private async Task<int?> TryGetPropIntAsync(string serial, string propName)
    {
        var s = await TryGetPropAsync(serial, propName).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(s))
            return null;

        // Non-numeric output yields null. Range checks are left to the callers.
        return int.TryParse(s.Trim(), out var port) ? port : null;
    }

    private static int? TryParsePortFromStdout(string? stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout))
            return null;

        var first = stdout
            .Split(new[] { "\r\n", "\n", " ", "\t" }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

        if (first == null)
            return null;

        // Accepts only 1–65535, so an error message on stdout falls through to the list lookup.
        return int.TryParse(first.Trim(), out var p) && p > 0 && p <= 65535 ? p : null;
    }

    private static int? TryFindLocalPortFromForwardList(string? stdout, string serial, int remotePort)
    {
        if (string.IsNullOrWhiteSpace(stdout))
            return null;

        foreach (var rawLine in stdout.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                continue;

            // Matching is case-insensitive, and lines for other devices are ignored.
            if (!string.Equals(parts[0], serial, StringComparison.OrdinalIgnoreCase))
                continue;

            var localRaw = parts[1];
            var remoteRaw = parts[2];

            if (!remoteRaw.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ||
                !localRaw.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Substring(4) strips the "tcp:" prefix checked above. Only the requested remote port
            // counts, so forwards to other remote ports are skipped.
            if (!int.TryParse(remoteRaw.Substring(4), out var rPort) || rPort != remotePort)
                continue;

            if (int.TryParse(localRaw.Substring(4), out var lPort) && lPort > 0 && lPort <= 65535)
                return lPort;
        }

        return null;
    }

    static bool ContainsArgBreakingChars(string s)
    {
        foreach (var ch in s)
        {
            // Any Unicode whitespace counts, not just spaces.
            if (char.IsWhiteSpace(ch) || ch == '"')
                return true;
        }
        return false;
    }

    static string EscapeShellArg(string s)
    {
        // A blank value becomes an empty quoted pair, so the extra still receives an argument.
        if (string.IsNullOrWhiteSpace(s))
            return "\"\"";
        // Example: a"b c becomes "a\"b c". Values without spaces or quotes pass through unchanged.
        if (s.Contains(' ') || s.Contains('"'))
            return "\"" + s.Replace("\"", "\\\"") + "\"";
        return s;
    }
}
