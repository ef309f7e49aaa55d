/*
 * Drives MainForm on the UI thread through Run. Run hooks AskDestination to record each question
 * and answer it inside a temporary output folder. It also accepts any MediaOptionsDialog after an
 * optional choice, and records and closes Mono's message-box notices. Only then does it hand the
 * tick to the test's step, which returns true when done. Results are checked through the activity
 * ListBox, the recorded questions and notices, and ffprobe's list of stream codecs in the written
 * files. Several tests start from a WebHandoff request parsed from a supertubedownloaderx link
 * instead of typing into the link box.
 */
using System.Reflection;
using Xunit;

namespace YoutubeDownloader.Tests;

/// <summary>MainForm as Program.Main creates it, downloading through the bundled yt-dlp stand-in.</summary>
public class MainFormTests
{
    private readonly string _output = TestLibrary.TempDirectory();
    /// <summary>
    /// Every (title, extension, playlist) that AskDestination received, in call order.
    /// </summary>
    private readonly List<(string Title, string Extension, bool Playlist)> _asked = [];
    private readonly List<string> _notices = [];

    /// <summary>
    /// Points the bundled yt-dlp at the test library directory before any form starts a download.
    /// </summary>
    public MainFormTests() => Environment.SetEnvironmentVariable("YTDLP_STANDIN_LIBRARY", TestLibrary.Directory);

    private static List<string> Activity(MainForm form) => UiThread.Field<ListBox>(form, "_activity").Items.Cast<string>().ToList();

