/*
 * Runs the main window. A link is validated as it is typed, and PrepareAsync asks yt-dlp for the
 * title and formats; the options dialog and a save location then turn the link into a QueueItem. A
 * direct download runs that item at once, while the queue collects items for ProcessQueue, which
 * runs pending ones in list order. RunAsync, guarded by a one-slot semaphore, is the only place
 * that starts a download process, so at most one download runs at a time; it feeds yt-dlp's
 * progress and printed file paths back to the UI thread. Links from a second start arrive through
 * WndProc, and the Check methods exercise these same members as a self-check.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace YoutubeDownloader;

/// <summary>
/// The main window: the link box, direct downloads and the queue through the bundled yt-dlp, the
/// activity log, the integrated browser, the menus and the light or dark theme.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>One prepared download: options and destination are chosen when it is added.</summary>
    private sealed class QueueItem(string url, bool playlist, string title, DownloadOptions options)
    {
        public string Url { get; } = url;
        public bool Playlist { get; } = playlist;
        public string Title { get; } = title;
        public DownloadOptions Options { get; } = options;
        public QueueState State { get; set; } = QueueState.Pending;
        /// <summary>
        /// The last path yt-dlp printed after moving a file; for a playlist this is the last
        /// video's file, whose folder Saved names.
        /// </summary>
        public string? SavedFile { get; set; }
        /// <summary>What the activity and the final notice name as saved: the file, or a playlist's folder.</summary>
        public string? Saved => Playlist ? Path.GetDirectoryName(SavedFile) : SavedFile;
    }

    /// <summary>
    /// The link that came with the start; the Shown handler downloads it once.
    /// </summary>
    private readonly WebHandoff? _pendingRequest;
    private DownloadPreferences _preferences;
    private readonly MenuStrip _menu = new() { Dock = DockStyle.Top, ForeColor = SystemColors.MenuText };
    private readonly TextBox _link = new() { Width = 560, Font = new Font("Segoe UI", 11F), AccessibleName = "Enlace de YouTube" };
    private readonly StudioButton _download = new() { Text = "Descargar", Tag = "primary", Size = new Size(130, 34), Enabled = false };
    private readonly StudioButton _enqueue = new() { Text = "Agregar a la cola", Size = new Size(160, 34), Enabled = false };
    private readonly StudioButton _themeToggle = new() { Size = new Size(110, 34) };
    private readonly StudioProgressBar _trackProgress = new() { Width = 900, Height = 12, AccessibleName = "Progreso de la pista" };
    /// <summary>
    /// Visible only while a progress line reports a playlist total.
    /// </summary>
    private readonly StudioProgressBar _playlistProgress = new() { Width = 900, Height = 12, Visible = false, AccessibleName = "Videos de la playlist" };
    private readonly Label _status = new() { AutoSize = true, Text = "Listo." };
    private readonly StudioTabs _tabs = new() { Dock = DockStyle.Fill };
    private readonly ListBox _activity = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, HorizontalScrollbar = true };
    private readonly ListView _queue = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None };
    private readonly Panel _browserPanel = new() { Dock = DockStyle.Right, Width = 520, Visible = false };
    private readonly WebView2 _browser = new() { Dock = DockStyle.Fill };
    private readonly ToolStripMenuItem _browserItem = new("Navegador integrado") { CheckOnClick = true };
    private readonly ToolStripMenuItem _hideNotice = new("Ocultar aviso final") { CheckOnClick = true };
    /// <summary>
    /// Row n of _queue always shows _items[n], so RefreshQueue must run after every change for the
    /// index-based queue buttons to stay correct.
    /// </summary>
    private readonly List<QueueItem> _items = [];
    /// <summary>
    /// One slot: a direct download started while the queue is running waits here for its turn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// _paused stops ProcessQueue before its next item, and _processing keeps a second loop from
    /// starting.
    /// </summary>
    private bool _paused, _processing;
    /// <summary>
    /// Token source of the running download, or null when none is running. Cancelling it makes
    /// WaitForProcessAsync kill yt-dlp.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// The last completed file; the Archivo menu opens its folder.
    /// </summary>
    private string? _lastFile;

    /// <summary>Asks where to save: (title, extension, playlist) gives a file, or for a playlist a folder; null when cancelled.</summary>
    internal Func<string, string, bool, string?> AskDestination { get; set; }

    public MainForm(WebHandoff? pendingRequest = null)
    {
        _pendingRequest = pendingRequest;
        // Replaceable; by default it shows the folder or Save As dialog.
        AskDestination = ChooseDestination;
        // Load reports a problem through warning, which is logged only after the layout exists so
        // the activity list can show it.
        _preferences = DownloadPreferences.Load(out var warning);
        Text = StudioTheme.ApplicationName;
        Icon = StudioTheme.AppIcon;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(1120, 720);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BuildMenus();
        BuildLayout();
        ApplyTheme();
        if (warning is not null) Log(warning);
        Log("Pega un enlace de YouTube para empezar.");
        // Both buttons switch on when the text parses as a video or, failing that, as a playlist.
        _link.TextChanged += (_, _) => _download.Enabled = _enqueue.Enabled =
            YoutubeLink.TryParse(_link.Text, false, out _) || YoutubeLink.TryParse(_link.Text, true, out _);
        // A null preset means the options dialog and the destination are both asked for.
        _download.Click += async (_, _) => await DownloadAsync(_link.Text, null);
        _enqueue.Click += async (_, _) => await EnqueueAsync(_link.Text);
        _themeToggle.Click += (_, _) => ToggleTheme();
        // A link that came with the start is downloaded once the window is on screen.
        Shown += async (_, _) => { if (_pendingRequest is not null) await DownloadAsync(_pendingRequest.Url, _pendingRequest); };
    }

    private void BuildMenus()
    {
        ToolStripMenuItem Item(string text, Action action, Keys keys = Keys.None)
        {
            ToolStripMenuItem item = new(text) { ShortcutKeys = keys };
            item.Click += (_, _) => action();
            return item;
        }
        // Checking the Ver item shows the browser panel, and unchecking hides it.
        _browserItem.CheckedChanged += (_, _) => _browserPanel.Visible = _browserItem.Checked;
        // CheckMenus looks these texts up, so renaming a menu item needs the same change there.
        _menu.Items.AddRange([
            new ToolStripMenuItem("Archivo", null,
                Item("Abrir carpeta de descargas", () => OpenFolder(_lastFile is null ? DownloadsFolder : Path.GetDirectoryName(_lastFile)!)),
                Item("Abrir carpeta de última descarga", () => OpenSavedFolder(_lastFile)),
                new ToolStripSeparator(),
                Item("Salir", Close)),
            new ToolStripMenuItem("Editar", null,
                Item("Pegar enlace", () => _link.Text = Clipboard.GetText().Trim()),
                Item("Pausar todo", PauseAll),
                Item("Continuar todo", ContinueAll),
                Item("Quitar todos", ClearQueue)),
            new ToolStripMenuItem("Ver", null,
                _browserItem,
                Item("Actividad", () => _tabs.SelectedIndex = 0),
                Item("Cola", () => _tabs.SelectedIndex = 1),
                Item("Limpiar enlace", _link.Clear),
                Item("Limpiar actividad", _activity.Items.Clear),
                Item("Tema claro u oscuro", ToggleTheme),
                _hideNotice,
                Item("Maximizar ventana", () => WindowState = FormWindowState.Maximized)),
            new ToolStripMenuItem("Herramientas", null,
                Item("Preferencias de descarga", EditPreferences)),
            BuildAccountMenu(),
            new ToolStripMenuItem("Ayuda", null,
                Item("Cómo funciona y guía de opciones", ShowHelp, Keys.F1),
                Item("Acerca de", () => MessageBox.Show(this, $"{StudioTheme.ApplicationName} {GetType().Assembly.GetName().Version}\nVelvilio\n\nDescarga con yt-dlp y FFmpeg; navegador integrado con WebView2.",
                    "Acerca de", MessageBoxButtons.OK, MessageBoxIcon.Information)))]);
        // Naming the strip as MainMenuStrip makes it the form's main menu for keyboard access.
        MainMenuStrip = _menu;
    }

    private void BuildLayout()
    {
        TableLayoutPanel header = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(16, 12, 16, 8) };
        FlowLayoutPanel linkRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        linkRow.Controls.AddRange([_link, _download, _enqueue, _themeToggle]);
        header.Controls.Add(new Label { Text = "Enlace de un video o playlist de YouTube", AutoSize = true });
        header.Controls.Add(linkRow);
        header.Controls.Add(_trackProgress);
        header.Controls.Add(_playlistProgress);
        header.Controls.Add(_status);

        _tabs.TabPages.Add(new TabPage("Actividad"));
        _tabs.TabPages.Add(new TabPage("Cola"));
        _tabs.TabPages[0].Controls.Add(_activity);
        _queue.Columns.Add("Título", 360);
        _queue.Columns.Add("Estado", 110);
        _queue.Columns.Add("Formato", 170);
        _queue.Columns.Add("Destino", 400);
        FlowLayoutPanel queueButtons = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        StudioButton QueueButton(string text, Action action, bool primary = false)
        {
            StudioButton button = new() { Text = text, Tag = primary ? "primary" : null, AutoSize = true, Height = 32 };
            button.Click += (_, _) => action();
            return button;
        }
        // These buttons map selected row indexes straight to _items, which relies on rows and
        // items being in the same order.
        queueButtons.Controls.AddRange([
            QueueButton("Procesar cola", ContinueAll, true), QueueButton("Pausar todo", PauseAll), QueueButton("Continuar todo", ContinueAll),
            QueueButton("Cancelar", CancelActive), QueueButton("Reintentar", RetryFailed),
            QueueButton("Abrir carpeta", () => OpenSavedFolder(_queue.SelectedIndices.Cast<int>().Select(index => _items[index].SavedFile).FirstOrDefault())),
            QueueButton("Quitar", () => RemoveItems(_queue.SelectedIndices.Cast<int>().Select(index => _items[index]).ToList())),
            QueueButton("Vaciar", ClearQueue)]);
        _tabs.TabPages[1].Controls.Add(_queue);
        _tabs.TabPages[1].Controls.Add(queueButtons);

        FlowLayoutPanel browserBar = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        StudioButton useUrl = new() { Text = "Usar URL", AutoSize = true, Height = 32 };
        StudioButton downloadCurrent = new() { Text = "Descargar video actual", Tag = "primary", AutoSize = true, Height = 32 };
        // Source is null until the browser has a page; in that case the click does nothing.
        useUrl.Click += (_, _) => { if (_browser.Source is { } source) _link.Text = source.ToString(); };
        downloadCurrent.Click += async (_, _) => { if (_browser.Source is { } source) await DownloadAsync(source.ToString(), null); };
        browserBar.Controls.AddRange([useUrl, downloadCurrent]);
        _browserPanel.Controls.Add(_browser);
        _browserPanel.Controls.Add(browserBar);
        _browser.Source = new Uri("https://www.youtube.com/");

        // Docking goes in reverse order of addition: the fill comes first, the menu last.
        Controls.Add(_tabs);
        Controls.Add(_browserPanel);
        Controls.Add(header);
        Controls.Add(_menu);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the account client only if it was ever created.
        if (disposing) _account?.Dispose();
        base.Dispose(disposing);
    }

    protected override void WndProc(ref Message m)
    {
        // A second start hands its web link over as WM_COPYDATA.
        if (m.Msg == WebHandoff.CopyDataMessage && WebHandoff.TryReadCopyData(m.LParam, out var value) && WebHandoff.TryParse(value, out var request))
        {
            // A result of 1 tells the sending instance that the link was taken. A message that
            // does not parse falls through to default handling.
            m.Result = (IntPtr)1;
            // BeginInvoke lets the sender's message return before the download's dialogs open.
            BeginInvoke(new Action(async () => await DownloadAsync(request!.Url, request)));
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Built from the user profile path; OpenFolder logs an error if the folder is missing.
    /// </summary>
    private static string DownloadsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// Setting TopIndex to the new line's index scrolls the list so the line is visible.
    /// </summary>
    private void Log(string message) =>
        _activity.TopIndex = _activity.Items.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message);

    private void OpenFolder(string folder)
    {
        // The shell opens the folder path; a missing folder is logged rather than thrown.
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException) { Log("No se pudo abrir la carpeta: " + ex.Message); }
    }

    /// <summary>Opens the folder of a saved file, or tells that there is none yet.</summary>
    private void OpenSavedFolder(string? file)
    {
        if (file is not null) OpenFolder(Path.GetDirectoryName(file)!);
        else Log("Aún no hay una descarga terminada.");
    }

    private void ShowHelp()
    {
        using HelpGuideForm help = new();
        help.ShowDialog(this);
    }

    private void ToggleTheme()
    {
        // Flips between the two palettes and stores the choice before repainting.
        StudioTheme.Current = StudioTheme.Current.Dark ? StudioTheme.Light : StudioTheme.Dark;
        StudioTheme.Remember();
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        var p = StudioTheme.Current;
        _themeToggle.Text = p.Dark ? "Tema claro" : "Tema oscuro";
        // Walks the control tree recursively and picks the input, card or window colour by control
        // type.
        void Paint(Control control)
        {
            // The menu keeps the system's colours, which its renderer draws legibly in both themes.
            if (control is MenuStrip) return;
            control.BackColor = control is TextBox or ListBox or ListView ? p.Input : control is TabPage or StudioTabs ? p.Card : p.Background;
            // Only labels whose text starts with "Enlace" get the muted colour, which is the
            // caption above the link box.
            control.ForeColor = control is Label label && label.Text.StartsWith("Enlace", StringComparison.Ordinal) ? p.Muted : p.Text;
            foreach (Control child in control.Controls) Paint(child);
            control.Invalidate();
        }
        Paint(this);
    }

    private void EditPreferences()
    {
        using var empty = JsonDocument.Parse("{}");
        using MediaOptionsDialog dialog = new(empty.RootElement, _preferences) { Text = "Preferencias de descarga" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var selection = dialog.Selection;
        // Only the chosen selector's height cap is kept, stored as 0 when there is none. For
        // example, "bv[height<=720]+ba/b[height<=720]" stores 720.
        _preferences = new DownloadPreferences(false, selection.Audio, HeightCap(selection.Selector) ?? 0, selection.Container, selection.Fragments);
        // If saving fails, the failure is logged and the new preferences still apply for this
        // session.
        try { _preferences.Save(); Log("Preferencias de descarga guardadas."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("No se pudieron guardar las preferencias: " + ex.Message); }
    }

    private string? ChooseDestination(string title, string extension, bool playlist)
    {
        // A playlist gets a folder, in which PrepareAsync creates a subfolder named after the
        // playlist.
        if (playlist)
        {
            using FolderBrowserDialog folder = new() { Description = "Carpeta donde se creará la subcarpeta de la playlist" };
            return folder.ShowDialog(this) == DialogResult.OK ? folder.SelectedPath : null;
        }
        using SaveFileDialog save = new()
        {
            Title = "Guardar como", FileName = SafeName(title) + "." + extension, DefaultExt = extension, AddExtension = true,
            Filter = $"{extension.ToUpperInvariant()} (*.{extension})|*.{extension}|Todos los archivos (*.*)|*.*", OverwritePrompt = true,
        };
        return save.ShowDialog(this) == DialogResult.OK ? save.FileName : null;
    }

    private static string SafeName(string title)
    {
        // Every invalid file-name character becomes an underscore, and the result is trimmed; a
        // title that ends up empty becomes "video". Example: "A/B: live?" gives "A_B_ live_".
        var name = new string(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c).ToArray()).Trim();
        return name.Length == 0 ? "video" : name;
    }

    /// <summary>The extension that Save As proposes: "original" keeps M4A for audio and MP4 for video.</summary>
    private static string Extension(DownloadOptions options) => options.Container != "original" ? options.Container : options.Audio ? "m4a" : "mp4";

    /// <summary>Asks video or playlist, queries the title and formats, asks the options and the destination.</summary>
    private async Task<QueueItem?> PrepareAsync(string input, WebHandoff? preset)
    {
        // A preset from a web link decides video or playlist on its own and skips the question.
        var playlist = preset?.Playlist ?? false;
        // A link with both a video and a playlist asks which to download; a link that is not a
        // video is then tried as a playlist.
        if (preset is null && YoutubeLink.TryGetPlaylistId(input, out _) && YoutubeLink.TryParse(input, false, out _))
        {
            var answer = MessageBox.Show(this, "El enlace incluye una playlist.\n\nSí: descargar toda la playlist.\nNo: solo este video.\nCancelar: no descargar.",
                StudioTheme.ApplicationName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return null;
            playlist = answer == DialogResult.Yes;
        }
        else if (preset is null && !YoutubeLink.TryParse(input, false, out _)) playlist = true;
        // Parsing again in the chosen mode gives the url that yt-dlp receives.
        if (!YoutubeLink.TryParse(input, playlist, out var url))
        {
            Log("El enlace no es un video ni una playlist de YouTube.");
            return null;
        }
        _status.Text = "Consultando título y versiones…";
        _trackProgress.Style = ProgressBarStyle.Marquee;
        try
        {
            await BundledRuntime.EnsureReadyAsync();
            // The query is limited to 60 seconds, and its timeout arrives as the
            // OperationCanceledException caught below.
            using var info = await QueryInfoAsync(url, playlist);
            if (info is null) return null;
            // A missing or non-string title falls back to the URL.
            var title = info.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : url;
            // A preset's options skip the dialog; otherwise the saved preferences seed it.
            var options = preset?.Options;
            if (options is null)
            {
                using MediaOptionsDialog dialog = new(info.RootElement, _preferences);
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                options = dialog.Selection;
            }
            var destination = AskDestination(title, Extension(options), playlist);
            if (destination is null) return null;
            // The output template keeps yt-dlp's own extension; a literal % is doubled for it.
            var template = playlist
                ? Path.Combine(destination.Replace("%", "%%"), SafeName(title).Replace("%", "%%"), "%(playlist_index)s - %(title)s.%(ext)s")
                : Path.Combine(Path.GetDirectoryName(destination)!, Path.GetFileNameWithoutExtension(destination)).Replace("%", "%%") + ".%(ext)s";
            // Example: C:\Music\50% mix.mp3 gives C:\Music\50%% mix.%(ext)s, and a playlist titled
            // "Hits" in C:\Out gives C:\Out\Hits\%(playlist_index)s - %(title)s.%(ext)s.
            return new QueueItem(url, playlist, title, options with { Destination = template });
        }
        catch (OperationCanceledException)
        {
            // Here only the query's own timeout cancels, hence the 60-second message.
            Log("La consulta superó el plazo de 60 segundos.");
            return null;
        }
        finally
        {
            // Runs on every exit, including the early returns after a cancelled dialog.
            _trackProgress.Style = ProgressBarStyle.Continuous;
            _status.Text = "Listo.";
        }
    }

    /// <summary>yt-dlp's JSON for the link, bounded to 60 seconds; null after an error, which is logged.</summary>
    private async Task<JsonDocument?> QueryInfoAsync(string url, bool playlist)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
        // -J prints the info as JSON, and --flat-playlist lists a playlist's entries without
        // resolving each video. The URL is quoted as one argument.
        using var process = Process.Start(BundledRuntime.StartInfo($"-J {(playlist ? "--flat-playlist --yes-playlist" : "--no-playlist")} {DownloadOptions.Quote(url)}"))!;
        // Both streams are read concurrently before waiting, so a full pipe cannot stall yt-dlp.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // When 60 seconds pass, yt-dlp is killed and OperationCanceledException reaches
        // PrepareAsync.
        await WaitForProcessAsync(process, timeout.Token);
        // On exit code 0 the whole output is parsed; invalid JSON throws JsonException to the
        // caller.
        if (process.ExitCode == 0) return JsonDocument.Parse(await output);
        // Logs yt-dlp's last line that starts with ERROR, or a generic message if there is none,
        // and still returns null.
        Log((await error).Split('\n').LastOrDefault(line => line.StartsWith("ERROR", StringComparison.Ordinal))?.Trim() ?? "yt-dlp no pudo leer el enlace.");
        return null;
    }

    /// <summary>A direct download ends with a notice of where it was saved, unless Ver hides it.</summary>
    private async Task DownloadAsync(string input, WebHandoff? preset)
    {
        // Stops at once if preparation was cancelled. The notice shows only for a completed
        // download when Ocultar aviso final is unchecked.
        if (await PrepareAsync(input, preset) is { } item && await RunAsync(item) == QueueState.Completed && !_hideNotice.Checked)
            MessageBox.Show(this, $"Descarga terminada: {item.Title}\n\nGuardado: {item.Saved}",
                StudioTheme.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task EnqueueAsync(string input)
    {
        if (await PrepareAsync(input, null) is not { } item) return;
        _items.Add(item);
        RefreshQueue();
        // Switches to the Cola tab; the item waits there until the queue is processed.
        _tabs.SelectedIndex = 1;
        Log("En la cola: " + item.Title);
    }

    /// <summary>Runs one download (one at a time) and reports it; the state it ends in.</summary>
    private async Task<QueueState> RunAsync(QueueItem item)
    {
        // Waits until any other download has finished; the finally block releases the slot
        // whatever the outcome.
        await _gate.WaitAsync();
        using CancellationTokenSource cancellation = new();
        // Published so CancelActive can reach it, and cleared in the finally block.
        _active = cancellation;
        item.State = QueueState.Running;
        RefreshQueue();
        Log("Descargando: " + item.Title);
        // Both lists are filled from the stream-reading callbacks, hence the locks around them.
        List<string> errors = [], files = [];
        try
        {
            // PrepareAsync, which built every item, has already extracted the tool.
            var arguments = item.Options.Arguments() + " --newline --no-simulate --force-overwrites --print after_move:filepath --progress-template " +
                DownloadOptions.Quote(DownloadProgress.Template) + (item.Playlist ? " --yes-playlist " : " --no-playlist ") + DownloadOptions.Quote(item.Url);
            // --print after_move:filepath writes each final path to standard output after
            // post-processing, and the progress template produces the lines that
            // DownloadProgress.Parse recognizes.
            using var process = Process.Start(BundledRuntime.StartInfo(arguments))!;
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.Add(e.Data); };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                // Progress lines are passed to the UI thread. Any other non-empty line that does
                // not start with "[" is taken as a printed file path.
                if (DownloadProgress.Parse(e.Data) is { } progress) BeginInvoke(new Action(() => ShowProgress(progress)));
                else if (e.Data.Length > 0 && !e.Data.StartsWith("[", StringComparison.Ordinal)) lock (files) files.Add(e.Data.Trim());
            };
            // Asynchronous reading must start before the wait, or no data events are raised.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Cancellation kills the process and throws OperationCanceledException, which is
            // caught below.
            await WaitForProcessAsync(process, cancellation.Token);
            // The finished download must have left a non-empty file behind.
            item.State = process.ExitCode == 0 && files.Count > 0 && files.All(file => File.Exists(file) && new FileInfo(file).Length > 0) ? QueueState.Completed : QueueState.Failed;
            if (item.State == QueueState.Completed)
            {
                // The last printed path is kept; for a playlist this is the final video's file.
                _lastFile = item.SavedFile = files[^1];
                Log("Guardado: " + item.Saved);
            }
            else
            {
                // Takes yt-dlp's last ERROR line; an HTTP 403 is replaced by a hint to wait or to
                // verify in the browser.
                var error = errors.LastOrDefault(line => line.StartsWith("ERROR", StringComparison.Ordinal));
                Log(error is not null && IsHttp403(error)
                    ? "YouTube rechazó la descarga (HTTP 403). Espera un momento o completa la verificación en el navegador integrado y reintenta."
                    : "La descarga falló: " + (error ?? "no se encontró el archivo final."));
            }
        }
        catch (OperationCanceledException)
        {
            item.State = QueueState.Cancelled;
            Log("Cancelado: " + item.Title);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            item.State = QueueState.Failed;
            Log("La descarga falló: " + ex.Message);
        }
        finally
        {
            // For every outcome, the finally block releases the gate and resets the bars and
            // status before the row shows the final state.
            _active = null;
            _gate.Release();
            _trackProgress.Value = 0;
            _playlistProgress.Visible = false;
            _status.Text = "Listo.";
            RefreshQueue();
        }
        return item.State;
    }

    private void ShowProgress(DownloadProgress progress)
    {
        // The percent is truncated to an integer, so 42.7 shows as 42.
        if (progress.Percent is { } percent) _trackProgress.Value = (int)percent;
        _playlistProgress.Visible = progress.Total > 0;
        if (progress.Total > 0)
        {
            _playlistProgress.Maximum = progress.Total;
            // Clamped, so an index past the total cannot exceed Maximum.
            _playlistProgress.Value = Math.Min(progress.Index, progress.Total);
        }
        // Example: 3,145,728 bytes per second divided by 1,048,576 shows "3.0 MB/s", and an ETA of
        // 125.4 seconds rounds to 125 and shows "quedan 0:02:05".
        var speed = progress.BytesPerSecond is { } bytes ? $"{bytes / 1048576:0.0} MB/s" : "velocidad desconocida";
        var eta = progress.EtaSeconds is { } seconds ? "quedan " + TimeSpan.FromSeconds(Math.Round(seconds)).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : "tiempo restante desconocido";
        _status.Text = (progress.Total > 0 ? $"Video {progress.Index} de {progress.Total} · " : "") + $"{progress.Percent ?? 0:0}% · {speed} · {eta}";
    }

    private void RefreshQueue()
    {
        // Rebuilds every row from _items, so row n always shows item n; BeginUpdate holds off
        // painting until EndUpdate.
        _queue.BeginUpdate();
        _queue.Items.Clear();
        foreach (var item in _items)
            _queue.Items.Add(new ListViewItem([item.Title, item.State switch
            {
                QueueState.Pending => "Pendiente", QueueState.Running => "Descargando", QueueState.Completed => "Completado",
                QueueState.Failed => "Falló", _ => "Cancelado",
            }, (item.Options.Audio ? "Audio " : "Video ") + item.Options.Container, item.Options.Destination]));
        _queue.EndUpdate();
    }

    /// <summary>Works through the pending items one at a time until the queue is paused or empty.</summary>
    private async void ProcessQueue()
    {
        // A second call while the loop is running returns at once, and the running loop picks up
        // new pending items on its next check.
        if (_processing) return;
        _processing = true;
        // Each pass takes the first pending item in list order and awaits it, so a pause takes
        // effect only between items.
        try
        {
            while (!_paused && _items.FirstOrDefault(item => item.State == QueueState.Pending) is { } next) await RunAsync(next);
        }
        finally { _processing = false; }
    }

    private void PauseAll()
    {
        _paused = true;
        Log("Cola en pausa: el elemento activo termina y no empieza otro.");
    }

    private void ContinueAll()
    {
        // Clearing the pause and starting the loop is also what Procesar cola does.
        _paused = false;
        ProcessQueue();
    }

    private void CancelActive()
    {
        // Cancelling also pauses, so the queue does not move on; when nothing is running, only the
        // pause applies.
        _paused = true;
        _active?.Cancel();
    }

    private void RetryFailed()
    {
        // Completed and pending items keep their state.
        foreach (var item in _items.Where(item => item.State is QueueState.Failed or QueueState.Cancelled)) item.State = QueueState.Pending;
        RefreshQueue();
    }

    /// <summary>Removes the given items, except the one running; saved files stay.</summary>
    private void RemoveItems(IEnumerable<QueueItem> items)
    {
        // A running item stays in the list; the snapshot allows removing from _items while
        // filtering.
        foreach (var item in items.Where(item => item.State != QueueState.Running).ToList()) _items.Remove(item);
        RefreshQueue();
    }

    private void ClearQueue()
    {
        // Asks only when there is something to remove.
        if (_items.Count > 0 && MessageBox.Show(this, "¿Quitar todos los elementos de la cola? Los archivos guardados no se borran.", StudioTheme.ApplicationName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            RemoveItems(_items.ToList());
    }

    /// <summary>Maps download options to the account queue's remote format and file extension.</summary>
    internal static (string Remote, string Format) AccountFormat(DownloadOptions options)
    {
        // Audio keeps its container, with "original" mapped to m4a.
        if (options.Audio) return ("audio", options.Container == "original" ? "m4a" : options.Container);
        // Video becomes "merge." followed by the height cap or "best", with "original" mapped to
        // mkv. Example: a 720 cap with mp4 gives ("merge.720", "mp4"), and no cap with original
        // gives ("merge.best", "mkv").
        return ("merge." + (HeightCap(options.Selector)?.ToString(CultureInfo.InvariantCulture) ?? "best"), options.Container == "original" ? "mkv" : options.Container);
    }

    /// <summary>The height cap of a selector such as "bv[height&lt;=720]+ba/b[height&lt;=720]", or null without one.</summary>
    private static int? HeightCap(string selector)
    {
        // Takes the first number after height<=, so "bv[height<=1080]+ba" gives 1080 and "bv+ba/b"
        // gives null.
        var cap = Regex.Match(selector, @"height<=(\d+)");
        return cap.Success ? int.Parse(cap.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Waits for the process to end; on cancellation kills it, waits for that, and throws.</summary>
    internal static async Task WaitForProcessAsync(Process process, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
        // Exited.
        TaskCompletionSource<bool> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult(true);
        // Checking HasExited after subscribing covers a process that ended before the handler was
        // attached; TrySetResult ignores the second completion.
        if (process.HasExited) exited.TrySetResult(true);
        // Cancellation completes the same task as cancelled, so whichever happens first decides
        // the outcome.
        using (cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken)))
        {
            try { await exited.Task.ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException when the process has already exited, and
                // that exception is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { /* Ya terminó. */ }
                // Waiting after the kill makes sure the process is gone before the exception
                // reaches the caller.
                process.WaitForExit();
                throw;
            }
        }
        // The wait without a timeout also lets redirected asynchronous output finish before the
        // exit code and collected lines are used.
        process.WaitForExit();
    }

    /// <summary>True for yt-dlp's "HTTP Error 403" only.</summary>
    internal static bool IsHttp403(string line) => Regex.IsMatch(line, @"\bHTTP Error 403\b");

    /// <summary>A playlist's valid entries: nulls and bad video ids are dropped, a missing title becomes the id.</summary>
    internal static IReadOnlyList<(string Id, string Title)> AccountPlaylistEntries(JsonElement playlist)
    {
        List<(string Id, string Title)> entries = [];
        if (!playlist.TryGetProperty("entries", out var list) || list.ValueKind != JsonValueKind.Array) return entries;
        foreach (var entry in list.EnumerateArray())
        {
            // Skips non-objects, entries without a string id, and ids that are not exactly 11
            // letters, digits, '_' or '-'.
            if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String ||
                !Regex.IsMatch(id.GetString()!, @"\A[A-Za-z0-9_-]{11}\z")) continue;
            // A missing or blank title is replaced by the id.
            var title = entry.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String && t.GetString()!.Trim().Length > 0 ? t.GetString()! : id.GetString()!;
            entries.Add((id.GetString()!, title));
        }
        return entries;
    }

    /// <summary>The link box enables its buttons only for accepted links, and the bundled tool answers.</summary>
    internal void CheckInitialValidation()
    {
        // Plain text and a search page must leave the buttons off, while a short video link and a
        // playlist link must turn them on.
        foreach (var (text, valid) in new[] { ("cualquier cosa", false), ("https://www.youtube.com/results?search_query=gatos", false),
            ("https://youtu.be/MtN1YnoL46Q", true), ("https://www.youtube.com/playlist?list=PL1234567890", true) })
        {
            // Setting Text raises TextChanged synchronously, so the buttons' state can be read
            // right away.
            _link.Text = text;
            if (_download.Enabled != valid || _enqueue.Enabled != valid) throw new InvalidOperationException("Validación del enlace incorrecta: " + text);
        }
        _link.Clear();
        // Then yt-dlp must print a non-blank version and exit with 0 within 60 seconds.
        using var process = Process.Start(BundledRuntime.StartInfo("--version"))!;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
        var version = process.StandardOutput.ReadToEndAsync();
        // Blocks the calling thread until the process ends or is killed.
        WaitForProcessAsync(process, timeout.Token).GetAwaiter().GetResult();
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(version.Result)) throw new InvalidOperationException("yt-dlp no respondió.");
    }

    /// <summary>The queue's rules: paused nothing starts, retry takes failed and cancelled items only, remove empties the list.</summary>
    internal void CheckQueue()
    {
        // This item is never downloaded, because the pause set next keeps ProcessQueue from
        // starting it.
        QueueItem item = new("https://www.youtube.com/watch?v=MtN1YnoL46Q", false, "Prueba", new("bv+ba/b", false, "original", 4, "prueba.%(ext)s"));
        _items.Add(item);
        RefreshQueue();
        PauseAll();
        // With _paused set, the loop ends without running anything, so the state stays Pending.
        ProcessQueue();
        if (_queue.Items.Count != 1 || item.State != QueueState.Pending) throw new InvalidOperationException("La cola en pausa inició una descarga.");
        // Each pair is a starting state and the state RetryFailed must leave behind.
        foreach (var (before, after) in new[] { (QueueState.Failed, QueueState.Pending), (QueueState.Cancelled, QueueState.Pending), (QueueState.Completed, QueueState.Completed) })
        {
            item.State = before;
            RetryFailed();
            if (item.State != after) throw new InvalidOperationException("Reintento incorrecto.");
        }
        RemoveItems([item]);
        // Clears the pause that PauseAll set, leaving the queue runnable.
        _paused = false;
        if (_items.Count != 0 || _queue.Items.Count != 0) throw new InvalidOperationException("No se quitó el elemento de la cola.");
    }

    /// <summary>Every menu of the help's chapter 05 is there, F1 opens the guide and the browser item shows and hides its panel.</summary>
    internal void CheckMenus()
    {
        string[][] expected = [
            ["Archivo", "Abrir carpeta de descargas", "Abrir carpeta de última descarga", "Salir"],
            ["Editar", "Pegar enlace", "Pausar todo", "Continuar todo", "Quitar todos"],
            ["Ver", "Navegador integrado", "Actividad", "Cola", "Limpiar enlace", "Limpiar actividad", "Tema claro u oscuro", "Ocultar aviso final", "Maximizar ventana"],
            ["Herramientas", "Preferencias de descarga"],
            ["Cuenta", "Iniciar sesión o registrarse", "Mi cuenta", "Cola de la cuenta", "Cerrar sesión"],
            ["Ayuda", "Cómo funciona y guía de opciones", "Acerca de"]];
        foreach (var menu in expected)
        {
            var top = _menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.Text == menu[0]) ?? throw new InvalidOperationException("Falta el menú " + menu[0]);
            foreach (var name in menu.Skip(1))
                if (!top.DropDownItems.OfType<ToolStripMenuItem>().Any(item => item.Text == name)) throw new InvalidOperationException("Falta " + menu[0] + " > " + name);
        }
        // Single throws if the help item is missing or appears more than once.
        var help = _menu.Items.OfType<ToolStripMenuItem>().SelectMany(item => item.DropDownItems.OfType<ToolStripMenuItem>()).Single(item => item.Text == "Cómo funciona y guía de opciones");
        if (help.ShortcutKeys != Keys.F1) throw new InvalidOperationException("F1 no abre la guía.");
        // Off screen the panel's Visible reads false; its own state shows in the layout, where the pages make room for it.
        _browserItem.PerformClick();
        // Shown means the tabs, docked to fill, lost exactly the browser panel's width.
        var shown = _tabs.Width == ClientSize.Width - _browserPanel.Width;
        _browserItem.PerformClick();
        // After the second click, the tabs must span the full client width again.
        if (!shown || _tabs.Width != ClientSize.Width) throw new InvalidOperationException("El navegador integrado no se alterna.");
    }

    /// <summary>The title, the pages and the theme: switching repaints with the other palette and back.</summary>
    internal void CheckAppearance()
    {
        if (Text != StudioTheme.ApplicationName || _tabs.TabPages[0].Text != "Actividad" || _tabs.TabPages[1].Text != "Cola")
            throw new InvalidOperationException("Título o pestañas incorrectos.");
        // Toggling twice leaves the theme where it started and stores it that way again.
        var before = StudioTheme.Current;
        ToggleTheme();
        // Checks that the window and the activity list took the new palette's background and input
        // colours.
        var switched = StudioTheme.Current != before && BackColor == StudioTheme.Current.Background && _activity.BackColor == StudioTheme.Current.Input;
        ToggleTheme();
        if (!switched || StudioTheme.Current != before || BackColor != before.Background) throw new InvalidOperationException("El cambio de tema no se aplicó.");
    }
}
