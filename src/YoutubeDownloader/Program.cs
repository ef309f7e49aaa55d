/*
 * Runs the application's entry point in one of two modes. With --self-check it works through a
 * fixed series of assertions in place of a normal start: link and web-handoff parsing, bundled
 * tools, the WebView2 runtime, main-window checks, progress parsing, the account client against a
 * local test handler, process cancellation and format selection. Each failed assertion throws
 * InvalidOperationException out of Main. Otherwise it applies updates, uninstalls or runs setup as
 * asked, keeps to a single running instance by way of a named mutex, and then opens the main
 * window with any link that arrived as an argument.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace YoutubeDownloader;

// Punto de entrada de la aplicación, integrado con su instalador.
static class Program
{
    /// <summary>
    /// Windows Forms and WebView2 need a single-threaded apartment on the UI thread, so Main must
    /// keep this attribute.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The self-check path never shows a window, and it returns before any install, update or
        // mutex logic runs.
        if (args.Contains("--self-check"))
        {
            // Both results are checked: the expected update download address must be accepted, and
            // the same file name on a different host must be rejected.
            if (!AppUpdateClient.IsAllowedDownloadUri(new("https://updates.example/supertubedownloaderx/downloads/SUPER_TUBE_DOWNLOADER_X_Setup.exe"), "SUPER_TUBE_DOWNLOADER_X_Setup.exe") || AppUpdateClient.IsAllowedDownloadUri(new("https://example.com/SUPER_TUBE_DOWNLOADER_X_Setup.exe"), "SUPER_TUBE_DOWNLOADER_X_Setup.exe"))
                throw new InvalidOperationException("La validación de origen de actualizaciones es incorrecta.");
            // In single-video mode (false) each of these must be rejected: text that is not a
            // link, pages without a video, a too-short id, a channel, a lookalike host, and a
            // short link with an extra path segment.
            foreach (string invalid in new[] { "cualquier cosa", "https://www.youtube.com/", "https://www.youtube.com/results?search_query=gatos", "https://www.youtube.com/watch?v=123", "https://www.youtube.com/@canal", "https://youtube.com.ejemplo.com/watch?v=MtN1YnoL46Q", "https://youtu.be/MtN1YnoL46Q/extra" })
                if (YoutubeLink.TryParse(invalid, false, out _)) throw new InvalidOperationException("Se aceptó un enlace inválido: " + invalid);
            // All four forms must reduce to the same canonical watch URL, which shows that the
            // list parameter is dropped when playlists are off.
            foreach (string valid in new[] { "https://youtu.be/MtN1YnoL46Q", "https://www.youtube.com/watch?v=MtN1YnoL46Q&list=RD1234567890", "https://www.youtube.com/shorts/MtN1YnoL46Q", "https://music.youtube.com/watch?v=MtN1YnoL46Q" })
                if (!YoutubeLink.TryParse(valid, false, out string canonicalValid) || canonicalValid != "https://www.youtube.com/watch?v=MtN1YnoL46Q")
                    throw new InvalidOperationException("Video válido rechazado.");
            // The list value is returned as it stands, mix prefix included, and a link without a
            // list must yield false.
            if (!YoutubeLink.TryGetPlaylistId("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=RDdQw4w9WgXcQ&start_radio=1", out string mixPlaylist) || mixPlaylist != "RDdQw4w9WgXcQ" ||
                YoutubeLink.TryGetPlaylistId("https://youtu.be/dQw4w9WgXcQ", out _))
                throw new InvalidOperationException("No se detectó correctamente la playlist opcional del enlace.");
            if (!YoutubeLink.TryParse("https://www.youtube.com/watch?v=MtN1YnoL46Q&list=PL1234567890", true, out _) ||
                YoutubeLink.TryParse("https://www.youtube.com/results?search_query=playlist", true, out _))
                throw new InvalidOperationException("Validación de playlists incorrecta.");
            // With playlists on, a mix keeps both its starting video and its list, while extra
            // parameters such as start_radio are removed.
            if (!YoutubeLink.TryParse("https://www.youtube.com/watch?v=ZLKZKmdZEjM&list=RDZLKZKmdZEjM&start_radio=1", true, out string mixSingle) ||
                mixSingle != "https://www.youtube.com/watch?v=ZLKZKmdZEjM&list=RDZLKZKmdZEjM")
                throw new InvalidOperationException("No se conservó el video inicial del mix.");
            // A short link that carries a list is rewritten into the canonical watch form, list
            // included.
            if (!YoutubeLink.TryParse("https://youtu.be/ZLKZKmdZEjM?list=RDZLKZKmdZEjM", true, out string mixShort) ||
                mixShort != "https://www.youtube.com/watch?v=ZLKZKmdZEjM&list=RDZLKZKmdZEjM")
                throw new InvalidOperationException("No se conservó la playlist de un enlace corto.");
            string webPlaylistUrl = "https://www.youtube.com/watch?v=ZLKZKmdZEjM&list=RDZLKZKmdZEjM";
            // The first handoff must map to the options record ("ba", true, "mp3", 4), compared by
            // value. The second shows that parameter names and values are matched without regard
            // to case. The last four must fail: a non-boolean playlist flag, a repeated url, a
            // non-YouTube url and an unknown format.
            if (!WebHandoff.TryParse("supertubedownloaderx://download/?url=" + Uri.EscapeDataString(webPlaylistUrl) +
                    "&playlist=1&media=audio&format=mp3", out WebHandoff? playlistHandoff) || playlistHandoff is not { Playlist: true, Audio: true } ||
                playlistHandoff.Format != "mp3" ||
                playlistHandoff.Options != new DownloadOptions("ba", true, "mp3", 4) ||
                !WebHandoff.TryParse("supertubedownloaderx://download/?URL=" + Uri.EscapeDataString("https://youtu.be/ZLKZKmdZEjM?list=RDZLKZKmdZEjM") +
                    "&playlist=TRUE&media=AUDIO&format=MP3", out WebHandoff? cleanedHandoff) || cleanedHandoff is not { Playlist: true, Audio: true, Format: "mp3" } ||
                WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FMtN1YnoL46Q&playlist=maybe", out _) ||
                WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FMtN1YnoL46Q&url=https%3A%2F%2Fyoutu.be%2FZLKZKmdZEjM", out _) ||
                WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fexample.com%2F&media=audio&format=mp3", out _) ||
                WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FMtN1YnoL46Q&format=bad", out _))
                throw new InvalidOperationException("El enlace transferido desde la web no se validó correctamente.");
            // The tools are checked first and then prepared. GetAwaiter().GetResult() blocks and
            // rethrows the original exception rather than an AggregateException.
            BundledRuntime.CheckEmbeddedTools();
            BundledRuntime.EnsureReadyAsync().GetAwaiter().GetResult();
            // An empty or blank version string counts as WebView2 being absent.
            if (string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                throw new InvalidOperationException("No se encontró Microsoft Edge WebView2 Runtime en este equipo.");
            // The form is built and disposed without Application.Run, so these checks drive it
            // directly, with no message loop.
            using (var form = new MainForm())
            {
                form.CheckInitialValidation();
                form.CheckQueue();
                form.CheckMenus();
                form.CheckAppearance();
            }
            // Downloaded 50 of total 100 gives Percent 50, while count 4 shows up as Total.
            // Malformed JSON must give null, and a null total must give a null Percent.
            DownloadProgress? progress = DownloadProgress.Parse("TUBE_PROGRESS:" + """{"downloaded":50,"total":100,"count":4,"index":2,"status":"downloading"}""");
            if (progress?.Percent != 50 || progress.Total != 4 || DownloadProgress.Parse("TUBE_PROGRESS:{bad") is not null ||
                DownloadProgress.Parse("TUBE_PROGRESS:" + """{"total":null}""")?.Percent is not null)
                throw new InvalidOperationException("Progreso incorrecto.");
            // Numbers sent as strings are accepted, and "NA" for count and index must not block
            // the percentage.
            DownloadProgress? playlistPercent = DownloadProgress.Parse("TUBE_PROGRESS:" + """{"downloaded":"50","total":"100","count":"NA","index":"NA","status":"downloading"}""");
            if (playlistPercent?.Percent != 50) throw new InvalidOperationException("No se interpretó el progreso con total de playlist desconocido.");
            // Creating MainForm above can install a Windows Forms synchronization context.
            // Clearing it keeps the blocked awaits below from posting continuations to a message
            // loop that is not running.
            SynchronizationContext.SetSynchronizationContext(null);
            // Merged best video maps to ("merge.best", "mkv") and best audio in its original
            // container maps to ("audio", "m4a").
            var premiumFormat = MainForm.AccountFormat(new("bv+ba/b", false, "original", 4));
            if (premiumFormat.Remote != "merge.best" || premiumFormat.Format != "mkv" || MainForm.AccountFormat(new("ba", true, "original", 4)) != ("audio", "m4a"))
                throw new InvalidOperationException("Formatos de cuenta incorrectos.");
            // A plain-HTTP remote base must raise ArgumentException. The InvalidOperationException
            // thrown inside the try is not caught here, so accepting HTTP ends the check.
            try { using var _unsecure = new AccountClient(new Uri("http://example.com/api/")); throw new InvalidOperationException("Se aceptó HTTP remoto."); }
            catch (ArgumentException) { /* Canal seguro obligatorio. */ }
            var accountHandler = new AccountClientTestHandler();
            // A loopback HTTP address is allowed, and the injected handler answers every request
            // in place of the network.
            using (var account = new AccountClient(new Uri("http://127.0.0.1:8787/supertubedownloaderx/api/"), accountHandler))
            {
                // The order matters: the first sign-in must demand email verification, and only
                // after verifying and resending does the later sign-in return the profile.
                try { account.SignInAsync("test@example.com", "test-password", "test").GetAwaiter().GetResult(); throw new InvalidOperationException("Se omitió la verificación de correo."); }
                catch (EmailVerificationRequiredException) { }
                account.VerifyEmailAsync("synthetic-code").GetAwaiter().GetResult();
                account.ResendVerificationAsync("test@example.com", "test-password").GetAwaiter().GetResult();
                if (!accountHandler.VerificationRequested) throw new InvalidOperationException("No se solicitó la verificación.");
                if (account.SignInAsync("test@example.com", "test-password").GetAwaiter().GetResult().Nickname != "test") throw new InvalidOperationException("No se obtuvo la cuenta.");
                // The refreshed profile must carry a premium end date, and the payment history
                // must hold exactly one payment of 5000 minor units.
                if (account.RefreshProfileAsync().GetAwaiter().GetResult().PremiumUntil is null ||
                    account.PaymentsAsync().GetAwaiter().GetResult().Single().AmountMinor != 5000)
                    throw new InvalidOperationException("Plan o historial de pagos incorrecto.");
                if (account.QuotaAsync().GetAwaiter().GetResult().Remaining != 2) throw new InvalidOperationException("Cuota incorrecta.");
                // Enqueued ids come back in input order, so the single item must get id 12, and
                // the server queue must then list that same id.
                var enqueuedIds = account.EnqueueAsync([new AccountQueueInput("MtN1YnoL46Q", "Prueba", "video", "mp4")]).GetAwaiter().GetResult();
                var serverQueue = account.QueueAsync().GetAwaiter().GetResult();
                if (enqueuedIds.Count != 1 || enqueuedIds[0] != 12 || serverQueue.Count != 1 || serverQueue[0].Id != 12)
                    throw new InvalidOperationException("Cola de cuenta incorrecta.");
                account.RemoveQueueItemAsync(12).GetAwaiter().GetResult();
                // The free queue is used without the signed-in session. The handler records
                // whether these calls came unauthenticated, and the check asserts that they did.
                var freeQueue = account.FreeQueueAsync().GetAwaiter().GetResult();
                var freeIds = account.EnqueueFreeAsync([new AccountQueueInput("MtN1YnoL46Q", "Invitado", "video", "mp4")]).GetAwaiter().GetResult();
                account.RemoveFreeQueueItemAsync(freeIds[0]).GetAwaiter().GetResult();
                if (freeQueue.Count != 1 || freeQueue[0].Id != 13 || freeIds.Count != 1 || freeIds[0] != 13 || !accountHandler.FreeQueueUnauthenticated)
                    throw new InvalidOperationException("Cola gratuita sin cuenta incorrecta.");
                // Signing out must clear the cached Profile.
                account.SignOutAsync().GetAwaiter().GetResult();
                if (account.Profile is not null) throw new InvalidOperationException("La sesión no se cerró.");
            }
            // Ping with ten echoes runs for several seconds, far longer than the 100 ms token, so
            // the wait can only end through cancellation.
            var cancelStart = new ProcessStartInfo("ping.exe", "-n 10 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process? cancelProcess = Process.Start(cancelStart))
                using (var cancellation = new CancellationTokenSource(100))
                    try { MainForm.WaitForProcessAsync(cancelProcess!, cancellation.Token).GetAwaiter().GetResult(); throw new InvalidOperationException("La cancelación no interrumpió la consulta."); }
                    catch (OperationCanceledException)
                    {
                        // Se terminó el proceso, no solo se abandonó la espera.
                        if (cancelProcess?.HasExited != true) throw new InvalidOperationException("Proceso sin terminar tras cancelar.");
                    }
            // MP3 audio must extract audio, an explicit format id in its original container must
            // not be re-encoded, and an mp4 choice must name mp4 in the arguments.
            if (!new DownloadOptions("ba", true, "mp3", 4).Arguments().Contains("--extract-audio") ||
                new DownloadOptions("137+ba", false, "original", 4).Arguments().Contains("--recode-video") ||
                !new DownloadOptions("bv+ba/b", false, "mp4", 4).Arguments().Contains("mp4"))
                throw new InvalidOperationException("Selección de formatos incorrecta.");
            // Only a 403 response counts. A 429 must not be reported as 403.
            if (!MainForm.IsHttp403("ERROR: unable to download video data: HTTP Error 403: Forbidden") ||
                MainForm.IsHttp403("ERROR: HTTP Error 429: Too Many Requests"))
                throw new InvalidOperationException("Detección del HTTP 403 incorrecta.");
            // The fixture offers one 1080p video-only stream and one audio-only stream.
            using var formats = JsonDocument.Parse("""{"formats":[{"format_id":"137","vcodec":"avc1","acodec":"none","height":1080},{"format_id":"140","vcodec":"none","acodec":"aac"}]}""");
            // Las playlists de cuenta aceptan entradas válidas y omiten datos incompletos de YouTube.
            using var playlistEntries = JsonDocument.Parse("""{"entries":[{"id":"MtN1YnoL46Q","title":"Uno"},null,{"id":"invalid"},{"id":"ZLKZKmdZEjM"}]}""");
            // The null entry and the entry with a malformed id are skipped, and an entry without a
            // title falls back to its id, as in "ZLKZKmdZEjM".
            var safeAccountEntries = MainForm.AccountPlaylistEntries(playlistEntries.RootElement);
            if (safeAccountEntries.Count != 2 || safeAccountEntries[0].Title != "Uno" || safeAccountEntries[1].Title != "ZLKZKmdZEjM")
                throw new InvalidOperationException("Playlist de cuenta inválida.");
            // Without saved preferences, the dialog defaults to the generic best selector even
            // though format 137 is listed.
            using var mediaOptions = new MediaOptionsDialog(formats.RootElement);
            if (mediaOptions.Selection.Selector != "bv+ba/b") throw new InvalidOperationException("Calidad predeterminada incorrecta.");
            foreach (int premiumHeight in new[] { 2160, 4320 })
            {
                // Round-tripping through JSON confirms that the saved height survives
                // serialization.
                var premiumPreferences = JsonSerializer.Deserialize<DownloadPreferences>(JsonSerializer.Serialize(new DownloadPreferences(true, false, premiumHeight, "original", 4)))!;
                using var premiumDialog = new MediaOptionsDialog(formats.RootElement, premiumPreferences);
                // The height cap applies to both the merged selector and its fallback. An original
                // container must not be re-encoded, and the fragment count of 4 must be kept.
                if (premiumDialog.Selection.Selector != $"bv[height<={premiumHeight}]+ba/b[height<={premiumHeight}]" ||
                    premiumDialog.Selection.Arguments().Contains("--recode-video") || premiumDialog.Selection.Fragments != 4)
                    throw new InvalidOperationException("Se alteró la calidad 4K/8K o la preferencia de velocidad.");
            }
            // Saved values are normalized: 999 fragments falls back to 4, and in the audio case
            // the 4320 height plays no part in the resulting options.
            if (new DownloadPreferences(true, true, 4320, "mp3", 999).Options() != new DownloadOptions("ba", true, "mp3", 4))
                throw new InvalidOperationException("No se validaron las preferencias guardadas.");
            // Speed is read in bytes per second (1048576 is 1 MiB/s) and the ETA in seconds.
            DownloadProgress? speed = DownloadProgress.Parse("TUBE_PROGRESS:" + """{"downloaded":50,"total":100,"speed":1048576,"eta":25}""");
            if (speed?.BytesPerSecond != 1048576 || speed.EtaSeconds != 25)
                throw new InvalidOperationException("Velocidad o tiempo restante incorrectos.");
            return;
        }

        // Initialization must come before any form or message box is created.
        ApplicationConfiguration.Initialize();
        // El comando lo lanza el instalador de la versión recién extraída.
        if (args.Contains("--apply-update"))
        {
            // The update is applied and the process exits, without opening a window.
            AppInstaller.ApplyDownloadedUpdate();
            return;
        }
        // Only the first argument that parses as a handoff is kept, or null if none does. It is
        // parsed early so that setup can receive it too.
        WebHandoff? pendingRequest = args.Select(argument => WebHandoff.TryParse(argument, out WebHandoff? request) ? request : null).FirstOrDefault(request => request is not null);
        // Uninstall is checked before the install state, so it works even from an installed copy.
        if (args.Contains("--uninstall")) { AppInstaller.Uninstall(); return; }
        // El ejecutable se ejecuta directamente por primera vez: usar el instalador.
        if (!AppInstaller.IsInstalled()) { AppInstaller.RunSetup(pendingRequest); return; }

        // Una segunda apertura no debe preparar otra ventana.
        using var instance = new Mutex(true, WebHandoff.MutexName, out bool firstInstance);
        // The mutex is held by the using declaration until Main returns, which is after
        // Application.Run ends.
        if (!firstInstance)
        {
            // A null request is forwarded when no link was given, and the message appears only if
            // forwarding fails.
            if (!WebHandoff.ForwardToRunningInstance(pendingRequest?.ToProtocolUri()))
                MessageBox.Show("No se pudo enviar el enlace a la app que ya está abierta. Espera unos segundos y vuelve a intentarlo.", "SUPER TUBE DOWNLOADER X", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The protocol is registered on every start of the primary instance, before the main
        // window opens with any pending link.
        WebHandoff.RegisterProtocol();
        Application.Run(new MainForm(pendingRequest));
    }
}
