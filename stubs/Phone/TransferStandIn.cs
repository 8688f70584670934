// Stand-in for the phone app's Wi-Fi transfer server, for the tests: one offer (6-digit token, expiry,
// files, its own P-256 key), the paths TransferWifiClient calls with the headers it reads and sends,
// the ECDH + HKDF session key, the chunked AES-GCM body format, and the UDP announce.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Phone;

public sealed class TransferStandIn : IAsyncDisposable
{
    public sealed record OfferFile(string Id, string Name, string Category, byte[] Bytes)
    {
        /// <summary>What the phone announces (offer and download header); the real hash unless a test sets another.</summary>
        public string Sha256Hex { get; init; } = Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();
    }

    private sealed record ApproveBody(string? token, string? clientPubKeyB64);

    private readonly WebApplication _app;
    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly ConcurrentDictionary<string, byte[]> _sessions = new();
    private readonly OfferFile[] _files;

    public Guid OfferId { get; } = Guid.NewGuid();
    public string Token { get; }
    public long ExpiresAtUtcMs { get; set; } = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds();
    public int Port { get; private set; }

    /// <summary>Every request seen, as "METHOD path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    public ConcurrentBag<string> AckedFileIds { get; } = new();
    /// <summary>Files the desktop uploaded into the phone's inbox, by name.</summary>
    public ConcurrentDictionary<string, byte[]> Inbox { get; } = new();
    /// <summary>Set by a test: uploads are answered 200 with ok=false and no error text.</summary>
    public bool RefusesUploads { get; set; }

    private TransferStandIn(string token, OfferFile[] files)
    {
        Token = token;
        _files = files;
        _app = LoopbackApp.Create();
        _app.Use(async (ctx, next) =>
        {
            Requests.Enqueue(ctx.Request.Method + " " + ctx.Request.Path);
            await next();
        });

        var offerPath = "/transfer/v1/offer/" + OfferId.ToString("D");
        _app.MapGet("/transfer/v1/health", () => Results.Json(new { ok = true, svc = "bralenor-transfer" }));
        _app.MapGet("/transfer/v1/offer/{id}", (string id) => id == OfferId.ToString("D")
            ? Results.Json(new
            {
                offerId = id,
                deviceId = "phone-1",
                deviceName = "Galaxy S23",
                serverPubKeyB64 = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()),
                createdAtUtcMs = ExpiresAtUtcMs - 300_000,
                expiresAtUtcMs = ExpiresAtUtcMs,
                files = _files.Select(f => new { id = f.Id, displayName = f.Name, category = f.Category, sizeBytes = f.Bytes.LongLength, sha256Hex = f.Sha256Hex }),
            })
            : Results.NotFound());

