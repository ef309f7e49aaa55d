using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace YoutubeDownloader;

internal sealed record WebHandoff(string Url, bool Playlist, bool Audio, string Format)
{
    /// <summary>
    /// Registration, TryParse and ToProtocolUri all use this scheme, so a key registered under an
    /// earlier name would no longer reach a matching parser.
    /// </summary>
    internal const string Scheme = "supertubedownloaderx";
    internal const int CopyDataMessage = 0x004A;
    internal const string MutexName = @"Local\Velvilio.SuperTubeDownloaderX";
    /// <summary>
    /// The sender writes this tag and TryReadCopyData requires it, so copy-data messages carrying
    /// any other tag are rejected.
    /// </summary>
    private const int CopyDataTag = 0x00535458;
    private const uint SendTimeoutAbortIfHung = 0x0002;

    /// <summary>
    /// Sequential layout matches the native copy-data structure: a pointer-sized tag, a byte count,
    /// then a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CopyData
    {
        internal nint Tag;
        internal int ByteCount;
        internal nint Data;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint window, int message, nint wParam, ref CopyData data, uint flags, uint timeout, out nint result);

    /// <summary>
    /// Audio requests pass "ba" with audio mode on, video requests pass "bv+ba/b"; the 4 and the
    /// empty string are the same for every web request.
    /// </summary>
    internal DownloadOptions Options => new(
        Audio ? "ba" : "bv+ba/b",
        Audio,
        Format,
        4,
        string.Empty);

