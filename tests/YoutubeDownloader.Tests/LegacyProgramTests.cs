/*
 * Exercises the legacy YouTubeDownloader program. MainWindow runs a full flow through the serial
 * prompt, URL adding, downloads, the About box and exit. ProgramSettings stores its values through
 * RegControl. YouTubeURLParser reads pages from a local Server, DownloadQueue is held to its
 * limit, and getOutputFilename numbers clashing names. Private members are reached by reflection.
 * Test parallelization is turned off for the whole assembly because these tests share static
 * state: MainWindow.OUTPUT_DIR and DOWNLOAD_HQ, DownloadQueue's counters, and the registry values.
 */
using System.Reflection;
using System.Runtime.Serialization;
using StandInServer;
using Xunit;
using YouTubeDownloader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YoutubeDownloader.Tests;

public class LegacyProgramTests
{
    /// <summary>
    /// Covers instance and static non-public members alike. It finds the static buildURL, which is
    /// invoked with a null target, the instance getOutputFilename, and DownloadQueue's static
    /// fields.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// One window for the whole flow: each MainWindow keeps its queue monitor running for the life
    /// of the process, and a second one would take the first one's downloads.
    /// </summary>
    [Fact]
    public void MainWindow_StartsAfterSerialPrompt_DownloadsAddedUrls_ShowsAbout_AndExits()
    {
        var output = TestLibrary.TempDirectory();
        // Written before the window is created; the assertions at the end expect downloads in this
        // folder and the HQ file.
        RegControl.setValue("Download Location", output);
        RegControl.setValue("Download HQ", "1");
        using var site = new Server(TestLibrary.FreePort(), TestLibrary.Directory);
        // Flags seen across ticks; the final assertion needs both the serial prompt and the About
        // box to have shown.
        bool prompted = false, added = false, about = false;
        UiThread.Run(() => new MainWindow(), form =>
        {
            var serial = Application.OpenForms.OfType<SerialDialog>().FirstOrDefault();
            // lazyButton dismisses the serial prompt without entering a code, which is why no
            // SerialCode value is expected afterwards.
            if (serial is not null) { prompted = true; UiThread.Field<Button>(serial, "lazyButton").PerformClick(); return false; }
            var aboutBox = Application.OpenForms.OfType<AboutBox>().FirstOrDefault();
            if (aboutBox is not null) { about = true; aboutBox.Close(); return false; }
            // Waits until the main window itself is shown after the prompt.
            if (!form.Visible) return false;
            if (!added)
            {
                added = true;
                // Three watch links and one line that is not a link. Three rows are expected, so
                // the non-link line adds none.
                UiThread.Field<TextBox>(form, "tbInputURLs").Text = $"http://127.0.0.1:{site.Port}/watch?v=MtN1YnoL46Q\r\nnot a link\r\nhttp://127.0.0.1:{site.Port}/watch?v=ZLKZKmdZEjM\r\nhttp://127.0.0.1:{site.Port}/watch?v=dQw4w9WgXcQ\r\n";
                UiThread.Field<Button>(form, "btAddURLs").PerformClick();
                return false;
            }
            var rows = UiThread.Field<ListView>(form, "listView1").Items.Cast<ListViewItem>().ToList();
            // The site refuses the third clip with a 403, which its row reports.
            if (rows.Count != 3 || rows.Count(row => row.SubItems[2].Text == "Completed") != 2 || rows[2].SubItems[2].Text != "Failed: The remote server returned an error: (403) Forbidden.") return false;
            // The modal About box is opened outside the tick, so the timer keeps ticking under it.
            if (!about) { form.BeginInvoke(new Action(UiThread.Field<ToolStripMenuItem>(form, "aboutToolStripMenuItem").PerformClick)); return false; }
            // Every path of this callback returns false, so this exit is what ends the flow.
            UiThread.Field<ToolStripMenuItem>(form, "exitToolStripMenuItem").PerformClick();
            return false;
        });
        Assert.True(prompted && about, $"prompted {prompted}, about {about}");
        Assert.Null(RegControl.readValue("SerialCode"));
        var files = Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        // The files are named after the page titles with an uppercase FLV extension; the refused
        // clip leaves no file.
        Assert.Equal(new[] { "Clip de prueba dos.FLV", "Clip de prueba uno.FLV" }, files);
        // HQ is on, so the site's high-quality FLV (format 6) is what arrives.
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestLibrary.Directory, "MtN1YnoL46Q", "6.flv")), File.ReadAllBytes(Path.Combine(output, "Clip de prueba uno.FLV")));
    }

    [Fact]
    public void Settings_OkStoresFolderAndHqFlagInTheRegistry()
    {
        var folder = TestLibrary.TempDirectory();
        // Set opposite to what the dialog will be given, so the last two assertions show that OK
        // wrote the new values into these statics.
        MainWindow.OUTPUT_DIR = "/elsewhere";
        MainWindow.DOWNLOAD_HQ = true;
        UiThread.Run(() => new ProgramSettings(), form =>
        {
            UiThread.Field<TextBox>(form, "tbDownloadLocation").Text = folder;
            UiThread.Field<CheckBox>(form, "cbDLHQ").Checked = false;
            // The callback returns false, so the dialog closing on OK is what ends the run.
            UiThread.Field<Button>(form, "btOK").PerformClick();
            return false;
        });
        Assert.Equal(folder, RegControl.readValue("Download Location"));
        Assert.Equal("0", RegControl.readValue("Download HQ"));
        Assert.Equal(folder, MainWindow.OUTPUT_DIR);
        Assert.False(MainWindow.DOWNLOAD_HQ);
    }

    [Fact]
    public void Parser_ReadsTitleAndBuildsTheFileAddressFromSwfArgs()
    {
        using var site = new Server(TestLibrary.FreePort(), TestLibrary.Directory);
        // With HQ off, the built address has no fmt parameter.
        MainWindow.DOWNLOAD_HQ = false;
        var info = YouTubeURLParser.getUrlAndTitle($"http://127.0.0.1:{site.Port}/watch?v=ZLKZKmdZEjM");
        Assert.Equal("Clip de prueba dos", info.getTitle());
        // The t parameter must be 32 lowercase hex characters taken from the page.
        Assert.Matches($@"^http://127\.0\.0\.1:{site.Port}/get_video\?video_id=ZLKZKmdZEjM&t=[0-9a-f]{{32}}$", info.getURL());
        // An id the site does not know gives null rather than an exception.
        Assert.Null(YouTubeURLParser.getUrlAndTitle($"http://127.0.0.1:{site.Port}/watch?v=unknown"));

        var buildURL = typeof(YouTubeURLParser).GetMethod("buildURL", Private)!;
        MainWindow.DOWNLOAD_HQ = true;
        Assert.Equal("http://www.youtube.com/get_video?video_id=abc&t=tok&fmt=6", buildURL.Invoke(null, ["var swfArgs = {\"video_id\": \"abc\", \"t\": \"tok\", \"fmt_map\": \"6/720000\"}"]));
        Assert.Equal("http://h/get_video?video_id=abc&t=tok", buildURL.Invoke(null, ["var swfArgs = {\"video_id\": \"abc\", \"t\": \"tok\", \"fmt_map\": \"34/0\", \"BASE_YT_URL\": \"http://h/\"}"]));
        Assert.Null(buildURL.Invoke(null, ["var swfArgs = {\"video_id\": \"abc\", \"fmt_map\": \"6/720000\"}"]));
    }

    [Fact]
    public void DownloadQueue_HandsOutHashesOnlyBelowTheLimit()
    {
        // Holding the queue's lock keeps any running window's monitor out while the test counts.
        var sync = typeof(DownloadQueue).GetField("sync", Private)!.GetValue(null)!;
        lock (sync)
        {
            // Downloads already counted as running use up slots. With running at 0, hash0 to
            // hash(MAX_DOWNLOADS−1) come out and the last added hash stays queued.
            var running = (int)typeof(DownloadQueue).GetField("running", Private)!.GetValue(null)!;
            for (var i = 0; i <= DownloadQueue.MAX_DOWNLOADS; i++) DownloadQueue.addToQueue("hash" + i);
            for (var i = running; i < DownloadQueue.MAX_DOWNLOADS; i++) Assert.Equal("hash" + (i - running), DownloadQueue.getNextDownload());
            Assert.Null(DownloadQueue.getNextDownload());
            // Freeing one slot lets the leftover hash out.
            DownloadQueue.decrementQueue();
            Assert.NotNull(DownloadQueue.getNextDownload());
            // Undoes the count taken here, then drains and decrements until nothing more is handed
            // out, so later tests find an empty queue.
            for (var i = 0; i < DownloadQueue.MAX_DOWNLOADS; i++) DownloadQueue.decrementQueue();
            while (DownloadQueue.getNextDownload() is not null) DownloadQueue.decrementQueue();
        }
    }

    [Fact]
    public void OutputFilename_NumbersTakenNamesWithTenDigits()
    {
        MainWindow.OUTPUT_DIR = TestLibrary.TempDirectory();
        // No constructor runs, so no form is built and no queue monitor is started;
        // getOutputFilename only needs OUTPUT_DIR.
        var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
        var getOutputFilename = typeof(MainWindow).GetMethod("getOutputFilename", Private)!;
        var name = Path.Combine(MainWindow.OUTPUT_DIR, "Clip");
        Assert.Equal(name + ".FLV", getOutputFilename.Invoke(window, [name]));
        // The test created no file, yet the second call gets the ten-digit suffix: the name handed
        // out first already counts as taken.
        Assert.Equal(name + "0000000000.FLV", getOutputFilename.Invoke(window, [name]));
        File.Create(name + "0000000000.FLV").Close();
        // Once the file with suffix 0000000000 exists, numbering moves on to 0000000001.
        Assert.Equal(name + "0000000001.FLV", getOutputFilename.Invoke(window, [name]));
    }
}
