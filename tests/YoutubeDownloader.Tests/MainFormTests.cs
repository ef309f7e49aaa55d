using Xunit;

namespace YoutubeDownloader.Tests;

/// <summary>MainForm as Program.Main creates it, downloading through the bundled yt-dlp stand-in.</summary>
public class MainFormTests
{
    private readonly string _output = TestLibrary.TempDirectory();
    private readonly List<(string Title, string Extension, bool Playlist)> _asked = [];

    public MainFormTests() => Environment.SetEnvironmentVariable("YTDLP_STANDIN_LIBRARY", TestLibrary.Directory);

    private static List<string> Activity(MainForm form) => UiThread.Field<ListBox>(form, "_activity").Items.Cast<string>().ToList();

    /// <summary>Shows the form, answers the options dialog (after <paramref name="choose"/>) and runs <paramref name="step"/> until it is done;
    /// a failure carries the activity log.</summary>
    private void Run(Func<MainForm> create, Func<MainForm, bool> step, Action<MediaOptionsDialog>? choose = null)
    {
        var activity = new List<string>();
        try
        {
            UiThread.Run(() =>
            {
                var form = create();
                form.AskDestination = (title, extension, playlist) =>
                {
                    _asked.Add((title, extension, playlist));
                    return playlist ? _output : Path.Combine(_output, title + "." + extension);
                };
                return form;
            }, form =>
            {
                if (Application.OpenForms.OfType<MediaOptionsDialog>().FirstOrDefault() is { } dialog)
                {
                    choose?.Invoke(dialog);
                    ((Button)dialog.AcceptButton).PerformClick();
                    return false;
                }
                activity = Activity((MainForm)form);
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
    public void LinkBox_DownloadsTheVideoIntoTheChosenFile()
    {
        var started = false;
        Run(() => new MainForm(), form =>
        {
            if (!started)
            {
                started = true;
                UiThread.Field<TextBox>(form, "_link").Text = "https://youtu.be/MtN1YnoL46Q";
                UiThread.Field<StudioButton>(form, "_download").PerformClick();
            }
            return Activity(form).Any(line => line.Contains("Guardado:"));
        }, dialog => UiThread.Field<RadioButton>(dialog, "_video").Checked = true);
        Assert.Equal(("Clip de prueba uno", "mp4", false), _asked.Single());
        Assert.Equal("h264 aac", Streams(Path.Combine(_output, "Clip de prueba uno.mp4")));
    }

    [Fact]
    public void Queue_CancelsTheActiveItemPausesAndRetries()
    {
        int stage = 0;
        Run(() => new MainForm(), form =>
        {
            var link = UiThread.Field<TextBox>(form, "_link");
            var queue = UiThread.Field<ListView>(form, "_queue");
            string State(int row) => queue.Items[row].SubItems[1].Text;
            Button QueueButton(string text) =>
                UiThread.Field<StudioTabs>(form, "_tabs").TabPages[1].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text);
            switch (stage)
            {
                case 0: link.Text = "https://youtu.be/ZLKZKmdZEjM"; UiThread.Field<StudioButton>(form, "_enqueue").PerformClick(); stage++; return false;
                case 1 when queue.Items.Count == 1: link.Text = "https://youtu.be/MtN1YnoL46Q"; UiThread.Field<StudioButton>(form, "_enqueue").PerformClick(); stage++; return false;
                case 2 when queue.Items.Count == 2: QueueButton("Procesar cola").PerformClick(); stage++; return false;
                case 3 when State(0) == "Descargando": QueueButton("Cancelar").PerformClick(); stage++; return false;
                case 4 when State(0) == "Cancelado":
                    Assert.Equal("Pendiente", State(1));
                    QueueButton("Reintentar").PerformClick();
                    QueueButton("Procesar cola").PerformClick();
                    stage++;
                    return false;
                case 5: return State(0) == "Completado" && State(1) == "Completado";
                default: return false;
            }
        }, dialog => Audio(dialog, "mp3"));
        Assert.Equal("mp3", Streams(Path.Combine(_output, "Clip de prueba dos.mp3")));
        Assert.Equal("mp3", Streams(Path.Combine(_output, "Clip de prueba uno.mp3")));
    }

    [Fact]
    public void WebLink_StartsItsDownloadOnceShown()
    {
        WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FZLKZKmdZEjM&media=audio&format=m4a", out var request);
        Run(() => new MainForm(request), form => Activity(form).Any(line => line.Contains("Guardado:")));
        Assert.Equal("aac", Streams(Path.Combine(_output, "Clip de prueba dos.m4a")));
    }

    [Fact]
    public void Playlist_DownloadsEveryVideoIntoItsSubfolder()
    {
        WebHandoff.TryParse("supertubedownloaderx://download/?url=" + Uri.EscapeDataString("https://www.youtube.com/playlist?list=PLstandin0001") + "&playlist=1", out var request);
        Run(() => new MainForm(request), form => Activity(form).Any(line => line.Contains("Guardado:")));
        Assert.Equal(("Lista de prueba", "mp4", true), _asked.Single());
        Assert.Equal(new[] { "1 - Clip de prueba uno.mp4", "2 - Clip de prueba dos.mp4" },
            Directory.GetFiles(Path.Combine(_output, "Lista de prueba")).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void ForbiddenVideo_IsReportedAsHttp403()
    {
        WebHandoff.TryParse("supertubedownloaderx://download/?url=https%3A%2F%2Fyoutu.be%2FdQw4w9WgXcQ", out var request);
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
                    var tools = UiThread.Field<MenuStrip>(form, "_menu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Herramientas");
                    form.BeginInvoke(new Action(tools.DropDownItems[0].PerformClick));
                }
                return Activity(form).Any(line => line.Contains("Preferencias de descarga guardadas"));
            }, dialog =>
            {
                Audio(dialog, "opus");
                UiThread.Field<ComboBox>(dialog, "_fragments").SelectedItem = 8;
            });
            Assert.Equal(new DownloadPreferences(false, true, 0, "opus", 8), DownloadPreferences.Load(out var warning));
            Assert.Null(warning);
        }
        finally { File.Delete(Path.Combine(Path.GetDirectoryName(BundledRuntime.ToolPath)!, "..", "preferences.json")); }
    }

    [Fact]
    public void Theme_SwitchIsRememberedForTheNextStart()
    {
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