    internal static bool TryParse(string? value, out WebHandoff? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 16_384 ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "download", StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath != "/" || uri.UserInfo.Length > 0 || !uri.IsDefaultPort || uri.Fragment.Length > 0)
        { return false; }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each key may appear only once. A repeated key, an empty key or a bad escape rejects the
        // whole request rather than picking one of the values.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            try
            {
                var key = Uri.UnescapeDataString(parts[0]);
                var item = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                if (key.Length == 0 || !values.TryAdd(key, item)) { return false; }
            }
            catch (UriFormatException) { return false; }
        }
        // Any key other than url, playlist, media and format fails the request, and url is the
        // only required key.
        if (values.Keys.Any(key => !new[] { "url", "playlist", "media", "format" }.Contains(key, StringComparer.OrdinalIgnoreCase)) ||
            !values.TryGetValue("url", out var rawUrl))
        { return false; }
        // Playlist is true only for 1 or true. The next check rejects anything outside 0, 1, false
        // and true, so a misspelled value fails instead of counting as false.
        var playlist = values.TryGetValue("playlist", out var playlistValue) &&
            (playlistValue == "1" || string.Equals(playlistValue, "true", StringComparison.OrdinalIgnoreCase));
        if (values.TryGetValue("playlist", out playlistValue) && playlistValue != "0" && playlistValue != "1" &&
            !string.Equals(playlistValue, "false", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(playlistValue, "true", StringComparison.OrdinalIgnoreCase))
        { return false; }
        // Media works the same way: only audio sets the flag, and any value other than audio or
        // video rejects the request.
        var audio = values.TryGetValue("media", out var media) && string.Equals(media, "audio", StringComparison.OrdinalIgnoreCase);
        if (values.TryGetValue("media", out media) && !string.Equals(media, "audio", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(media, "video", StringComparison.OrdinalIgnoreCase))
        { return false; }
        // A missing format defaults by media: mp3 for audio, mp4 for video. The allowed list also
        // depends on media, so format=mp3 with media=video fails.
        var format = values.GetValueOrDefault("format") ?? (audio ? "mp3" : "mp4");
        if (!(audio ? new[] { "mp3", "m4a", "opus", "wav", "flac" } : new[] { "original", "mp4", "mkv", "webm" })
            .Contains(format, StringComparer.OrdinalIgnoreCase) || !YoutubeLink.TryParse(rawUrl, playlist, out var normalized))
        { return false; }
        // Url stores the normalized link, not the raw one, and the format is lowercased so that
        // MP4 and mp4 produce the same record.
        request = new(normalized, playlist, audio, format.ToLowerInvariant());
        return true;
    }

    /// <summary>
    /// Builds a URI in the form TryParse accepts: all four keys are written explicitly, and url and
    /// format are escaped so their characters cannot split the query.
    /// </summary>
    internal string ToProtocolUri() => $"{Scheme}://download/?" + string.Join('&',
        "url=" + Uri.EscapeDataString(Url),
        "playlist=" + (Playlist ? "1" : "0"),
        "media=" + (Audio ? "audio" : "video"),
        "format=" + Uri.EscapeDataString(Format));

    /// <summary>
    /// Writes only under HKEY_CURRENT_USER. Defaults to the running process's path and throws
    /// IOException when that path is unavailable or a key cannot be created.
    /// </summary>
    internal static void RegisterProtocol(string? executable = null)
    {
        executable ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable)) { throw new IOException("Windows no encontró la app instalada para registrar el enlace desde la web."); }
        using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}")
            ?? throw new IOException("Windows no pudo registrar el acceso desde la página.");
        root.SetValue(string.Empty, "URL:SUPER TUBE DOWNLOADER X");
        // The empty "URL Protocol" value marks the key as a URL scheme handler for Windows.
        root.SetValue("URL Protocol", string.Empty);
        using var command = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}\shell\open\command")
            ?? throw new IOException("Windows no pudo completar el acceso desde la página.");
        // Windows substitutes the invoked URI for %1; both parts are quoted so that a path or URI
        // containing spaces arrives as a single argument.
        command.SetValue(string.Empty, $"\"{Path.GetFullPath(executable)}\" \"%1\"");
    }

    internal static bool ForwardToRunningInstance(string? protocolUri)
    {
        using var single = new Mutex(false, MutexName);
        // Tries up to 30 times, 100 ms apart (about 3 s), which covers an instance whose window
        // does not exist yet.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var window = FindWindow(null, StudioTheme.ApplicationName);
            if (window != IntPtr.Zero)
            {
                ShowWindow(window, 9);
                SetForegroundWindow(window);
                // With no URI, bringing the window forward is all that is needed, and the call
                // counts as handed off.
                if (string.IsNullOrEmpty(protocolUri)) { return true; }
                var pointer = Marshal.StringToHGlobalUni(protocolUri);
                try
                {
                    // ByteCount includes the terminating null at 2 bytes per UTF-16 character, so
                    // "abc" gives 8.
                    var data = new CopyData { Tag = CopyDataTag, ByteCount = (protocolUri.Length + 1) * 2, Data = pointer };
                    // The send blocks until the receiver returns or the 3000 ms timeout ends, so
                    // the unmanaged copy can be freed in finally. Success needs a non-zero return
                    // and a result of 1. A timeout returns false at once without using the
                    // remaining attempts.
                    return SendMessageTimeout(window, CopyDataMessage, IntPtr.Zero, ref data, SendTimeoutAbortIfHung, 3000, out var result) != IntPtr.Zero && result == 1;
                }
                finally { Marshal.FreeHGlobal(pointer); }
            }
            Thread.Sleep(100);
        }
        return false;
    }

    internal static bool TryReadCopyData(nint lParam, out string value)
    {
        value = string.Empty;
        if (lParam == IntPtr.Zero) { return false; }
        // The structure is read from the sender's lParam. The tag, a non-null pointer and an even
        // size of 2 to 32,768 bytes must all hold before any string is read.
        var data = Marshal.PtrToStructure<CopyData>(lParam);
        if (data.Tag != CopyDataTag || data.Data == IntPtr.Zero || data.ByteCount is < 2 or > 32_768 || data.ByteCount % 2 != 0) { return false; }
        // Drops the trailing null counted in ByteCount, so 8 bytes yield 3 characters.
        value = Marshal.PtrToStringUni(data.Data, data.ByteCount / 2 - 1) ?? string.Empty;
        return true;
    }
}

