/*
 * Self-test that writes its notes to self-test-results.txt beside the application and returns 0;
 * any failed check throws from Is. The arithmetic checks on Budget, Ratio and Quote always run.
 * Given an engine folder and a work folder as arguments, it also runs real encodes from generated
 * fixtures. Each real encode writes to a new folder with a random suffix, while fixtures are
 * created with -n and reused on later runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveFen;

public static class Tests
{
    static void Is(bool ok, string what) { if (!ok) throw new Exception("Test failed: " + what); }
    public static async Task<int> Run(string[] args)
    {
        var notes = new List<string>();
        var s = new Settings(); var m = new Media { Width = 3840, Height = 2160, Fps = 60, Seconds = 600, Rate = "60/1" };
        // The expected baseline is 3840×2160×60 / 1,000,000 = 497.664. The storage figure is that
        // baseline × 600 seconds / 1000 = 298.5984, and the reserve figure is the baseline × 4/3 =
        // 663.552.
        var plan = Budget.Make(m, s); Is(Math.Abs(plan.VideoMB - 497.664) < 0.000001, "UHD HAP Q baseline"); Is(Math.Abs(plan.SizeGB - 298.5984) < 0.000001, "storage baseline"); Is(Math.Abs(plan.RequiredMB - 663.552) < 0.000001, "drive reserve");
        // A width of 1919 with default settings must throw. With Pad set, the next check expects
        // it rounded up to 1920.
        m.Width = 1919; bool odd_rejected = false; try { Budget.Make(m, s); } catch { odd_rejected = true; } Is(odd_rejected, "odd dimensions rejected");
        s.Pad = true; Is(Budget.Make(m, s).Width == 1920, "explicit padding");
        Is(Math.Abs(Engine.Ratio("30000/1001") - 29.97002997) < .0000001, "rational fps");
        // The expected value is the text "a b\\" including its quotes: the trailing backslash is
        // doubled before the closing quote.
        Is(Engine.Quote("a b\\") == "\"a b\\\\\"", "Windows trailing slash quoting");
        notes.Add("Arithmetic, reserve, frame rate, explicit padding and path quoting passed.");
        if (args.Length >= 2)
        {
            // The first argument is the engine folder and the second is the work root; Check runs
            // first, so a build without HAP fails before any encoding.
            var root = Path.GetFullPath(args[1]); Directory.CreateDirectory(root); var e = new Engine { Folder = Path.GetFullPath(args[0]) }; var token = CancellationToken.None; await e.Check(token);
            string source = Path.Combine(root, "source sample.mov");
            // Makes a 1-second 320×180 clip at 30000/1001 fps with a sine tone, only when it is
            // missing.
            if (!File.Exists(source)) { var made = await e.Run(e.FFmpeg, new[] { "-v", "error", "-n", "-f", "lavfi", "-i", "testsrc2=size=320x180:rate=30000/1001:duration=1", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", "-c:v", "qtrle", "-c:a", "pcm_s16le", "-shortest", source }, token); Is(made.Code == 0, "source fixture: " + made.Error); }
            foreach (string format in new[] { "hap", "hap_q", "hap_alpha" })
            {
                var settings = new Settings { Format = format }; string outdir = Path.Combine(root, format + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                string result = await e.Encode(source, outdir, settings, token, _ => { }); var media = await e.Probe(result, token);
                Is(media.Codec == "hap" && media.Width == 320 && media.Height == 180, "real " + format + " encode"); Is(media.HasAudio, "PCM audio retained"); Is(Directory.GetFiles(outdir, "*.midazo.json").Length == 1, "handover report");
                bool blocked = false;
                // A second encode into the same folder must fail with the "already exists"
                // message.
                try { await e.Encode(source, outdir, settings, token, _ => { }); } catch (Exception ex) { blocked = ex.Message.Contains("already exists"); }
                Is(blocked, "existing output protected"); notes.Add("Real " + format + " encode, full decode, metadata, audio, report and overwrite protection passed.");
            }
            // Half-transparent red, so each extracted alpha byte should be near 0.5 × 255 = 127.5;
            // the check at 222 allows 126–129.
            string alpha = Path.Combine(root, "alpha-source.mov"); var made2 = await e.Run(e.FFmpeg, new[] { "-v", "error", "-n", "-f", "lavfi", "-i", "color=c=red@0.5:s=320x180:r=25:d=1,format=rgba", "-c:v", "qtrle", "-pix_fmt", "argb", alpha }, token);
            // A failure is tolerated when the file already exists, because -n refuses to overwrite
            // an earlier fixture.
            if (made2.Code != 0 && !File.Exists(alpha)) throw new Exception(made2.Error);
            string alphaFolder = Path.Combine(root, "alpha-check-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string alphaResult = await e.Encode(alpha, alphaFolder, new Settings { Format = "hap_alpha", Audio = false }, token, _ => { });
            string raw = Path.Combine(alphaFolder, "alpha.raw"); var extract = await e.Run(e.FFmpeg, new[] { "-v", "error", "-n", "-i", alphaResult, "-vf", "alphaextract", "-frames:v", "1", "-f", "rawvideo", raw }, token); Is(extract.Code == 0, "alpha extraction");
            Is(File.ReadAllBytes(raw).All(x => x >= 126 && x <= 129), "transparency survives HAP Alpha"); notes.Add("Real semi-transparent source retains alpha after encoding and decoding.");
            // 318×181 is not a multiple of 4 in either direction, so padding must give 320×184.
            string odd = Path.Combine(root, "odd-source.mov"); var made3 = await e.Run(e.FFmpeg, new[] { "-v", "error", "-n", "-f", "lavfi", "-i", "testsrc=size=318x181:rate=25:duration=1", "-c:v", "qtrle", odd }, token); if (made3.Code != 0 && !File.Exists(odd)) throw new Exception(made3.Error);
            string padded = await e.Encode(odd, Path.Combine(root, "padding-" + Guid.NewGuid().ToString("N").Substring(0, 6)), new Settings { Pad = true, Audio = false }, token, _ => { });
            var pm = await e.Probe(padded, token); Is(pm.Width == 320 && pm.Height == 184, "real no-crop padding"); notes.Add("Odd-sized source encodes with explicit padding to 320 × 184.");
            // The token is already cancelled, so Run must throw before it starts the process.
            var cts = new CancellationTokenSource(); cts.Cancel(); bool stopped = false; try { await e.Run(e.FFmpeg, new[] { "-version" }, cts.Token); } catch (OperationCanceledException) { stopped = true; }
            Is(stopped, "cancellation"); notes.Add("Engine capability and process cancellation passed.");
        }
        // Reached only if every check passed, because any failure throws first.
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-results.txt"), notes); return 0;
    }
}