        _app.MapPost(offerPath + "/approve", (ApproveBody body) =>
        {
            if (body.token != Token) return Results.StatusCode(403);
            using var client = ECDiffieHellman.Create();
            client.ImportSubjectPublicKeyInfo(Convert.FromBase64String(body.clientPubKeyB64 ?? ""), out _);
            var secret = _key.DeriveRawSecretAgreement(client.PublicKey);
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
                Encoding.UTF8.GetBytes("bralenor-transfer:" + OfferId.ToString("D")), Encoding.UTF8.GetBytes("BralenorPlus/TransferKey/v1"));
            var auth = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            AddSession(auth, key);
            return Results.Json(new { ok = true, offerId = OfferId.ToString("D"), auth, expiresAtUtcMs = ExpiresAtUtcMs });
        });

        _app.MapGet(offerPath + "/file/{fileId}/download", (string fileId, HttpContext ctx) =>
        {
            var file = _files.FirstOrDefault(f => f.Id == fileId);
            if (!TryKey(ctx, out var key)) return Results.StatusCode(401);
            if (file is null) return Results.NotFound();
            var h = ctx.Response.Headers;
            h["X-Bralenor-Proto"] = "gcm-chunk-1";
            h["X-Bralenor-Name"] = file.Name;
            h["X-Bralenor-Category"] = file.Category;
            h["X-Bralenor-Size"] = file.Bytes.Length.ToString();
            h["X-Bralenor-Sha256"] = file.Sha256Hex;
            return Results.Bytes(Seal(key, file.Bytes), "application/octet-stream");
        });

        _app.MapPost(offerPath + "/file/{fileId}/ack", (string fileId, HttpContext ctx) =>
        {
            if (!TryKey(ctx, out _)) return Results.StatusCode(401);
            AckedFileIds.Add(fileId);
            return Results.Json(new { ok = true });
        });

        _app.MapPost(offerPath + "/inbox/upload", async (HttpContext ctx) =>
        {
            if (!TryKey(ctx, out var key)) return Results.StatusCode(401);
            if (RefusesUploads) return Results.Json(new { ok = false });
            var name = ctx.Request.Headers["X-Bralenor-Name"].ToString();
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            byte[] plain;
            try { plain = Open(key, body.ToArray()); }
            catch (Exception) { return Results.Json(new { ok = false, error = "decrypt_failed" }, statusCode: 400); }
            var sha = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
            if (!string.Equals(sha, ctx.Request.Headers["X-Bralenor-Sha256"].ToString(), StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { ok = false, error = "sha256_mismatch" }, statusCode: 400);
            Inbox[name] = plain;
            return Results.Json(new { ok = true, fileName = name, category = ctx.Request.Headers["X-Bralenor-Category"].ToString(), sha256 = sha, bytes = plain.LongLength });
        });
    }

    public static async Task<TransferStandIn> StartAsync(string token, params OfferFile[] files)
    {
        var phone = new TransferStandIn(token, files);
        phone.Port = await LoopbackApp.StartAsync(phone._app);
        return phone;
    }

    /// <summary>A session as approve makes it (the desktop's ECDH step runs on Windows only).</summary>
    public void AddSession(string auth, byte[] key32) => _sessions[auth] = key32;

    /// <summary>Sends one discovery datagram to 127.0.0.1:udpPort, as the app announces its offer.</summary>
    public async Task AnnounceAsync(int udpPort)
    {
        using var udp = new UdpClient();
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            t = "offer", offerId = OfferId.ToString("D"), deviceId = "phone-1", deviceName = "Galaxy S23", port = Port,
            tsUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        await udp.SendAsync(json, new IPEndPoint(IPAddress.Loopback, udpPort));
    }

    private bool TryKey(HttpContext ctx, out byte[] key) =>
        _sessions.TryGetValue(ctx.Request.Headers["X-Bralenor-Auth"].ToString(), out key!);

    // Body format: "NTR1", version 1, int32 chunk size; frames of int32 plain length, 12-byte nonce,
    // 16-byte tag and the cipher; a frame of length 0 ends it. Integers are little-endian.
    private static byte[] Seal(byte[] key, byte[] plain, int chunk = 4096)
    {
        using var aes = new AesGcm(key, 16);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("NTR1"u8);
        w.Write((byte)1);
        w.Write(chunk);
        for (var off = 0; off < plain.Length; off += chunk)
        {
            var part = plain.AsSpan(off, Math.Min(chunk, plain.Length - off));
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[part.Length];
            aes.Encrypt(nonce, part, cipher, tag);
            w.Write(part.Length);
            w.Write(nonce);
            w.Write(tag);
            w.Write(cipher);
        }
        w.Write(0);
        return ms.ToArray();
    }

    private static byte[] Open(byte[] key, byte[] sealedBody)
    {
        var r = new BinaryReader(new MemoryStream(sealedBody));
        if (!r.ReadBytes(5).AsSpan().SequenceEqual("NTR1\u0001"u8)) throw new InvalidDataException("magic");
        r.ReadInt32();
        using var aes = new AesGcm(key, 16);
        var plain = new MemoryStream();
        for (int len; (len = r.ReadInt32()) > 0;)
        {
            var nonce = r.ReadBytes(12);
            var tag = r.ReadBytes(16);
            var cipher = r.ReadBytes(len);
            var part = new byte[len];
            aes.Decrypt(nonce, cipher, tag, part);
            plain.Write(part);
        }
        return plain.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _key.Dispose();
    }
}
