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

/// <summary>
/// Shows forms on one UI thread for the whole run, with a tick that drives the test: under Mono the
/// first thread that creates a control keeps Windows Forms' synchronization context, so a second UI
/// thread would never get its awaits back.
/// </summary>
internal static class UiThread
{
    private static readonly Control Marshal = Start();

    /// <summary>Starts the UI thread when the test assembly loads, before any test makes a control.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => Marshal.GetHashCode();

    /// <summary>
    /// Mono's Windows Forms opens the display, closes it and opens it again. An X server left without a client resets
    /// and refuses connections while it does, so the run first holds a connection of its own.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libX11")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    private static Control Start()
    {
        XOpenDisplay(IntPtr.Zero);
        Control? control = null;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // A first control that fails (no display, say) is thrown on the waiting thread, not left to end this one.
            try
            {
                control = new Control();
                control.CreateControl();
            }
            catch (Exception ex) { failure = ex; }
            ready.Set();
            // Application.Exit ends a loop; the next test gets a new one. Mono's Application.Run leaves a plain
            // SynchronizationContext behind when its loop ends, so each loop gets Windows Forms' one back, or awaits
            // begun on this thread would go on on pool threads, off the UI thread.
            while (failure is null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failure is not null) throw new InvalidOperationException("The UI thread could not start.", failure);
        return control!;
    }

    public static void Run(Func<Form> create, Func<Form, bool> tick, int seconds = 60)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Marshal.BeginInvoke(new Action(() =>
        {
            try
            {
                var form = create();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                form.FormClosed += (_, _) => { timer.Stop(); done.TrySetResult(true); };
                timer.Tick += (_, _) =>
                {
                    try
                    {
                        // Application.Exit takes the form out of the open forms without FormClosed.
                        if (!Application.OpenForms.Cast<Form>().Contains(form)) { timer.Stop(); done.TrySetResult(true); return; }
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("The form did not finish in time.");
                        if (tick(form)) { timer.Stop(); form.Close(); }
                    }
                    catch (Exception ex) { timer.Stop(); done.TrySetException(ex); form.Close(); }
                };
                timer.Start();
                form.Show();
            }
            catch (Exception ex) { done.TrySetException(ex); }
        }));
        try { if (!done.Task.Wait(TimeSpan.FromSeconds(seconds + 30))) throw new TimeoutException("The form did not close."); }
        catch (AggregateException ex) { throw new InvalidOperationException("UI test failed", ex.InnerException); }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}