    private static ToolStripMenuItem MenuItem(MainForm form, string menu, string name) =>
        UiThread.Field<MenuStrip>(form, "_menu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == menu).DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == name);

    /// <summary>Shows the form, answers the options dialog (after <paramref name="choose"/>), notes and closes the final notice
    /// (Mono's message box) and runs <paramref name="step"/> until it is done; a failure carries the activity log.</summary>
    private void Run(Func<MainForm> create, Func<MainForm, bool> step, Action<MediaOptionsDialog>? choose = null)
    {
        var activity = new List<string>();
        try
        {
            UiThread.Run(() =>
            {
                var form = create();
                // Set before the form is returned, so it is in place before the first tick can
                // start a download. Playlists get the folder, and single videos get a full path
                // built from title and extension.
                form.AskDestination = (title, extension, playlist) =>
                {
                    _asked.Add((title, extension, playlist));
                    return playlist ? _output : Path.Combine(_output, title + "." + extension);
                };
                return form;
            }, form =>
            {
                // The dialog is checked first, since while it is open the download is waiting on
                // it.
                if (Application.OpenForms.OfType<MediaOptionsDialog>().FirstOrDefault() is { } dialog)
                {
                    choose?.Invoke(dialog);
                    ((Button)dialog.AcceptButton).PerformClick();
                    return false;
                }
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "MessageBoxForm") is { } notice)
                {
                    // Mono's message box keeps its text in the private msgbox_text field.
                    _notices.Add(UiThread.Field<string>(notice, "msgbox_text"));
                    notice.Close();
                    return false;
                }
                // Taken on every tick, so a timeout failure can show the last activity seen.
                activity = Activity((MainForm)form);
                // The step runs only once the form is visible.
                return form.Visible && step((MainForm)form);
            }, 120);
        }
        catch (InvalidOperationException ex) { throw new InvalidOperationException(string.Join("\n", activity), ex); }
    }

    private static string Streams(string file) =>
        TestLibrary.Run("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 \"{file}\"").Replace("\n", " ").Trim();

    private static void Audio(MediaOptionsDialog dialog, string container)
    {
        UiThread.Field<RadioButton>(dialog, "_audio").Checked = true;
        UiThread.Field<ComboBox>(dialog, "_container").SelectedItem = container;
    }

    [Fact]
    public void LinkBox_DownloadsTheVideoIntoTheChosenFile_WithAFinalNoticeThatVerHides()
    {
        // Counts downloads started. Tick one starts the first download. The second starts only
        // after that one has logged one "Guardado:" line and its notice was closed. Before it
        // starts, "Ocultar aviso final" is clicked, so it shows no notice.
        var started = 0;
        Run(() => new MainForm(), form =>
        {
            var saved = Activity(form).Count(line => line.Contains("Guardado:"));
            if (started == 0 || (started == 1 && saved == 1 && _notices.Count == 1))
            {
                // started++ == 1 holds only for the second start.
                if (started++ == 1) MenuItem(form, "Ver", "Ocultar aviso final").PerformClick();
                UiThread.Field<TextBox>(form, "_link").Text = "https://youtu.be/MtN1YnoL46Q";
                UiThread.Field<StudioButton>(form, "_download").PerformClick();
            }
            return saved == 2;
        }, dialog => UiThread.Field<RadioButton>(dialog, "_video").Checked = true);
        var file = Path.Combine(_output, "Clip de prueba uno.mp4");
        // Both downloads asked for the same destination, so the second wrote over the first file.
        Assert.Equal([("Clip de prueba uno", "mp4", false), ("Clip de prueba uno", "mp4", false)], _asked);
        Assert.Equal("h264 aac", Streams(file));
        // Only the first download produced a notice.
        Assert.Contains("Guardado: " + file, _notices.Single());
    }

    [Fact]
    public void Queue_CancelsTheActiveItemPausesAndRetries()
    {
        // Each case waits on its when condition, and the default branch keeps ticking until that
        // condition holds.
        int stage = 0;
        Run(() => new MainForm(), form =>
        {
            var link = UiThread.Field<TextBox>(form, "_link");
            var queue = UiThread.Field<ListView>(form, "_queue");
            // Column 1 holds the row's state text.
            string State(int row) => queue.Items[row].SubItems[1].Text;
            Button QueueButton(string text) =>
                UiThread.Field<StudioTabs>(form, "_tabs").TabPages[1].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text);
            // "Abrir carpeta" on a row: with no saved file it logs that there is none yet.
            int OpenFolder(int row)
            {
                queue.SelectedIndices.Clear();
                queue.SelectedIndices.Add(row);
                QueueButton("Abrir carpeta").PerformClick();
                return Activity(form).Count(line => line.Contains("Aún no hay una descarga terminada."));
            }
            switch (stage)
            {
                case 0: link.Text = "https://youtu.be/ZLKZKmdZEjM"; UiThread.Field<StudioButton>(form, "_enqueue").PerformClick(); stage++; return false;
                case 1 when queue.Items.Count == 1: link.Text = "https://youtu.be/MtN1YnoL46Q"; UiThread.Field<StudioButton>(form, "_enqueue").PerformClick(); stage++; return false;
                case 2 when queue.Items.Count == 2: QueueButton("Procesar cola").PerformClick(); stage++; return false;
                case 3 when State(0) == "Descargando": QueueButton("Cancelar").PerformClick(); stage++; return false;
                // The cancelled row must not take the second one with it; that row stays
                // Pendiente.
                case 4 when State(0) == "Cancelado":
                    Assert.Equal("Pendiente", State(1));
                    // Retry and then processing again must bring both rows to Completado.
                    QueueButton("Reintentar").PerformClick();
                    QueueButton("Procesar cola").PerformClick();
                    stage++;
                    return false;
                case 5 when State(0) == "Completado" && State(1) == "Completado":
                    link.Text = "https://youtu.be/MtN1YnoL46Q";
                    UiThread.Field<StudioButton>(form, "_enqueue").PerformClick();
                    stage++;
                    return false;
                case 6 when queue.Items.Count == 3:
                    // The new third row has no saved file and logs the message once. The completed
                    // first row adds no second line, so it has a file.
                    Assert.Equal(1, OpenFolder(2));
                    Assert.Equal(1, OpenFolder(0));
                    return true;
                default: return false;
            }
        }, dialog => Audio(dialog, "mp3"));
        // Queue downloads raise no final notices.
        Assert.Empty(_notices);
        Assert.Equal("mp3", Streams(Path.Combine(_output, "Clip de prueba dos.mp3")));
        Assert.Equal("mp3", Streams(Path.Combine(_output, "Clip de prueba uno.mp3")));
    }

    [Fact]
    public void WebLink_StartsItsDownloadOnceShown()
    {
        // The parsed request carries the URL, media=audio and format=m4a, and the dialog never
        // opens.
        WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FZLKZKmdZEjM&media=audio&format=m4a", out var request);
        // Done once a notice shows that the download ended.
        Run(() => new MainForm(request), form => _notices.Count > 0);
        Assert.Equal("aac", Streams(Path.Combine(_output, "Clip de prueba dos.m4a")));
    }

    [Fact]
    public void Playlist_DownloadsEveryVideoIntoItsSubfolder()
    {
        WebHandoff.TryParse("supertubedownloaderx://download/?url=" + Uri.EscapeDataString("https://www.youtube.com/playlist?list=PLstandin0001") + "&playlist=1", out var request);
        Run(() => new MainForm(request), form => _notices.Count > 0);
        // A playlist asks once, with playlist=true. Its files go into a subfolder named after the
        // playlist, prefixed with their position.
        Assert.Equal(("Lista de prueba", "mp4", true), _asked.Single());
        Assert.Equal(new[] { "1 - Clip de prueba uno.mp4", "2 - Clip de prueba dos.mp4" },
            Directory.GetFiles(Path.Combine(_output, "Lista de prueba")).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void ForbiddenVideo_IsReportedAsHttp403()
    {
        WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FdQw4w9WgXcQ", out var request);
        // Done when the activity reports HTTP 403; no file may be left behind.
        Run(() => new MainForm(request), form => Activity(form).Any(line => line.Contains("HTTP 403")));
        Assert.Empty(Directory.GetFiles(_output));
    }

    [Fact]
    public void Preferences_AreSavedAndReadBack()
    {
        var opened = false;
        try
        {
            Run(() => new MainForm(), form =>
            {
                if (!opened)
                {
                    opened = true;
                    // BeginInvoke opens the modal dialog outside the tick, so the timer keeps
                    // ticking under it and Run can answer it.
                    form.BeginInvoke(new Action(MenuItem(form, "Herramientas", "Preferencias de descarga").PerformClick));
                }
                return Activity(form).Any(line => line.Contains("Preferencias de descarga guardadas"));
            }, dialog =>
            {
                Audio(dialog, "opus");
                UiThread.Field<ComboBox>(dialog, "_fragments").SelectedItem = 8;
            });
            // Load returns what the dialog saved, and reports no warning.
            Assert.Equal(new DownloadPreferences(false, true, 0, "opus", 8), DownloadPreferences.Load(out var warning));
            Assert.Null(warning);
        }
        finally { File.Delete(Path.Combine(Path.GetDirectoryName(BundledRuntime.ToolPath)!, "..", "preferences.json")); }
    }

    [Fact]
    public void HelpItem_OpensTheGuideWhoseChaptersShowTheirCards()
    {
        // The expected tips, in chapter order, read from the guide's static Chapters.
        var chapters = (HelpChapter[])typeof(HelpGuideForm).GetField("Chapters", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        List<HelpTip[]> shown = [];
        var opened = false;
        Run(() => new MainForm(), form =>
        {
            if (Application.OpenForms.OfType<HelpGuideForm>().FirstOrDefault() is { } guide)
            {
                foreach (var chapter in UiThread.Field<List<HelpNavButton>>(guide, "_navButtons"))
                {
                    // Each nav button is clicked in order, and the HelpTip behind every card on
                    // the page is recorded.
                    chapter.PerformClick();
                    shown.Add(UiThread.Field<FlowLayoutPanel>(guide, "_page").Controls.OfType<HelpFactCard>().Select(card => UiThread.Field<HelpTip>(card, "_tip")).ToArray());
                }
                guide.Close();
            }
            // The modal guide is opened outside the tick, so the timer keeps ticking under it.
            else if (!opened) form.BeginInvoke(new Action(MenuItem(form, "Ayuda", "Cómo funciona y guía de opciones").PerformClick));
            // Set after the first tick, so the guide is opened only once.
            opened = true;
            return shown.Count > 0 && !Application.OpenForms.OfType<HelpGuideForm>().Any();
        });
        // The same tip arrays must be shown, chapter for chapter.
        Assert.Equal(chapters.Select(chapter => chapter.Tips), shown);
    }

    [Fact]
    public void VerMenu_ShowsTheBrowserWhoseAddressGoesToTheLinkBox_AndMaximizes()
    {
        Run(() => new MainForm(), form =>
        {
            MenuItem(form, "Ver", "Navegador integrado").PerformClick();
            var panel = UiThread.Field<Panel>(form, "_browserPanel");
            Assert.True(panel.Visible);
            UiThread.Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_browser").Source = new Uri("https://www.youtube.com/watch?v=ZLKZKmdZEjM");
            panel.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Usar URL").PerformClick();
            // "Usar URL" copies the browser's current Source into the link box unchanged.
            Assert.Equal("https://www.youtube.com/watch?v=ZLKZKmdZEjM", UiThread.Field<TextBox>(form, "_link").Text);
            MenuItem(form, "Ver", "Maximizar ventana").PerformClick();
            // Mono keeps the requested state in Form's window_state; WindowState asks the window manager, which Xvfb lacks.
            Assert.Equal(FormWindowState.Maximized, typeof(Form).GetField("window_state", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
            return true;
        });
    }

    [Fact]
    public void Theme_SwitchIsRememberedForTheNextStart()
    {
        // Saved so the finally block can put the theme back and remember it for later runs.
        var before = StudioTheme.Current.Dark;
        try
        {
            Run(() => new MainForm(), form =>
            {
                UiThread.Field<StudioButton>(form, "_themeToggle").PerformClick();
                return true;
            });
            // A new application domain reads the theme as a new start does.
            var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
            // The value is carried back across domains through SetData.
            domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("dark", StudioTheme.Current.Dark));
            Assert.Equal(!before, (bool)domain.GetData("dark"));
            AppDomain.Unload(domain);
        }
        finally
        {
            StudioTheme.Current = before ? StudioTheme.Dark : StudioTheme.Light;
            StudioTheme.Remember();
        }
    }
}
