/*
 * Tests the main program's installer, update and self-check paths, and several of its static
 * helpers. The installer tests run inside InTemporaryHome, which points XDG_DATA_HOME at a
 * temporary home and always removes the installation afterwards. Child processes run the built
 * YoutubeDownloader.exe under mono with HOME set to that same home, so they see the same install.
 * The other tests call MediaOptionsDialog, DownloadOptions, AppUpdateClient and MainForm helpers
 * directly with fixed inputs.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace YoutubeDownloader.Tests;

public class MainProgramTests
{
    /// <summary>
    /// The configuration is the name of the folder above the test output; for example,
    /// …/bin/Debug/net48/ gives Debug.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// The main project's net48 output for the same configuration.
    /// </summary>
    private static readonly string MainBuild = Path.Combine(TestLibrary.Root, "src", "YoutubeDownloader", "bin", Configuration, "net48");

    /// <summary>Runs the action with LocalApplicationData pointing into a temporary home.</summary>
    private static void InTemporaryHome(Action<string> action)
    {
        var home = TestLibrary.TempDirectory();
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Under Mono, LocalApplicationData is read from this variable, so the install lands under
        // the temporary home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "share"));
        try { action(home); }
        finally
        {
            // Runs even after a failure, while the temporary home is still in place, and only then
            // restores the variable.
            AppInstaller.RemoveInstallation();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void Installer_InstallsIntoTheInstallFolderAndUninstallRemovesEverything()
    {
        InTemporaryHome(home =>
        {
            Assert.False(AppInstaller.IsInstalled());
            AppInstaller.Install(MainBuild);
            Assert.StartsWith(home, AppInstaller.InstalledExecutable);
            Assert.True(File.Exists(AppInstaller.InstalledExecutable));
            using (var entry = Registry.CurrentUser.OpenSubKey(AppInstaller.UninstallKey))
                Assert.Equal($"\"{AppInstaller.InstalledExecutable}\" --uninstall", entry!.GetValue("UninstallString"));
            using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\supertubedownloaderx\shell\open\command"))
                Assert.Equal($"\"{AppInstaller.InstalledExecutable}\" \"%1\"", command!.GetValue(""));

            AppInstaller.RemoveInstallation();
            Assert.False(Directory.Exists(AppInstaller.InstallDirectory));
            Assert.Null(Registry.CurrentUser.OpenSubKey(AppInstaller.UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\supertubedownloaderx"));
        });
    }

    [Fact]
    public void ApplyUpdate_CopiesTheNewBuildOverTheInstalledCopyAndStartsIt()
    {
        InTemporaryHome(home =>
        {
            AppInstaller.Install(MainBuild);
            var update = TestLibrary.TempDirectory();
            foreach (var file in Directory.GetFiles(MainBuild)) File.Copy(file, Path.Combine(update, Path.GetFileName(file)));
            // The marker exists only in the update copy, so finding it in the install folder shows
            // the copy happened.
            File.WriteAllText(Path.Combine(update, "update-marker.txt"), "2");
            // The update copy is started with --apply-update; it must exit within a minute.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(update, "YoutubeDownloader.exe")}\" --apply-update") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start)!) Assert.True(process.WaitForExit(60_000));
            // The installed copy was started; it is ended by its own process id.
            using var installed = Process.GetProcessById(int.Parse(TestLibrary.Run("pgrep", $"-f \"{AppInstaller.InstalledExecutable}\"").Split('\n')[0]));
            try { Assert.Equal("2", File.ReadAllText(Path.Combine(AppInstaller.InstallDirectory, "update-marker.txt"))); }
            finally { installed.Kill(); }
        });
    }

    [Fact]
    public void SelfCheck_PassesWithThePingStandIn()
    {
        InTemporaryHome(home =>
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(MainBuild, "YoutubeDownloader.exe")}\" --self-check") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            // The Ping project's build folder is put first on PATH, so the self-check finds that
            // ping before the system one.
            start.EnvironmentVariables["PATH"] = Path.Combine(TestLibrary.Root, "stubs", "Ping", "bin", Configuration, "net48") + Path.PathSeparator + start.EnvironmentVariables["PATH"];
            using var process = Process.Start(start)!;
            Assert.True(process.WaitForExit(120_000));
            Assert.Equal(0, process.ExitCode);
        });
    }

    [Fact]
    public void MediaOptions_SelectsFromTheFormatsListAndFromSavedPreferences()
    {
        // Three formats: 1080p video only, 360p video with audio, and audio only.
        using var info = JsonDocument.Parse("""{"formats":[{"format_id":"137","vcodec":"avc1","acodec":"none","height":1080},{"format_id":"18","vcodec":"avc1","acodec":"mp4a","height":360},{"format_id":"140","vcodec":"none","acodec":"aac"}]}""");
        using (var dialog = new MediaOptionsDialog(info.RootElement))
        {
            var quality = UiThread.Field<ComboBox>(dialog, "_quality");
            quality.SelectedIndex = quality.Items.Count - 2;
            // A video-only entry gets "+ba" added, while format 18 already has audio and stays
            // alone.
            Assert.Equal("137+ba", dialog.Selection.Selector);
            quality.SelectedIndex = quality.Items.Count - 1;
            Assert.Equal("18", dialog.Selection.Selector);
            UiThread.Field<RadioButton>(dialog, "_audio").Checked = true;
            // The audio choice gives "ba", audio=true, container "original" and 4 fragments.
            Assert.Equal(new DownloadOptions("ba", true, "original", 4), dialog.Selection);
        }
        using var saved = new MediaOptionsDialog(info.RootElement, new DownloadPreferences(false, true, 0, "flac", 8));
        Assert.Equal(new DownloadOptions("ba", true, "flac", 8), saved.Selection);
        using var capped = new MediaOptionsDialog(info.RootElement, new DownloadPreferences(false, false, 720, "mkv", 1));
        // A 720 cap in the preferences becomes a height filter on both the merged and the
        // single-file selector.
        Assert.Equal(new DownloadOptions("bv[height<=720]+ba/b[height<=720]", false, "mkv", 1), capped.Selection);
    }

    [Fact]
    public void DownloadOptions_ArgumentsPerContainerAndForAudio()
    {
        // Arguments always start with -f and --concurrent-fragments. For audio they add extraction
        // unless the container is "original". For video, mkv uses --merge-output-format, webm uses
        // --recode-video, and an output template is quoted after -o.
        Assert.Equal("-f ba --concurrent-fragments 4 --extract-audio --audio-format mp3", new DownloadOptions("ba", true, "mp3", 4).Arguments());
        Assert.Equal("-f ba --concurrent-fragments 1", new DownloadOptions("ba", true, "original", 1).Arguments());
        Assert.Equal("-f bv+ba/b --concurrent-fragments 8 --merge-output-format mkv", new DownloadOptions("bv+ba/b", false, "mkv", 8).Arguments());
        Assert.Equal("-f bv+ba/b --concurrent-fragments 4 --recode-video webm -o \"/a dir/x.%(ext)s\"", new DownloadOptions("bv+ba/b", false, "webm", 4, "/a dir/x.%(ext)s").Arguments());
    }

    [Fact]
    public void UpdateUri_OnlyTheUpdateFolderOverHttpsWithTheSetupName()
    {
        const string name = "SUPER_TUBE_DOWNLOADER_X_Setup.exe";
        // Only https on the default port, the exact host, the downloads path plus exactly the
        // setup name, and no query string are accepted.
        Assert.True(AppUpdateClient.IsAllowedDownloadUri(new("https://updates.example/supertubedownloaderx/downloads/" + name), name));
        foreach (var refused in new[] { "http://updates.example/supertubedownloaderx/downloads/", "https://updates.example:8443/supertubedownloaderx/downloads/",
            "https://updates.example/supertubedownloaderx/other/", "https://updates.example.evil.test/supertubedownloaderx/downloads/" })
            Assert.False(AppUpdateClient.IsAllowedDownloadUri(new(refused + name), name), refused);
        Assert.False(AppUpdateClient.IsAllowedDownloadUri(new("https://updates.example/supertubedownloaderx/downloads/" + name + "?x=1"), name));
        Assert.False(AppUpdateClient.IsAllowedDownloadUri(new("https://updates.example/supertubedownloaderx/downloads/other.exe"), name));
    }

    [Fact]
    public void AccountFormat_MapsAudioAndVideoOptions()
    {
        Assert.Equal(("audio", "mp3"), MainForm.AccountFormat(new("ba", true, "mp3", 4)));
        // A height cap in the selector becomes "merge." plus that height, and the container is
        // passed through.
        Assert.Equal(("merge.1080", "mp4"), MainForm.AccountFormat(new("bv[height<=1080]+ba/b[height<=1080]", false, "mp4", 4)));
    }

    [Fact]
    public void AccountPlaylistEntries_KeepsValidEntriesOnly()
    {
        using var playlist = JsonDocument.Parse("""{"entries":[{"id":"MtN1YnoL46Q","title":"  "},{"id":5},"text",{"title":"sin id"},{"id":"ZLKZKmdZEjM","title":"Dos"}]}""");
        // Only objects with a string id are kept; a blank title falls back to the id, and a
        // document without entries gives an empty list.
        Assert.Equal(new[] { ("MtN1YnoL46Q", "MtN1YnoL46Q"), ("ZLKZKmdZEjM", "Dos") }, MainForm.AccountPlaylistEntries(playlist.RootElement));
        using var empty = JsonDocument.Parse("{}");
        Assert.Empty(MainForm.AccountPlaylistEntries(empty.RootElement));
    }

    [Fact]
    public void WaitForProcess_ReturnsOnExit()
    {
        using var quick = Process.Start(new ProcessStartInfo("sleep", "0.1") { UseShellExecute = false })!;
        // Returns once the short sleep process exits, and no token is needed.
        MainForm.WaitForProcessAsync(quick, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(quick.HasExited);
    }
}
