/*
 * Listens for Wi-Fi transfer offers broadcast over UDP on two ports, the given one and its
 * 27194/27195 partner, with one background receive loop per bound socket and one shared
 * cancellation source. Each datagram is parsed as JSON or as legacy key=value text, cached per
 * offer id in a concurrent dictionary, and raised through MessageReceived with the sender's IP and
 * announced HTTP port. Start must be called before anything is received; Dispose cancels both
 * loops and closes the sockets. The remaining classes carry the discovered endpoint and the offer,
 * approval request and approval response shapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenviVo.Transfer.Wifi
{
    /// <summary>
    /// Escuta offers Wi-Fi por UDP e mantém cache do mais recente.
    /// Robustez:
    /// - Tenta bind na porta informada com fallback para a porta complementar (27194/27195), para sobreviver quando uma delas está reservada/ocupada.
    /// - Aceita pacotes tanto em JSON (formato atual do app) quanto no formato antigo "offerId=...;port=...".
    /// </summary>
    public sealed class TransferWifiDiscoveryListener : IDisposable
    {
        private readonly int _portPrimary;
        /// <summary>
        /// Set in the constructor: a primary of 27194 gets 27195 as fallback, and any other
        /// primary, such as 27195 or 5000, gets 27194.
        /// </summary>
        private readonly int _portFallback;

        private UdpClient? _udpPrimary;
        private UdpClient? _udpFallback;
        private CancellationTokenSource? _cts;
        private Task? _loopPrimary;
        private Task? _loopFallback;

        public event Action<TransferWifiDiscoveryMessage>? MessageReceived;

        /// <summary>
        /// Keeps the latest message per offer id; both receive loops write to it at the same time,
        /// so it must stay concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TransferWifiDiscoveryMessage> _lastByOfferId = new();

        public TransferWifiDiscoveryListener(int port)
        {
            _portPrimary = port;
            // fallback complementar (ajuda no teste de 2x: um ouvinte em 27194 e o outro cai pra 27195)
            _portFallback = port == TransferWifiConstants.LegacyUdpPort ? TransferWifiConstants.DefaultUdpPort : TransferWifiConstants.LegacyUdpPort;
        }

        public void Start()
        {
            // Start does nothing while a token source exists, so a second call cannot bind the
            // ports twice. Dispose, and a Start that could bind neither port, clear the field.
            if (_cts != null) return;

            _cts = new CancellationTokenSource();

            _udpPrimary = TryBind(_portPrimary);
            if (_portFallback != _portPrimary)
                _udpFallback = TryBind(_portFallback);

            // When neither port binds, the token source is disposed and cleared before throwing,
            // so a later Start can try again.
            if (_udpPrimary == null && _udpFallback == null)
            {
                _cts.Dispose();
                _cts = null;
                throw new InvalidOperationException($"Falha ao bind UDP discovery em {_portPrimary} e {_portFallback}.");
            }

            // Both loops observe the same token, so one Cancel in Dispose stops each of them.
            if (_udpPrimary != null)
                _loopPrimary = Task.Run(() => ReceiveLoop(_udpPrimary, _cts.Token));
            if (_udpFallback != null)
                _loopFallback = Task.Run(() => ReceiveLoop(_udpFallback, _cts.Token));
        }

        /// <summary>
        /// Binds on all interfaces with broadcast enabled; any failure, such as the port already
        /// being in use, returns null so Start can still use the other port.
        /// </summary>
        private static UdpClient? TryBind(int port)
        {
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                udp.EnableBroadcast = true;
                return udp;
            }
            catch
            {
                return null;
            }
        }

        private async Task ReceiveLoop(UdpClient udp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult res;
                try
                {
                    // Cancellation ends the loop; any other receive error is swallowed and the
                    // loop retries at once, so one failed receive does not stop listening.
                    res = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    continue;
                }

                var remoteIp = res.RemoteEndPoint.Address.ToString();
                var bytes = res.Buffer;
                if (bytes == null || bytes.Length == 0) continue;

                if (!TryParseOffer(bytes, out var offerId, out var httpPort))
                    continue;

                // TryParseOffer leaves the port at 0 when the packet has none, so a missing, zero,
                // negative or too large value (e.g. 70000) becomes the LAN default 27194.
                if (httpPort <= 0 || httpPort > 65535) httpPort = TransferWifiConstants.DefaultLanPort;

                var now = DateTime.UtcNow;
                // First sighting adds a new message; a repeat from the same host and port only
                // refreshes LastSeenUtc on the cached object; a changed host or port replaces it
                // with a new object.
                var msg = _lastByOfferId.AddOrUpdate(
                    offerId,
                    _ => new TransferWifiDiscoveryMessage(offerId, remoteIp, httpPort, now),
                    (_, existing) =>
                    {
                        existing.LastSeenUtc = now;
                        if (!string.Equals(existing.Host, remoteIp, StringComparison.OrdinalIgnoreCase) || existing.Port != httpPort)
                            return new TransferWifiDiscoveryMessage(offerId, remoteIp, httpPort, now);
                        return existing;
                    });

                // Subscriber exceptions are swallowed so a bad handler cannot end the loop;
                // handlers run on a thread-pool thread.
                try
                {
                    MessageReceived?.Invoke(msg);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A JSON packet whose "t" is present but not "offer" is rejected, while a missing "t" is
        /// accepted. Once the JSON parses, its result is final. Only an exception, such as non-JSON
        /// text or a non-string offerId, falls through to the legacy parser.
        /// </summary>
        private static bool TryParseOffer(byte[] bytes, out Guid offerId, out int port)
        {
            offerId = Guid.Empty;
            port = 0;

            // 1) JSON
            try
            {
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                var root = doc.RootElement;

                if (root.TryGetProperty("t", out var t) && !string.Equals(t.GetString(), "offer", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!root.TryGetProperty("offerId", out var oidEl)) return false;
                var oidStr = oidEl.GetString();
                if (string.IsNullOrWhiteSpace(oidStr) || !Guid.TryParse(oidStr, out offerId)) return false;

                // A port that is not a JSON number is ignored and stays 0.
                if (root.TryGetProperty("port", out var portEl) && portEl.ValueKind == JsonValueKind.Number)
                    port = portEl.GetInt32();

                return true;
            }
            catch
            {
                // ignora e tenta legado
            }

            // 2) Legado: "offerId=<guid>;port=<port>;ts=<epoch>"
            try
            {
                var txt = Encoding.UTF8.GetString(bytes);
                // Splitting on ';' and line breaks accepts one-line and multi-line text; for
                // "offerId=<guid>;port=8080;ts=1" the port becomes 8080, ts is ignored, and a
                // repeated key overwrites the earlier value.
                var parts = txt.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                string? oidStr = null;

                foreach (var part in parts)
                {
                    // The limit of 2 keeps any further '=' inside the value.
                    var kv = part.Split('=', 2);
                    if (kv.Length != 2) continue;
                    var k = kv[0].Trim();
                    var v = kv[1].Trim();

                    if (k.Equals("offerId", StringComparison.OrdinalIgnoreCase))
                        oidStr = v;
                    else if (k.Equals("port", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out var pp))
                        port = pp;
                }

                if (oidStr == null || !Guid.TryParse(oidStr, out offerId)) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every step is guarded, so Dispose never throws and can be called more than once; the
        /// loops are not awaited, and clearing _cts lets Start bind again.
        /// </summary>
        public void Dispose()
        {
            try { _cts?.Cancel(); } catch { }
            try { _udpPrimary?.Close(); } catch { }
            try { _udpFallback?.Close(); } catch { }
            _cts = null;
            _udpPrimary = null;
            _udpFallback = null;
            _loopPrimary = null;
            _loopFallback = null;
        }
    }

    public sealed class TransferWifiDiscoveryMessage
    {
        public Guid OfferId { get; }
        public string Host { get; }
        public int Port { get; }
        /// <summary>
        /// The listener updates this on every repeat packet from the same host and port.
        /// </summary>
        public DateTime LastSeenUtc { get; internal set; }
        public Uri BaseUri => new Uri($"http://{Host}:{Port}/");
        /// <summary>
        /// The first eight hex digits of the hyphenated form, which is the whole first group.
        /// </summary>
        public string OfferShort => OfferId.ToString("D").Substring(0, 8);

        public TransferWifiDiscoveryMessage(Guid offerId, string host, int port, DateTime lastSeenUtc)
        {
            OfferId = offerId;
            Host = host ?? throw new ArgumentNullException(nameof(host));
            Port = port;
            LastSeenUtc = lastSeenUtc;
        }
    }

    /// <summary>
    /// The lower-case property names match the JSON keys read by TryParseOffer: "t", "offerId" and
    /// "port".
    /// </summary>
    public sealed class WifiUdpOfferDto
    {
        public string? t { get; set; }
        public string offerId { get; set; } = "";
        public string deviceId { get; set; } = "";
        public string deviceName { get; set; } = "";
        public int port { get; set; }
        public long tsUtcMs { get; set; }
    }

    public sealed class OfferPublicDto
    {
        public string offerId { get; set; } = "";
        public string deviceId { get; set; } = "";
        public string deviceName { get; set; } = "";
        public string serverPubKeyB64 { get; set; } = "";
        public long createdAtUtcMs { get; set; }
        public long expiresAtUtcMs { get; set; }
        public List<OfferFileDto> files { get; set; } = new();
    }

    public sealed class OfferFileDto
    {
        public string id { get; set; } = "";
        public string? displayName { get; set; }
        public string? category { get; set; }
        public string? mime { get; set; }
        public long sizeBytes { get; set; }
        public string? sha256Hex { get; set; }
        public long? createdAtUtcMs { get; set; }
    }

    public sealed class OfferApproveRequest
    {
        public string token { get; set; } = "";
        public string clientPubKeyB64 { get; set; } = "";
    }

    public sealed class OfferApproveResponse
    {
        public bool ok { get; set; } = true;
        public string offerId { get; set; } = "";
        public string auth { get; set; } = "";
        public long expiresAtUtcMs { get; set; }
    }
}
