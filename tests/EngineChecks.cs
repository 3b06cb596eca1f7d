/*
 * xUnit checks that drive the encoding engine wrapper against the real ffmpeg and ffprobe tools in
 * the repository's engine folder. Each test resolves that folder from this source file's location
 * and makes fresh temporary folders for inputs and outputs. Together they cover engine discovery,
 * the error messages for bad input, how settings become command-line arguments, and the JSON
 * report written next to an encoded file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace CyveFen.Checks;

public class EngineChecks
{
    // The engine folder at the repository root holds ffmpeg.exe and ffprobe.exe (see README).
    static readonly string EngineFolder = Path.GetFullPath(Path.Combine(Here(), "..", "engine"));
    /// <summary>
    /// CallerFilePath fills in this source file's compile-time path, so EngineFolder does not
    /// depend on the working directory the tests run from.
    /// </summary>
    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
    /// <summary>
    /// The "N" GUID format gives 32 hex digits with no hyphens, so each call returns a new,
    /// existing, empty folder.
    /// </summary>
    static string NewFolder() { var d = Path.Combine(Path.GetTempPath(), "cyvefen-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SelfTestPasses() => Assert.Equal(0, await Tests.Run(new[] { EngineFolder, NewFolder() }));

    [Fact]
    public async Task DiscoveryFindsOnlyAWorkingRootedEngine()
    {
        string empty = NewFolder();
        // The relative "engine" entry and the empty folder come before the working one, so the
        // test expects Find to pass over both and return the rooted engine folder.
        Assert.Equal(EngineFolder, await EngineDiscovery.Find(None, new[] { "engine", empty, EngineFolder }));
        Assert.Null(await EngineDiscovery.Find(None, new[] { "engine", empty }));
    }

    [Fact]
    public async Task ErrorPathsGiveTheirMessages()
    {
        // An Engine with no Folder set should fail before any tool is run.
        var unset = await Assert.ThrowsAsync<Exception>(() => new Engine().Check(None));
        Assert.Equal("Choose a HAP-capable encoding engine first.", unset.Message);
        string empty = NewFolder();
        var noTools = await Assert.ThrowsAsync<Exception>(() => new Engine { Folder = empty }.Check(None));
        Assert.StartsWith("Choose the bin folder", noTools.Message);
        var e = new Engine { Folder = EngineFolder };
        var missing = await Assert.ThrowsAsync<Exception>(() => e.Probe(Path.Combine(empty, "gone.mov"), None));
        Assert.Equal("Source file no longer exists.", missing.Message);
        // The file has a video extension but holds plain text, so only the probe itself can reject
        // it.
        string text = Path.Combine(empty, "notes.mov"); File.WriteAllText(text, "not a video");
        var notMedia = await Assert.ThrowsAsync<Exception>(() => e.Probe(text, None));
        Assert.StartsWith("Could not read media", notMedia.Message);
        // This baseline media is valid; each case below changes one value or setting to hit one
        // rejection.
        Media M() => new Media { Width = 1920, Height = 1080, Fps = 30, Seconds = 10, Rate = "30/1" };
        Assert.StartsWith("Check the format", Assert.Throws<Exception>(() => Budget.Make(M(), new Settings { Reserve = 90 })).Message);
        var fast = M(); fast.Fps = 241;
        Assert.StartsWith("Choose a valid constant output frame rate", Assert.Throws<Exception>(() => Budget.Make(fast, new Settings())).Message);
        var still = M(); still.Seconds = 0;
        Assert.StartsWith("Unsupported source", Assert.Throws<Exception>(() => Budget.Make(still, new Settings())).Message);
    }

    [Fact]
    public void ArgumentsAndAlphaFollowTheSettings()
    {
        // The source rate 30000/1001 is 29.97 fps, and the settings ask for 25, so the "-r" value
        // must come from the settings rather than the source.
        var m = new Media { Width = 1920, Height = 1080, Fps = 29.97, Seconds = 10, Rate = "30000/1001" };
        var a = new Engine { Folder = EngineFolder }.Arguments("in.mov", "out.mov", m, new Settings { Format = "hap_alpha", Compressor = "none", Rate = "25", Audio = false });
        // Next assumes the flag is present and returns the argument right after it.
        string Next(string flag) => a[a.IndexOf(flag) + 1];
        Assert.Contains("-an", a); Assert.DoesNotContain("0:a:0?", a);
        Assert.Equal("rgba", Next("-pix_fmt")); Assert.Equal("1", Next("-chunks")); Assert.Equal("25", Next("-r"));
        foreach (var f in new[] { "yuva420p", "gbrap", "rgba" }) Assert.True(new Media { PixelFormat = f }.HasAlpha, f);
        Assert.False(new Media { PixelFormat = "yuv420p" }.HasAlpha); Assert.False(new Media().HasAlpha);
    }

    [Fact]
    public async Task ReportDescribesTheOutput()
    {
        string root = NewFolder(), source = Path.Combine(root, "clip.mov"); var e = new Engine { Folder = EngineFolder };
        // Builds a one-second 160x96 test pattern at 25 fps with a sine tone, stored as qtrle, to
        // serve as the source clip.
        var made = await e.Run(e.FFmpeg, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x96:rate=25:duration=1", "-f", "lavfi", "-i", "sine=duration=1", "-shortest", "-c:v", "qtrle", source }, None);
        Assert.Equal(0, made.Code);
        string output = await e.Encode(source, Path.Combine(root, "out"), new Settings { Audio = false }, None, _ => { });
        // Single fails the test unless exactly one report file sits beside the output.
        var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(output)!, "*.midazo.json").Single()));
        using var sha = SHA256.Create(); using var file = File.OpenRead(output);
        // The report's hash is expected as lowercase hex with no separators.
        Assert.Equal(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(), report["sha256"]);
        var probe = await e.Probe(output, None);
        Assert.Equal("none", report["audio"]);
        // Frame rate is compared to three decimal places, since rates such as 29.97 are stored as
        // doubles.
        Assert.Equal(probe.Width, Convert.ToInt32(report["width"])); Assert.Equal(probe.Height, Convert.ToInt32(report["height"])); Assert.Equal(probe.Fps, Convert.ToDouble(report["fps"]), 3);
    }
}
