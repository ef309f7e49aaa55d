/*
 * Builds a modal dialog from yt-dlp's JSON for one video and from saved DownloadPreferences, and
 * hands the choice back as a DownloadOptions. The constructor fills the quality list in a fixed
 * order: first the best-available entry, then the height caps, then one entry per video format
 * found in the JSON. Each entry carries a yt-dlp format selector. The constructor then applies the
 * saved options and wires the audio button, so that switching kind refills the containers and
 * turns quality on or off. Selection reads the controls at the moment it is called.
 */
using System.Text.Json;

namespace YoutubeDownloader;

/// <summary>
/// Asks what to save of one video: video or audio, container, quality (a height cap or one of the
/// versions that the video's formats list offers) and parallel fragments. Starts from the saved
/// preferences when they are given.
/// </summary>
internal sealed class MediaOptionsDialog : Form
{
    /// <summary>
    /// Both lists begin with "original", and FillContainers falls back to that entry when the
    /// wanted container is not offered for the current kind.
    /// </summary>
    private static readonly string[] VideoContainers = ["original", "mp4", "mkv", "webm"];
    private static readonly string[] AudioContainers = ["original", "mp3", "m4a", "opus", "wav", "flac"];
    private readonly RadioButton _video = new() { Text = "Video con sonido", AutoSize = true, Checked = true };
    private readonly RadioButton _audio = new() { Text = "Solo audio", AutoSize = true };
    private readonly ComboBox _container = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, DisplayMember = "Label" };
    private readonly ComboBox _fragments = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };

    /// <summary>
    /// The combo box shows Label through its DisplayMember; Selector is the yt-dlp -f string that
    /// Selection passes on.
    /// </summary>
    private sealed record Quality(string Label, string Selector);

    /// <param name="info">yt-dlp's JSON for the video; its "formats" list gives the versions offered</param>
    public MediaOptionsDialog(JsonElement info, DownloadPreferences? preferences = null)
    {
        // Without preferences, the starting options come from DownloadPreferences' parameterless
        // constructor.
        var saved = preferences ?? new DownloadPreferences();
        var p = StudioTheme.Current;
        Text = "Opciones de descarga";
        Icon = StudioTheme.AppIcon;
        Font = new Font("Segoe UI", 10F);
        BackColor = p.Background;
        ForeColor = p.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // "bv+ba/b" asks for the best video-only stream plus the best audio, else the best single
        // file. This first item is also the fallback when the saved selector matches nothing. For
        // the caps, a saved MaxHeight of 900 adds "Hasta 900p" between 1080 and 720. A MaxHeight
        // of 0 or less is dropped, and one that equals a listed height appears once.
        _quality.Items.Add(new Quality("Mejor disponible", "bv+ba/b"));
        // Caps never enlarge a video; they only keep a larger one out.
        foreach (var height in new[] { 4320, 2160, 1440, 1080, 720, 480, 360, saved.MaxHeight }.Where(h => h > 0).Distinct().OrderByDescending(h => h))
            _quality.Items.Add(new Quality($"Hasta {height}p", $"bv[height<={height}]+ba/b[height<={height}]"));
        // When info is not an object with a "formats" array, only the best entry and the caps are
        // offered.
        if (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
            foreach (var format in formats.EnumerateArray())
            {
                // A format with no vcodec counts as "none", so audio-only formats are skipped. So
                // are formats lacking a format_id or a numeric height.
                var vcodec = format.TryGetProperty("vcodec", out var v) ? v.ToString() : "none";
                if (vcodec is "none" or "" || !format.TryGetProperty("format_id", out var id) || !format.TryGetProperty("height", out var h) || h.ValueKind != JsonValueKind.Number) continue;
                // A video-only version takes the best audio beside it.
                var videoOnly = format.TryGetProperty("acodec", out var a) && a.ToString() == "none";
                // For example, format 137 at height 1080 with vcodec avc1 and acodec "none"
                // becomes "1080p · avc1 · 137" with selector "137+ba". A format that has its own
                // audio uses its id alone.
                _quality.Items.Add(new Quality($"{h}p · {vcodec} · {id}{(videoOnly ? "" : " (con audio)")}", videoOnly ? $"{id}+ba" : id.ToString()));
            }
        // The items are boxed ints, so the saved fragment count below is matched by value and
        // Selection can unbox it.
        _fragments.Items.AddRange([1, 2, 3, 4, 5, 6, 7, 8]);

        var selected = saved.Options();
        // Both buttons are set explicitly because they have no shared parent yet, so checking one
        // would not clear the other.
        _audio.Checked = selected.Audio;
        _video.Checked = !selected.Audio;
        // This must come after the radio buttons are set, because FillContainers picks its list
        // from _audio.Checked.
        FillContainers(selected.Container);
        // The match is on the Selector text, so a saved format id that this video lacks falls back
        // to the first item.
        _quality.SelectedItem = _quality.Items.Cast<Quality>().FirstOrDefault(q => q.Selector == selected.Selector) ?? _quality.Items[0];
        _fragments.SelectedItem = selected.Fragments;
        // In audio mode the quality choice is ignored, because Selection sends "ba".
        _quality.Enabled = !selected.Audio;
        // The handler is attached only after the saved values are applied, so they are not
        // overwritten by "original". CheckedChanged fires on checking and on unchecking, so each
        // switch of kind resets the container.
        _audio.CheckedChanged += (_, _) => { FillContainers("original"); _quality.Enabled = !_audio.Checked; };

        // Two columns: each row is a label and its control, and the buttons row spans both
        // columns.
        TableLayoutPanel layout = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(16), BackColor = p.Background };
        FlowLayoutPanel kind = new() { AutoSize = true, Margin = Padding.Empty };
        kind.Controls.AddRange([_video, _audio]);
        StudioButton accept = new() { Text = "Aceptar", Tag = "primary", DialogResult = DialogResult.OK, Size = new Size(110, 34) };
        StudioButton cancel = new() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Size = new Size(110, 34) };
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        // With right-to-left flow, the first-added cancel sits rightmost and accept sits to its
        // left.
        buttons.Controls.AddRange([cancel, accept]);
        (string, Control)[] rows = [("Tipo", kind), ("Formato", _container), ("Calidad", _quality), ("Fragmentos en paralelo", _fragments)];
        foreach (var (label, control) in rows)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = p.Muted, Margin = new Padding(0, 8, 12, 4) });
            layout.Controls.Add(control);
        }
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        // Enter and Esc map to these buttons, whose DialogResult closes the dialog with OK or
        // Cancel.
        AcceptButton = accept;
        CancelButton = cancel;
    }

    /// <summary>The options as the dialog shows them now.</summary>
    public DownloadOptions Selection => new(_audio.Checked ? "ba" : ((Quality)_quality.SelectedItem!).Selector, _audio.Checked,
        (string)_container.SelectedItem!, (int)_fragments.SelectedItem!);

    /// <summary>
    /// For example, switching to audio while "mp4" is asked for gives "original", since mp4 is not
    /// among the audio containers.
    /// </summary>
    private void FillContainers(string selected)
    {
        // Clearing first leaves only the current kind's containers in the list.
        _container.Items.Clear();
        var containers = _audio.Checked ? AudioContainers : VideoContainers;
        _container.Items.AddRange(containers);
        _container.SelectedItem = containers.Contains(selected) ? selected : "original";
    }
}
