using System.Globalization;
using System.Text.Json;

namespace YoutubeDownloader;

/// <summary>A progress reading emitted by the download template.</summary>
/// <param name="Percent">percentage complete, or null while the total size is still unknown</param>
/// <param name="Total">number of videos accounted for so far by yt-dlp (0 for a single video)</param>
/// <param name="Index">1-based number of the video currently downloading (0 for a single video)</param>
/// <param name="Status">yt-dlp status of the current phase (<c>downloading</c>, <c>finished</c>…)</param>
/// <param name="BytesPerSecond">current speed, or null when yt-dlp has not measured it yet</param>
/// <param name="EtaSeconds">estimated time remaining, or null when it is unknown</param>
/// <param name="BytesDownloaded">bytes of the current file already on disk, or null when unknown</param>
internal sealed record DownloadProgress(double? Percent, int Total, int Index, string Status,
    double? BytesPerSecond = null, double? EtaSeconds = null, long? BytesDownloaded = null)
{
    /// <summary>
    /// Parse ignores every output line that does not start with this exact, case-sensitive marker.
    /// </summary>
    public const string Prefix = "TUBE_PROGRESS:";

    /// <summary>
    /// Download template, first line of a progress report. The speed and ETA go last: both already
    /// mean "none" as <c>NA</c>.
    /// </summary>
    /// <remarks>
    /// Double quotes everywhere on purpose: each report is one line of JSON.
    /// <c>progress.total_bytes_estimate</c> doubles as the fallback: some extractors do not know the
    /// exact size in advance.
    /// </remarks>
    public const string Template = "download:" + Prefix + "{"
        + "\"downloaded\":\"%(progress.downloaded_bytes)s\","
        + "\"total\":\"%(progress.total_bytes,progress.total_bytes_estimate)s\","
        + "\"count\":\"%(info.playlist_count,info.n_entries)s\","
        + "\"index\":\"%(info.playlist_index)s\","
        + "\"status\":\"%(progress.status)s\","
        + "\"speed\":\"%(progress.speed)s\","
        + "\"eta\":\"%(progress.eta)s\""
        + "}";

    /// <summary>parses a progress line, or null if it is not a well-formed report</summary>
    public static DownloadProgress? Parse(string line)
    {
        // Ordinal comparison, so the match does not depend on the current culture.
        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // Only the text after the marker is parsed as JSON; every value arrives as a string,
            // so numbers are read by parsing text.
            using var doc = JsonDocument.Parse(line[Prefix.Length..]);
            // A total of 0, which is also how a missing or NA size reads, makes Percent null
            // instead of dividing by zero.
            var total = Number(doc, "total");

            // Percent is clamped because the estimated total can be smaller than the bytes already
            // downloaded. For example, 150 of an estimated 100 bytes reports 100, not 150.
            return new DownloadProgress(
                total > 0 ? Math.Clamp(Number(doc, "downloaded") / total * 100.0, 0, 100) : null,
                (int)Math.Clamp(Number(doc, "count"), 0, int.MaxValue),
                (int)Math.Clamp(Number(doc, "index"), 0, int.MaxValue),
                doc.RootElement.TryGetProperty("status", out var status) ? status.ToString() : "",
                TryGetOptional(doc, "speed"), TryGetOptional(doc, "eta"), TryGetOptionalLong(doc, "downloaded"));
        }
        catch (JsonException)
        {
            // Any other exception is not caught here and reaches the caller.
            return null; // a torn line is simply skipped by the next report
        }
    }

    /// <returns>the parsed number, or 0 when the key is missing or not a finite number</returns>
    private static double Number(JsonDocument doc, string key)
    {
        if (!doc.RootElement.TryGetProperty(key, out var element)
            || !double.TryParse(element.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || double.IsNaN(value) || double.IsInfinity(value))
        {
            // Negative values pass through here; callers clamp them.
            return 0; // yt-dlp's "NA" counts as zero
        }

        return value;
    }

    /// <summary>
    /// Unlike Number, missing, non-numeric, infinite or negative values give null, so "unknown"
    /// stays distinct from zero.
    /// </summary>
    private static double? TryGetOptional(JsonDocument doc, string key)
        => doc.RootElement.TryGetProperty(key, out var element)
            && double.TryParse(element.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 ? value : null;

    /// <summary>
    /// Only plain integer text is accepted, so a fractional byte count gives null.
    /// </summary>
    private static long? TryGetOptionalLong(JsonDocument doc, string key) =>
        doc.RootElement.TryGetProperty(key, out var element)
            && long.TryParse(element.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : null;
}
