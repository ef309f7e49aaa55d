using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace YoutubeDownloader.Tests;

/// <summary>The stand-ins' video library, made once per run by stubs/make-library.sh.</summary>
internal static class TestLibrary
{
    public static readonly string Root = FindRoot();
    private static readonly Lazy<string> Made = new(() =>
    {
        var directory = Path.Combine(Path.GetTempPath(), "ytd-tests-library");
        Run("bash", $"\"{Path.Combine(Root, "stubs", "make-library.sh")}\" \"{directory}\"");
        return directory;
    });

    public static string Directory => Made.Value;

    public static string Run(string file, string arguments, string? workingDirectory = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? "" };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments}: {output}{error.Result}");
        return output;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "ytd-tests-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!System.IO.Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>Runs a form's message loop on its own STA thread, with a tick that drives the test.</summary>
internal static class UiThread
{
    public static void Run(Func<Form> create, Func<Form, bool> tick, int seconds = 60)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                var form = create();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (_, _) =>
                {
                    try
                    {
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("The form did not finish in time.");
                        if (tick(form)) { timer.Stop(); form.Close(); }
                    }
                    catch (Exception ex) { failure ??= ex; timer.Stop(); form.Close(); }
                };
                timer.Start();
                Application.Run(form);
            }
            catch (Exception ex) { failure ??= ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(seconds + 30))) throw new TimeoutException("The form's message loop did not end.");
        if (failure is not null) throw new InvalidOperationException("UI test failed", failure);
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}
