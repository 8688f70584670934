/*
 * Mirrors an Android device with scrcpy over adb, talks to an agent app on the device, and moves
 * files over Wi‑Fi in both directions. Connect forwards a dynamic local port to the agent, using a
 * fresh token and session id. After that, one 1‑second timer polls agent state and a 2‑second
 * timer polls telemetry. Start launches scrcpy and adds a 1‑second watchdog; Stop, an agent stop
 * request or an unexpected scrcpy exit tear the session down. Transfers use UDP discovery
 * listeners started at the end of initialization, and their latest offer is reused or awaited when
 * the user picks a direction. Handlers share many fields, so busy and programmatic-change flags
 * keep them from re-entering or triggering each other.
 */
using FenviVo.Transfer;
using FenviVo.Transfer.Wifi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenviVo;

public partial class MainWindow : Window
{
    // ==========================
    // Transferência Wi‑Fi (desktop como client)
    // ==========================

    private bool _transferBusy;
    /// <summary>
    /// Remember the base URI and offer id from the latest discovery message or the latest workflow.
    /// Both discovery handlers and both workflows overwrite these, but none of them reads the
    /// values back.
    /// </summary>
    private string? _lastTransferBaseUri;
    private string? _lastTransferOfferId;
    /// <summary>
    /// Set for the whole of the send workflow. Together with _transferBusy, it disables the
    /// transfer hub button and makes a second hub click return early, so only one transfer
    /// direction runs at a time.
    /// </summary>
    private bool _sendToAndroidBusy;

    // Porta padrão do servidor Wi‑Fi do Nublóid Plus (Android) — usada no assist manual (pareamento por QR)
    private const int TransferWifiDefaultPort = TransferWifiConstants.DefaultLanPort;

    // Porta "well-known" do discovery (broadcast) no MESMO Wi‑Fi — mantida como default para compat
    private const int TransferWifiDiscoveryPort = TransferWifiConstants.DefaultUdpPort;
    //Backward-compat: Android dev (1.2.3-dev) may still send discovery on 27194
    private const int TransferWifiDiscoveryPortLegacy = TransferWifiConstants.LegacyUdpPort;

    /// <summary>
    /// The direction picked in the transfer hub dialog. None covers Cancel, closing the window and
    /// any other way out of the dialog.
    /// </summary>
    private enum TransferHubChoice
    {
        None,
        ReceiveAndroidToWindows,
        SendWindowsToAndroid
    }

