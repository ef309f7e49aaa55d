// Stand-in for the yt-dlp tool, not the real one: it does yt-dlp's work on a local video library
// (the folder named by the environment variable YTDLP_STANDIN_LIBRARY, made by
// stubs/make-library.sh) instead of YouTube. It answers -J with the info JSON, selects formats from
// -f selectors, fills the -o output template and the --progress-template, merges, extracts audio
// and converts through Debian's ffmpeg, and prints yt-dlp-style ERROR lines (an unknown video; a
// library entry marked forbidden answers "HTTP Error 403: Forbidden").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Program
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string library;
    static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
    static readonly HashSet<string> Flags = new HashSet<string>();

    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string url = null;
        // --concurrent-fragments is read here but never used, whereas yt-dlp downloads that many
        // fragments in parallel.
        string[] valued = { "-f", "-o", "--concurrent-fragments", "--audio-format", "--merge-output-format", "--recode-video", "--print", "--progress-template" };
        // --flat-playlist changes nothing here: -J on a playlist always gives flat url entries,
        // whereas yt-dlp without that flag extracts every entry in full.
        string[] flags = { "-J", "--flat-playlist", "--yes-playlist", "--no-playlist", "--extract-audio", "--newline", "--no-simulate", "--force-overwrites", "--version" };
        for (int i = 0; i < args.Length; i++)
        {
            if (valued.Contains(args[i]) && i + 1 < args.Length) Options[args[i]] = args[++i];
            else if (flags.Contains(args[i])) Flags.Add(args[i]);
            else if (args[i].StartsWith("-")) return Fail("yt-dlp: error: no such option: " + args[i], 2);
            else url = args[i];
        }
        // --version prints fixed text here, not a yt-dlp release version.
        if (Flags.Contains("--version")) { Console.WriteLine("2099.01.01 (stand-in)"); return 0; }
        library = Environment.GetEnvironmentVariable("YTDLP_STANDIN_LIBRARY");
        if (string.IsNullOrEmpty(library) || !Directory.Exists(library)) return Fail("ERROR: YTDLP_STANDIN_LIBRARY does not name the stand-in's video library");
        if (url == null) return Fail("yt-dlp: error: You must provide at least one URL.", 2);

        Match video = Regex.Match(url, @"(?:[?&]v=|youtu\.be/|/shorts/)([A-Za-z0-9_-]{11})");
        Match list = Regex.Match(url, @"[?&]list=([A-Za-z0-9_-]+)");
        bool playlist = list.Success && (!video.Success || Flags.Contains("--yes-playlist")) && !(video.Success && Flags.Contains("--no-playlist"));
        if (!playlist && !video.Success) return Fail("ERROR: [generic] Unsupported URL: " + url);

        var videos = new List<Dictionary<string, object>>();
        Dictionary<string, object> playlistInfo = null;
        if (playlist)
        {
            string file = Path.Combine(library, "playlists", list.Groups[1].Value + ".json");
            if (!File.Exists(file)) return Fail("ERROR: [youtube:tab] " + list.Groups[1].Value + ": The playlist does not exist");
            playlistInfo = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            foreach (object id in (ArrayList)playlistInfo["entries"]) videos.Add(Load((string)id));
        }
        else videos.Add(Load(video.Groups[1].Value));
        if (videos.Contains(null)) return Fail("ERROR: [youtube] " + (video.Success ? video.Groups[1].Value : "entry") + ": Video unavailable");

        if (Flags.Contains("-J"))
        {
            object result = videos[0];
            if (playlist)
                result = new Dictionary<string, object> {
                    { "_type", "playlist" }, { "id", playlistInfo["id"] }, { "title", playlistInfo["title"] }, { "playlist_count", videos.Count },
                    { "entries", videos.Select(v => (object)new Dictionary<string, object> { { "_type", "url" }, { "id", v["id"] }, { "title", v["title"] }, { "url", "https://www.youtube.com/watch?v=" + v["id"] } }).ToList() } };
            Console.WriteLine(Json.Serialize(result));
            return 0;
        }
        for (int i = 0; i < videos.Count; i++)
        {
            int code;
            try { code = Download(videos[i], playlist ? i + 1 : (int?)null, videos.Count, playlistInfo); }
            catch (IOException ex) { code = Fail("ERROR: Postprocessing: " + ex.Message); }
            if (code != 0) return code;
        }
        return 0;
    }

    static int Fail(string message, int code = 1)
    {
        Console.Error.WriteLine(message);
        return code;
    }

    static Dictionary<string, object> Load(string id)
    {
        string file = Path.Combine(library, id, "info.json");
        if (!File.Exists(file)) return null;
        var info = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        info["webpage_url"] = "https://www.youtube.com/watch?v=" + id;
        return info;
    }

    static IEnumerable<Dictionary<string, object>> Formats(Dictionary<string, object> info) =>
        ((ArrayList)info["formats"]).Cast<Dictionary<string, object>>();

    static bool Has(Dictionary<string, object> format, string codec) => format.ContainsKey(codec) && (string)format[codec] != "none";

    static int Height(Dictionary<string, object> format) => format.ContainsKey("height") && format["height"] != null ? System.Convert.ToInt32(format["height"], CultureInfo.InvariantCulture) : 0;

    /// <summary>Resolves one selector such as "bv[height&lt;=720]+ba/b[height&lt;=720]", "137+ba", "ba" or "18".</summary>
    static List<Dictionary<string, object>> Select(Dictionary<string, object> info, string selector)
    {
        foreach (string alternative in selector.Split('/'))
        {
            var chosen = new List<Dictionary<string, object>>();
            foreach (string piece in alternative.Split('+'))
            {
                Match m = Regex.Match(piece, @"^([^\[]+)((?:\[height<=\d+\])*)$");
                if (!m.Success) break;
                IEnumerable<Dictionary<string, object>> candidates = Formats(info);
                string name = m.Groups[1].Value;
                if (name == "b") candidates = candidates.Where(f => Has(f, "vcodec") && Has(f, "acodec"));
                else if (name == "bv") candidates = candidates.Where(f => Has(f, "vcodec") && !Has(f, "acodec"));
                else if (name == "ba") candidates = candidates.Where(f => Has(f, "acodec") && !Has(f, "vcodec"));
                else candidates = candidates.Where(f => (string)f["format_id"] == name);
                foreach (Match filter in Regex.Matches(m.Groups[2].Value, @"\[height<=(\d+)\]"))
                {
                    int limit = int.Parse(filter.Groups[1].Value, CultureInfo.InvariantCulture);
                    candidates = candidates.Where(f => Height(f) <= limit);
                }
                var best = candidates.OrderByDescending(Height).ThenByDescending(f => new FileInfo(Path.Combine(library, (string)info["id"], (string)f["file"])).Length).FirstOrDefault();
                if (best == null) break;
                chosen.Add(best);
            }
            if (chosen.Count == alternative.Split('+').Length) return chosen;
        }
        return null;
    }

    static int Download(Dictionary<string, object> info, int? index, int count, Dictionary<string, object> playlistInfo)
    {
        string id = (string)info["id"];
        var formats = Select(info, Options["-f"]);
        if (formats == null) return Fail("ERROR: [youtube] " + id + ": Requested format is not available. Use --list-formats for a list of available formats");
        if (true.Equals(info["forbidden"])) return Fail("ERROR: unable to download video data: HTTP Error 403: Forbidden");

        string ext = (string)formats[0]["ext"];
        if (formats.Count > 1)
        {
            string merge;
            // A webm video with webm audio is merged into mkv here, whereas yt-dlp keeps webm for
            // that pair.
            ext = Options.TryGetValue("--merge-output-format", out merge) ? merge
                : ext == "mp4" && (string)formats[1]["ext"] == "m4a" ? "mp4" : "mkv";
        }
        var fields = new Dictionary<string, object>(info) { { "ext", ext }, { "format_id", string.Join("+", formats.Select(f => f["format_id"])) } };
        if (index.HasValue)
        {
            fields["playlist_index"] = index.Value.ToString(new string('0', count.ToString(CultureInfo.InvariantCulture).Length), CultureInfo.InvariantCulture);
            fields["playlist_count"] = fields["n_entries"] = count;
            fields["playlist"] = playlistInfo["title"];
        }
        string output = Fill(Options["-o"], key => fields.ContainsKey(key) ? fields[key] : null);
        string directory = Path.GetDirectoryName(Path.GetFullPath(output));
        Directory.CreateDirectory(directory);
        string stem = Path.Combine(directory, Path.GetFileNameWithoutExtension(output));

        var parts = new List<string>();
        foreach (var format in formats)
        {
            string part = formats.Count > 1 ? stem + ".f" + format["format_id"] + "." + format["ext"] : output;
            Console.WriteLine("[download] Destination: " + part);
            Transfer(Path.Combine(library, id, (string)format["file"]), part, fields);
            parts.Add(part);
        }
        string final = output;
        if (formats.Count > 1)
        {
            Console.WriteLine("[Merger] Merging formats into \"" + final + "\"");
            FFmpeg("-i \"" + parts[0] + "\" -i \"" + parts[1] + "\" -map 0:v:0 -map 1:a:0 -c copy \"" + final + "\"");
            foreach (string part in parts) File.Delete(part);
        }
        if (Flags.Contains("--extract-audio"))
        {
            string target = Options["--audio-format"];
            string codec = new Dictionary<string, string> { { "mp3", "-c:a libmp3lame -q:a 4" }, { "m4a", "-c:a aac" }, { "opus", "-c:a libopus" }, { "wav", "" }, { "flac", "-c:a flac" } }[target];
            final = Convert(final, stem + "." + target, "-vn " + codec, "[ExtractAudio] Destination: ");
        }
        string recode;
        if (Options.TryGetValue("--recode-video", out recode) && Path.GetExtension(final) != "." + recode)
            final = Convert(final, stem + "." + recode, recode == "webm" ? "-c:v libvpx -deadline realtime -c:a libopus" : recode == "mp4" ? "-c:v libx264 -preset ultrafast -c:a aac" : "-c copy", "[VideoConvertor] Converting video; Destination: ");
        string print;
        if (Options.TryGetValue("--print", out print) && print == "after_move:filepath") Console.WriteLine(final);
        return 0;
    }

    static string Convert(string source, string target, string arguments, string message)
    {
        Console.WriteLine(message + target);
        if (source == target) return target; // already in the target format
        FFmpeg("-i \"" + source + "\" " + arguments + " \"" + target + "\"");
        File.Delete(source);
        return target;
    }

    static void FFmpeg(string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y " + arguments) { UseShellExecute = false, RedirectStandardError = true }))
        {
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException("ffmpeg failed: " + error);
        }
    }

    /// <summary>Copies the media file in steps, printing a progress line per step.</summary>
    static void Transfer(string source, string destination, Dictionary<string, object> fields)
    {
        // The copy is made from a local file in about twenty chunks with a 40 ms pause each,
        // instead of a network download. So speed and eta describe that local copy.
        byte[] bytes = File.ReadAllBytes(source);
        string template = Regex.Replace(Options["--progress-template"], "^download:", "");
        var clock = Stopwatch.StartNew();
        using (var output = File.Create(destination))
            for (int done = 0, step = Math.Max(1, bytes.Length / 20); done < bytes.Length;)
            {
                Thread.Sleep(40);
                int chunk = Math.Min(step, bytes.Length - done);
                output.Write(bytes, done, chunk);
                done += chunk;
                double speed = done / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                var progress = new Dictionary<string, object> {
                    { "downloaded_bytes", done }, { "total_bytes", bytes.Length }, { "status", done == bytes.Length ? "finished" : "downloading" },
                    { "speed", Math.Round(speed) }, { "eta", (int)Math.Ceiling((bytes.Length - done) / speed) } };
                Console.WriteLine(Fill(template, key =>
                    key.StartsWith("progress.") ? (progress.ContainsKey(key.Substring(9)) ? progress[key.Substring(9)] : null)
                    : key.StartsWith("info.") && fields.ContainsKey(key.Substring(5)) ? fields[key.Substring(5)] : null));
            }
    }

    /// <summary>Fills %(a,b)s fields with the first value that exists, else "NA"; %% is a literal %.</summary>
    static string Fill(string template, Func<string, object> lookup) =>
        Regex.Replace(template, @"%%|%\(([^)]+)\)s", m =>
        {
            // Only the s conversion is matched, with comma alternatives; yt-dlp's output templates
            // also take other conversions, formatting and defaults, which stay unfilled here.
            if (m.Value == "%%") return "%";
            object value = m.Groups[1].Value.Split(',').Select(key => lookup(key.Trim())).FirstOrDefault(v => v != null);
            return value == null ? "NA" : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        });
}
