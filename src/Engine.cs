/*
 * Wraps a pair of ffmpeg and ffprobe executables in Folder to check for HAP support, read media
 * properties and transcode a source into a HAP QuickTime file with a JSON report beside it. Encode
 * drives the work: it reuses a matching preflight Media or calls Probe, validates with
 * Budget.Make, builds the command line with Arguments and runs ffmpeg through Run into a hidden
 * temporary file. It then probes that file again, optionally decodes all of it, hashes it, writes
 * the report and renames the temporary file to its final name. Run is the one process launcher,
 * and Folder must be set first because the executable paths and the working directory come from
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CyveFen;

public class Engine
{
    public string Folder;
    public string FFmpeg => Path.Combine(Folder, "ffmpeg.exe");
    public string FFprobe => Path.Combine(Folder, "ffprobe.exe");
    /// <summary>
    /// Builds one Windows command-line argument that splits back to the same text. Backslashes are
    /// counted: before a quote they are doubled plus one more to escape the quote, before other
    /// characters they stay as they are, and at the end they are doubled because the closing quote
    /// follows. For example, a b\ becomes "a b\\".
    /// </summary>
    public static string Quote(string arg)
    {
        var s = new StringBuilder("\""); int slash = 0;
        foreach (char c in arg) { if (c == '\\') slash++; else if (c == '"') { s.Append('\\', slash * 2 + 1); s.Append(c); slash = 0; } else { s.Append('\\', slash); slash = 0; s.Append(c); } }
        s.Append('\\', slash * 2); s.Append('"');
        return s.ToString();
    }
    /// <summary>
    /// Accepts "num/den" or a plain number in the invariant culture, so "30000/1001" gives about
    /// 29.97 and "25" gives 25. An unparsable part, a zero, negative or NaN denominator, or a
    /// non-finite numerator all give 0, so ffprobe's "N/A" becomes 0.
    /// </summary>
    public static double Ratio(string x)
    {
        var p = x.Split('/'); double n, d = 1;
        if (!double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return 0;
        if (p.Length > 1 && !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return 0;
        return !(d > 0) || double.IsNaN(n) || double.IsInfinity(n) ? 0 : n / d;
    }
    /// <summary>
    /// Reads stdout and stderr on separate tasks so that neither redirected pipe fills and stalls
    /// the child. Captured text stops growing once it passes about 64,000 characters (stderr) or
    /// 2,000,000 (stdout). Progress is out_time_us / 1e6 / seconds × 100, clamped to 0–99; for
    /// example, out_time_us=30000000 with seconds 60 reports 50.
    /// </summary>
    public async Task<RunResult> Run(string exe, IEnumerable<string> args, CancellationToken token, Action<double>? progress = null, double seconds = 1)
    {
        token.ThrowIfCancellationRequested();
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
        var p = new Process { StartInfo = psi };
        try
        {
            p.Start(); var errors = new StringBuilder(); var stdout = new StringBuilder();
            var err = Task.Run(async () => { string? ln; while ((ln = await p.StandardError.ReadLineAsync()) != null) if (errors.Length < 64000) errors.AppendLine(ln); });
            var output = Task.Run(async () => { string? ln; while ((ln = await p.StandardOutput.ReadLineAsync()) != null) { if (stdout.Length < 2000000) stdout.AppendLine(ln); double v; if (progress != null && ln.StartsWith("out_time_us=") && double.TryParse(ln.Substring(12), out v)) progress(Math.Max(0, Math.Min(99, v / 1000000 / seconds * 100))); } });
            // Cancellation kills the child, which lets WaitForExit return. Kill errors are
            // swallowed because the process may exit between the check and the kill.
            using var reg = token.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } });
            // Both readers are awaited so the captured text is complete. The later token check
            // turns a killed run into OperationCanceledException rather than a result with an exit
            // code.
            await Task.Run(p.WaitForExit); await Task.WhenAll(err, output); token.ThrowIfCancellationRequested();
            return new RunResult { Code = p.ExitCode, Output = stdout.ToString(), Error = errors.ToString() };
        }
        finally { p.Dispose(); }
    }
    /// <summary>
    /// Treats the presence of "hap_q" and "snappy" in ffmpeg's help for the hap encoder as proof
    /// that the build can encode HAP. Any other outcome throws a message meant for the user.
    /// </summary>
    public async Task Check(CancellationToken token)
    {
        if (string.IsNullOrEmpty(Folder)) throw new Exception("Choose a HAP-capable encoding engine first.");
        if (!File.Exists(FFmpeg) || !File.Exists(FFprobe)) throw new Exception("Choose the bin folder containing both ffmpeg.exe and ffprobe.exe.");
        var r = await Run(FFmpeg, new[] { "-hide_banner", "-h", "encoder=hap" }, token);
        if (r.Code != 0 || !r.Output.Contains("hap_q") || !r.Output.Contains("snappy")) throw new Exception("This engine does not include the required HAP encoder. Choose a full build with HAP support.");
    }
    /// <summary>
    /// Takes the first video stream from ffprobe's JSON. Frame rate and duration pass through
    /// Ratio, so missing values become 0. Size and write time are read from the file system because
    /// Encode compares them to decide whether a preflight result is still valid.
    /// </summary>
    public async Task<Media> Probe(string file, CancellationToken token)
    {
        if (!File.Exists(file)) throw new Exception("Source file no longer exists.");
        var r = await Run(FFprobe, new[] { "-v", "error",
            "-show_entries", "stream=codec_type,codec_name,codec_tag_string,width,height,pix_fmt,avg_frame_rate,duration:format=duration,size", "-of", "json", "-i", file }, token);
        if (r.Code != 0) throw new Exception("Could not read media: " + Short(r.Error));
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Output);
        var streams = ((IEnumerable)d["streams"]).Cast<Dictionary<string, object>>().ToList();
        var v = streams.FirstOrDefault(x => Str(x, "codec_type") == "video") ?? throw new Exception("No video track found.");
        var f = (Dictionary<string, object>)d["format"]; string rate = Str(v, "avg_frame_rate");
        return new Media { File = file, ModifiedUtc = File.GetLastWriteTimeUtc(file), Width = Convert.ToInt32(v["width"]), Height = Convert.ToInt32(v["height"]), Rate = rate, Fps = Ratio(rate), Seconds = Ratio(Str(f, "duration")), Bytes = new FileInfo(file).Length, PixelFormat = Str(v, "pix_fmt"), Codec = Str(v, "codec_name"), Tag = Str(v, "codec_tag_string"), HasAudio = streams.Any(x => Str(x, "codec_type") == "audio") };
    }
    /// <summary>
    /// A missing key gives "" instead of an exception.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) => d.TryGetValue(k, out object? o) ? Convert.ToString(o, CultureInfo.InvariantCulture)! : "";
    /// <summary>
    /// Keeps only the last 600 characters so error messages stay short; null becomes empty.
    /// </summary>
    public static string Short(string s) { s ??= ""; return s.Length <= 600 ? s : s.Substring(s.Length - 600); }
    /// <summary>
    /// Budget.Make is called only so that its exceptions, such as for odd dimensions without
    /// padding, stop the run early; its result is not used here. The "?" on the audio map lets
    /// sources without audio still encode. Padding rounds each side up to a multiple of 4, so
    /// 318×181 becomes 320×184.
    /// </summary>
    public List<string> Arguments(string input, string temporary, Media m, Settings s)
    {
        Budget.Make(m, s);
        var a = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-n", "-i", input, "-map", "0:v:0" };
        if (s.Audio) a.AddRange(new[] { "-map", "0:a:0?", "-c:a", "pcm_s24le", "-ar", "48000", "-ac", "2" }); else a.Add("-an");
        if (s.Pad) a.AddRange(new[] { "-vf", "pad=ceil(iw/4)*4:ceil(ih/4)*4" });
        // With no compressor, the chunk count is forced to 1.
        a.AddRange(new[] { "-c:v", "hap", "-format", s.Format, "-compressor", s.Compressor,
          "-chunks", s.Compressor == "none" ? "1" : s.Chunks.ToString(CultureInfo.InvariantCulture),
          "-pix_fmt", s.Format == "hap_alpha" ? "rgba" : "rgb0", "-r", s.Rate == "source" ? m.Rate : s.Rate,
          "-fps_mode", "cfr", "-map_metadata", "-1", "-progress", "pipe:1", "-f", "mov", temporary });
        return a;
    }
    public async Task<string> Encode(string input, string destination, Settings s, CancellationToken token, Action<double> progress, Media? preflight = null, Action<string>? phase = null)
    {
        token.ThrowIfCancellationRequested(); var info = new FileInfo(input); Media m;
        // The preflight result is reused only when the full path matches, ignoring case, and the
        // file still exists with the same length and last-write time. Otherwise the input is
        // probed again.
        if (preflight != null && string.Equals(Path.GetFullPath(preflight.File), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase) &&
            info.Exists && info.Length == preflight.Bytes && info.LastWriteTimeUtc == preflight.ModifiedUtc) m = preflight; else m = await Probe(input, token);
        var plan = Budget.Make(m, s); Directory.CreateDirectory(destination);
        string stem = Path.GetFileNameWithoutExtension(input) + "_midazo_" + s.Format, final = Path.Combine(destination, stem + ".mov"), report = Path.Combine(destination, stem + ".midazo.json");
        // Existing files stop the run here. The -n flag and the report's CreateNew add the same
        // protection later.
        if (File.Exists(final) || File.Exists(report)) throw new Exception("An output or report with this name already exists. Choose another output folder; existing files are never replaced.");
        // The temporary name has a leading dot and a random GUID. promoted stays false until the
        // rename succeeds, so finally deletes the temporary file on every failure or cancellation.
        string temporary = Path.Combine(destination, ".midazo-" + Guid.NewGuid().ToString("N") + ".mov"); bool promoted = false;
        try
        {
            phase?.Invoke("Encoding");
            // Encoding fills 0–85% of overall progress; because Run caps at 99, this stage peaks
            // at 84.15.
            var r = await Run(FFmpeg, Arguments(input, temporary, m, s), token, p => progress?.Invoke(p * .85), m.Seconds);
            if (r.Code != 0) throw new Exception("Encoding failed: " + Short(r.Error));
            Media output = await Probe(temporary, token);
            // The expected container tag is Hap1 for hap, Hap5 for hap_alpha and HapY for any
            // other format.
            string expectedTag = s.Format == "hap" ? "Hap1" : s.Format == "hap_alpha" ? "Hap5" : "HapY";
            // The frame rate must match within 0.002, and the duration within the larger of 1
            // second and 3 frames. At 60 fps, 3/60 = 0.05, so 1 second applies; at 2 fps the limit
            // is 1.5 seconds.
            if (output.Codec != "hap" || output.Tag != expectedTag || output.Width != plan.Width || output.Height != plan.Height || Math.Abs(output.Fps - plan.Fps) > .002 || Math.Abs(output.Seconds - m.Seconds) > Math.Max(1, 3 / plan.Fps)) throw new Exception("Output metadata does not match the delivery plan.");
            if (s.Verify)
            {
                phase?.Invoke("Verifying output");
                progress?.Invoke(85);
                // Decodes every frame to the null muxer, mapped to 85–95%. Any stderr text fails
                // the check even with exit code 0, since -v error prints only errors.
                r = await Run(FFmpeg, new[] { "-v", "error", "-nostdin", "-progress", "pipe:1", "-i", temporary, "-map", "0:v:0", "-f", "null", "-" }, token, p => progress?.Invoke(85 + p * .10), output.Seconds);
                if (r.Code != 0 || !string.IsNullOrWhiteSpace(r.Error)) throw new Exception("Output decode verification failed: " + Short(r.Error));
            }
            phase?.Invoke("Checking file integrity");
            progress?.Invoke(95);
            // Hashes in 1 MiB blocks off the calling thread, checking for cancellation after each
            // read and mapping progress to 95–99%.
            string sha = await Task.Run(() =>
            {
                using var h = SHA256.Create();
                using var fs = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan);
                var buffer = new byte[1048576];
                long done = 0;
                int read;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    h.TransformBlock(buffer, 0, read, buffer, 0);
                    done += read;
                    progress?.Invoke(95 + 4.0 * done / fs.Length);
                }
                h.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BitConverter.ToString(h.Hash!).Replace("-", "").ToLowerInvariant();
            });
            token.ThrowIfCancellationRequested();
            // Stores only file names, not paths. Audio is reported only when the setting is on and
            // the source had audio. peak_mb_s is the whole-file average in MB per second. For
            // 6,000,000,000 bytes, playout_gbit_per_screen is 48e9 / 8e8 / 60 = 1 and
            // standard_playout_gbit_per_worker is 48e9 / 8e9 / 60 = 0.1.
            var record = new { app = "cyvefen", version = "0.4.0-preview", created = DateTime.UtcNow.ToString("o"), source = Path.GetFileName(input), destination = Path.GetFileName(final), codec = output.Codec, format = s.Format, width = output.Width, height = output.Height, fps = output.Fps, duration_seconds = output.Seconds, bytes = output.Bytes, sha256 = sha, verified = s.Verify, audio = s.Audio && m.HasAudio ? "PCM 24-bit stereo 48 kHz" : "none", texture_baseline_mb = plan.VideoMB, peak_mb_s = output.Bytes / output.Seconds / 1_000_000, screens = s.Screens, required_archive_drive_mb = plan.RequiredMB, reserve_percent = s.Reserve, playout_gbit_per_screen = output.Bytes * 8.0 / 800_000_000 / 60, standard_playout_gbit_per_worker = output.Bytes * 8.0 / 8_000_000_000 / 60, limitations = new[] { "Whole-file average is not peak disk throughput or a playback benchmark.", "Texture baseline excludes content-dependent Snappy savings and container headers.", "Full output decoding checks the video, not a particular media-server configuration.", "Transfer estimates assume 80% efficiency and sufficient storage speed.", "The report excludes absolute source paths." } };
            // CreateNew throws if a report with this name has appeared since the earlier check.
            var rs = new FileStream(report, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The report is written before the move; if writing it or the move fails the report is
            // removed so no report exists without its video.
            try { using (rs) using (var w = new StreamWriter(rs, new UTF8Encoding(false))) w.Write(new JavaScriptSerializer().Serialize(record)); File.Move(temporary, final); promoted = true; }
            catch { File.Delete(report); throw; }
            progress?.Invoke(100);
            return final;
        }
        finally { if (!promoted && File.Exists(temporary)) File.Delete(temporary); }
    }
}