    /// <summary>
    /// Entry point for both transfer directions. It refuses to run while a stop is in progress or
    /// while either transfer workflow is busy. Each workflow sets its own busy flag, so this check
    /// only stops a second click from starting anything.
    /// </summary>
    private async void TransferHubBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_shutdownInProgress) return;
        if (_transferBusy || _sendToAndroidBusy) return;

        var choice = ShowTransferHubDialog();
        if (choice == TransferHubChoice.None)
            return;

        // Any exception from either workflow ends up here and is shown to the user. This includes
        // a TaskCanceledException that the receive path does not catch itself. Each workflow's own
        // finally block has already cleared its busy flag by the time the exception arrives.
        try
        {
            if (choice == TransferHubChoice.ReceiveAndroidToWindows)
            {
                await ReceiveTransferWorkflowAsync();
                return;
            }

            if (choice == TransferHubChoice.SendWindowsToAndroid)
            {
                await SendToAndroidWorkflowAsync();
                return;
            }
        }
        catch (Exception ex)
        {
            AppendLog("Transfer(Hub) erro: " + ex.Message);
            SetTransferStatus("Status: erro");
            MessageBox.Show(ex.Message, "Nublóid Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a modal dialog in code and returns the chosen direction. Each choice button records
    /// its result before closing the window. Cancel (IsCancel) and the title-bar close leave the
    /// result at None.
    /// </summary>
    private TransferHubChoice ShowTransferHubDialog()
    {
        // Theme brushes are looked up by key and fall back to system brushes, so the dialog still
        // renders when the theme resources are not loaded.
        var windowBg = TryFindResource("BralenorSurfaceBrush") as Brush ?? SystemColors.WindowBrush;
        var fg = TryFindResource("BralenorTextBrush") as Brush
                 ?? TryFindResource("BralenorSubtextBrush") as Brush
                 ?? SystemColors.WindowTextBrush;

        var hd = new TextBlock
        {
            Text = "Transferência (Wi-Fi)",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var hint = new TextBlock
        {
            Text = "Escolha a direção da transferência:",
            FontSize = 13,
            Foreground = fg,
            Opacity = 0.85,
            Margin = new Thickness(0, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap
        };

        var btnReceive = new Button
        {
            Content = "Receber do Android → Windows",
            MinWidth = 380,
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        btnReceive.Style = TryFindResource("BralenorButtonPrimary") as Style ?? btnReceive.Style;

        var btnSend = new Button
        {
            Content = "Enviar do Windows → Android",
            MinWidth = 380,
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        btnSend.Style = TryFindResource("BralenorButtonSuccess") as Style ?? btnSend.Style;

        var btnCancel = new Button
        {
            Content = "Cancelar",
            MinWidth = 140,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnCancel.Style = TryFindResource("BralenorButtonTonal") as Style ?? btnCancel.Style;

        var panel = new StackPanel();
        panel.Children.Add(hd);
        panel.Children.Add(hint);
        panel.Children.Add(btnReceive);
        panel.Children.Add(btnSend);
        panel.Children.Add(new Border { Height = 4 });
        panel.Children.Add(btnCancel);

        var border = new Border
        {
            Background = windowBg,
            Padding = new Thickness(16),
            Child = panel
        };

        var win = new Window
        {
            Title = "Transferência",
            Content = border,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Background = windowBg,
            Foreground = fg,
            Topmost = true
        };

        // Captured by the click lambdas below. ShowDialog blocks until the window closes, so the
        // value read after it is whatever the last clicked button stored.
        TransferHubChoice result = TransferHubChoice.None;

        btnReceive.Click += (_, _) =>
        {
            result = TransferHubChoice.ReceiveAndroidToWindows;
            win.DialogResult = true;
            win.Close();
        };

        btnSend.Click += (_, _) =>
        {
            result = TransferHubChoice.SendWindowsToAndroid;
            win.DialogResult = true;
            win.Close();
        };

        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Guards only _discoveryAwaitTcs. The discovery callbacks, the waiting workflow and the Closed
    /// handler all swap or complete that field.
    /// </summary>
    private readonly object _discoveryAwaitLock = new();

    /// <summary>
    /// The discovery listener on the main port. It is recreated on every StartTransferDiscovery
    /// call, and it is disposed in the Closed handler.
    /// </summary>
    private TransferWifiDiscoveryListener? _transferDiscovery;

    // Listener extra para cobrir Android dev (1.2.3-dev) que manda discovery em 27194
    private TransferWifiDiscoveryListener? _transferDiscoveryLegacy;

    /// <summary>
    /// The newest discovery message from either port. Whichever listener fired last wins. A
    /// workflow reuses this offer when it is fresh and otherwise waits for a new one.
    /// </summary>
    private TransferWifiDiscoveryMessage? _latestDiscoveredOffer;

    // UI update timer (1s) - apenas status
    private DispatcherTimer? _transferDiscoveryUiTimer;

    // Completion awaiter: fire when next presence arrives (no UI polling)
    private TaskCompletionSource<TransferWifiDiscoveryMessage>? _discoveryAwaitTcs;

    // Fresh offer thresholds (usuário não informa offerId/porta)
    private static readonly TimeSpan DiscoveryFreshMaxAge = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Offer freshness versus waiting. An offer last seen at most 20 s ago is used at once;
    /// otherwise the click waits up to 7 s for the next announcement. Example: an offer seen 25 s
    /// ago is stale, so the workflow waits.
    /// </summary>
    private static readonly TimeSpan DiscoveryWaitOnClick = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Starts the main UDP discovery listener and then a second, best-effort listener on the legacy
    /// port. Both feed the same shared fields and the same awaiter. A failure on the legacy port is
    /// only logged. A failure on the main port skips the UI timer and marks discovery as
    /// unavailable.
    /// </summary>
    private void StartTransferDiscovery()
    {
        try
        {
            // Dispose any previous listener before creating the new one, so that a second call
            // does not leave the old socket bound to the same port.
            _transferDiscovery?.Dispose();
            _transferDiscovery = new TransferWifiDiscoveryListener(TransferWifiDiscoveryPort);
            _transferDiscovery.MessageReceived += msg =>
            {
                // The update is marshalled onto the UI thread with BeginInvoke. The shared offer
                // fields, the log and the status text are therefore changed only on the dispatcher
                // thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _latestDiscoveredOffer = msg;
                    _lastTransferBaseUri = msg.BaseUri.ToString();
                    _lastTransferOfferId = msg.OfferId.ToString("D");
                    AppendLog($"Transfer(Wi-Fi): discovery RX host={msg.Host} port={msg.Port} offerId={msg.OfferId:D}");
                    SetTransferStatus($"Status: oferta encontrada {msg.Host}:{msg.Port} | offer {msg.OfferShort} | use Transferência");
                    // Wakes a workflow that is waiting in AcquireOfferFromDiscoveryAsync. If
                    // nothing is waiting, the call does nothing.
                    CompleteDiscoveryAwaiter(msg);
                }));
            };
            _transferDiscovery.Start();

            // 2) Listener LEGACY (1.2.3-dev) - APENAS para fallback/compat
            try
            {
                // Same handling as the main listener, so an offer that arrives on the legacy port
                // is just as usable to a waiting workflow.
                _transferDiscoveryLegacy?.Dispose();
                _transferDiscoveryLegacy = new TransferWifiDiscoveryListener(TransferWifiDiscoveryPortLegacy);

                _transferDiscoveryLegacy.MessageReceived += msg =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // mesma lógica do principal: sempre atualizar oferta/aviso (fresh discovery deve prevalecer)
                        _latestDiscoveredOffer = msg;
                        _lastTransferBaseUri = msg.BaseUri.ToString();
                        _lastTransferOfferId = msg.OfferId.ToString("D");

                        AppendLog($"Transfer(Wi-Fi): discovery(legacy) RX host={msg.Host} port={msg.Port} offerId={msg.OfferId:D}");
                        SetTransferStatus($"Status: oferta encontrada {msg.Host}:{msg.Port} | offer {msg.OfferShort} | use Transferência");
                        CompleteDiscoveryAwaiter(msg);
                    }));
                };

                _transferDiscoveryLegacy.Start();
                AppendLog($"Transfer(Wi-Fi): discovery UDP legacy escutando em 0.0.0.0:{TransferWifiDiscoveryPortLegacy}");
            }
            catch (Exception ex)
            {
                AppendLog("Transfer(Wi-Fi): falha ao iniciar discovery legacy: " + ex.Message);
                // legacy é best-effort; não derruba o fluxo principal
                _transferDiscoveryLegacy = null;
            }

            // Discovery é apenas status; a aquisição é síncrona no momento do clique.
            _transferDiscoveryUiTimer?.Stop();
            // Status-only timer. It never changes the offer fields. Once a second it checks
            // whether the last offer is older than 15 s and, if so, changes the status text back
            // to waiting.
            _transferDiscoveryUiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _transferDiscoveryUiTimer.Tick += (_, _) =>
            {
                if (_latestDiscoveredOffer == null)
                    return;
                // This uses a 15 s threshold, which is shorter than the 20 s freshness window. The
                // status can therefore say "waiting" while a click would still reuse the offer;
                // for example, at 17 s of age.
                if ((DateTime.UtcNow - _latestDiscoveredOffer.LastSeenUtc) > TimeSpan.FromSeconds(15))
                    SetTransferStatus("Status: aguardando nova oferta (discovery UDP ativo)");
            };
            _transferDiscoveryUiTimer.Start();

            SetTransferStatus("Status: aguardando oferta (discovery UDP ativo)");
            AppendLog($"Transfer(Wi-Fi): discovery UDP escutando em 0.0.0.0:{TransferWifiDiscoveryPort}");
        }
        catch (Exception ex)
        {
            AppendLog("Transfer(Wi-Fi): falha ao iniciar discovery UDP: " + ex.Message);
            SetTransferStatus("Status: discovery indisponível");
        }
    }

    /// <summary>
    /// The offer is fresh when it is at most maxAge old, measured from LastSeenUtc to now in UTC.
    /// Example: an offer 20 s old with a 20 s limit counts as fresh; at 21 s it does not.
    /// </summary>
    private static bool IsFreshOffer(TransferWifiDiscoveryMessage msg, TimeSpan maxAge) =>
        (DateTime.UtcNow - msg.LastSeenUtc) <= maxAge;

    /// <summary>
    /// The awaiter is read under the lock, but completed outside it. TrySetResult only succeeds
    /// once, so a second announcement, or one that arrives after a timeout, is ignored.
    /// </summary>
    private void CompleteDiscoveryAwaiter(TransferWifiDiscoveryMessage msg)
    {
        TaskCompletionSource<TransferWifiDiscoveryMessage>? tcs = null;
        lock (_discoveryAwaitLock)
        {
            tcs = _discoveryAwaitTcs;
        }

        tcs?.TrySetResult(msg);
    }

    // No clique: pega oferta recente (<= 20s). Se não tiver, espera próximo anúncio por até 7s (completion awaiter).
    private async Task<TransferWifiDiscoveryMessage?> AcquireOfferFromDiscoveryAsync(string actionLabel)
    {
        // Steps: reuse a fresh cached offer if there is one. Otherwise publish a new awaiter,
        // replacing and cancelling any earlier one, and race it against a 7 s delay. The result is
        // null on timeout. If this wait is replaced or the window closes, awaiting the cancelled
        // task throws TaskCanceledException to the caller.
        var latest = _latestDiscoveredOffer;
        if (latest != null && IsFreshOffer(latest, DiscoveryFreshMaxAge))
            return latest;

        SetTransferStatus($"Status: {actionLabel} — aguardando discovery (UDP) …");
        AppendLog($"Transfer(Wi-Fi): aguardando offer via UDP por até {DiscoveryWaitOnClick.TotalSeconds:0}s…");

        // RunContinuationsAsynchronously keeps the awaiting workflow from resuming inline inside
        // TrySetResult. That call happens in the discovery callback while the lock is not held.
        var tcs = new TaskCompletionSource<TransferWifiDiscoveryMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_discoveryAwaitLock)
        {
            // Only one awaiter exists at a time. An earlier, still pending wait is cancelled
            // rather than left waiting for an offer that would go to the newer caller.
            _discoveryAwaitTcs?.TrySetCanceled();
            _discoveryAwaitTcs = tcs;
        }

        try
        {
            // ConfigureAwait(true) brings the method back onto the UI thread, because the callers
            // touch controls right after this returns.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(DiscoveryWaitOnClick)).ConfigureAwait(true);
            if (winner == tcs.Task)
                return await tcs.Task.ConfigureAwait(true);
            return null;
        }
        finally
        {
            // Clear the field only if it still holds this awaiter. A newer call may already have
            // installed its own awaiter, and that one must stay.
            lock (_discoveryAwaitLock)
            {
                // só limpa se ainda é o mesmo awaiter
                if (_discoveryAwaitTcs == tcs)
                    _discoveryAwaitTcs = null;
            }
        }
    }
    
    /// <summary>
    /// Modal checklist, shown when no offer arrived within the wait. The scenario text says which
    /// direction failed.
    /// </summary>
    private void ShowDiscoveryTroubleshooting(string scenario)
    {
        MessageBox.Show(
            "Não foi detectada nenhuma oferta via discovery UDP.\n\n" +
            $"Cenário: {scenario}\n\n" +
            "Checklist rápido:\n" +
            "1) Android e PC na MESMA rede Wi-Fi (mesmo roteador/sub-rede)\n" +
            "2) No Android:\n" +
            "   - Para ENVIAR Android→Windows: Compartilhar → Bralenor\n" +
            "   - Para RECEBER Windows→Android: toque \"Receber do Windows\" e deixe o token aberto\n" +
            "3) Firewall do Windows pode bloquear UDP inbound:\n" +
            "   - liberar o app no Windows Defender Firewall\n" +
            "   - ou liberar UDP 27195 e TCP 27194\n" +
            "4) Alguns roteadores têm 'AP isolation' (bloqueia broadcast)\n\n" +
            "Depois disso, tente novamente.",
            "Nublóid Desktop",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opens the receive inbox in the shell. The folder is created first, so the shell never gets a
    /// path that does not exist.
    /// </summary>
    private void OpenInboxBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var p = TransferInbox.RootPath;
            Directory.CreateDirectory(p);

            // With UseShellExecute and a directory path, the shell opens the folder in its default
            // file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = p,
                UseShellExecute = true
            });

            AppendLog("Inbox aberto: " + p);
        }
        catch (Exception ex)
        {
            AppendLog("ERRO ao abrir Inbox: " + ex.Message);
        }
    }

    /// <summary>
    /// Receive flow from Android to Windows: discovery offer, then the 6-digit token, a health
    /// check, approval (which yields a session), the file list, and then one download-decrypt-ack
    /// per file into the inbox. Each failure before the loop shows a message and returns. In every
    /// case the finally block clears _transferBusy.
    /// </summary>
    private async Task ReceiveTransferWorkflowAsync()
    {
        if (_shutdownInProgress) return;
        if (_transferBusy) return;
        _transferBusy = true;
        UpdateUiState();

        try
        {
            SetTransferStatus("Status: receber — preparando…");

            // Descoberta automática (offerId + porta vêm juntos no discovery)
            var disc = await AcquireOfferFromDiscoveryAsync("receber").ConfigureAwait(true);
            if (disc == null)
            {
                SetTransferStatus("Status: receber — sem discovery");
                ShowDiscoveryTroubleshooting("Receber Android → Windows");
                return;
            }

            // The acquired offer is checked for freshness again, with the same 20 s limit, before
            // it is used.
            if (!IsFreshOffer(disc, DiscoveryFreshMaxAge))
            {
                SetTransferStatus("Status: receber — oferta antiga, tente novamente");
                MessageBox.Show("Oferta descoberta está antiga. Gere uma nova oferta no Android e tente novamente.", "Nublóid Desktop", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var baseUri = disc.BaseUri;
            var offerId = disc.OfferId.ToString("D");

            AppendLog($"Transfer(Wi-Fi): usando discovery => base={baseUri} offerId={offerId}");

            SetTransferStatus("Status: oferta detectada — digite o token…");
            // The token comes back as exactly six digits, without the hyphen, or as null when the
            // user cancels.
            var token = AskToken6("Receber (Wi-Fi)", "Digite o token de 6 dígitos mostrado no Android:");
            if (string.IsNullOrWhiteSpace(token))
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            // guarda para “Abrir Inbox” e debug
            _lastTransferBaseUri = baseUri.ToString();
            _lastTransferOfferId = offerId;

            // A new client is made for each run, bound to the offer's base URI. LastError on this
            // client supplies the detail text for every failure message below.
            var client = new TransferWifiClient(baseUri);

            SetTransferStatus("Status: health…");
            if (!await client.HealthAsync().ConfigureAwait(true))
            {
                var detail = client.LastError ?? "(sem detalhes)";
                MessageBox.Show(
                    "Não consegui acessar o servidor Wi-Fi no Android.\n\n" + detail,
                    "Nublóid Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetTransferStatus("Status: health falhou");
                return;
            }

            SetTransferStatus("Status: aprovando…");
            // Approval exchanges the offer id and token for a session object, which each download
            // needs. Null means the token or the offer was rejected.
            var session = await client.ApproveAsync(offerId, token);
            if (session == null)
            {
                var detail = client.LastError ?? "(sem detalhes)";
                MessageBox.Show(
                    "Token inválido/expirado ou oferta não encontrada.\n\n" + detail,
                    "Nublóid Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetTransferStatus("Status: approve falhou");
                return;
            }

            SetTransferStatus("Status: listando arquivos…");
            var offer = await client.GetOfferAsync(offerId);
            // A missing offer or a null file list is treated as an empty array, so both end in the
            // "no files" message.
            var files = offer?.files?.ToArray() ?? Array.Empty<OfferFileDto>();
            if (files.Length == 0)
            {
                MessageBox.Show("A oferta não possui arquivos.", "Nublóid Desktop", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                SetTransferStatus("Status: sem arquivos");
                return;
            }

            // Destino: Inbox padrão
            Directory.CreateDirectory(TransferInbox.RootPath);

            int ok = 0, fail = 0;
            long totalBytes = 0;

            // Files are downloaded one after another. A failed file is counted and logged, and the
            // loop moves on, so one bad file does not stop the rest.
            foreach (var f in files)
            {
                var name = f.displayName ?? f.id ?? "arquivo";
                SetTransferStatus("Status: baixando " + name + "…");

                var (success, outPath, _, plainLen) = await client.DownloadDecryptAndAckAsync(session, f);
                if (success)
                {
                    ok++;
                    totalBytes += plainLen;
                    AppendLog($"Transfer(Wi-Fi): OK -> {outPath} ({plainLen} bytes)");
                }
                else
                {
                    fail++;
                    AppendLog($"Transfer(Wi-Fi): FAIL id={f.id} bytes={plainLen} err={client.LastError}");
                }
            }

            SetTransferStatus($"Status: concluído (ok={ok}, fail={fail})");
            MessageBox.Show(
                $"Transferência concluída.\n\nOK: {ok}\nFalhas: {fail}\nBytes: {totalBytes}\n\nInbox:\n{TransferInbox.RootPath}",
                "Nublóid Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            // Always runs, including on exceptions and early returns, so the hub button is enabled
            // again.
            _transferBusy = false;
            UpdateUiState();
        }
    }

    // =========================
    // Enviar do Windows → Android (Windows como server; Android como client)
    // =========================

    private const string AndroidInboxUploadPath = "/v1/transfer/inbox/upload";
    
    /// <summary>
    /// Posts one file as multipart form data to the agent over the loopback port that the adb
    /// forward opened. It reuses the session's bearer token and session id header, so it only works
    /// while ConnectAgentAsync's forward is active. It returns success, HTTP status, reason phrase,
    /// and the body on failure only.
    /// </summary>
    private async Task<(bool ok, int httpStatus, string? reason, string? body)> UploadFileToAndroidInboxAsync(string filePath)
    {
        // The path is joined onto the loopback base with Uri(Uri, string). Because the path starts
        // with "/", it replaces any path on the base.
        var uri = new Uri(new Uri($"http://127.0.0.1:{_agentLocalPort}"), AndroidInboxUploadPath);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);

        // Reutiliza o mesmo token/sessionId do ADB forward
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);
        req.Headers.Add("X-Bralenor-Session-Id", _sessionId);

        using var form = new MultipartFormDataContent();
        var fileName = Path.GetFileName(filePath);
        // The file is opened read-only with FileShare.Read, so another process that is also
        // reading it does not block the upload. The using declarations keep the stream open until
        // the request has been sent.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        using var fileContent = new StreamContent(fs);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(filePath));

        form.Add(fileContent, "file", fileName);
        form.Add(new StringContent(fileName, Encoding.UTF8), "displayName");

        req.Content = form;

        // ResponseHeadersRead returns as soon as the headers arrive. The body is only read below,
        // when the status is a failure.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return (true, (int)resp.StatusCode, resp.ReasonPhrase, null);

        string? body = null;
        // Failing to read the error body is not an error here. The tuple then simply carries a
        // null body.
        try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { /* best effort */ }
        return (false, (int)resp.StatusCode, resp.ReasonPhrase, body);
    }

    /// <summary>
    /// Maps a file extension to a MIME type. The extension is compared in lower case, so
    /// "photo.JPG" gives ".jpg" and then image/jpeg. Anything unlisted, including a file with no
    /// extension, gets application/octet-stream.
    /// </summary>
    private static string GuessMime(string path)
    {
        var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".m4a" => "audio/mp4",
            ".ogg" => "audio/ogg",
            ".mp4" => "video/mp4",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Writes the transfer status line. Exceptions are swallowed, so a status update can never
    /// break a workflow.
    /// </summary>
    private void SetTransferStatus(string s)
    {
        try
        {
            if (TransferStatusText != null)
                TransferStatusText.Text = s;
        }
        catch
        {
            /* ignore */
        }
    }

    // Prompt numérico com máscara XXX-XXX (digite só 6 dígitos; o separador é automático)
    private string? AskToken6(string title, string label)
    {
        // Six-digit token prompt. Typed text must be digits, and every text change is turned back
        // into the "123-456" form. OK accepts only exactly six digits and returns them without the
        // hyphen. Cancel or closing the window returns null.
        var windowBg = TryFindResource("BralenorSurfaceBrush") as Brush ?? SystemColors.WindowBrush;
        var fg = TryFindResource("BralenorTextBrush") as Brush
                 ?? TryFindResource("BralenorSubtextBrush") as Brush
                 ?? SystemColors.WindowTextBrush;
        var fieldBg = TryFindResource("BralenorBgBrush") as Brush ?? SystemColors.ControlBrush;
        var outline = TryFindResource("BralenorOutlineBrush") as Brush ?? SystemColors.ActiveBorderBrush;

        var promptText = new TextBlock
        {
            Text = label + "\nFormato: 123-456",
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 14,
            Foreground = fg,
            TextWrapping = TextWrapping.Wrap
        };

        var tb = new TextBox
        {
            MinWidth = 320,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Background = fieldBg,
            BorderBrush = outline,
            Padding = new Thickness(12),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // Re-entrancy flag. Setting tb.Text inside FormatMask raises TextChanged again, and this
        // flag makes the nested call return at once.
        var editing = false;

        static bool AllDigits(string? text) => !string.IsNullOrEmpty(text) && text!.All(char.IsDigit);

        // Keeps only the digits, caps them at six and puts a hyphen after the third. Examples:
        // "1234567" becomes "123-456", "12a" becomes "12", and a pasted "98 76 54" becomes
        // "987-654".
        void FormatMask()
        {
            if (editing) return;
            editing = true;
            try
            {
                var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
                if (digits.Length > 6) digits = digits.Substring(0, 6);

                var masked = digits.Length <= 3
                    ? digits
                    : digits.Substring(0, 3) + "-" + digits.Substring(3);

                // Text is only assigned when it differs, and the caret is moved to the end, so a
                // caret in the middle does not jump on every keystroke.
                if (!string.Equals(tb.Text, masked, StringComparison.Ordinal))
                {
                    tb.Text = masked;
                    tb.SelectionStart = tb.Text.Length;
                }
            }
            finally
            {
                editing = false;
            }
        }

        // Blocks non-digit keystrokes. Pasted text does not pass through here; the TextChanged
        // mask strips its non-digits instead.
        tb.PreviewTextInput += (_, e) =>
        {
            // digita só dígitos; o '-' fica automático pela máscara
            if (!AllDigits(e.Text)) e.Handled = true;
        };

        DataObject.AddPastingHandler(tb, (_, _) => { /* handled on TextChanged */ });

        tb.TextChanged += (_, _) => FormatMask();

        var btnOk = new Button
        {
            Content = "OK",
            MinWidth = 120,
            IsDefault = true,
            FontSize = 14,
            Padding = new Thickness(10, 6, 10, 6)
        };

        var btnCancel = new Button
        {
            Content = "Cancelar",
            MinWidth = 120,
            IsCancel = true,
            FontSize = 14,
            Padding = new Thickness(10, 6, 10, 6)
        };
        btnOk.Style = TryFindResource("BralenorButtonPrimary") as Style ?? btnOk.Style;
        btnCancel.Style = TryFindResource("BralenorButtonTonal") as Style ?? btnCancel.Style;

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        btns.Children.Add(btnCancel);
        btns.Children.Add(new Border { Width = 10 });
        btns.Children.Add(btnOk);

        var panel = new StackPanel();
        panel.Children.Add(promptText);
        panel.Children.Add(tb);
        panel.Children.Add(btns);

        var border = new Border
        {
            Background = windowBg,
            Padding = new Thickness(16),
            Child = panel
        };

        var win = new Window
        {
            Title = title,
            Content = border,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Background = windowBg,
            Foreground = fg,
            Topmost = true
        };

        string? result = null;

        btnOk.Click += (_, _) =>
        {
            var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
            // Digits are counted again here instead of trusting the mask. A five-digit entry shows
            // a warning and keeps the dialog open.
            if (digits.Length != 6)
            {
                MessageBox.Show("Token inválido. Digite exatamente 6 dígitos.", "Nublóid Desktop", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            result = digits; // devolve só dígitos (sem hífen)
            win.DialogResult = true;
            win.Close();
        };

        // inicializa máscara (caso o usuário copie/cole, ou já exista uma entrada)
        tb.Text = "";
        FormatMask();

        // The result is returned only when the dialog closed with DialogResult true, which only
        // the OK path sets.
        return win.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Free-text prompt. OK returns the trimmed text, which can be empty, and Cancel or closing
    /// returns null. A null initialValue shows an empty box.
    /// </summary>
    private string? AskText(string title, string label, string initialValue)
    {
        var windowBg = TryFindResource("BralenorSurfaceBrush") as Brush ?? SystemColors.WindowBrush;
        var fg = TryFindResource("BralenorTextBrush") as Brush
                 ?? TryFindResource("BralenorSubtextBrush") as Brush
                 ?? SystemColors.WindowTextBrush;
        var fieldBg = TryFindResource("BralenorBgBrush") as Brush ?? SystemColors.ControlBrush;
        var outline = TryFindResource("BralenorOutlineBrush") as Brush ?? SystemColors.ActiveBorderBrush;

        var tb = new TextBox
        {
            MinWidth = 460,
            Text = initialValue ?? "",
            FontSize = 16,
            Foreground = fg,
            Background = fieldBg,
            BorderBrush = outline,
            Padding = new Thickness(10)
        };

        var btnOk = new Button { Content = "OK", MinWidth = 110, IsDefault = true, FontSize = 14, Padding = new Thickness(10, 6, 10, 6) };
        var btnCancel = new Button { Content = "Cancelar", MinWidth = 110, IsCancel = true, FontSize = 14, Padding = new Thickness(10, 6, 10, 6) };
        btnOk.Style = TryFindResource("BralenorButtonPrimary") as Style ?? btnOk.Style;
        btnCancel.Style = TryFindResource("BralenorButtonTonal") as Style ?? btnCancel.Style;

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        btns.Children.Add(btnCancel);
        btns.Children.Add(new Border { Width = 10 });
        btns.Children.Add(btnOk);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 14,
            Foreground = fg,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(tb);
        panel.Children.Add(btns);

        var border = new Border
        {
            Background = windowBg,
            Padding = new Thickness(16),
            Child = panel
        };

        var win = new Window
        {
            Title = title,
            Content = border,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Background = windowBg,
            Foreground = fg,
            Topmost = true
        };

        string? result = null;

        btnOk.Click += (_, _) =>
        {
            result = tb.Text?.Trim();
            win.DialogResult = true;
            win.Close();
        };

        return win.ShowDialog() == true ? result : null;
    }

    private static string NormalizeBaseUri(string raw)
    {
        var s = (raw ?? "").Trim();
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            s = "http://" + s;
        }

        if (Uri.TryCreate(s, UriKind.Absolute, out var u))
        {
            // Garante porta padrão do servidor Wi‑Fi quando usuário digitar só o IP
            var port = u.IsDefaultPort ? TransferWifiDefaultPort : u.Port;
            // UriBuilder is given only the scheme, host and port, so any path or query in the
            // typed text is dropped. An explicit port equal to the scheme default, such as ":80"
            // on http, is also replaced by the transfer port.
            var b = new UriBuilder(u.Scheme, u.Host, port);
            var built = b.Uri.ToString();
            if (!built.EndsWith("/")) built += "/";
            return built;
        }

        // Text that still fails Uri parsing is returned as is, with a trailing slash added.
        if (!s.EndsWith("/")) s += "/";
        return s;
    }

    /// <summary>
    /// Shows the steps the Android side must take first. It returns true only when the continue
    /// button was clicked; Cancel or closing returns false.
    /// </summary>
    private bool ShowSendToAndroidPreflightDialog()
    {
        var windowBg = TryFindResource("BralenorSurfaceBrush") as Brush ?? SystemColors.WindowBrush;
        var fg = TryFindResource("BralenorTextBrush") as Brush
                 ?? TryFindResource("BralenorSubtextBrush") as Brush
                 ?? SystemColors.WindowTextBrush;

        var hd = new TextBlock
        {
            Text = "Enviar do Windows → Android",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var hint = new TextBlock
        {
            Text = "Antes de enviar pelo Windows, no Android faça:\n" +
                   "1) Abra o Bralenor Plus\n" +
                   "2) Toque em \"Receber do Windows\"\n" +
                   "3) Deixe a tela aberta com o token de 6 dígitos\n\n" +
                   "Depois, aqui no Windows:\n" +
                   "4) Escolha os arquivos\n" +
                   "5) Digite o token e confirme",
            FontSize = 13,
            Foreground = fg,
            Opacity = 0.9,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var btnContinue = new Button
        {
            Content = "Já estou em \"Receber\" — continuar",
            MinWidth = 380,
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            IsDefault = true
        };
        // Falls back from the success style to the primary style, and then to the default style,
        // whichever resource exists first.
        btnContinue.Style = TryFindResource("BralenorButtonSuccess") as Style
                            ?? TryFindResource("BralenorButtonPrimary") as Style
                            ?? btnContinue.Style;

        var btnCancel = new Button
        {
            Content = "Cancelar",
            MinWidth = 140,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnCancel.Style = TryFindResource("BralenorButtonTonal") as Style ?? btnCancel.Style;

        var panel = new StackPanel();
        panel.Children.Add(hd);
        panel.Children.Add(hint);
        panel.Children.Add(btnContinue);
        panel.Children.Add(btnCancel);

        var border = new Border
        {
            Background = windowBg,
            Padding = new Thickness(16),
            Child = panel
        };

        var win = new Window
        {
            Title = "Transferência",
            Content = border,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Background = windowBg,
            Foreground = fg,
            Topmost = true
        };

        bool ok = false;
        btnContinue.Click += (_, _) =>
        {
            ok = true;
            win.DialogResult = true;
            win.Close();
        };

        win.ShowDialog();
        return ok;
    }

    /// <summary>
    /// Send flow from Windows to Android: preflight confirmation, discovery offer, file picker,
    /// token, health, approval, and then one encrypted upload per file. It will not start while a
    /// receive is running. Each step that the user cancels sets "cancelled" and returns, and the
    /// finally block clears _sendToAndroidBusy.
    /// </summary>
    private async Task SendToAndroidWorkflowAsync()
    {
        if (_shutdownInProgress)
            return;
        if (_sendToAndroidBusy)
            return;

        if (_transferBusy)
            return; // evita conflitos

        _sendToAndroidBusy = true;
        UpdateUiState();

        try
        {
            // Pré-condição: precisamos de uma OFFER ativa no Android (token/porta/offerId)
            if (!ShowSendToAndroidPreflightDialog())
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            TransferWifiDiscoveryMessage? disc;
            // Only this path catches TaskCanceledException. That exception comes from the
            // discovery wait being replaced by another wait or cancelled when the window closes.
            try
            {
                disc = await AcquireOfferFromDiscoveryAsync("enviar").ConfigureAwait(true);
            }
            catch (TaskCanceledException)
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            if (disc == null)
            {
                SetTransferStatus("Status: enviar — sem discovery");
                ShowDiscoveryTroubleshooting("Enviar Windows → Android");
                return;
            }

            // Same 20 s freshness rule as in the receive flow.
            if (!IsFreshOffer(disc, DiscoveryFreshMaxAge))
            {
                SetTransferStatus("Status: enviar — oferta antiga, tente novamente");
                MessageBox.Show("Oferta descoberta está antiga. No Android, gere uma nova oferta (Receber do Windows) e tente novamente.", "Nublóid Desktop",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var baseUri = disc.BaseUri;
            var offerId = disc.OfferId.ToString("D");

            // Seleciona arquivos
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Enviar para o Android (Bralenor Files)",
                Multiselect = true,
                CheckFileExists = true,
                CheckPathExists = true
            };

            if (dlg.ShowDialog(this) != true)
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            // Null or blank entries are filtered out of the picker's result, so only real paths
            // reach the upload loop.
            var files = (dlg.FileNames ?? Array.Empty<string>()).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
            if (files.Length == 0)
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            var token = AskToken6("Enviar p/Android (Wi-Fi)", "Digite o token de 6 dígitos mostrado no Android:");
            if (string.IsNullOrWhiteSpace(token))
            {
                SetTransferStatus("Status: cancelado");
                return;
            }

            _lastTransferBaseUri = baseUri.ToString();
            _lastTransferOfferId = offerId;

            var client = new TransferWifiClient(baseUri);

            SetTransferStatus("Status: enviar — health…");
            if (!await client.HealthAsync().ConfigureAwait(true))
            {
                var detail = client.LastError ?? "(sem detalhes)";
                MessageBox.Show(
                    "Não consegui acessar o servidor Wi-Fi no Android.\n\n" + detail,
                    "Nublóid Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetTransferStatus("Status: enviar — health falhou");
                return;
            }

            SetTransferStatus("Status: enviar — aprovando…");
            var session = await client.ApproveAsync(offerId, token);
            if (session == null)
            {
                var detail = client.LastError ?? "(sem detalhes)";
                MessageBox.Show("Token inválido/expirado ou oferta não encontrada.\n\n" + detail, "Nublóid Desktop", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetTransferStatus("Status: enviar — approve falhou");
                return;
            }

            int ok = 0, fail = 0;
            long totalBytes = 0;

            // Each selected path is checked again before upload. A file deleted after picking
            // counts as a failure and does not abort the batch.
            foreach (var path in files)
            {
                var fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    fail++;
                    AppendLog("Send(Android Wi-Fi): arquivo não encontrado: " + path);
                    continue;
                }

                SetTransferStatus("Status: enviando " + fi.Name + "…");
                // Returns success, where it was saved, a detail text and the plaintext length. The
                // byte total counts plaintext lengths of successful uploads only.
                var (success, savedPlace, detail, plainLen) = await client.UploadEncryptToAndroidInboxAsync(session, fi.FullName);

                if (success)
                {
                    ok++;
                    totalBytes += plainLen;
                    AppendLog($"Send(Android Wi-Fi): OK {fi.Name} ({plainLen} bytes) -> saved={savedPlace}");
                }
                else
                {
                    fail++;
                    AppendLog($"Send(Android Wi-Fi): FAIL {fi.Name} | {client.LastError}");
                }
            }

            SetTransferStatus($"Status: envio concluído (ok={ok}, fail={fail})");
            // The summary uses a warning icon when any file failed, and an information icon
            // otherwise.
            MessageBox.Show(
                $"Envio concluído.\n\nOK: {ok}\nFalhas: {fail}\nBytes: {totalBytes}\n\nDestino: Bralenor Files (Android sandbox)",
                "Nublóid Desktop",
                MessageBoxButton.OK,
                fail > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally
        {
            _sendToAndroidBusy = false;
            UpdateUiState();
        }
    }





    // ---- Paths / constants ----
    private static readonly Regex FpsRegex =
        new(@"(?i)\b(\d+(?:\.\d+)?)\s*fps\b", RegexOptions.Compiled);

    /// <summary>
    /// Remote TCP port of the agent on the device. ConnectAgentAsync forwards a dynamically chosen
    /// local port to it.
    /// </summary>
    private const int AgentRemotePort = 27193;
    /// <summary>
    /// An unexpected scrcpy exit within this long after a start with screen-off is treated as the
    /// device not supporting screen-off.
    /// </summary>
    private static readonly TimeSpan ScreenOffEarlyExitWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Profiles are split by id. Ids starting with "wifi-", in any letter case, are the Wi‑Fi list
    /// and all others are the USB list. Both lists are built once.
    /// </summary>
    private static readonly IReadOnlyList<Profiles.Profile> UsbProfiles =
        Profiles.All.Where(p => !IsWifiProfileId(p.Id)).ToList();

    private static readonly IReadOnlyList<Profiles.Profile> WifiProfiles =
        Profiles.All.Where(p => IsWifiProfileId(p.Id)).ToList();

    private static readonly Regex WifiSerialIpv4Regex = new(@"^\d{1,3}(?:\.\d{1,3}){3}:\d{1,5}$", RegexOptions.Compiled);
    private static readonly Regex WifiSerialIpv6Regex = new(@"^\[?[0-9a-fA-F:]+\]?:\d{1,5}$", RegexOptions.Compiled);

    // ---- tiny formatting helpers ----
    internal static string FormatInt(string label, int? v, string suffix = "")
    {
        // A null value renders as the label followed by "-". Example: FormatInt("Bat ", 38, "°C")
        // gives "Bat 38°C", and a null value gives "Bat -".
        return v is null ? label + "-" : $"{label}{v.Value}{suffix}";
    }

    internal static string FormatDouble(string label, double? v, string suffix = "")
    {
        // Format "0.#" with the invariant culture gives at most one decimal and a dot separator.
        // Example: 12.345 with the "%" suffix gives "CPU 12.3%", and 40.0 gives "CPU 40%".
        return v is null ? label + "-" : label + v.Value.ToString("0.#", CultureInfo.InvariantCulture) + suffix;
    }

    private enum TransportKind
    {
        Unknown,
        Usb,
        Wifi
    }

    /// <summary>
    /// No device means Unknown. Otherwise the serial alone decides between Wi‑Fi and USB.
    /// </summary>
    private TransportKind GetTransportKind(AdbDevice? d)
    {
        if (d is null) return TransportKind.Unknown;
        return IsWifiSerial(d.Serial) ? TransportKind.Wifi : TransportKind.Usb;
    }

    private static bool IsWifiSerial(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return false;
        var s = serial.Trim();

        if (WifiSerialIpv4Regex.IsMatch(s))
            return true;
        if (WifiSerialIpv6Regex.IsMatch(s) && s.Contains(':'))
            return true;

        // fallback conservador: serial com ':' costuma ser endereço de rede no adb
        return s.Contains(':');
    }

    private static bool IsWifiProfileId(string id)
        => id.StartsWith("wifi-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reacts only to user selection changes made before a session starts. Code that sets
    /// SelectedItem raises _programmaticDeviceChange first, so this handler returns early for it.
    /// </summary>
    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_programmaticDeviceChange)
            return;
        if (_shutdownInProgress)
            return;
        if (_sessionStarted)
            return;

        EnsurePreferredTransportSelectedAndUiAligned("device-change");
    }

    /// <summary>
    /// Picks the preferred transport and aligns the profile list with it. If any USB device is
    /// listed, USB is preferred; otherwise Wi‑Fi. A selection of another kind is moved to a ready
    /// device of the preferred kind, or else to any device of that kind.
    /// </summary>
    private void EnsurePreferredTransportSelectedAndUiAligned(string reason)
    {
        var devices = (DeviceCombo.ItemsSource as IEnumerable<AdbDevice>)?.ToList() ?? new List<AdbDevice>();
        if (devices.Count == 0)
        {
            ApplyTransportProfilesToUi(TransportKind.Unknown, reason);
            return;
        }

        var hasUsb = devices.Any(d => GetTransportKind(d) == TransportKind.Usb);
        var hasWifi = devices.Any(d => GetTransportKind(d) == TransportKind.Wifi);
        // Example: a ready Wi‑Fi device plus an unauthorized USB device. USB is still preferred,
        // no USB device is ready, so the first USB device is selected.
        var preferred = hasUsb ? TransportKind.Usb : hasWifi ? TransportKind.Wifi : TransportKind.Unknown;

        var selected = DeviceCombo.SelectedItem as AdbDevice;
        var selectedKind = GetTransportKind(selected);

        // Regra de sessão nova: se existir USB, USB prevalece no primeiro carregamento.
        if (preferred != TransportKind.Unknown && (selected is null || selectedKind != preferred))
        {
            // prioriza pronto + tipo preferido; fallback: qualquer do tipo preferido; senão, primeiro item disponível
            var target =
                devices.FirstOrDefault(d => d.IsReady && GetTransportKind(d) == preferred) ??
                devices.FirstOrDefault(d => GetTransportKind(d) == preferred) ??
                devices.FirstOrDefault();

            // The selection is made under the programmatic flag so that
            // DeviceCombo_SelectionChanged does not call back into this method.
            if (target != null && !ReferenceEquals(target, selected))
            {
                _programmaticDeviceChange = true;
                try
                {
                    DeviceCombo.SelectedItem = target;
                }
                finally
                {
                    _programmaticDeviceChange = false;
                }
            }
        }

        var chosen = DeviceCombo.SelectedItem as AdbDevice;
        // With devices of a known kind, the profile list follows the preferred transport even when
        // a device of the other kind stays selected. Only with no known kind does the selected
        // device decide.
        var effective = preferred != TransportKind.Unknown ? preferred : GetTransportKind(chosen);
        ApplyTransportProfilesToUi(effective, reason);
    }

    /// <summary>
    /// Narrows the profile combo to the transport's list (all profiles when the transport is
    /// Unknown). The current profile is kept if its id is in the new list. Otherwise "wifi-high" or
    /// "high" is chosen, falling back to the first entry. Example: switching to Wi‑Fi while "high"
    /// is selected picks "wifi-high" if it exists.
    /// </summary>
    private void ApplyTransportProfilesToUi(TransportKind transport, string reason)
    {
        var profiles = transport == TransportKind.Wifi ? WifiProfiles :
            transport == TransportKind.Usb ? UsbProfiles :
            Profiles.All;

        var currentSelected = ProfileCombo.SelectedItem as Profiles.Profile;
        Profiles.Profile? next = null;

        if (currentSelected != null && profiles.Any(p => p.Id.Equals(currentSelected.Id, StringComparison.OrdinalIgnoreCase)))
        {
            next = profiles.First(p => p.Id.Equals(currentSelected.Id, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            var preferredId = transport == TransportKind.Wifi ? "wifi-high" : "high";
            next = profiles.FirstOrDefault(p => p.Id.Equals(preferredId, StringComparison.OrdinalIgnoreCase))
                   ?? profiles.FirstOrDefault();
        }

        // While the flag is set, ProfileCombo_SelectionChanged ignores the change. A transport
        // switch is therefore neither marked as a user edit nor sent to the agent.
        _programmaticProfileChange = true;
        try
        {
            // ItemsSource is replaced only when the list object changes, because resetting the
            // same list would clear and redo the selection.
            if (!ReferenceEquals(ProfileCombo.ItemsSource, profiles))
                ProfileCombo.ItemsSource = profiles;

            if (next != null)
                ProfileCombo.SelectedItem = next;
            else if (profiles.Count > 0)
                ProfileCombo.SelectedIndex = 0;
        }
        finally
        {
            _programmaticProfileChange = false;
        }

        // The selection now comes from the transport rules rather than the user, so no edit is
        // pending and the agent's profile may win again in the reconciliation.
        _uiProfileDirty = false;
        UpdateProfileStatusText(_lastAgentProfileId);
    }

    /// <summary>
    /// One agent client for the window's lifetime. Its SessionToken and SessionId are set on
    /// connect and cleared on every disconnect path.
    /// </summary>
    private readonly AgentClient _agent = new();

    private AdbClient? _adb;
    private ScrcpyRunner? _scrcpy;

    private bool _agentConnected;
    private string? _connectedSerial;
    private bool _forwardActive;
    /// <summary>
    /// Local end of the adb forward. It is 0 when nothing is forwarded, and the agent calls, polls
    /// and the loopback upload are skipped while it is 0.
    /// </summary>
    private int _agentLocalPort;
    private string? _sessionToken;
    private string? _sessionId;

    /// <summary>
    /// True from a successful scrcpy start until the session stops. It gates the watchdog, FPS
    /// parsing, profile reconciliation and many button states.
    /// </summary>
    private bool _sessionStarted;

    private DispatcherTimer? _agentPollTimer;
    /// <summary>
    /// Re-entrancy guard for the async timer tick. If a state request takes longer than the 1 s
    /// interval, the next tick returns instead of running a second poll alongside it.
    /// </summary>
    private bool _pollInProgress;
    private bool _handlingStopRequest;

    private DispatcherTimer? _scrcpyWatchTimer;
    private bool _scrcpyWatchInProgress;

    private DispatcherTimer? _telemetryPollTimer;
    private bool _telemetryPollInProgress;
    private TelemetryDto? _lastTelemetry;
    private int? _lastScrcpyFps;

    /// <summary>
    /// Set while StopSessionAndDisconnectAsync runs and cleared in its finally block. Meanwhile
    /// most handlers, polls and the workflows return early, and the editable buttons are disabled.
    /// </summary>
    private bool _shutdownInProgress;
    /// <summary>
    /// Set only by the exit button, so MainWindow_Closing lets that close through without checking
    /// for active links.
    /// </summary>
    private bool _allowClose;

    private const string AndroidPackageName = "com.galrelor.bralenor.plus";


    /// <summary>
    /// Last non-empty profile id the agent reported. Changes to it are logged, and it is redrawn
    /// into the profile status line.
    /// </summary>
    private string? _lastAgentProfileId;
    /// <summary>
    /// True after a user picks a profile that has not yet been sent to the agent successfully.
    /// While it is set, agent reports do not override the combo.
    /// </summary>
    private bool _uiProfileDirty;
    private bool _programmaticProfileChange;
    private bool _profileSyncInProgress;

    /// <summary>
    /// Start time of the current scrcpy run. The early-exit check compares it with
    /// ScreenOffEarlyExitWindow, and every restart resets it.
    /// </summary>
    private DateTime? _sessionStartUtc;
    private bool _sessionTurnScreenOff;

    // --- Screen-off (turn-screen-off) compatibility + reapply control ---
    private bool _screenOffRetryAttempted;
    /// <summary>
    /// The first holds the scrcpy arguments without "--turn-screen-off" and is saved only when
    /// screen-off was requested, for the one automatic retry. The second holds the arguments
    /// actually running, which planned restarts reuse.
    /// </summary>
    private string[]? _lastScrcpyArgsBaseNoScreenOff;
    private string[]? _lastScrcpyArgsEffective;
    /// <summary>
    /// Key of the device that started with screen-off requested. It is added to the persisted
    /// unsupported list if scrcpy dies early.
    /// </summary>
    private string? _lastScreenOffDeviceKey;

    /// <summary>
    /// Reapply screen-off 5 s after an unlock signal, and at most once per 20 s. Example: after a
    /// reapply at T, an unlock whose reapply falls due at T+12 s is dropped.
    /// </summary>
    private static readonly TimeSpan ScreenOnReapplyDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ScreenOffReapplyCooldown = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Last unlock counter value seen from the agent. Only a change in this value schedules a
    /// reapply.
    /// </summary>
    private long _lastUserPresentSeqSeen;
    private DateTime? _pendingScreenOffReapplyAtUtc;
    private DateTime _lastScreenOffReappliedUtc = DateTime.MinValue;

    /// <summary>
    /// Until this UTC time, a stopped scrcpy is treated as an intended restart, and both the poller
    /// and the watchdog ignore it. MinValue means no window is open.
    /// </summary>
    private DateTime _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;
    private bool _programmaticDeviceChange;

    private bool IsInPlannedScrcpyRestartWindow() =>
        DateTime.UtcNow <= _scrcpyPlannedRestartIgnoreUntilUtc;

    /// <summary>
    /// Loaded can be raised more than once, so this flag makes initialization run a single time.
    /// </summary>
    private bool _initialized;
    private string? _scrcpyExePath;
    private string? _adbExePath;

    private BralenorSettings _settings = new();

    /// <summary>
    /// Sets up the profile list and loads persisted settings before the window is shown. Tool
    /// resolution and device listing wait for Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        

        ProfileCombo.ItemsSource = Profiles.All;
        ProfileCombo.SelectedIndex = 0;

        _settings = BralenorSettingsStore.Load();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // Final cleanup once the window has closed: all timers stop, scrcpy is stopped, and both
        // discovery listeners are disposed. Each step is wrapped so that one failure does not skip
        // the rest.
        Closed += (_, _) =>
        {
            StopAgentPolling();
            StopScrcpyWatch();
            StopTelemetryPolling();
            try { _scrcpy?.Stop(); } catch { }

            try { _transferDiscoveryUiTimer?.Stop(); } catch { }
            try { _transferDiscovery?.Dispose(); } catch { }
            try { _transferDiscoveryLegacy?.Dispose(); } catch { }
            _transferDiscoveryUiTimer = null;
            _transferDiscovery = null;
            _transferDiscoveryLegacy = null;
            _latestDiscoveredOffer = null;

            // cancela espera por discovery (se houver)
            lock (_discoveryAwaitLock)
            {
                // Any transfer still waiting for discovery is cancelled, so its await throws
                // instead of waiting out the delay.
                _discoveryAwaitTcs?.TrySetCanceled();
                _discoveryAwaitTcs = null;
            }
        };
    }

    /// <summary>
    /// async void handler. Exceptions are caught here, because an exception escaping an async void
    /// handler would otherwise be raised on the dispatcher.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        try { await InitializeAsync(); }
        catch (Exception ex)
        {
            AppendLog("ERRO ao inicializar: " + ex.Message);
            MessageBox.Show(
                "Falha ao inicializar o Nublóid Desktop.\n\n" + ex.Message,
                "Nublóid Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 16 random bytes written as 32 lowercase hex characters. A new token is made for every
    /// connect.
    /// </summary>
    private static string NewSessionToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        var sb = new StringBuilder(32);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// A compact UTC timestamp in the form yyyyMMddTHHmmssZ, a hyphen, and 8 uppercase hex
    /// characters from 4 random bytes. The result sorts by time and is still unique within the same
    /// second.
    /// </summary>
    private static string NewSessionId()
    {
        var ts = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var rnd = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        return ts + "-" + rnd;
    }

    /// <summary>
    /// Resolves adb and scrcpy with fixed relative candidates and expected SHA-256 values, with
    /// PATH lookup disabled. It fails if either tool is not bundled. Then it creates the runners,
    /// tries the saved Wi‑Fi adb endpoint, lists devices, syncs the UI and finally starts
    /// discovery.
    /// </summary>
    private async Task InitializeAsync()
    {
        AppendLog("Inicializando… resolvendo ferramentas (adb/scrcpy)…");

        // Produção/QA: NÃO usa PATH (fallback PATH desligado).
        var allowPathFallback = false;

        var adbResolved = await ToolLocator.ResolveRequiredAsync(
            toolFileName: "adb.exe",
            relativeCandidates: new[]
            {
                @"tools\adb\adb.exe",
                @"tools\adb.exe"
            },
            expectedSha256Hex: "1E1C2280B90B3F01AD84CD8DF4858B1B1995012814F3CA8893BCC3BA3848EDEC",
            allowPathFallback: allowPathFallback
        );

        var scrcpyResolved = await ToolLocator.ResolveRequiredAsync(
            toolFileName: "scrcpy.exe",
            relativeCandidates: new[]
            {
                @"tools\scrcpy\scrcpy.exe",
                @"tools\scrcpy.exe"
            },
            expectedSha256Hex: "9F9116940988D9E4BC710812E2FDD4B5ECB767E591EAF043B1E2DD7D98166F98",
            allowPathFallback: allowPathFallback
        );

        // Logs executados (rastreabilidade para QA/diagnóstico)
        AppendLog($"adb: {(adbResolved.IsBundled ? "bundled" : "PATH")} | sha256={adbResolved.Sha256Hex}");
        AppendLog($"scrcpy: {(scrcpyResolved.IsBundled ? "bundled" : "PATH")} | sha256={scrcpyResolved.Sha256Hex}");

        // Release exige bundled; aqui garantimos explicitamente para não “ficar verde” enquanto usa PATH.
        if (!adbResolved.IsBundled || !scrcpyResolved.IsBundled)
        {
            // Extra guard: even if resolution succeeded, a tool that is not bundled aborts
            // initialization. The Loaded handler turns the exception into an error dialog.
            throw new InvalidOperationException(
                "Release exige tools bundled (fallback PATH desativado). Verifique tools\\adb\\adb.exe e tools\\scrcpy\\scrcpy.exe.");
        }

        _scrcpyExePath = scrcpyResolved.Path;
        _adbExePath = adbResolved.Path;

        // stdout and stderr both feed OnScrcpyLine, so an FPS report is picked up whichever stream
        // scrcpy writes it to.
        _scrcpy = new ScrcpyRunner(scrcpyResolved.Path);
        _scrcpy.OutputLine += OnScrcpyLine;
        _scrcpy.ErrorLine += OnScrcpyLine;

        _adb = new AdbClient(adbResolved.Path);

        // Melhor-esforço: tenta reconectar no último endpoint ADB Wi‑Fi salvo
        try
        {
            // Best effort. A failed reconnect or an exception is ignored, and the device list
            // below shows whatever adb reports.
            if (!string.IsNullOrWhiteSpace(_settings.LastWifiEndpoint))
            {
                var ok = await _adb.TryConnectWirelessAsync(_settings.LastWifiEndpoint!);
                if (ok)
                    AppendLog("ADB Wi-Fi: reconectado (best-effort) em " + _settings.LastWifiEndpoint + ".");
            }
        }
        catch { /* ignore */ }

        await RefreshDevicesAsync();

        UpdateProfileStatusText(null);
        UpdateTelemetryText(null);
        UpdateUiState();

        // Discovery starts last, so a failure in tool resolution or device listing leaves no UDP
        // listeners running.
        StartTransferDiscovery();
    }

    /// <summary>
    /// Pulls an FPS figure out of scrcpy output lines while a session runs. Example: "59.8 fps"
    /// parses as 59.8 and rounds to 60. Values of 0 or below, or above 1000, are ignored. The
    /// telemetry text is then redrawn on the dispatcher.
    /// </summary>
    private void OnScrcpyLine(string line)
    {
        if (!_sessionStarted)
            return;

        var m = FpsRegex.Match(line);
        if (!m.Success)
            return;

        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fpsD))
            return;

        var fps = (int)Math.Round(fpsD);
        if (fps <= 0 || fps > 1000)
            return;

        _lastScrcpyFps = fps;

        // The redraw is posted at Background priority with BeginInvoke, because output lines may
        // arrive off the UI thread and controls must only be touched on it.
        Dispatcher.BeginInvoke(() => UpdateTelemetryText(_lastTelemetry), DispatcherPriority.Background);
    }

    /// <summary>
    /// Any of these counts as a live link: a running scrcpy, a connected agent, an active forward,
    /// or a started session. Stop is only enabled, and Exit and window close are only allowed,
    /// according to this.
    /// </summary>
    private bool HasActiveLinksOrSession() =>
                _scrcpy?.IsRunning == true
                || _agentConnected
                || _forwardActive
                || _sessionStarted;

    /// <summary>
    /// Derives every button's enabled state from the shared flags. It has to be called after any
    /// flag change, since nothing binds to the flags.
    /// </summary>
    private void UpdateUiState()
    {
        var canEdit = !_shutdownInProgress;

        // Pode atualizar/conectar quando existir algum vínculo (ADB forward) ou sessão.
        // (Elimina o caso em que o Android finalizou, mas o Windows ainda mantinha "Atualizar" desabilitado.)
        RefreshBtn.IsEnabled = canEdit && !_sessionStarted && (_scrcpy?.IsRunning != true);
        ConnectBtn.IsEnabled = canEdit && !_agentConnected && !_forwardActive && !_sessionStarted && (_scrcpy?.IsRunning != true);
        StartBtn.IsEnabled = canEdit && _agentConnected && !_sessionStarted && (_scrcpy?.IsRunning != true);
        // Stop and Exit are exact opposites while no stop is in progress, so the user always has a
        // way out.
        StopBtn.IsEnabled = canEdit && HasActiveLinksOrSession();
        ExitBtn.IsEnabled = canEdit && !HasActiveLinksOrSession();
        TurnScreenOffCheckBox.IsEnabled = canEdit && !_sessionStarted && (_scrcpy?.IsRunning != true);

        // Transferência (Wi‑Fi) — botões de UI
        if (OpenInboxBtn != null) OpenInboxBtn.IsEnabled = canEdit;
        if (TransferHubBtn != null) TransferHubBtn.IsEnabled = canEdit && !_transferBusy && !_sendToAndroidBusy;
    }


    /// <summary>
    /// Re-lists adb devices. It refuses while a session or scrcpy is live, and it tears down any
    /// forward or agent link first, so that the list and the connection cannot disagree.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (_adb == null) return;
        if (_shutdownInProgress) return;

        if (_sessionStarted || _scrcpy?.IsRunning == true)
        {
            AppendLog("INFO: Refresh de dispositivos ignorado (sessão/scrcpy ativo).");
            return;
        }

        try
        {
            await DisconnectTransportOnlyAsync("Atualização de dispositivos");

            AppendLog("Listando dispositivos via adb…");
            var includeWifi = _scrcpy?.IsRunning != true && !_sessionStarted;
            var list = await _adb.ListDevicesAsync(includeWifi);
            DeviceCombo.ItemsSource = list;
            // The first device is selected under the programmatic flag. The transport rule below
            // then picks the final device in one pass.
            _programmaticDeviceChange = true;
            try
            {
                DeviceCombo.SelectedIndex = list.Count > 0 ? 0 : -1;
            }
            finally
            {
                _programmaticDeviceChange = false;
            }

            EnsurePreferredTransportSelectedAndUiAligned("refresh-devices");

            AppendLog(list.Count > 0
                ? $"OK: {list.Count} dispositivo(s) listado(s)."
                : "Nenhum dispositivo encontrado. Verifique USB/Depuração USB e autorização RSA no celular.");

            UpdateUiState();
        }
        catch (Exception ex)
        {
            AppendLog("ERRO ao listar dispositivos: " + ex.Message);
            UpdateUiState();
        }
    }

    /// <summary>
    /// Best-effort setup of wireless adb while the device is on USB. It tries the saved endpoint,
    /// then detects the Wi‑Fi IP and the wireless debugging ports, asks for a pairing code, pairs,
    /// connects, and saves the endpoint. Any missing piece only logs and returns, and the USB
    /// connection goes on.
    /// </summary>
    private async Task PrepareAdbWifiAssistedBestEffortAsync(AdbDevice dev)
    {
        if (_adb == null) return;
        if (_shutdownInProgress) return;
        if (!dev.IsReady) return;

        // 1) Se já temos um endpoint salvo, tenta conectar direto (sem mandar o usuário mexer em opções do dev).
        if (!string.IsNullOrWhiteSpace(_settings.LastWifiEndpoint))
        {
            if (await _adb.TryConnectWirelessAsync(_settings.LastWifiEndpoint!))
                return;
        }

        // 2) Detecta IP do device (pelo USB).
        var ip = await _adb.TryGetWifiIpv4Async(dev.Serial);
        if (string.IsNullOrWhiteSpace(ip))
        {
            AppendLog("INFO: não consegui detectar o IP Wi-Fi do dispositivo (pulando preparo ADB Wi-Fi).");
            return;
        }

        // 3) Detecta portas visíveis do "Depuração sem fio" (quando for possível).
        var (pairPort, connectPort) = await _adb.TryGetWirelessDebuggingPortsAsync(dev.Serial);

        // Both ports must be present and positive. A null or zero port skips pairing with a hint
        // about where to enable it.
        if (pairPort == null || connectPort == null || pairPort.Value <= 0 || connectPort.Value <= 0)
        {
            AppendLog("INFO: ADB Wi-Fi: não detectei as portas de \"Depuração sem fio\" via ADB (best-effort).");
            AppendLog("Ação (Android): Opções do desenvolvedor → Depuração sem fio → “Parear dispositivo com código”.");
            return;
        }

        // 4) Um único prompt: o usuário digita o código de pareamento.
        var code = AskText(
            "Parear ADB Wi-Fi",
            "Detectei “Depuração sem fio” ativa.\n\n" +
            $"IP Wi-Fi: {ip}\n" +
            $"Porta de pareamento: {pairPort}\n" +
            $"Porta de conexão: {connectPort}\n\n" +
            "Digite o código de pareamento (6 dígitos) exibido no Android:",
            "");

        // An empty or cancelled code skips pairing. The text itself is passed on as typed; it is
        // not checked for six digits.
        if (string.IsNullOrWhiteSpace(code))
        {
            AppendLog("INFO: ADB Wi-Fi: pareamento cancelado (seguindo com USB).");
            return;
        }

        // 5) Pareia + conecta, e salva endpoint para próxima vez.
        if (!await _adb.TryPairWirelessAsync(ip, pairPort.Value, code))
        {
            AppendLog("INFO: ADB Wi-Fi: falha ao parear (seguindo com USB).");
            return;
        }

        var endpoint = $"{ip}:{connectPort.Value}";
        if (!await _adb.TryConnectWirelessAsync(endpoint))
        {
            AppendLog("INFO: ADB Wi-Fi: pareou, mas não conectou em " + endpoint + " (seguindo com USB).");
            return;
        }

        // Saved only after a connect succeeds, so a stale or failed endpoint never replaces a
        // working one.
        _settings.LastWifiEndpoint = endpoint;
        _settings.LastWifiEndpointSavedAtUtc = DateTime.UtcNow;
        BralenorSettingsStore.Save(_settings);

        AppendLog("ADB Wi-Fi preparado e salvo: " + endpoint + " (pronto para futuras conexões sem USB).");
    }

    /// <summary>
    /// Connects to the agent. Wireless adb prep comes first, then a new token and session id, a
    /// dynamic adb forward, a health check and the master connect handshake. Only after all of
    /// these does the method mark the agent connected, sync the profile once and start agent and
    /// telemetry polling. Every failure tears the forward down again and returns false.
    /// </summary>
    private async Task<bool> ConnectAgentAsync()
    {
        if (_adb == null) return false;
        if (_shutdownInProgress) return false;

        // Re-applies the transport preference before reading the selection, so Connect uses the
        // same device the rule would pick.
        EnsurePreferredTransportSelectedAndUiAligned("connect-click");

        if (DeviceCombo.SelectedItem is not AdbDevice dev)
        {
            AppendLog("Selecione um dispositivo primeiro.");
            return false;
        }
        if (!dev.IsReady)
        {
            AppendLog($"Dispositivo não pronto: {dev.Serial} está [{AdbDevice.TranslateStateForUi(dev.State)}].");
            AppendLog("Ação: desbloqueie o celular e confirme a autorização RSA do USB debugging.");
            return false;
        }

        try
        {
            await PrepareAdbWifiAssistedBestEffortAsync(dev);

            // Protocolo com token + sessionId por sessão
            _sessionToken = NewSessionToken();
            _sessionId = NewSessionId();

            _agent.SessionToken = _sessionToken;
            _agent.SessionId = _sessionId;

            // The local port is chosen dynamically, and it is stored before the health check so
            // that the teardown paths can remove this exact forward.
            _agentLocalPort = await _adb.ForwardAgentPortDynamicAsync(dev.Serial, AgentRemotePort);

            _connectedSerial = dev.Serial;
            _forwardActive = true;

            AppendLog($"ADB forward OK: local tcp:{_agentLocalPort} -> remote tcp:{AgentRemotePort} (sessionId={_sessionId})");

            // The health check only proves the agent answers. The handshake below also has to
            // accept this session's token and id.
            if (!await _agent.TryHealthAsync(_agentLocalPort))
            {
                AppendLog("Não consegui conectar no Agent (health falhou).");
                AppendLog("Ação: no Android, abra o Nublóid Plus e clique INICIAR (Agent).");

                _agentConnected = false;
                StopAgentPolling();
                StopTelemetryPolling();
                UpdateUiState();
                ResetProfileReconciliationState();

                await DisconnectTransportOnlyAsync("Health falhou");
                return false;
            }

            // Handshake explícito: o Android "amarra" seu states ao sessionId do Desktop.
            var masterOk = await _agent.TryMasterConnectAsync(_agentLocalPort);
            if (!masterOk)
            {
                AppendLog("ERRO: Agent respondeu, mas NÃO aceitou /v1/master/connect.");
                AppendLog("Ação: confirme que o Android está com o build atualizado do AgentServer (token+sid) e que o Agent está rodando.");

                _agentConnected = false;
                StopAgentPolling();
                StopTelemetryPolling();
                UpdateUiState();
                ResetProfileReconciliationState();

                await DisconnectTransportOnlyAsync("Master connect falhou");
                return false;
            }

            _agentConnected = true;
            Title = "Nublóid Desktop (MVP) — " + dev.Display;
            AppendLog("Agent conectado com sucesso (via ADB forward + token/sessionId por sessão).");

            // One synchronous state read aligns the profile UI before the timers start polling.
            await PollAgentOnceForUiSyncAsync("connect");

            StartAgentPolling();
            StartTelemetryPolling();

            UpdateUiState();
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("Falha ao conectar no Agent: " + ex.Message);
            _agentConnected = false;
            StopAgentPolling();
            StopTelemetryPolling();
            UpdateUiState();
            ResetProfileReconciliationState();

            await DisconnectTransportOnlyAsync("Exceção ao conectar");
            return false;
        }
    }

    /// <summary>
    /// Drops the agent link and the adb forward, but does not stop scrcpy. The master disconnect
    /// and forward removal are best effort. The finally block always clears the port, token,
    /// session ids, telemetry and screen-off scheduling state, and then restores the title and
    /// buttons.
    /// </summary>
    private async Task DisconnectTransportOnlyAsync(string reason)
    {
        try
        {
            StopAgentPolling();
            StopTelemetryPolling();

            // Tenta avisar o Android que a sessão encerrou (best-effort).
            // Isso ajuda o Android a não manter stopRequested/selectedProfileId presos quando o polling
            // ainda não detectou o encerramento do scrcpy.
            if (_agentLocalPort > 0)
            {
                try
                {
                    // force: true, so the device releases the session even though no stop ack is
                    // being sent.
                    await _agent.TryMasterDisconnectAsync(_agentLocalPort, reason: reason, force: true);
                }
                catch
                {
                    // ignore
                }
            }

            _agentConnected = false;

            // The forward is removed only when all identifying parts are still known: the adb
            // client, the forward flag, the serial and the local port.
            if (_adb != null && _forwardActive && !string.IsNullOrWhiteSpace(_connectedSerial) && _agentLocalPort > 0)
            {
                try
                {
                    await _adb.RemoveForwardAgentPortLocalAsync(_connectedSerial!, _agentLocalPort);
                    AppendLog("ADB forward removido (" + reason + ").");
                }
                catch { }
            }
        }
        finally
        {
            _forwardActive = false;
            _connectedSerial = null;
            _agentLocalPort = 0;

            _sessionToken = null;
            _sessionId = null;

            _agent.SessionToken = null;
            _agent.SessionId = null;

            ResetProfileReconciliationState();

            _lastTelemetry = null;
            _lastScrcpyFps = null;
            _sessionStartUtc = null;
            _sessionTurnScreenOff = false;
            _lastUserPresentSeqSeen = 0;
            _pendingScreenOffReapplyAtUtc = null;
            _lastScreenOffReappliedUtc = DateTime.MinValue;
            _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;
            _lastScrcpyArgsEffective = null;
            Title = "Nublóid Desktop (MVP)";
            UpdateTelemetryText(null);
            UpdateUiState();
        }
    }

    /// <summary>
    /// Restarts the 1 s agent state poll. An earlier timer is stopped first, so repeated calls
    /// never leave two timers running. One poll is fired immediately and not awaited.
    /// </summary>
    private void StartAgentPolling()
    {
        StopAgentPolling();

        _agentPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _agentPollTimer.Tick += async (_, _) => await PollAgentAsync();
        _agentPollTimer.Start();

        _ = PollAgentAsync();
    }

    private void StopAgentPolling()
    {
        if (_agentPollTimer != null)
        {
            _agentPollTimer.Stop();
            _agentPollTimer = null;
        }
    }

    /// <summary>
    /// One agent poll. A null state means the agent is gone, and the transport is disconnected.
    /// Otherwise the reported profile and unlock counter are handled, a stop request from the
    /// device is served with an ack, and a scrcpy that died outside a planned restart window is
    /// passed to the exit handler.
    /// </summary>
    private async Task PollAgentAsync()
    {
        if (_shutdownInProgress) return;
        if (!_agentConnected) return;
        if (_agentLocalPort <= 0) return;

        if (_pollInProgress) return;
        _pollInProgress = true;
        try
        {
            var state = await _agent.TryGetStateAsync(_agentLocalPort);
            if (state == null)
            {
                AppendLog("Agent offline (Android parou). Limpando transporte e marcando desconectado.");
                await DisconnectTransportOnlyAsync("Agent offline");
                return;
            }

            HandleAgentReportedProfile(state.selectedProfileId);

            // Unlock detectado no Android (USER_PRESENT_COUNT) -> agenda reaplicar tela desligada.
            HandleUserPresentSignal(state.userPresentSeq);

            // _handlingStopRequest keeps a stop request that is still flagged from being served
            // twice while the first stop is still running.
            if (state.stopRequested && !_handlingStopRequest)
            {
                _handlingStopRequest = true;

                AppendLog("Android solicitou parar. Encerrando sessão no Windows...");
                await StopSessionAndDisconnectAsync("Stop solicitado pelo Android", sendStopAck: true);

                _handlingStopRequest = false;
            }

            if (_sessionStarted)
            {
                if (_scrcpy?.IsRunning != true)
                {
                    if (IsInPlannedScrcpyRestartWindow()) return;
                    await HandleScrcpyUnexpectedExitAsync("scrcpy encerrado (provavelmente janela fechada ou incompatibilidade)");
                    return;
                }
            }
        }
        finally
        {
            _pollInProgress = false;
        }
    }

    /// <summary>
    /// Single state read used after connect and after a profile change. A missing state or an error
    /// only clears the profile status and never disconnects.
    /// </summary>
    private async Task PollAgentOnceForUiSyncAsync(string reason)
    {
        if (_agentLocalPort <= 0) return;

        try
        {
            var state = await _agent.TryGetStateAsync(_agentLocalPort);
            if (state == null)
            {
                UpdateProfileStatusText(null);
                return;
            }

            HandleAgentReportedProfile(state.selectedProfileId);
        }
        catch
        {
            UpdateProfileStatusText(null);
        }
    }

    /// <summary>
    /// 1 s watchdog for a running session. It reports an unexpected scrcpy exit, unless a planned
    /// restart window is open, and runs any screen-off reapply that has fallen due. The in-progress
    /// flag prevents overlapping ticks.
    /// </summary>
    private void StartScrcpyWatch()
    {
        StopScrcpyWatch();
        _scrcpyWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        _scrcpyWatchTimer.Tick += async (_, _) =>
        {
            if (_shutdownInProgress) return;
            if (!_sessionStarted) return;

            if (_scrcpyWatchInProgress) return;
            _scrcpyWatchInProgress = true;
            try
            {
                if (_scrcpy?.IsRunning != true)
                {
                    if (IsInPlannedScrcpyRestartWindow()) return;
                    await HandleScrcpyUnexpectedExitAsync("scrcpy encerrado (watchdog)");
                    return;
                }

                await TryReapplyDeviceScreenOffIfScheduledAsync();
            }
            finally { _scrcpyWatchInProgress = false; }
        };

        _scrcpyWatchTimer.Start();
    }

    private void StopScrcpyWatch()
    {
        if (_scrcpyWatchTimer != null)
        {
            _scrcpyWatchTimer.Stop();
            _scrcpyWatchTimer = null;
        }
    }

    // ----- Screen-off compatibility helpers -----

    private string BuildScreenOffDeviceKey(AdbDevice dev)
    {
        // Prefer human-ish identifiers; fallback to serial (always safe).
        var model = AdbDevice.Sanitize(dev.Model) ?? AdbDevice.Sanitize(AdbDevice.TryParseToken(dev.Description, "model:"));
        // The key is "device|model" when both names exist, else the model alone, else the device
        // name, else the adb serial. Entries in the persisted unsupported list must match this
        // key, ignoring letter case.
        var device = AdbDevice.Sanitize(dev.DeviceName);
        if (!string.IsNullOrWhiteSpace(device) && !string.IsNullOrWhiteSpace(model))
            return device + "|" + model;
        if (!string.IsNullOrWhiteSpace(model)) return model!;
        if (!string.IsNullOrWhiteSpace(device)) return device!;
        return dev.Serial;
    }

    /// <summary>
    /// Matches the key against the persisted unsupported list, ignoring letter case. A blank key or
    /// a missing list means supported.
    /// </summary>
    private bool IsScreenOffUnsupported(string deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey)) return false;
        var list = _settings.ScreenOffUnsupportedDeviceKeys;
        if (list is null || list.Count == 0) return false;
        return list.Any(x => string.Equals(x, deviceKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds the key once, ignoring letter case, and saves settings only when something was added.
    /// </summary>
    private void MarkScreenOffUnsupported(string deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey)) return;

        _settings.ScreenOffUnsupportedDeviceKeys ??= new List<string>();
        var list = _settings.ScreenOffUnsupportedDeviceKeys;

        if (list.Any(x => string.Equals(x, deviceKey, StringComparison.OrdinalIgnoreCase)))
            return;

        list.Add(deviceKey);
        BralenorSettingsStore.Save(_settings);
    }

    /// <summary>
    /// One-shot fallback: restart scrcpy with the saved arguments that lack screen-off. The flag is
    /// set before trying, so a failed or repeated early exit cannot loop. It needs a connected
    /// agent and saved base arguments.
    /// </summary>
    private async Task<bool> TryAutoRetryScrcpyWithoutScreenOffAsync()
    {
        if (_screenOffRetryAttempted) return false;
        if (_shutdownInProgress) return false;
        if (!_agentConnected) return false;
        if (_scrcpy is null) return false;
        if (_lastScrcpyArgsBaseNoScreenOff is null || _lastScrcpyArgsBaseNoScreenOff.Length == 0) return false;

        _screenOffRetryAttempted = true;

        try
        {
            StopScrcpyWatch();
            try { _scrcpy.Stop(); } catch { /* ignore */ }
            // Short pause between stop and start, presumably so the old scrcpy process has let go
            // of the device before the new one starts.
            await Task.Delay(220);

            _lastScrcpyFps = null;
            _sessionStartUtc = DateTime.UtcNow;
            _sessionTurnScreenOff = false;
            _lastUserPresentSeqSeen = 0;
            _pendingScreenOffReapplyAtUtc = null;
            _lastScreenOffReappliedUtc = DateTime.MinValue;
            _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;

            _scrcpy.Start(_lastScrcpyArgsBaseNoScreenOff);
            _lastScrcpyArgsEffective = _lastScrcpyArgsBaseNoScreenOff;

            // The session stays marked as started and the watchdog is re-armed, so the user does
            // not have to press Start again.
            _sessionStarted = true;
            StartScrcpyWatch();

            AppendLog("scrcpy reiniciado automaticamente SEM tela desligada (fallback).");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("Falha ao reiniciar scrcpy sem tela desligada: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs from the watchdog. When the scheduled reapply time has passed, the schedule is consumed
    /// and scrcpy gets a planned restart with the current arguments, unless the last reapply was
    /// under 20 s ago. A reapply that falls inside the cooldown is dropped, not deferred.
    /// </summary>
    private async Task TryReapplyDeviceScreenOffIfScheduledAsync()
    {
        if (_shutdownInProgress) return;
        if (!_sessionStarted) return;
        if (!_sessionTurnScreenOff) return;

        if (_pendingScreenOffReapplyAtUtc is null)
            return;

        var now = DateTime.UtcNow;
        if (now < _pendingScreenOffReapplyAtUtc.Value)
            return;

        // consome o pending para evitar repetição
        _pendingScreenOffReapplyAtUtc = null;

        if ((now - _lastScreenOffReappliedUtc) < ScreenOffReapplyCooldown)
            return;

        if (await TryPlannedRestartScrcpyAsync())
        {
            _lastScreenOffReappliedUtc = now;
            AppendLog("Reapliquei tela desligada após unlock (scrcpy restart auto via USER_PRESENT).");
        }
    }

    /// <summary>
    /// Schedules a screen-off reapply 5 s after each new unlock counter value, but only during a
    /// session started with screen-off. A counter of 0 or below is ignored. The seen value is reset
    /// at each start, so the first positive value polled after a start also counts as new.
    /// </summary>
    private void HandleUserPresentSignal(long seq)
    {
        if (seq <= 0) return;
        if (seq == _lastUserPresentSeqSeen) return;
        _lastUserPresentSeqSeen = seq;

        // Só reaplica se estamos com scrcpy ativo e a opção está marcada.
        if (!_sessionStarted) return;
        if (!_sessionTurnScreenOff) return;

        // Agenda para sobrepor o "volta por ter movido o mouse"
        _pendingScreenOffReapplyAtUtc = DateTime.UtcNow.Add(ScreenOnReapplyDelay);
        AppendLog("Unlock detectado (Android USER_PRESENT). Vou reaplicar tela desligada em alguns segundos…");
    }

    /// <summary>
    /// Restarts scrcpy with the arguments already in use, inside a window in which exits are
    /// ignored. The window opens at now+4 s before the stop, and the finally block stretches it to
    /// at least 2 s after the attempt ends. Example: starting at T, stop plus 250 ms plus start
    /// ends near T+0.3 s, so T+4 s stays.
    /// </summary>
    private async Task<bool> TryPlannedRestartScrcpyAsync()
    {
        if (_shutdownInProgress) return false;
        if (!_sessionStarted) return false;
        if (_scrcpy is null) return false;
        if (_lastScrcpyArgsEffective is null || _lastScrcpyArgsEffective.Length == 0) return false;
        if (IsInPlannedScrcpyRestartWindow()) return false; // evita reentrância/loop

        // Opening the window before stopping scrcpy keeps the poller and the watchdog from
        // reporting the stop as an unexpected exit.
        _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.UtcNow.AddSeconds(4);

        try
        {
            StopScrcpyWatch();
            try { _scrcpy.Stop(); } catch { /* ignore */ }
            await Task.Delay(250);

            _lastScrcpyFps = null;
            _sessionStartUtc = DateTime.UtcNow;

            _scrcpy.Start(_lastScrcpyArgsEffective);
            StartScrcpyWatch();

            return true;
        }
        catch (Exception ex)
        {
            AppendLog("Falha ao reaplicar tela desligada (restart scrcpy): " + ex.Message);
            return false;
        }
        finally
        {
            // Evita watchdog reagir tarde demais
            var until = DateTime.UtcNow.AddSeconds(2);
            if (until > _scrcpyPlannedRestartIgnoreUntilUtc)
                _scrcpyPlannedRestartIgnoreUntilUtc = until;
        }
    }

    /// <summary>
    /// Keeps the poller and the watchdog from both handling the same exit.
    /// </summary>
    private bool _scrcpyExitHandlingInProgress;

    /// <summary>
    /// Handles scrcpy stopping on its own. An exit within 5 s of a start with screen-off marks the
    /// device as unsupported and tries one restart without screen-off; if that works, the session
    /// continues. Otherwise, or for any other exit, the session is stopped and disconnected without
    /// sending a stop ack.
    /// </summary>
    private async Task HandleScrcpyUnexpectedExitAsync(string reason)
    {
        if (!_sessionStarted) return;
        if (_scrcpyExitHandlingInProgress) return;
        _scrcpyExitHandlingInProgress = true;
        try
        {
            if (IsInPlannedScrcpyRestartWindow()) return;

            // Example: screen-off enabled, scrcpy started at T and gone at T+3 s. That is within
            // the 5 s window, so it is treated as incompatibility; at T+8 s it would be an
            // ordinary exit.
            var looksLikeScreenOffIncompat =
                _sessionTurnScreenOff &&
                _sessionStartUtc is not null &&
                (DateTime.UtcNow - _sessionStartUtc.Value) <= ScreenOffEarlyExitWindow;

            if (looksLikeScreenOffIncompat)
            {
                AppendLog("Possível incompatibilidade: scrcpy encerrou logo após iniciar com tela desligada.");
                // Persiste blacklist para futuras sessões
                if (!string.IsNullOrWhiteSpace(_lastScreenOffDeviceKey))
                    MarkScreenOffUnsupported(_lastScreenOffDeviceKey);

                // Tenta re-subir SEM o desligamento (melhor UX que cair a sessão)
                if (await TryAutoRetryScrcpyWithoutScreenOffAsync())
                {
                    MessageBox.Show(
                        "Este dispositivo parece não ser compatível com a opção \"Desligar tela do dispositivo ao iniciar o espelhamento\".\n\n" +
                        "O Nublóid aplicou um fallback automático e reiniciou o espelhamento SEM desligar a tela.\n\n" +
                        "Sugestão: desative essa opção. Se a ideia for economizar bateria, reduza o brilho do aparelho ao mínimo.",
                        "Nublóid Desktop",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "Este dispositivo parece não ser compatível com a opção \"Desligar tela do dispositivo ao iniciar o espelhamento\".\n\n" +
                    "Sugestão: desative essa opção e, se a ideia for economizar bateria, reduza o brilho do aparelho ao mínimo.",
                    "Nublóid Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                AppendLog("scrcpy foi encerrado (provavelmente janela fechada). Encerrando sessão e desconectando…");
            }

            // Se for incompat graças, ainda encerrar sessão graciosamente
            await StopSessionAndDisconnectAsync(reason, sendStopAck: false);
            // This is reached after the retry failed or for an ordinary exit. The early return
            // above covers only a successful fallback.
            return;
        }
        finally { _scrcpyExitHandlingInProgress = false; }
    }
    /// <summary>
    /// Full stop: stop scrcpy and the timers, clear all session and screen-off state, optionally
    /// ack the device's stop request, send a best-effort master disconnect, and remove the forward.
    /// _shutdownInProgress is held during the whole sequence and released in the finally block.
    /// </summary>
    private async Task StopSessionAndDisconnectAsync(string reason, bool sendStopAck = false)
    {
        if (_shutdownInProgress) return;
        // This flag doubles as the re-entrancy guard. A second stop, from the button or from a
        // poll, returns at the first line while this one runs.
        _shutdownInProgress = true;
        UpdateUiState();

        // The port is captured before anything is cleared, so the ack, the disconnect and the
        // forward removal all go to the same forwarded port.
        var portForCalls = _agentLocalPort;

        try
        {
            StopScrcpyWatch();
            StopTelemetryPolling();

            if (_scrcpy?.IsRunning == true)
            {
                _scrcpy.Stop();
                AppendLog("scrcpy parado.");
            }

            _sessionStarted = false;
            _sessionStartUtc = null;
            _sessionTurnScreenOff = false;
            _lastUserPresentSeqSeen = 0;
            _pendingScreenOffReapplyAtUtc = null;
            _lastScreenOffReappliedUtc = DateTime.MinValue;
            _screenOffRetryAttempted = false;
            _lastScrcpyArgsBaseNoScreenOff = null;
            _lastScrcpyArgsEffective = null;
            _lastScreenOffDeviceKey = null;
            _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;

            // The ack is only sent when the device asked to stop. A stop started from the desktop
            // passes false.
            if (sendStopAck && portForCalls > 0)
            {
                var ok = await _agent.TryStopAckAsync(portForCalls);
                AppendLog(ok
                    ? "Stop atendido (ACK enviado ao Android)."
                    : "Stop atendido, mas falhou ao enviar ACK (Android pode manter bloqueio).");
            }

            // Best-effort: avisa o Android que o Desktop está desconectando (evita estado preso em stopRequested/session.connected).
            if (portForCalls > 0)
            {
                try
                {
                    await _agent.TryMasterDisconnectAsync(portForCalls, reason: reason, force: true);
                }
                catch { /* never throw */ }
            }

            // Estado do transport fica em “desconectado”, mas preservamos leitura.
            _agentConnected = false;
            StopAgentPolling();

            if (_adb != null && _forwardActive && !string.IsNullOrWhiteSpace(_connectedSerial) && portForCalls > 0)
            {
                try { await _adb.RemoveForwardAgentPortLocalAsync(_connectedSerial!, portForCalls); } catch { }
            }

            _forwardActive = false;
            _connectedSerial = null;
            _agentLocalPort = 0;

            _sessionToken = null;
            _sessionId = null;

            _agent.SessionToken = null;
            _agent.SessionId = null;

            AppendLog("Desconectado do Agent. (" + reason + ")");
        }
        finally
        {
            // Runs even if a step above threw, so the profile and telemetry displays are reset and
            // the buttons are enabled again.
            ResetProfileReconciliationState();
            _lastTelemetry = null;
            _lastScrcpyFps = null;
            UpdateTelemetryText(null);

            _shutdownInProgress = false;
            UpdateUiState();
        }
    }

    /// <summary>
    /// 2 s telemetry poll with one immediate read. An earlier timer is stopped first.
    /// </summary>
    private void StartTelemetryPolling()
    {
        StopTelemetryPolling();
        _telemetryPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        _telemetryPollTimer.Tick += async (_, _) => await PollTelemetryAsync();
        _telemetryPollTimer.Start();

        _ = PollTelemetryAsync();
    }

    /// <summary>
    /// Stopping also blanks the telemetry line, so old figures never stay on screen after a
    /// disconnect.
    /// </summary>
    private void StopTelemetryPolling()
    {
        if (_telemetryPollTimer != null)
        {
            _telemetryPollTimer.Stop();
            _telemetryPollTimer = null;
        }

        _lastTelemetry = null;
        UpdateTelemetryText(null);
    }

    /// <summary>
    /// Reads telemetry and redraws it. A null result is stored as well, which shows "-" until the
    /// next good read. The in-progress flag skips ticks while a request is still pending.
    /// </summary>
    private async Task PollTelemetryAsync()
    {
        if (_shutdownInProgress) return;
        if (!_agentConnected) return;
        if (_agentLocalPort <= 0) return;

        if (_telemetryPollInProgress) return;
        _telemetryPollInProgress = true;
        try
        {
            var t = await _agent.TryGetTelemetryAsync(_agentLocalPort);
            _lastTelemetry = t;
            UpdateTelemetryText(t);
        }
        finally
        {
            _telemetryPollInProgress = false;
        }
    }

    /// <summary>
    /// One status line covering CPU, process CPU, PSS, system RAM, battery, thermal status and FPS.
    /// Any null field shows as "-". The RAM part is "Sys -" only when all three RAM fields are
    /// null. FPS is shown only while a session runs.
    /// </summary>
    private void UpdateTelemetryText(TelemetryDto? t)
    {
        if (!_agentConnected || t == null)
        {
            TelemetryText.Text = "Telemetria: -";
            return;
        }

        string sysPart;
        if (t.ramUsedPctAvg != null || t.ramAvailMb != null || t.ramTotalMb != null)
        {
            var sysPct = t.ramUsedPctAvg == null ? "-" : t.ramUsedPctAvg.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            var sysAvail = t.ramAvailMb?.ToString(CultureInfo.InvariantCulture) ?? "-";
            var sysTotal = t.ramTotalMb?.ToString(CultureInfo.InvariantCulture) ?? "-";
            sysPart = $"Sys {sysPct} ({sysAvail}/{sysTotal}MB)";
        }
        else
        {
            sysPart = "Sys -";
        }

        var fpsPart = _sessionStarted ? FormatInt("FPS ", _lastScrcpyFps, "") : "FPS -";

        TelemetryText.Text =
            $"{FormatDouble("CPU ", t.cpuTotalPctAvg, "%")} | {FormatDouble("Proc ", t.cpuProcPctAvg, "%")} | {FormatDouble("PSS ", t.pssMb, "MB")} | " +
            sysPart + " | " +
            $"{FormatInt("Bat ", t.batteryTempC, "°C")} {FormatInt("", t.batteryLevelPct, "%")} | {FormatInt("Thermal ", t.thermalStatus, "")} | {fpsPart}";
    }

    /// <summary>
    /// Asks scrcpy to list the device's encoders. It returns true or false depending on whether
    /// "h265" or "hevc" appears in the combined output, in any letter case. It returns null when
    /// the answer is unknown: no scrcpy path, a non-zero exit, the 10 s timeout raising an error,
    /// or any exception.
    /// </summary>
    private async Task<bool?> TryScrcpySupportsHevcAsync(string serial)
    {
        if (string.IsNullOrWhiteSpace(_scrcpyExePath)) return null;

        try
        {
            var workDir = Path.GetDirectoryName(_scrcpyExePath);
            if (string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir))
                workDir = AppContext.BaseDirectory;

            // Quotes and trailing backslashes are removed so the serial cannot end the quoted
            // argument early. A trailing backslash would otherwise escape the closing quote.
            var safeSerial = (serial ?? "").Replace("\"", "").TrimEnd('\\');

            var (code, stdout, stderr) = await ProcessUtil.RunAsync(
                _scrcpyExePath,
                $"-s \"{safeSerial}\" --list-encoders",
                timeoutMs: 10000,
                workingDirectory: workDir
            );


            if (code != 0)
            {
                AppendLog("INFO: não consegui confirmar encoders via scrcpy --list-encoders (seguindo sem preflight).");
                return null;
            }

            var allText = (stdout + "\n" + stderr).ToLowerInvariant();
            var hasHevc = allText.Contains("h265") || allText.Contains("hevc");
            return hasHevc;
        }
        catch
        {
            return null;
        }
    }

    // ---- UI buttons ----
    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        => await RefreshDevicesAsync();

    /// <summary>
    /// The buttons are refreshed after connecting, whether the connect succeeded or not.
    /// </summary>
    private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAgentAsync();
        UpdateUiState();
    }

    /// <summary>
    /// Starts mirroring. It sends the chosen profile to the agent, falls back to h264 if the device
    /// reports no HEVC encoder, resets screen-off state, builds the scrcpy arguments with
    /// "--print-fps", and optionally adds "--turn-screen-off" unless the device is on the
    /// unsupported list. It then launches scrcpy and starts the watchdog.
    /// </summary>
    private async void StartBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_adb == null || _scrcpy == null) return;
        if (_shutdownInProgress) return;

        if (!_agentConnected || _agentLocalPort <= 0)
        {
            AppendLog("Ação requerida: clique primeiro em CONECTAR para sincronizar com o Android.");
            UpdateUiState();
            return;
        }

        if (DeviceCombo.SelectedItem is not AdbDevice dev || !dev.IsReady)
        {
            AppendLog("Selecione um dispositivo pronto (estado=dispositivo).");
            return;
        }

        var profile = ProfileCombo.SelectedItem as Profiles.Profile ?? Profiles.All[0];

        // A failed profile sync is logged, but the start goes on. _uiProfileDirty is cleared only
        // on success, so the combo keeps priority over agent reports until the agent has the
        // profile.
        var sync = await _agent.TrySetProfileAsync(profile.Id, _agentLocalPort);
        AppendLog(sync ? "Perfil sincronizado no Android Agent: " + profile.Id : "Não consegui sincronizar o perfil no Agent (seguindo mesmo assim).");

        if (sync) _uiProfileDirty = false;

        string? codecOverride = null;

        // Only an explicit false switches to h264. An unknown (null) answer keeps h265.
        if (string.Equals(profile.VideoCodec, "h265", StringComparison.OrdinalIgnoreCase))
        {
            var hasHevc = await TryScrcpySupportsHevcAsync(dev.Serial);
            if (hasHevc == false)
            {
                codecOverride = "h264";
                AppendLog("WARN: este dispositivo não reportou encoder H.265/HEVC; usando fallback H.264 para evitar falha no scrcpy.");
            }
        }

        // Reset estado de screen-off control para sessão nova
        _screenOffRetryAttempted = false;
        _lastScrcpyArgsBaseNoScreenOff = null;
        _lastScrcpyArgsEffective = null;
        _lastScreenOffDeviceKey = null;
        _lastUserPresentSeqSeen = 0;
        _pendingScreenOffReapplyAtUtc = null;
        _lastScreenOffReappliedUtc = DateTime.MinValue;
        _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;

        // "--print-fps" is always added, because OnScrcpyLine relies on scrcpy reporting FPS to
        // fill the telemetry line.
        var baseArgs = Profiles.ToScrcpyArgs(profile, dev.Serial, videoCodecOverride: codecOverride).ToList();
        baseArgs.Add("--print-fps");

        var wantsTurnScreenOff = TurnScreenOffCheckBox.IsChecked == true;
        if (wantsTurnScreenOff)
        {
            _lastScreenOffDeviceKey = BuildScreenOffDeviceKey(dev);

            // A device on the unsupported list starts without screen-off, and no fallback
            // arguments are saved, so the automatic retry cannot trigger for it.
            if (IsScreenOffUnsupported(_lastScreenOffDeviceKey))
            {
                AppendLog("INFO: este dispositivo está marcado como incompatível com \"tela desligada\"; iniciando sem --turn-screen-off.");
                wantsTurnScreenOff = false;
            }
            else
            {
                // Guarda base para fallback automático
                _lastScrcpyArgsBaseNoScreenOff = baseArgs.ToArray();
            }
        }

        var scrcpyArgs = baseArgs.ToList();
        var applyTurnScreenOff = wantsTurnScreenOff;
        if (applyTurnScreenOff)
            scrcpyArgs.Add("--turn-screen-off");

        AppendLog("Iniciando scrcpy: " + string.Join(" ", scrcpyArgs));

        try
        {
            _lastScrcpyFps = null;
            _sessionStartUtc = DateTime.UtcNow;
            _sessionTurnScreenOff = applyTurnScreenOff;

            // The effective arguments are recorded only after Start returns, so a launch that
            // throws leaves nothing for planned restarts to reuse.
            _scrcpy.Start(scrcpyArgs.ToArray());
            _lastScrcpyArgsEffective = scrcpyArgs.ToArray();

            _sessionStarted = true;
            StartScrcpyWatch();

            AppendLog(applyTurnScreenOff ? "scrcpy iniciado (tela desligada habilitada)." : "scrcpy iniciado.");
        }
        catch (Exception ex)
        {
            // Undoes every session flag set above, so a failed launch leaves the window ready for
            // another Start.
            _sessionStarted = false;
            StopScrcpyWatch();
            _sessionStartUtc = null;
            _sessionTurnScreenOff = false;

            _screenOffRetryAttempted = false;
            _lastScrcpyArgsBaseNoScreenOff = null;
            _lastScrcpyArgsEffective = null;
            _lastScreenOffDeviceKey = null;
            _lastUserPresentSeqSeen = 0;
            _pendingScreenOffReapplyAtUtc = null;
            _lastScreenOffReappliedUtc = DateTime.MinValue;
            _scrcpyPlannedRestartIgnoreUntilUtc = DateTime.MinValue;

            AppendLog("Falha ao iniciar scrcpy: " + ex.Message);
        }

        UpdateProfileStatusText(_lastAgentProfileId);
        UpdateTelemetryText(_lastTelemetry);
        UpdateUiState();
    }

    /// <summary>
    /// Does nothing except refresh the buttons when a stop is already running or nothing is linked.
    /// Otherwise it stops without a device ack.
    /// </summary>
    private async void StopBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_shutdownInProgress)
        {
            UpdateUiState();
            return;
        }

        if (!HasActiveLinksOrSession())
        {
            UpdateUiState();
            return;
        }

        await StopSessionAndDisconnectAsync("Parar solicitado no Desktop", sendStopAck: false);
    }

    /// <summary>
    /// Exit is refused while anything is linked. When it is allowed, _allowClose lets the Closing
    /// handler pass.
    /// </summary>
    private void ExitBtn_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveLinksOrSession())
        {
            AppendLog("Para sair, primeiro clique em PARAR para desconectar.");
            UpdateUiState();
            return;
        }

        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Cancels any close other than the exit button while links are active, such as the title-bar X
    /// or Alt+F4, and tells the user to press Stop first.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
            return;

        if (HasActiveLinksOrSession())
        {
            e.Cancel = true;
            AppendLog("Antes de fechar, clique em PARAR para desconectar (sem deixar rastros).");
            MessageBox.Show("Antes de fechar, clique em PARAR para desconectar.", "Nublóid Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateUiState();
        }
    }

    /// <summary>
    /// A user profile pick is marked as pending and, when connected, sent to the agent. A success
    /// clears the pending mark, and the status is then refreshed from the agent. Picks made while a
    /// sync is already running stay marked, but are not sent until Start.
    /// </summary>
    private async void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_programmaticProfileChange) return;
        if (_shutdownInProgress) return;

        var p = ProfileCombo.SelectedItem as Profiles.Profile;
        if (p is null) return;

        _uiProfileDirty = true;
        UpdateProfileStatusText(_lastAgentProfileId);

        if (!_agentConnected) return;
        if (_profileSyncInProgress) return;
        if (_agentLocalPort <= 0) return;

        _profileSyncInProgress = true;
        try
        {
            var ok = await _agent.TrySetProfileAsync(p.Id, _agentLocalPort);
            AppendLog(ok
                ? "Perfil sincronizado no Android Agent (mudança no combo): " + p.Id
                : "Falha ao sincronizar perfil no Agent (mudança no combo): " + p.Id + " (será aplicado no Iniciar).");

            if (ok) _uiProfileDirty = false;

            // tenta refletir o estado do Android, sem interferir digitação
            await PollAgentOnceForUiSyncAsync("profile-change");
        }
        finally
        {
            _profileSyncInProgress = false;
            UpdateProfileStatusText(_lastAgentProfileId);
        }
    }

    /// <summary>
    /// Shows the agent's profile and, when idle, pulls the combo to it. This is skipped while a
    /// session runs, while a user edit is pending, or when the id is not in Profiles.All or not in
    /// the transport-filtered list. A blank id only updates the status line.
    /// </summary>
    private void HandleAgentReportedProfile(string? agentProfileIdRaw)
    {
        var agentProfileId = NormalizeProfileId(agentProfileIdRaw);
        UpdateProfileStatusText(agentProfileId);

        if (string.IsNullOrWhiteSpace(agentProfileId))
            return;

        if (!string.Equals(_lastAgentProfileId, agentProfileId, StringComparison.OrdinalIgnoreCase))
        {
            _lastAgentProfileId = agentProfileId;
            AppendLog("Agent reports selectedProfileId=" + agentProfileId);
        }

        var windowsProfileId = (ProfileCombo.SelectedItem as Profiles.Profile)?.Id;

        if (_sessionStarted)
            return;

        if (_uiProfileDirty)
            return;

        if (!string.Equals(windowsProfileId, agentProfileId, StringComparison.OrdinalIgnoreCase))
        {
            var match = Profiles.All.FirstOrDefault(p =>
                string.Equals(p.Id, agentProfileId, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                AppendLog("WARN: Agent selectedProfileId=" + agentProfileId + " não existe em Profiles.All. Mantendo seleção do Windows.");
                return;
            }

            var itemsSource = ProfileCombo.ItemsSource as IEnumerable<Profiles.Profile>;
            if (itemsSource != null && !itemsSource.Any(p => p.Id.Equals(agentProfileId, StringComparison.OrdinalIgnoreCase)))
                return;

            // The combo is changed under the programmatic flag, so this reconciliation is not
            // taken for a user pick and sent back to the agent.
            _programmaticProfileChange = true;
            try { ProfileCombo.SelectedItem = match; }
            finally { _programmaticProfileChange = false; }

            AppendLog("UI profile=" + (windowsProfileId ?? "(none)") +
                      " -> reconciled to " + agentProfileId);
            UpdateProfileStatusText(agentProfileId);
        }
    }

    /// <summary>
    /// A blank or whitespace id becomes null; any other id is trimmed. Example: " high " becomes
    /// "high".
    /// </summary>
    private static string? NormalizeProfileId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return id.Trim();
    }

    /// <summary>
    /// Forgets the agent's last profile and any pending edit. Every disconnect path calls this so
    /// the next connection starts neutral.
    /// </summary>
    private void ResetProfileReconciliationState()
    {
        _lastAgentProfileId = null;
        _uiProfileDirty = false;
        UpdateProfileStatusText(null);
    }

    /// <summary>
    /// Shows only the Android profile when it matches the combo. Otherwise both profiles are shown,
    /// with "(pending)" added while a user edit has not yet been synced. It shows "-" while
    /// disconnected or when no id is known.
    /// </summary>
    private void UpdateProfileStatusText(string? androidProfileId)
    {
        if (!_agentConnected || string.IsNullOrWhiteSpace(androidProfileId))
        {
            ProfileStateText.Text = "Android: -";
            return;
        }

        var windowsId = (ProfileCombo.SelectedItem as Profiles.Profile)?.Id;
        if (string.Equals(windowsId, androidProfileId, StringComparison.OrdinalIgnoreCase))
        {
            ProfileStateText.Text = "Android: " + androidProfileId;
        }
        else
        {
            if (_uiProfileDirty)
                ProfileStateText.Text = $"Android: {androidProfileId} | Windows: {windowsId ?? "-"} (pendente)";
            else
                ProfileStateText.Text = "Android: " + androidProfileId + " | Windows: " + (windowsId ?? "-");
        }
    }

    /// <summary>
    /// Adds a local-time-stamped line and scrolls to it. The log box is touched directly, so
    /// callers must be on the UI thread.
    /// </summary>
    private void AppendLog(string msg)
    {
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }
}
