using System.Globalization;

namespace YoutubeDownloader;

/// <summary>What yt-dlp is asked for: the format selector, audio only or not, the container, the parallel
/// fragments and the destination file ("" leaves the name to the caller's output template).</summary>
internal sealed record DownloadOptions(string Selector, bool Audio, string Container, int Fragments, string Destination = "")
{
    /// <returns>yt-dlp's command-line arguments for these options</returns>
    public string Arguments()
    {
        List<string> arguments = ["-f", Selector, "--concurrent-fragments", Fragments.ToString(CultureInfo.InvariantCulture)];
        // "original" keeps the source's streams: no extraction, conversion or re-encoding.
        if (Audio && Container != "original") arguments.AddRange(["--extract-audio", "--audio-format", Container]);
        // MKV takes any pair of streams as they are; MP4 and WebM may need a conversion.
        else if (!Audio && Container == "mkv") arguments.AddRange(["--merge-output-format", "mkv"]);
        else if (!Audio && Container != "original") arguments.AddRange(["--recode-video", Container]);
        if (Destination.Length > 0) arguments.AddRange(["-o", Destination]);
        return string.Join(" ", arguments.Select(Quote));
    }

    /// <summary>Quotes an argument for a Windows command line when it has spaces or quotes.</summary>
    internal static string Quote(string argument) =>
        argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
