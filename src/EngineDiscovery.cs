/*
 * Finds an ffmpeg bin folder with HAP support by walking an ordered, lazily produced list of
 * candidate folders and returning the first one that passes Engine.Check. The order is the engine
 * folder beside the application, paths saved in two text files, a per-user install folder, each
 * PATH entry, then two fixed install locations. Find skips duplicates (ignoring case), relative
 * paths and folders that lack either executable, and returns null if nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveFen;

public static class EngineDiscovery
{
    public static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        foreach (string registration in new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine-path.txt"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midazo", "encoder", "engine-path.txt") })
        {
            // An unreadable registration file is ignored; the saved path has surrounding
            // whitespace trimmed.
            string? saved = null; try { if (File.Exists(registration)) saved = File.ReadAllText(registration).Trim(); } catch { }
            if (!string.IsNullOrEmpty(saved)) yield return saved;
        }
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "cyvefen", "engine");
        // PATH entries are trimmed and stripped of surrounding quotes; blank entries are skipped.
        var path = Environment.GetEnvironmentVariable("PATH") ?? ""; foreach (string part in path.Split(Path.PathSeparator)) if (!string.IsNullOrWhiteSpace(part)) yield return part.Trim().Trim('"');
        yield return @"C:\ffmpeg\bin";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "apps", "ffmpeg", "current", "bin");
    }
    public static async Task<string?> Find(CancellationToken token, IEnumerable<string>? candidates = null)
    {
        foreach (string folder in (candidates ?? Candidates()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (!Path.IsPathRooted(folder) || !File.Exists(Path.Combine(folder, "ffmpeg.exe")) || !File.Exists(Path.Combine(folder, "ffprobe.exe"))) continue;
            // The linked source stops Check either when the caller cancels or after 10 seconds,
            // and Run kills the child in both cases.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(10000);
            try { await new Engine { Folder = folder }.Check(timeout.Token); return Path.GetFullPath(folder); }
            catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); continue; }
            catch { continue; }
        }
        return null;
    }
}
