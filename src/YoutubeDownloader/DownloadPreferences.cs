namespace YoutubeDownloader;

/// <summary>
/// The user's download preferences, kept between launches. Only parameters that are safe to replay
/// for any video qualify: resolution and format endure, while per-video values (the title and the
/// destination file) are excluded by design.
/// </summary>
/// <param name="Enabled">default enabled</param>
/// <param name="Audio">extract the sound only (MP3)</param>
/// <param name="MaxHeight">resolution cap in pixels; 0 keeps the best available</param>
/// <param name="Container">preferred container/format — <c>original</c> leaves it to yt-dlp</param>
/// <param name="Fragments">concurrent download fragments, 1-8</param>
internal sealed record DownloadPreferences(bool Enabled = false, bool Audio = false, int MaxHeight = 0,
    string Container = "original", int Fragments = 4)
{
    /// <summary>
    /// Stored under the per-user local application data folder, so each Windows account keeps its
    /// own preferences.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Velvilio", "YoutubeDownloader", "preferences.json");

    /// <summary>
    /// Brings any loaded or constructed values back into range, so replaying a hand-edited or stale
    /// file never yields an unusable option set.
    /// </summary>
    public DownloadPreferences Validated()
    {
        // Enabled is never restored: it is a per-session choice.
        return this with
        {
            Enabled = false,
            MaxHeight = Math.Clamp(MaxHeight, 0, 8640),
            Fragments = Fragments is >= 1 and <= 8 ? Fragments : 4,
            Container = (Audio
                ? new[] { "original", "mp3", "m4a", "opus", "wav", "flac" }
                : new[] { "original", "mp4", "mkv", "webm" }).Contains(Container) ? Container : "original",
        };
    }

    /// <returns>the download options these preferences describe</returns>
    public DownloadOptions Options()
    {
        // Validated first so a record built with out-of-range values still yields a legal format
        // and container.
        var prefs = Validated();
        // Audio takes the best audio stream only. With a cap of 720 the selector reads
        // bv[height<=720]+ba/b[height<=720]: the best capped video plus audio, else the best
        // capped single file.
        var format = prefs.Audio ? "ba"
            : prefs.MaxHeight > 0 ? $"bv[height<={prefs.MaxHeight}]+ba/b[height<={prefs.MaxHeight}]"
            : "bv+ba/b";
        // The last argument stays empty because the destination file is a per-video value that
        // preferences never carry.
        return new DownloadOptions(format, prefs.Audio, prefs.Container, prefs.Fragments, "");
    }

    /// <summary>reads the preferences; on the first run, or if the file is corrupt, falls back to the defaults</summary>
    /// <param name="warning">set, and only then, when a stored file was found but could not be read</param>
    public static DownloadPreferences Load(out string? warning)
    {
        warning = null;
        try
        {
            // A file holding the JSON literal null deserializes to null and falls back to the
            // defaults rather than failing.
            return !File.Exists(FilePath) ? new DownloadPreferences()
                : (System.Text.Json.JsonSerializer.Deserialize<DownloadPreferences>(File.ReadAllText(FilePath))
                    ?? new DownloadPreferences()).Validated();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Only the listed I/O, permission and JSON errors are turned into a warning; any other
            // exception reaches the caller.
            warning = "No se pudieron cargar las preferencias; se usan las opciones predeterminadas. " + ex.Message;
            return new DownloadPreferences();
        }
    }

    /// <summary>writes the preferences: every launch must reflect the current settings</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique temporary name keeps two concurrent saves from writing into the same scratch
        // file.
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // A crash mid-write could otherwise lose the file and, with it, the remembered preferences.
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(Validated()));
            // The full file is written before it replaces the old one, so readers see either the
            // old or the new preferences.
            File.Move(temp, FilePath, overwrite: true);
        }
        finally
        {
            // Never orphaned beside the preferences, whether the write succeeded or not.
            if (File.Exists(temp))
            {
                // Runs only when the move did not happen, since a successful move leaves no file
                // at the temporary path.
                File.Delete(temp);
            }
        }
    }
}
