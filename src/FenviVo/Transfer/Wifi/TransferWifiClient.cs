/*
 * Speaks plain HTTP to a transfer server on the local network, checking its health, reading an
 * offer, approving it, and then moving files in either direction. ApproveAsync fetches the offer,
 * sends a six-digit token with a fresh P-256 public key, and derives a 32-byte key from the raw
 * ECDH secret with HKDF-SHA256. The ApprovedSession it returns carries the auth string and that
 * key. Downloads, acks and uploads need this session, which is why approval must succeed first.
 * Failures come back as null, false or a false tuple instead of exceptions, with the reason in
 * LastError. That one property is shared by every call on the instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32.SafeHandles;

namespace FenviVo.Transfer.Wifi
{
    /// <summary>
    /// Each operation gets its own deadline through LinkWithTimeout, so one instance can serve many
    /// calls. LastError is plain shared state, though, so overlapping calls overwrite each other's
    /// message.
    /// </summary>
    public sealed class TransferWifiClient
    {
        // HTTP simples (sem TLS) na rede local, ignorando o proxy do sistema.
        private readonly HttpClient _http;
        /// <summary>
        /// Every endpoint is resolved against this base with an absolute path such as
        /// "/transfer/v1/health", so any path part of the base URI is replaced, not extended.
        /// </summary>
        private readonly Uri _base;

        /// <summary>
        /// Holds the last failure text, or null after a call that cleared it and then succeeded.
        /// Callers read it only after a null, false or ok=false result.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Web defaults plus case-insensitive matching let the lowercase DTO properties bind to
        /// camelCase JSON and serialize the same way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// These spans are the only limits on requests when the client builds its own HttpClient,
        /// because that client's own Timeout is infinite.
        /// </summary>
        private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan OfferTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ApproveTimeout = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(20);

        /// <summary>
        /// A supplied HttpClient is used as it is, keeping its own proxy and Timeout settings. Only
        /// the internally created client has no proxy and an infinite timeout.
        /// </summary>
        public TransferWifiClient(Uri baseUri, HttpClient? http = null)
        {
            _base = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            // The infinite timeout lets a 20-minute transfer run. The per-call spans from
            // LinkWithTimeout bound each request instead.
            _http = http ?? new HttpClient(CreateNoProxyHandler())
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Proxy is switched off so that requests to local-network addresses go straight to the
        /// peer. All decompression methods are accepted.
        /// </summary>
        private static HttpClientHandler CreateNoProxyHandler()
        {
            return new HttpClientHandler
            {
                Proxy = null,
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.All
            };
        }

        private void ClearError() => LastError = null;

        /// <summary>
        /// With an exception, the type name and message are appended, for example "Ack falhou |
        /// HttpRequestException: &lt;message&gt;".
        /// </summary>
        private void SetError(string msg, Exception? ex = null)
        {
            LastError = ex == null ? msg : $"{msg} | {ex.GetType().Name}: {ex.Message}";
        }

        /// <summary>
        /// The returned source cancels when the caller's token cancels or when the timeout passes,
        /// whichever comes first. Callers dispose it with using so the timer is released.
        /// </summary>
        private static CancellationTokenSource LinkWithTimeout(CancellationToken ct, TimeSpan timeout)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            return cts;
        }

        /// <summary>
        /// Keeps only the digits and accepts exactly six. "123-456" gives "123456", while "12345"
        /// or "1234567" give null.
        /// </summary>
        private static string? NormalizeToken6(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var digits = new string(token.Where(char.IsDigit).ToArray());
            return digits.Length != 6 ? null : digits;
        }

        /// <summary>
        /// Returns true only on a 2xx status. Timeouts and caller cancellation both land in the
        /// OperationCanceledException branch, so LastError cannot tell them apart.
        /// </summary>
        public async Task<bool> HealthAsync(CancellationToken ct = default)
        {
            try
            {
                ClearError();
                using var cts = LinkWithTimeout(ct, HealthTimeout);

                // The path starts with "/", so it replaces any path already on _base.
                var url = new Uri(_base, "/transfer/v1/health");
                using var resp = await _http.GetAsync(url, cts.Token).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    SetError($"Health retornou {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException ex)
            {
                SetError("Health timeout/cancelado", ex);
                return false;
            }
            catch (Exception ex)
            {
                SetError("Health falhou ao conectar", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null on an empty id, a non-2xx status, an empty body, a timeout or a JSON error,
        /// always with LastError set. The empty-id check happens before ClearError, so the old
        /// message is overwritten, not cleared.
        /// </summary>
        public async Task<OfferPublicDto?> GetOfferAsync(string offerId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(offerId))
            {
                SetError("OfferId vazio");
                return null;
            }

            try
            {
                ClearError();
                using var cts = LinkWithTimeout(ct, OfferTimeout);

                // The id is percent-escaped, so a value such as "a/b" stays one path segment:
                // "a%2Fb".
                var url = new Uri(_base, "/transfer/v1/offer/" + Uri.EscapeDataString(offerId));
                using var resp = await _http.GetAsync(url, cts.Token).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    SetError($"GetOffer retornou {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return null;
                }

                var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    SetError("GetOffer retornou body vazio");
                    return null;
                }

                // Malformed JSON throws and ends in the generic "GetOffer falhou" branch.
                return JsonSerializer.Deserialize<OfferPublicDto>(json, JsonOpts);
            }
            catch (OperationCanceledException ex)
            {
                SetError("GetOffer timeout/cancelado", ex);
                return null;
            }
            catch (Exception ex)
            {
                SetError("GetOffer falhou", ex);
                return null;
            }
        }

        /// <summary>
        /// Result of a successful approval. Auth is sent as the auth header on later requests.
        /// Key32 is the 32-byte key used to decrypt downloads and encrypt uploads. ExpiresAtUtcMs
        /// comes from the approve response and is checked before each transfer.
        /// </summary>
        public sealed record ApprovedSession(
            string OfferId,
            string DeviceId,
            string DeviceName,
            string Auth,
            byte[] Key32,
            long ExpiresAtUtcMs
        );

        /// <summary>
        /// Validates the token, fetches the offer, checks its expiry and the server key, posts the
        /// client public key with the token, and then derives the session key. The offer fetch and
        /// the approve POST each get their own timeout, 10 s and 12 s.
        /// </summary>
        public async Task<ApprovedSession?> ApproveAsync(string offerId, string token, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(offerId))
            {
                SetError("Approve: offerId vazio");
                return null;
            }

            // The user may type separators. Only the six digits are sent to the server.
            var token6 = NormalizeToken6(token);
            if (string.IsNullOrWhiteSpace(token6))
            {
                SetError("Approve: token inválido (esperado 6 dígitos, ex: 123-456)");
                return null;
            }

            try
            {
                ClearError();

                // 1) Offer (para pegar serverPubKeyB64 + deviceId/deviceName)
                var offer = await GetOfferAsync(offerId, ct).ConfigureAwait(false);
                // GetOfferAsync has already cleared and possibly set LastError. A generic message
                // is written only when it left none.
                if (offer == null)
                {
                    // GetOfferAsync já define LastError (se tiver)
                    if (string.IsNullOrWhiteSpace(LastError))
                        SetError("Approve: oferta não encontrada");
                    return null;
                }

                // Expiração (best-effort)
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Compares the offer's expiry against the local clock in Unix milliseconds, so
                // clock skew between the two devices moves the cut-off.
                if (offer.expiresAtUtcMs <= now)
                {
                    SetError("Approve: oferta expirada");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(offer.serverPubKeyB64))
                {
                    SetError("Approve: serverPubKeyB64 vazio");
                    return null;
                }

                // Server pub key = SPKI DER base64 (B)
                byte[] serverPubSpki = Convert.FromBase64String(offer.serverPubKeyB64.Trim());

                // 2) Cliente ECDH
                using var clientEcdh = CreateClientEcdhP256();

                // Client pub key SPKI DER base64 (A)
                var clientPubB64 = Convert.ToBase64String(clientEcdh.ExportSubjectPublicKeyInfo());

                // 3) Approve request
                var reqBody = new OfferApproveRequest
                {
                    token = token6,
                    clientPubKeyB64 = clientPubB64
                };

                // Offer id is escaped the same way as in GetOfferAsync, so both requests address
                // the same offer.
                var url = new Uri(_base, "/transfer/v1/offer/" + Uri.EscapeDataString(offerId) + "/approve");
                var json = JsonSerializer.Serialize(reqBody, JsonOpts);

                // The approve timeout starts only here, after the offer fetch and key generation
                // are done.
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var cts = LinkWithTimeout(ct, ApproveTimeout);
                using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);

                // A non-2xx status stops the method before any key is derived, so a wrong token
                // costs no ECDH work.
                if (!resp.IsSuccessStatusCode)
                {
                    SetError($"Approve retornou {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return null;
                }

                var bodyJson = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(bodyJson))
                {
                    SetError("Approve retornou body vazio");
                    return null;
                }

                var approveResp = JsonSerializer.Deserialize<OfferApproveResponse>(bodyJson, JsonOpts);
                if (approveResp == null)
                {
                    SetError("Approve: resposta inválida");
                    return null;
                }

                // A parsed body must say ok=true and carry a non-empty auth. Otherwise the session
                // is useless for later requests.
                if (!approveResp.ok)
                {
                    SetError("Approve: ok=false");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(approveResp.auth))
                {
                    SetError("Approve: auth vazio");
                    return null;
                }

                // 4) ECDH secret + HKDF (equivalente ao Android: HKDF-SHA256 -> 32 bytes)
                // Salt: "bralenor-transfer:" + offerId (UTF-8)
                // Info: "BralenorPlus/TransferKey/v1" (UTF-8)
                byte[] secret = DeriveRawEcdhSecret(clientEcdh, serverPubSpki);

                // Both sides must build these bytes identically. Changing the prefix, the info
                // string or the offerId text gives a different key and every decryption fails.
                // Example: offerId "abc" gives the 21-byte salt "bralenor-transfer:abc".
                var salt = Encoding.UTF8.GetBytes("bralenor-transfer:" + offerId);
                var info = Encoding.UTF8.GetBytes("BralenorPlus/TransferKey/v1");
                // HKDF-SHA256 over the raw X-coordinate secret, with the salt and info above,
                // yields the session key that both peers must reach independently.
                var key32 = HkdfSha256.DeriveKey32(secret, salt, info);

                // Guards the 32-byte length that the session record's name and the crypto calls
                // expect.
                if (key32.Length != 32)
                {
                    SetError($"Approve: key32 inesperada ({key32.Length} bytes)");
                    return null;
                }

                // A missing deviceId or deviceName becomes an empty string, so the record never
                // holds null for them.
                return new ApprovedSession(
                    OfferId: offerId,
                    DeviceId: offer.deviceId ?? "",
                    DeviceName: offer.deviceName ?? "",
                    Auth: approveResp.auth,
                    Key32: key32,
                    ExpiresAtUtcMs: approveResp.expiresAtUtcMs
                );
            }
            catch (OperationCanceledException ex)
            {
                SetError("Approve timeout/cancelado", ex);
                return null;
            }
            catch (Exception ex)
            {
                SetError("Approve falhou", ex);
                return null;
            }
        }

        /// <summary>
        /// Baixa o arquivo GCM-chunk-1, decifra para um arquivo temporário e o move para a pasta da categoria.
        /// Verifica tamanho e SHA, envia ACK.
        /// Retorna (ok, caminho final, sha calculado, bytes plaintext).
        /// </summary>
        public async Task<(bool ok, string? savedPath, string? sha256Hex, long writtenBytes)> DownloadDecryptAndAckAsync(
            ApprovedSession session,
            OfferFileDto file,
            CancellationToken ct = default)
        {
            // Null arguments throw. Every other problem comes back as a false tuple with LastError
            // set.
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (file == null) throw new ArgumentNullException(nameof(file));

            // Session expiry is checked once at the start. A download that begins before expiry is
            // not cut off later by this check.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (session.ExpiresAtUtcMs <= now)
            {
                SetError("Download: sessão expirada");
                return (false, null, null, 0);
            }

            var offerId = session.OfferId;
            // The id is trimmed, so " f1 " is requested as "f1". An id that is blank after
            // trimming is rejected before any request.
            var fileId = file.id?.Trim() ?? "";
            if (fileId.Length == 0)
            {
                SetError("Download: fileId vazio");
                return (false, null, null, 0);
            }

            try
            {
                ClearError();
                using var cts = LinkWithTimeout(ct, DownloadTimeout);

                var url = new Uri(_base, $"/transfer/v1/offer/{Uri.EscapeDataString(offerId)}/file/{Uri.EscapeDataString(fileId)}/download");
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The auth string from ApproveAsync is added without header validation, so the
                // server receives it exactly as issued.
                req.Headers.TryAddWithoutValidation("X-Bralenor-Auth", session.Auth);

                // ResponseHeadersRead returns once the headers arrive. The body is then streamed
                // straight into the decryptor instead of being buffered whole in memory.
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SetError($"Download retornou {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return (false, null, null, 0);
                }

                // A missing protocol header is accepted. Only a present value other than
                // "gcm-chunk-1", compared case-insensitively, is rejected.
                var proto = resp.Headers.TryGetValues("X-Bralenor-Proto", out var pv) ? pv.FirstOrDefault() : null;
                if (!string.IsNullOrWhiteSpace(proto) && !string.Equals(proto, "gcm-chunk-1", StringComparison.OrdinalIgnoreCase))
                {
                    SetError("Download: proto inválido (" + proto + ")");
                    return (false, null, null, 0);
                }

                // Name, category, size and hash headers take precedence over the matching fields
                // of the offer's file entry. The file entry fills in only when a header is absent
                // or blank.
                var headerName = resp.Headers.TryGetValues("X-Bralenor-Name", out var nv) ? nv.FirstOrDefault() : null;
                var headerCat = resp.Headers.TryGetValues("X-Bralenor-Category", out var cv) ? cv.FirstOrDefault() : null;
                long? sizeFromHdr = resp.Headers.TryGetValues("X-Bralenor-Size", out var szv) ? ParseLong(szv.FirstOrDefault()) : null;
                var shaFromHdr = resp.Headers.TryGetValues("X-Bralenor-Sha256", out var shv) ? shv.FirstOrDefault() : null;

                // With neither a header name nor a displayName, the file is saved under "arquivo".
                var displayName = string.IsNullOrWhiteSpace(headerName) ? file.displayName ?? "arquivo" : headerName!;
                var categoryRaw = !string.IsNullOrWhiteSpace(headerCat) ? headerCat! : file.category;
                var catFolder = TransferInbox.NormalizeCategoryFolder(categoryRaw);

                // The final path is computed before decryption, and the plaintext is written to a
                // separate temp path. A failed or rejected download therefore never leaves a
                // partial file at the final name.
                var finalPath = TransferInbox.ResolveFinalPath(catFolder, displayName);
                var tmpPath = TransferInbox.CreateIncomingTempPath(catFolder, displayName);

                await using var net = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                // Decryption writes the plaintext to the temp file and stops at MaxFileBytes. It
                // also reports the bytes written and their SHA-256 for the checks below.
                var dec = await TransferCrypto.DecryptStreamToFileAsync(
                    input: net,
                    outFilePath: tmpPath,
                    key32: session.Key32,
                    maxPlainBytes: TransferConstants.MaxFileBytes,
                    ct: cts.Token).ConfigureAwait(false);

                // A header size that does not parse becomes null and falls back to the file
                // entry's size. A size of zero or less means no size check.
                var expectedSize = sizeFromHdr ?? (file.sizeBytes > 0 ? file.sizeBytes : (long?)null);
                var expectedSha = (!string.IsNullOrWhiteSpace(shaFromHdr)) ? shaFromHdr : file.sha256Hex;

                // A size mismatch deletes the temp file but still returns the computed hash and
                // byte count, so the caller can report both.
                if (expectedSize.HasValue && expectedSize.Value > 0 && dec.WrittenBytes != expectedSize.Value)
                {
                    TryDelete(tmpPath);
                    SetError($"Download: size mismatch dec={dec.WrittenBytes} expected={expectedSize.Value}");
                    return (false, null, dec.Sha256Hex, dec.WrittenBytes);
                }

                // The hash is compared after trimming and without regard to case, so an uppercase
                // hex value from the server still matches the lowercase one computed here.
                if (!string.IsNullOrWhiteSpace(expectedSha) &&
                    !string.Equals(expectedSha.Trim(), dec.Sha256Hex, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tmpPath);
                    SetError("Download: sha mismatch dec=" + dec.Sha256Hex + " expected=" + expectedSha);
                    return (false, null, dec.Sha256Hex, dec.WrittenBytes);
                }

                // The move does not overwrite. If finalPath already exists, File.Move throws, and
                // the method returns through the "Download falhou" branch.
                File.Move(tmpPath, finalPath, overwrite: false);

                // ACK: confirma o recebimento ao servidor.
                await AckAsync(offerId, fileId, session.Auth, ct).ConfigureAwait(false);

                // The ack result is not checked. Because AckAsync resets LastError, a failed ack
                // can leave its message set while this call still returns ok=true.
                return (true, finalPath, dec.Sha256Hex, dec.WrittenBytes);
            }
            catch (OperationCanceledException ex)
            {
                SetError("Download timeout/cancelado", ex);
                return (false, null, null, 0);
            }
            catch (Exception ex)
            {
                SetError("Download falhou", ex);
                return (false, null, null, 0);
            }
        }

        /// <summary>
        /// The ack is given the caller's token, not the download's linked source, so it has its own
        /// 10-second limit. Only a 2xx status counts as success.
        /// </summary>
        public async Task<bool> AckAsync(string offerId, string fileId, string auth, CancellationToken ct = default)
        {
            try
            {
                ClearError();
                using var cts = LinkWithTimeout(ct, AckTimeout);

                var url = new Uri(_base, $"/transfer/v1/offer/{Uri.EscapeDataString(offerId)}/file/{Uri.EscapeDataString(fileId)}/ack");
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.TryAddWithoutValidation("X-Bralenor-Auth", auth);
                using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SetError($"Ack retornou {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException ex)
            {
                SetError("Ack timeout/cancelado", ex);
                return false;
            }
            catch (Exception ex)
            {
                SetError("Ack falhou", ex);
                return false;
            }
        }

        /// <summary>
        /// Upload Desktop→Android: cifra o arquivo on-the-fly (GCM-chunk-1 com a mesma key32 da sessão)
        /// e faz POST /transfer/v1/offer/{offerId}/inbox/upload.
        /// Retorna (ok, fileName na conta do Android, sha256 hex, bytes escritos).
        /// </summary>
        public async Task<(bool ok, string? remoteFileName, string? sha256Hex, long writtenBytes)> UploadEncryptToAndroidInboxAsync(
            ApprovedSession session,
            string filePath,
            CancellationToken ct = default)
        {
            // The checks run in this order: path, session expiry, existence, then size. Each
            // failure returns before any network traffic.
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrWhiteSpace(filePath))
            {
                SetError("Upload: caminho vazio");
                return (false, null, null, 0);
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (session.ExpiresAtUtcMs <= now)
            {
                SetError("Upload: sessão expirada");
                return (false, null, null, 0);
            }

            if (!File.Exists(filePath))
            {
                SetError("Upload: arquivo não existe");
                return (false, null, null, 0);
            }

            // Size and hash are taken before the encrypted stream is read. The file must not
            // change until the upload ends, or the sent bytes will not match the X-Bralenor-Size
            // and X-Bralenor-Sha256 headers.
            var fi = new FileInfo(filePath);
            // Empty files are refused, and so are files over MaxFileBytes. For example, a file one
            // byte over the limit fails with both sizes in LastError.
            if (fi.Length <= 0)
            {
                SetError("Upload: arquivo vazio");
                return (false, null, null, 0);
            }
            if (fi.Length > TransferConstants.MaxFileBytes)
            {
                SetError($"Upload: arquivo excede limite ({fi.Length} > {TransferConstants.MaxFileBytes})");
                return (false, null, null, 0);
            }

            try
            {
                ClearError();

                // The whole file is read once here to hash it. It is read again later while
                // encrypting, so a large upload reads the file twice.
                var shaHex = ComputeSha256Hex(filePath);
                var displayName = fi.Name;
                // The category is guessed from the extension only, not from the file's content.
                var categoryEnum = ClassifyCategoryEnum(displayName);

                var url = new Uri(_base, "/transfer/v1/offer/" + Uri.EscapeDataString(session.OfferId) + "/inbox/upload");

                // Timeout starts after hashing, so time spent hashing a large file does not count
                // against the 20-minute upload limit.
                using var cts = LinkWithTimeout(ct, UploadTimeout);

                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                // These headers carry the plaintext name, size and hash, which the receiver checks
                // against what it decrypts.
                req.Headers.TryAddWithoutValidation("X-Bralenor-Auth", session.Auth);
                req.Headers.TryAddWithoutValidation("X-Bralenor-Proto", "gcm-chunk-1");
                req.Headers.TryAddWithoutValidation("X-Bralenor-Name", displayName);
                req.Headers.TryAddWithoutValidation("X-Bralenor-Category", categoryEnum);
                req.Headers.TryAddWithoutValidation("X-Bralenor-Size", fi.Length.ToString());
                req.Headers.TryAddWithoutValidation("X-Bralenor-Sha256", shaHex);

                // The content gets the linked token, so a timeout or cancellation also stops the
                // encryption loop while it writes the body.
                req.Content = new EncryptingFileContent(filePath, session.Key32, cts.Token);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                // Waits only for the response headers. The request body has already been fully
                // streamed by then.
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // On an error status, up to 300 characters of the response body are added to
                    // LastError to help diagnose it.
                    var body = await SafeReadBodyAsync(resp, cts.Token).ConfigureAwait(false);
                    SetError($"Upload retornou {(int)resp.StatusCode} {resp.ReasonPhrase} {body}");
                    return (false, null, shaHex, fi.Length);
                }

                // A JSON body that fails to parse throws and is reported as "Upload falhou", even
                // though the status was 2xx.
                var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var dto = JsonSerializer.Deserialize<InboxUploadResponseDto>(json, JsonOpts);
                    if (dto != null && dto.ok)
                    {
                        // With ok=true, the server's name, hash and byte count win. Any blank or
                        // non-positive value falls back to the local one.
                        var remote = !string.IsNullOrWhiteSpace(dto.fileName) ? dto.fileName : displayName;
                        var sha = !string.IsNullOrWhiteSpace(dto.sha256) ? dto.sha256 : shaHex;
                        var bytes = dto.bytes > 0 ? dto.bytes : fi.Length;
                        return (true, remote, sha, bytes);
                    }
                    // A body with ok=false is a refusal, with or without error text.
                    if (dto != null && !dto.ok)
                    {
                        SetError("Upload recusado: " + (string.IsNullOrWhiteSpace(dto.error) ? "sem motivo informado" : dto.error));
                        return (false, null, shaHex, fi.Length);
                    }
                }

                // Body omitido/vazio mas HTTP 200: assume sucesso com o que enviamos.
                return (true, displayName, shaHex, fi.Length);
            }
            catch (OperationCanceledException ex)
            {
                // Any failure inside the try, including cancellation, returns null hash and zero
                // bytes, unlike the status-error paths, which return the local hash and size.
                SetError("Upload timeout/cancelado", ex);
                return (false, null, null, 0);
            }
            catch (Exception ex)
            {
                SetError("Upload falhou", ex);
                return (false, null, null, 0);
            }
        }

        /// <summary>
        /// Matches the inbox upload response. Case-insensitive options bind camelCase JSON to these
        /// lowercase names.
        /// </summary>
        private sealed class InboxUploadResponseDto
        {
            public bool ok { get; set; }
            public string? fileName { get; set; }
            public string? category { get; set; }
            public string? sha256 { get; set; }
            public long bytes { get; set; }
            public string? error { get; set; }
        }

        /// <summary>
        /// Returns the body or an empty string, and never throws. A 500-character body becomes its
        /// first 300 characters followed by "...".
        /// </summary>
        private static async Task<string> SafeReadBodyAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            try
            {
                var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(s)) return "";
                return s.Length > 300 ? s.Substring(0, 300) + "..." : s;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Conteúdo HTTP que cifra on-demand enquanto envia, via TransferCrypto.EncryptStreamAsync,
        /// em chunks de 256 KB. Suporta arquivos grandes sem alocar tudo em memória.
        /// </summary>
        private sealed class EncryptingFileContent : HttpContent
        {
            private readonly string _filePath;
            private readonly byte[] _key32;
            private readonly CancellationToken _ct;

            public EncryptingFileContent(string filePath, byte[] key32, CancellationToken ct)
            {
                _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
                _key32 = key32 ?? throw new ArgumentNullException(nameof(key32));
                _ct = ct;
            }

            /// <summary>
            /// Returning false marks the length as unknown, so HttpClient sends the body with
            /// chunked transfer encoding instead of a Content-Length.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = -1; // chunked/unknown
                return false;
            }

            /// <summary>
            /// Opens the file each time the body is serialized. FileShare.Read lets other readers
            /// keep the file open during the upload.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                await using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                await TransferCrypto.EncryptStreamAsync(fs, stream, _key32, chunkSize: TransferConstants.ChunkSize, _ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the same form used in the size and hash headers
        /// and in the download checks.
        /// </summary>
        private static string ComputeSha256Hex(string filePath)
        {
            using var sha = SHA256.Create();
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = sha.ComputeHash(fs);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Maps a file extension to one of the category names sent in the category header.
        /// "Foto.JPG" gives "IMAGES", "a.tar.gz" gives "OTHER" because only "gz" is checked, and
        /// "README" gives "OTHER".
        /// </summary>
        private static string ClassifyCategoryEnum(string fileName)
        {
            var ext = System.IO.Path.GetExtension(fileName)?.TrimStart('.').ToLowerInvariant() ?? "";
            if (ext.Length == 0) return "OTHER";

            if (new[] { "png", "jpg", "jpeg", "webp", "gif", "bmp", "heic", "heif" }.Contains(ext)) return "IMAGES";
            if (new[] { "mp3", "m4a", "aac", "wav", "ogg", "flac", "opus" }.Contains(ext)) return "AUDIO";
            if (new[] { "mp4", "mkv", "webm", "mov", "avi", "3gp" }.Contains(ext)) return "VIDEO";
            if (new[] { "pdf", "txt", "rtf", "csv", "md", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp" }.Contains(ext))
                return "DOCUMENTS";
            return "OTHER";
        }

        /// <summary>
        /// Null, blank or non-numeric text gives null, so a bad size header is treated as missing.
        /// </summary>
        private static long? ParseLong(string? s)
        {
            return long.TryParse(s, out var v) ? v : null;
        }

        /// <summary>
        /// Best effort only: a locked or vanished file is left in place, and no error is reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// On Windows, a CNG key is tried first because DeriveRawEcdhSecret can pull the raw secret
        /// from a CNG object without exporting the private key. If CNG creation fails, the
        /// platform's default P-256 implementation is used.
        /// </summary>
        private static ECDiffieHellman CreateClientEcdhP256()
        {
            // Preferimos CNG no Windows para ExportSubjectPublicKeyInfo determinístico (SPKI).
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var key = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256);
                    return new ECDiffieHellmanCng(key);
                }
                catch
                {
                    // fallback abaixo
                }
            }

            return ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        }

        /// <summary>
        /// The raw secret must be exactly 32 bytes for HKDF to match the other side. A 31-byte
        /// value gets one leading zero byte, and a 33-byte value keeps its last 32 bytes.
        /// </summary>
        private static byte[] NormalizeP256Secret32(byte[] raw)
        {
            if (raw.Length == 32)
                return raw;
            if (raw.Length < 32)
            {
                var padded = new byte[32];
                Buffer.BlockCopy(raw, 0, padded, 32 - raw.Length, raw.Length);
                return padded;
            }

            return raw[^32..];
        }

        /// <summary>
        /// Android usa keyAgreement.generateSecret() == coordenada X do ponto (32 bytes em P-256).
        /// Tenta DeriveRawSecretAgreement via reflexão e, se não houver, obtém o segredo bruto via CNG (RAW_SECRET).
        /// </summary>
        private static byte[] DeriveRawEcdhSecret(ECDiffieHellman client, byte[] serverPubSpki)
        {
            // Every path below uses CNG types, so the method throws on other systems. ApproveAsync
            // then catches that as "Approve falhou".
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Este build de Windows Desktop pressupõe Windows.");

            // Importing the server's SPKI into a throwaway CNG object is only a way to get an
            // ECDiffieHellmanPublicKey for the derive calls.
            using var serverEcdh = new ECDiffieHellmanCng();
            serverEcdh.ImportSubjectPublicKeyInfo(serverPubSpki, out _);
            var otherPublic = serverEcdh.PublicKey;

            try
            {
                // Looks up a public DeriveRawSecretAgreement(ECDiffieHellmanPublicKey) returning
                // byte[] on the runtime type. If the method is missing or the call throws, the CNG
                // paths below are used.
                var clientType = client.GetType();
                var rawMethod = clientType.GetMethod(
                    "DeriveRawSecretAgreement",
                    new[] { typeof(ECDiffieHellmanPublicKey) });
                if (rawMethod != null && rawMethod.ReturnType == typeof(byte[]))
                {
                    var invoked = (byte[])rawMethod.Invoke(client, new object[] { otherPublic })!;
                    return NormalizeP256Secret32(invoked);
                }
            }
            catch
            {
            }

            // A CNG client derives a secret handle, and CngRawSecret turns that handle into the
            // raw X coordinate.
            if (client is ECDiffieHellmanCng cngClient)
            {
                using var handle = cngClient.DeriveSecretAgreementHandle(otherPublic);
                return NormalizeP256Secret32(CngRawSecret.Derive(handle));
            }

            // Any other implementation has its private key exported into a temporary CNG object.
            // This needs an exportable key and makes a second copy of it.
            var p = client.ExportParameters(true);
            using var copy = new ECDiffieHellmanCng();
            copy.ImportParameters(p);
            using var cngHandle = copy.DeriveSecretAgreementHandle(otherPublic);
            return NormalizeP256Secret32(CngRawSecret.Derive(cngHandle));
        }

        /// <summary>
        /// Segredo ECDH bruto = X da curva (NCryptDeriveKey com RAW_SECRET). Evita SHA-256 do SecretAgreement.
        /// RAW_SECRET devolve o X em little-endian; é invertido para o big-endian que o Android usa.
        /// </summary>
        private static class CngRawSecret
        {
            /// <summary>
            /// Name of the key derivation function that makes NCryptDeriveKey return the shared
            /// secret unhashed.
            /// </summary>
            private const string KdfRawSecret = "RAW_SECRET";
            private const uint STATUS_SUCCESS = 0;
            /// <summary>
            /// NTSTATUS for buffer too small. The size query with no output buffer may return it,
            /// and it counts as a successful size probe.
            /// </summary>
            private const uint STATUS_BUFFER_TOO_SMALL = 0xC0000023;

            [System.Runtime.InteropServices.DllImport(
                "ncrypt.dll",
                EntryPoint = "NCryptDeriveKey",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode,
                SetLastError = false)]
            private static extern int NCryptDeriveKey(
                SafeNCryptSecretHandle hSharedSecret,
                string pszKDF,
                IntPtr pParameterList,
                IntPtr pbDerivedKey,
                int cbDerivedKey,
                out int pcbResult,
                int dwFlags);

            /// <summary>
            /// Calls NCryptDeriveKey twice. The first call has no buffer and only learns the size.
            /// The second call fills a pinned array of that size, which is then reversed and
            /// returned.
            /// </summary>
            public static byte[] Derive(SafeNCryptSecretHandle secret)
            {
                if (secret == null || secret.IsInvalid)
                    throw new CryptographicException("Secret handle inválido.");

                int needed;
                // The native int result is reinterpreted as uint, so NTSTATUS codes such as
                // 0xC0000023 compare as written instead of as negative numbers.
                uint rc = (uint)NCryptDeriveKey(secret, KdfRawSecret, IntPtr.Zero, IntPtr.Zero, 0, out needed, 0);
                if (rc != STATUS_SUCCESS && rc != STATUS_BUFFER_TOO_SMALL)
                    throw new CryptographicException($"NCryptDeriveKey(size) falhou. NTSTATUS=0x{rc:X8}");

                // Sizes of zero or less, or over 1024, are rejected before any allocation. A P-256
                // secret is normally 32 bytes.
                if (needed <= 0 || needed > 1024)
                    throw new CryptographicException($"Tamanho RAW_SECRET inválido: {needed}");

                var buffer = new byte[needed];
                // Pinning stops the garbage collector from moving the array while native code
                // writes to its address. The finally block always frees the pin.
                var pin = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    rc = (uint)NCryptDeriveKey(secret, KdfRawSecret, IntPtr.Zero, pin.AddrOfPinnedObject(), buffer.Length, out var written, 0);
                    if (rc != STATUS_SUCCESS)
                        throw new CryptographicException($"NCryptDeriveKey(data) falhou. NTSTATUS=0x{rc:X8}");

                    // Trims the array when the native call reports fewer bytes than the size query
                    // predicted.
                    if (written > 0 && written != buffer.Length)
                        Array.Resize(ref buffer, written);

                    Array.Reverse(buffer);
                    return buffer;
                }
                finally
                {
                    if (pin.IsAllocated)
                        pin.Free();
                }
            }
        }
    }
}
