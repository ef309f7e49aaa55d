namespace YoutubeDownloader;

/// <summary>What newer .NET generates from the project's settings; written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
