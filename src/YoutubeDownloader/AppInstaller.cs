/*
 * Installs the app per user without elevation. It copies the running folder's files into a fixed
 * folder under LocalApplicationData and writes an uninstall entry and the web protocol under HKCU;
 * uninstalling removes both. The setup dialog runs Install on the UI thread and then starts the
 * installed copy, passing along any pending web link. An update calls the same Install from its
 * extracted folder, but first waits on WebHandoff's named mutex, so files are overwritten only
 * after the holder releases it or 60 seconds have passed.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace YoutubeDownloader;

/// <summary>
/// Installs the app for the current user: its files under LocalApplicationData\Velvilio, an
/// uninstall entry and the web protocol in HKCU. Also uninstalls it and applies a downloaded update.
/// </summary>
internal static class AppInstaller
{
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Velvilio.SuperTubeDownloaderX";

    public static string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvilio", "SuperTubeDownloaderX");

    /// <summary>
    /// Taken from this assembly's location, so the installed copy keeps the executable name of the
    /// copy that ran setup.
    /// </summary>
    private static string ExecutableName => Path.GetFileName(typeof(AppInstaller).Assembly.Location);

    public static string InstalledExecutable => Path.Combine(InstallDirectory, ExecutableName);

    /// <summary>True when this copy runs from the install folder.</summary>
    public static bool IsInstalled() =>
        string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>The small setup window: installs, then starts the installed copy with the pending web link.</summary>
    public static void RunSetup(WebHandoff? pendingRequest)
    {
        var p = StudioTheme.Current;
        using Form setup = new()
        {
            Text = "Instalar " + StudioTheme.ApplicationName, Icon = StudioTheme.AppIcon, ClientSize = new Size(520, 200), Font = new Font("Segoe UI", 10F),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, BackColor = p.Background, ForeColor = p.Text,
        };
        Label message = new() { Text = $"Se instalará {StudioTheme.ApplicationName} para tu usuario en:\n{InstallDirectory}", Location = new Point(20, 20), Size = new Size(480, 70) };
        StudioProgressBar progress = new() { Location = new Point(20, 100), Size = new Size(480, 12), Visible = false };
        StudioButton install = new() { Text = "Instalar", Tag = "primary", Location = new Point(270, 140), Size = new Size(110, 36) };
        StudioButton cancel = new() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(390, 140), Size = new Size(110, 36) };
        setup.Controls.AddRange([message, progress, install, cancel]);
        setup.CancelButton = cancel;
        install.Click += (_, _) =>
        {
            // Disabling both buttons prevents a second start or a cancel while the copy is under
            // way.
            install.Enabled = cancel.Enabled = false;
            progress.Style = ProgressBarStyle.Marquee;
            progress.Visible = true;
            // Install runs synchronously on the UI thread, so without this pump the marquee would
            // not be painted before the copy blocks.
            Application.DoEvents();
            try
            {
                Install(AppContext.BaseDirectory);
                // The pending link is passed quoted, as one argument in protocol form. With no
                // link, the installed copy starts with an empty argument.
                Process.Start(new ProcessStartInfo(InstalledExecutable, pendingRequest is null ? "" : "\"" + pendingRequest.ToProtocolUri() + "\"") { UseShellExecute = false });
                // Setting DialogResult closes the modal setup window.
                setup.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // Only file, permission and process-start failures are caught. The buttons come
                // back so the user can retry, and any other exception escapes the click handler.
                MessageBox.Show(setup, "No se pudo instalar: " + ex.Message, StudioTheme.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                install.Enabled = cancel.Enabled = true;
                progress.Visible = false;
            }
        };
        setup.ShowDialog();
    }

    /// <summary>Copies the program's files into the install folder, writes the uninstall entry and registers the protocol.</summary>
    internal static void Install(string sourceDirectory)
    {
        // Files are copied before the registry is touched, so a failed copy writes no uninstall
        // entry and no protocol.
        CopyFiles(sourceDirectory, InstallDirectory);
        // CreateSubKey opens or creates the key. A null result becomes an IOException, which the
        // setup dialog's handler shows.
        using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey) ?? throw new IOException("Windows no pudo registrar la desinstalación."))
        {
            entry.SetValue("DisplayName", StudioTheme.ApplicationName);
            entry.SetValue("Publisher", "Velvilio");
            entry.SetValue("DisplayVersion", typeof(AppInstaller).Assembly.GetName().Version!.ToString());
            entry.SetValue("DisplayIcon", InstalledExecutable);
            entry.SetValue("InstallLocation", InstallDirectory);
            // The quotes keep a profile path that contains spaces as a single program path when
            // Windows runs the uninstall command.
            entry.SetValue("UninstallString", $"\"{InstalledExecutable}\" --uninstall");
            // Setting NoModify and NoRepair to 1 tells Windows' programs list to offer neither
            // action.
            entry.SetValue("NoModify", 1);
            entry.SetValue("NoRepair", 1);
        }
        // The protocol is registered last and points at the installed executable, not at the copy
        // that ran setup.
        WebHandoff.RegisterProtocol(InstalledExecutable);
    }

    /// <summary>Asks, then removes the install folder, the uninstall entry and the protocol key.</summary>
    public static void Uninstall()
    {
        // Declining returns before anything is removed.
        if (MessageBox.Show($"¿Desinstalar {StudioTheme.ApplicationName}? Tus archivos descargados no se borran.", StudioTheme.ApplicationName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        RemoveInstallation();
        MessageBox.Show($"{StudioTheme.ApplicationName} se desinstaló.", StudioTheme.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal static void RemoveInstallation()
    {
        // With false, DeleteSubKeyTree does not throw for a missing key, so removal can run again
        // after a partial uninstall.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{WebHandoff.Scheme}", false);
        // The registry keys are already gone at this point, so a locked folder still leaves
        // Windows with no entry.
        if (!Directory.Exists(InstallDirectory)) return;
        try { Directory.Delete(InstallDirectory, true); }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // Windows keeps the running executable locked: the folder goes once this copy has closed.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{InstallDirectory}\"") { UseShellExecute = false, CreateNoWindow = true });
        }
    }

    /// <summary>Run from a newly extracted version: waits for the running copy to close, copies this version
    /// over the installed one and starts it.</summary>
    public static void ApplyDownloadedUpdate()
    {
        // Opening the mutex with initiallyOwned false does not take it; WaitOne below waits up to
        // 60 seconds for it.
        using (Mutex running = new(false, WebHandoff.MutexName))
        {
            bool owned;
            // On timeout, owned stays false and the install still goes ahead. An abandoned mutex
            // means its holder ended without releasing it, and that counts as acquired.
            try { owned = running.WaitOne(TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { owned = true; }
            // The mutex is released only if it was taken, including when Install throws.
            try { Install(AppContext.BaseDirectory); }
            finally { if (owned) running.ReleaseMutex(); }
        }
        // The new copy starts only after the mutex has been released and closed.
        Process.Start(new ProcessStartInfo(InstalledExecutable) { UseShellExecute = false });
    }

    /// <summary>
    /// Copies recursively and overwrites files of the same name; files already in the destination
    /// that the source lacks are kept. Example: source\a.dll and source\sub\b.dat become
    /// destination\a.dll and destination\sub\b.dat.
    /// </summary>
    private static void CopyFiles(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(source))
            CopyFiles(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
}
