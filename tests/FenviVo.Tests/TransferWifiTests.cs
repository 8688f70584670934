/*
 * Tests the Wi-Fi transfer parts against TransferStandIn, which plays the phone app's server: UDP
 * discovery, offer listing, code approval, encrypted download into TransferInbox with
 * acknowledgement, and encrypted upload. It also tests TransferCrypto, HKDF and the inbox naming
 * rules on their own. Approved registers an auth token and the shared Key with the phone and
 * builds the session ApproveAsync would return, so the download and upload tests skip the key
 * exchange. Per-test UDP ports, phone instances and tagged file names keep tests from colliding in
 * the shared inbox.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FenviVo.Transfer;
using FenviVo.Transfer.Wifi;
using Phone;
using static Phone.TransferStandIn;

namespace FenviVo.Tests;

/// <summary>The Wi-Fi transfer jobs against the phone app's transfer server stand-in (stubs/Phone).</summary>
public class TransferWifiTests
{
    /// <summary>
    /// One random 32-byte key serves every test in the class, both as the session key and directly
    /// for TransferCrypto.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    private static int FreeUdpPort()
    {
        // Binding port 0 reveals a free UDP port. Disposing the client releases it before the
        // listener binds it.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>The session ApproveAsync would give (its ECDH step runs on Windows only).</summary>
    private static TransferWifiClient.ApprovedSession Approved(TransferStandIn phone)
    {
        var auth = "auth-" + Guid.NewGuid().ToString("N");
        // Registers the auth token with Key, so the phone accepts requests made with this session.
        phone.AddSession(auth, Key);
        // The expiry is set five minutes ahead, which keeps the session valid for the whole test.
        return new(phone.OfferId.ToString("D"), "phone-1", "Galaxy S23", auth, Key, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds());
    }

    [Fact]
    public async Task Receive_discovers_the_offer_downloads_into_the_inbox_and_acks()
    {
        // An 8-character tag from a new GUID makes the file names and the f3 category unique, so
        // files already in the inbox cannot affect the checks.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var photo = new OfferFile("f1", $"foto-{tag}.jpg", "IMAGES", RandomNumberGenerator.GetBytes(10_000));
        var clip = new OfferFile("f2", $"clip-{tag}.mp4", "VIDEO", RandomNumberGenerator.GetBytes(3_000));
        // f3 advertises a SHA-256 that does not match its bytes, so its download must fail the
        // integrity check.
        var forged = new OfferFile("f3", $"nota-{tag}.txt", "Teste-" + tag, Encoding.UTF8.GetBytes("conteúdo")) { Sha256Hex = new string('a', 64) };
        await using var phone = await TransferStandIn.StartAsync("482913", photo, clip, forged);

        var udpPort = FreeUdpPort();
        using var listener = new TransferWifiDiscoveryListener(udpPort);
        var found = new TaskCompletionSource<TransferWifiDiscoveryMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.MessageReceived += m => found.TrySetResult(m);
        listener.Start();
        // The phone announces on the chosen UDP port. The message carries the offer id, host and
        // HTTP port, and msg.BaseUri comes from them.
        await phone.AnnounceAsync(udpPort);
        var msg = await found.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((phone.OfferId, "127.0.0.1", phone.Port), (msg.OfferId, msg.Host, msg.Port));

        var client = new TransferWifiClient(msg.BaseUri);
        Assert.True(await client.HealthAsync());
        var offer = await client.GetOfferAsync(msg.OfferId.ToString("D"));
        Assert.Equal(new[] { "f1", "f2", "f3" }, offer!.files.Select(f => f.id));
        var session = Approved(phone);

        // The IMAGES and VIDEO categories must land in the Imagens and Vídeos folders under the
        // inbox root, keeping each file's name.
        foreach (var (file, folder) in new[] { (photo, "Imagens"), (clip, "Vídeos") })
        {
            var (ok, path, sha, bytes) = await client.DownloadDecryptAndAckAsync(session, offer.files.Single(f => f.id == file.Id));
            Assert.True(ok, client.LastError);
            Assert.Equal(Path.Combine(TransferInbox.RootPath, folder, file.Name), path);
            Assert.Equal(file.Bytes, File.ReadAllBytes(path!));
            Assert.Equal((file.Sha256Hex, file.Bytes.LongLength), (sha, bytes));
        }
        // Only the files that downloaded and verified are acked. Order makes the check independent
        // of the order of the acks.
        Assert.Equal(new[] { "f1", "f2" }, phone.AckedFileIds.Order());

        // For the forged file the result is not ok and LastError names the mismatch. No file may
        // remain anywhere under its category folder, and no ack may be sent.
        var bad = await client.DownloadDecryptAndAckAsync(session, offer.files.Single(f => f.id == "f3"));
        Assert.False(bad.ok);
        Assert.Contains("sha mismatch", client.LastError);
        var folderOfBad = TransferInbox.ResolveCategoryPath(forged.Category);
        Assert.Empty(Directory.GetFiles(folderOfBad, "*", SearchOption.AllDirectories));
        Assert.DoesNotContain("f3", phone.AckedFileIds);
    }

    [Fact]
    public async Task Discovery_reads_the_legacy_text_and_ignores_a_packet_without_an_offer()
    {
        var udpPort = FreeUdpPort();
        using var listener = new TransferWifiDiscoveryListener(udpPort);
        var seen = new List<TransferWifiDiscoveryMessage>();
        listener.MessageReceived += m => { lock (seen) seen.Add(m); };
        listener.Start();

        var offerId = Guid.NewGuid();
        using var udp = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, udpPort);
        // Three packets are sent: JSON without an offer id, text without an offer id, and the
        // key=value text with one. Only the last must produce a message.
        await udp.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"offer\",\"port\":40000}"), target);
        await udp.SendAsync(Encoding.UTF8.GetBytes("port=40001;ts=1"), target);
        await udp.SendAsync(Encoding.UTF8.GetBytes($"offerId={offerId};port=40002;ts=1"), target);

        // Waits at most 5 seconds for the first message, then 200 ms more, so any later packet
        // that was wrongly accepted would also show up before Assert.Single.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until && seen.Count == 0) await Task.Delay(20);
        await Task.Delay(200);
        lock (seen)
        {
            var msg = Assert.Single(seen);
            Assert.Equal((offerId, 40002), (msg.OfferId, msg.Port));
        }
    }

    [Fact]
    public async Task Send_uploads_each_file_encrypted_refuses_an_empty_one_before_any_request_and_reports_a_refusal()
    {
        await using var phone = await TransferStandIn.StartAsync("482913");
        var client = new TransferWifiClient(new Uri($"http://127.0.0.1:{phone.Port}/"));
        var session = Approved(phone);
        var dir = TestEnv.NewDir();

        // Files of 300,000 and 1,234 bytes are sent. The phone's Inbox must hold exactly the
        // source bytes under each file name.
        foreach (var (name, size) in new[] { ("contrato.pdf", 300_000), ("audio.m4a", 1_234) })
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
            var (ok, remote, _, bytes) = await client.UploadEncryptToAndroidInboxAsync(session, path);
            Assert.True(ok, client.LastError);
            Assert.Equal((name, (long)size), (remote, bytes));
            Assert.Equal(File.ReadAllBytes(path), phone.Inbox[name]);
        }

        var empty = Path.Combine(dir, "vazio.txt");
        File.WriteAllBytes(empty, Array.Empty<byte>());
        // Equal request counts before and after show that the empty file is refused locally,
        // before any request reaches the phone.
        var requests = phone.Requests.Count;
        Assert.False((await client.UploadEncryptToAndroidInboxAsync(session, empty)).ok);
        Assert.Equal(requests, phone.Requests.Count);

        // With RefusesUploads set, the upload fails and LastError carries the refusal text.
        phone.RefusesUploads = true;
        Assert.False((await client.UploadEncryptToAndroidInboxAsync(session, Path.Combine(dir, "audio.m4a"))).ok);
        Assert.Contains("recusado", client.LastError);
    }

    [Fact]
    public async Task Approve_refuses_a_short_token_a_wrong_token_and_an_expired_offer()
    {
        await using var phone = await TransferStandIn.StartAsync("482913");
        var client = new TransferWifiClient(new Uri($"http://127.0.0.1:{phone.Port}/"));
        var offerId = phone.OfferId.ToString("D");

        // A five-digit code fails before any request is made, so the phone has logged none.
        Assert.Null(await client.ApproveAsync(offerId, "48291"));
        Assert.Empty(phone.Requests);

        // A wrong code does reach the phone, which answers 403.
        Assert.Null(await client.ApproveAsync(offerId, "111-111"));
        Assert.Contains("403", client.LastError);

        // With the expiry one second in the past, the right code, here given with a dash, fails
        // because the offer has expired.
        phone.ExpiresAtUtcMs = DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeMilliseconds();
        Assert.Null(await client.ApproveAsync(offerId, "482-913"));
        Assert.Contains("expirada", client.LastError);
    }

    [Fact]
    public async Task Crypto_rejects_a_changed_byte_and_a_stream_over_the_limit()
    {
        var plain = RandomNumberGenerator.GetBytes(1000);
        var sealedStream = new MemoryStream();
        // A 1,000-byte input with 400-byte chunks splits into 400, 400 and 200 bytes, so the
        // sealed stream holds more than one chunk.
        await TransferCrypto.EncryptStreamAsync(new MemoryStream(plain), sealedStream, Key, chunkSize: 400);
        var sealedBytes = sealedStream.ToArray();
        var outPath = Path.Combine(TestEnv.NewDir(), "out.bin");

        // maxPlainBytes equal to the plaintext size of 1,000 is accepted. The returned hash is the
        // lowercase hex SHA-256 of the plaintext.
        var roundTrip = await TransferCrypto.DecryptStreamToFileAsync(new MemoryStream(sealedBytes), outPath, Key, maxPlainBytes: 1000);
        Assert.Equal(plain, File.ReadAllBytes(outPath));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant(), roundTrip.Sha256Hex);

        var changed = (byte[])sealedBytes.Clone();
        // Flipping one bit 10 bytes from the end must make decryption fail with a
        // CryptographicException.
        changed[^10] ^= 1;
        await Assert.ThrowsAnyAsync<CryptographicException>(() => TransferCrypto.DecryptStreamToFileAsync(new MemoryStream(changed), outPath, Key, 1000));
        // A limit of 999, one byte below the plaintext size, must throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => TransferCrypto.DecryptStreamToFileAsync(new MemoryStream(sealedBytes), outPath, Key, 999));
    }

    [Fact]
    public void Hkdf_gives_the_rfc5869_case_1_key()
    {
        // These are the inputs of that test case. DeriveKey32 returns 32 bytes, so the expected
        // value is the first 32 bytes of the case's output.
        var ikm = Enumerable.Repeat((byte)0x0b, 22).ToArray();
        var salt = Convert.FromHexString("000102030405060708090a0b0c");
        var info = Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9");
        Assert.Equal("3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf",
            Convert.ToHexString(HkdfSha256.DeriveKey32(ikm, salt, info)).ToLowerInvariant());
    }

    [Fact]
    public void Inbox_gives_a_second_file_of_the_same_name_a_number_and_keeps_a_dots_category_inside()
    {
        var name = $"recibo-{Guid.NewGuid():N}.pdf";
        // The first call returns the plain name in the docs folder. Once that file exists, the
        // next call adds " (2)" before the extension.
        var first = TransferInbox.ResolveFinalPath("docs", name);
        File.WriteAllText(first, "1");
        Assert.Equal(Path.Combine(TransferInbox.RootPath, "Documentos", Path.GetFileNameWithoutExtension(name) + " (2).pdf"),
            TransferInbox.ResolveFinalPath("docs", name));
        // A category made of dots and spaces must not lead outside the inbox root, and falls back
        // to the Outros folder.
        Assert.Equal(Path.Combine(TransferInbox.RootPath, "Outros"), TransferInbox.ResolveCategoryPath(" .. "));
    }
}
