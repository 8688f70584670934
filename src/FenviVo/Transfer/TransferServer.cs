/*
 * Hosts a small HTTP listener on a chosen port that accepts encrypted file uploads from paired
 * devices and stores the decrypted files under a per-category folder in the user's Documents.
 * StartAsync builds the app, maps a health check and the upload route, and returns once Kestrel
 * listens or its start fails. The upload route finds the device's pairing by header and decrypts
 * the body into a temporary .part file with that pairing's key. It then checks an optional SHA-256
 * header and moves the file to a name that overwrites nothing.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace FenviVo.Transfer;

public sealed class TransferServer : IAsyncDisposable
{
    /// <summary>
    /// Source of per-device keys, read only through TryGet and GetKey32 in the upload handler.
    /// </summary>
    private readonly TransferPairingStore _pairings;

    /// <summary>
    /// Non-null only while started; IsRunning reads it, so clearing it is what marks the server
    /// stopped.
    /// </summary>
    private WebApplication? _app;
    private Task? _runTask;

    public int Port { get; private set; }
    public bool IsRunning => _app is not null;

    public TransferServer(TransferPairingStore pairings)
    {
        _pairings = pairings ?? throw new ArgumentNullException(nameof(pairings));
    }

    public async Task StartAsync(int port, CancellationToken ct = default)
    {
        // A second start while running is ignored, so the new port is not applied.
        if (IsRunning) return;

        Port = port;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(TransferServer).Assembly.FullName,
            Args = Array.Empty<string>(),
        });

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(Port);
        });

        var app = builder.Build();

        app.MapGet("/transfer/v1/health", () => Results.Json(new
        {
            ok = true,
            svc = "bralenor-transfer",
            v = 1
        }));

        app.MapPost("/transfer/v1/inbox/upload", async (HttpRequest req) =>
        {
            try
            {
                var deviceId = req.Headers["X-Bralenor-Device-Id"].ToString();
                var fileName = req.Headers["X-Bralenor-File-Name"].ToString();
                var expectedSha = req.Headers["X-Bralenor-Sha256"].ToString();

                if (string.IsNullOrWhiteSpace(deviceId))
                    return JsonError(400, "missing_device_id");
                if (string.IsNullOrWhiteSpace(fileName))
                    return JsonError(400, "missing_file_name");

                // Only devices already in the pairing store are accepted; the pairing also
                // supplies the decryption key.
                if (!_pairings.TryGet(deviceId, out var pairing))
                    return JsonError(401, "not_paired");

                var category = ClassifyCategory(fileName);
                // never accept executables / scripts
                if (category == "BLOCKED")
                    return JsonError(415, "file_not_supported");

                // The category comes from the raw header name, while the stored name comes from
                // the sanitized one.
                var outDir = EnsureInboxDir(category);
                var safeName = SanitizeFileName(fileName);
                var finalPath = ResolveNonClobberPath(Path.Combine(outDir, safeName));
                // The random suffix keeps concurrent uploads of the same name from sharing a temp
                // file.
                var tmpPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".part";

                try
                {
                    var key = pairing.GetKey32();
                    // Decrypts straight from the request body to disk, capped at MaxFileBytes of
                    // plaintext, and stops if the client disconnects; the result gives the hash
                    // and byte count.
                    var dec = await TransferCrypto.DecryptStreamToFileAsync(
                        input: req.Body,
                        outFilePath: tmpPath,
                        key32: key,
                        maxPlainBytes: TransferConstants.MaxFileBytes,
                        ct: req.HttpContext.RequestAborted);

                    // An empty hash header skips the check; otherwise it is trimmed and compared
                    // case-insensitively with the hex hash of the decrypted content.
                    if (!string.IsNullOrWhiteSpace(expectedSha) &&
                        !string.Equals(expectedSha.Trim(), dec.Sha256Hex, StringComparison.OrdinalIgnoreCase))
                    {
                        return JsonError(400, "sha256_mismatch", new { expected = expectedSha, actual = dec.Sha256Hex });
                    }

                    // With overwrite false, a file that appeared at finalPath after it was chosen (a
                    // concurrent upload of the same name) makes this throw: the next free name is
                    // chosen then.
                    try { File.Move(tmpPath, finalPath, overwrite: false); }
                    catch (IOException) when (File.Exists(finalPath))
                    {
                        finalPath = ResolveNonClobberPath(Path.Combine(outDir, safeName));
                        File.Move(tmpPath, finalPath, overwrite: false);
                    }

                    return Results.Json(new
                    {
                        ok = true,
                        deviceId,
                        savedName = Path.GetFileName(finalPath),
                        category,
                        sha256 = dec.Sha256Hex,
                        bytes = dec.WrittenBytes
                    });
                }
                finally
                {
                    // Runs on every exit from the inner block, so a failed decrypt, hash mismatch
                    // or failed move leaves no .part file; after a successful move the temp path
                    // is gone. Delete errors are ignored so they don't replace the response.
                    try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                }
            }
            catch (InvalidDataException ide)
            {
                return JsonError(400, "invalid_data", new { detail = ide.Message });
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return JsonError(400, "decrypt_failed");
            }
            catch (Exception ex)
            {
                return JsonError(500, "server_error", new { detail = ex.Message });
            }
        });

        _app = app;

        // Taken before the run, which disposes the app when its start fails.
        var started = app.Lifetime.ApplicationStarted;

        // Run in background
        _runTask = app.RunAsync(ct);

        // Waits until Kestrel listens, or until the start fails (a port in use, say): then the
        // fault is thrown here and IsRunning turns false.
        await Task.WhenAny(_runTask, Task.Delay(Timeout.Infinite, started));
        // Completed here means the run ended before the started signal; awaiting it rethrows the
        // fault to the caller.
        if (_runTask.IsCompleted)
        {
            _app = null;
            await _runTask;
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!IsRunning) return;

        try
        {
            // The finally clears state even if stopping throws or is cancelled, so the server
            // counts as stopped either way.
            await _app!.StopAsync(ct);
        }
        finally
        {
            _app = null;
            _runTask = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every error body has ok false and an error code; extra is added only when given.
    /// </summary>
    private static IResult JsonError(int statusCode, string error, object? extra = null)
    {
        if (extra is null)
            return Results.Json(new { ok = false, error }, statusCode: statusCode);

        return Results.Json(new { ok = false, error, extra }, statusCode: statusCode);
    }

    private static string EnsureInboxDir(string category)
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Files land in Documents/Bralenor/Inbox/<category>; CreateDirectory leaves an existing
        // folder as it is.
        var dir = Path.Combine(docs, "Bralenor", "Inbox", category);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string ResolveNonClobberPath(string desiredPath)
    {
        // If "a.pdf" is taken, "a (1).pdf", "a (2).pdf" and so on are tried up to 9999, then a
        // GUID replaces the number. The check and the later move are separate steps, which is why
        // the move has a retry.
        if (!File.Exists(desiredPath)) return desiredPath;

        var dir = Path.GetDirectoryName(desiredPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(desiredPath);
        var ext = Path.GetExtension(desiredPath);

        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        // worst case
        return Path.Combine(dir, $"{baseName} ({Guid.NewGuid():N}){ext}");
    }

    private static string SanitizeFileName(string input)
    {
        var s = input.Trim();
        // Separators and parent steps are replaced first, so "../x.pdf" becomes "__x.pdf" and
        // stays in the inbox folder.
        s = s.Replace("\\", "_").Replace("/", "_").Replace("..", "_");
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');

        if (string.IsNullOrWhiteSpace(s)) s = "arquivo";
        // avoid super-long
        if (s.Length > 150) s = s[..150].Trim();

        return s;
    }

    private static string ClassifyCategory(string fileName)
    {
        // The extension is taken without its dot and lowercased, after trailing dots and spaces,
        // which Windows drops from a file name, so "setup.exe." is read as exe. A name without an
        // extension gives "" and lands in Outros.
        var ext = Path.GetExtension(fileName.TrimEnd('.', ' '))?.TrimStart('.').ToLowerInvariant() ?? "";
        var exe = new[] { "exe", "msi", "com", "bat", "cmd", "ps1", "vbs", "js", "jar", "apk", "aab" };
        // Blocked extensions are checked before the category lists, so they are rejected with 415.
        if (!string.IsNullOrEmpty(ext) && exe.Contains(ext)) return "BLOCKED";

        var docs = new[] { "pdf", "txt", "rtf", "csv", "md", "doc", "docx", "dot", "dotx", "xls", "xlsx", "xlt", "xltx", "ppt", "pptx", "pot", "potx", "odt", "ods", "odp" };
        if (docs.Contains(ext)) return "Documentos";

        var images = new[] { "jpg", "jpeg", "png", "webp", "gif", "bmp", "heic", "heif" };
        if (images.Contains(ext)) return "Imagens";

        var audio = new[] { "mp3", "m4a", "aac", "wav", "ogg", "flac", "opus" };
        if (audio.Contains(ext)) return "Audio";

        var video = new[] { "mp4", "mkv", "webm", "mov", "avi", "3gp" };
        if (video.Contains(ext)) return "Video";

        return "Outros";
    }
}