internal static class YoutubeLink
{
    /// <summary>
    /// Accepts only https on the default port, with no user info and one of the listed YouTube
    /// hosts. Only the first list parameter is considered; an invalid value fails instead of
    /// falling through to a later one.
    /// </summary>
    public static bool TryGetPlaylistId(string input, out string listId)
    {
        listId = string.Empty;
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            uri.UserInfo.Length > 0 || uri.IdnHost.ToLowerInvariant() is not
                ("youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com" or "youtu.be" or "youtube-nocookie.com" or "www.youtube-nocookie.com"))
        { return false; }
        foreach (var assignment in uri.Query.TrimStart('?').Split('&'))
        {
            var parts = assignment.Split('=', 2);
            // Keys are unescaped before the comparison here, so an escaped "list" key still
            // matches.
            if (Uri.UnescapeDataString(parts[0]) != "list") { continue; }
            var value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            // List IDs must be 10 to 200 letters, digits, underscores or hyphens, and \A and \z
            // make the pattern cover the whole value.
            if (!Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{10,200}\z")) { return false; }
            listId = value;
            return true;
        }
        return false;
    }

    public static bool TryParse(string input, bool playlist, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            uri.UserInfo.Length > 0 || uri.IdnHost.ToLowerInvariant() is not
                ("youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com" or "youtu.be" or "youtube-nocookie.com" or "www.youtube-nocookie.com"))
        { return false; }
        var host = uri.IdnHost.ToLowerInvariant();
        // Returns the first parameter whose raw, unescaped key equals the name and that has an =
        // sign, with its value unescaped. A missing key gives an empty string, which then fails
        // every ID pattern.
        static string Query(Uri uri, string key)
        {
            foreach (var assignment in uri.Query.TrimStart('?').Split('&'))
            {
                var pair = assignment.Split('=', 2);
                if (pair.Length == 2 && pair[0] == key) { return Uri.UnescapeDataString(pair[1]); }
            }
            return string.Empty;
        }
        if (playlist)
        {
            var list = Query(uri, "list");
            if (!Regex.IsMatch(list, @"\A[A-Za-z0-9_-]{10,200}\z")) { return false; }
            var video = Query(uri, "v");
            var shortPath = uri.AbsolutePath.Trim('/');
            // On youtu.be, a path that is itself an 11-character ID takes the place of v.
            if (host == "youtu.be" && Regex.IsMatch(shortPath, @"\A[A-Za-z0-9_-]{11}\z")) { video = shortPath; }
            // Paths other than /watch and /playlist pass only as youtu.be short links with a valid
            // ID, for example youtu.be/abcdefghijk?list=….
            if (uri.AbsolutePath is not ("/watch" or "/playlist") && !(host == "youtu.be" && Regex.IsMatch(video, @"\A[A-Za-z0-9_-]{11}\z"))) { return false; }
            // A valid video ID from /watch or youtu.be gives a watch link that keeps the list;
            // otherwise only the playlist URL remains, for example for /watch without v.
            normalized = uri.AbsolutePath == "/watch" && Regex.IsMatch(video, @"\A[A-Za-z0-9_-]{11}\z")
                ? $"https://www.youtube.com/watch?v={video}&list={list}"
                : host == "youtu.be" && Regex.IsMatch(video, @"\A[A-Za-z0-9_-]{11}\z")
                    ? $"https://www.youtube.com/watch?v={video}&list={list}"
                    : $"https://www.youtube.com/playlist?list={list}";
            return true;
        }
        // Single-video forms are a one-segment youtu.be path, /watch?v=, or /shorts, /live or
        // /embed followed by the ID. For example, /shorts/abcdefghijk gives watch?v=abcdefghijk,
        // and any list parameter is dropped.
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        string id;
        if (host == "youtu.be" && segments.Length == 1) { id = segments[0]; }
        else
        {
            id = uri.AbsolutePath == "/watch" ? Query(uri, "v")
                : segments.Length == 2 && segments[0] is "shorts" or "live" or "embed" ? segments[1]
                : string.Empty;
        }
        // Video IDs must be exactly 11 characters from the same set as list IDs.
        if (string.IsNullOrWhiteSpace(id) || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{11}\z")) { return false; }
        normalized = $"https://www.youtube.com/watch?v={id}";
        return true;
    }
}
