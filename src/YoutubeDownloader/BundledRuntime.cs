using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace YoutubeDownloader;

/// <summary>The yt-dlp tool that the build embeds, extracted under LocalApplicationData and run from there.</summary>
internal static class BundledRuntime
{
    private const string ToolResource = "YoutubeDownloader.Tools.yt-dlp.exe";

    public static string ToolPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Velvilio", "YoutubeDownloader", "tools", "yt-dlp.exe");

    /// <summary>Fails when the build did not embed the tool.</summary>
    public static void CheckEmbeddedTools()
    {
        using var tool = Assembly.GetExecutingAssembly().GetManifestResourceStream(ToolResource);
        if (tool is null || tool.Length == 0) throw new InvalidOperationException("La app no incluye yt-dlp; vuelve a instalarla.");
    }

    /// <summary>Extracts the embedded tool unless the same bytes are already in place.</summary>
    public static async Task EnsureReadyAsync(CancellationToken cancellationToken = default)
    {
        using var tool = Assembly.GetExecutingAssembly().GetManifestResourceStream(ToolResource)
            ?? throw new InvalidOperationException("La app no incluye yt-dlp; vuelve a instalarla.");
        using MemoryStream embedded = new();
        await tool.CopyToAsync(embedded, 81920, cancellationToken);
        var bytes = embedded.ToArray();
        using var sha = SHA256.Create();
        if (File.Exists(ToolPath) && sha.ComputeHash(File.ReadAllBytes(ToolPath)).SequenceEqual(sha.ComputeHash(bytes))) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ToolPath)!);
        // Written beside the tool first, so a copy in use is replaced whole or not at all.
        var temp = ToolPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, ToolPath, overwrite: true);
    }

    /// <summary>A hidden yt-dlp run with both outputs redirected as UTF-8.</summary>
    public static ProcessStartInfo StartInfo(string arguments) => new(ToolPath, arguments)
    {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
    };
}
