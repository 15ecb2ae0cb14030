namespace BrasaVan.Revit.Updates;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Where downloaded updates live, and the rules for which one the loader starts. The loader has to load
// assemblies at startup, before anything could download a replacement, so updates are prepared ahead of
// time and swapped in on a later start.
//
// Everything here is a public method over the instance, not statics pointed at fixed paths, so the same
// rules can be applied to any store folder.
//
// WHY MARKERS, NOT ASSEMBLY LOADS: a folder left over from a crashed download may be half-written.
// Validation is a marker written after the folder was completely extracted.
//
// WHY A CRASH COUNTER: a version that starts but never reaches a healthy app must not be retried on
// every start forever. Two consecutive failed starts retire it.
internal sealed class VersionStore
{
    /// <summary>
    /// A start that never reaches MarkHealthy counts once. With 2, a crashing version still runs on
    /// the first two starts, and the third start retires it and falls back.
    /// </summary>
    public const int FailedStartsBeforeBad = 2;
    public const int VersionsToKeep = 2;

    internal const string VerifiedMarker = ".verified";
    internal const string BadMarker = ".bad";
    const string StartingFile = "starting.txt";

    readonly string _root;

    public VersionStore(string root)
    {
        // Only a blank path is rejected. No folder is created here; BeginStart creates the root
        // the first time it is needed.
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A folder is required.", "root");
        _root = root;
    }

    public string VersionsDir => Path.Combine(_root, "versions");
    public string TempDir => Path.Combine(_root, "tmp");

    public string PathFor(string version) => Path.Combine(VersionsDir, version);

    string StartingPath => Path.Combine(_root, StartingFile);

    public bool IsVerified(string version) => File.Exists(Path.Combine(PathFor(version), VerifiedMarker));

    public bool IsBad(string version) => File.Exists(Path.Combine(PathFor(version), BadMarker));

    // Versions that are safe to start, newest first. A folder only ever gets the verified marker after it
    // was fully written, so this cannot list a torn download.
    public IReadOnlyList<string> UsableVersions()
    {
        if (!Directory.Exists(VersionsDir)) return Array.Empty<string>();

        // Only direct subfolders of the versions folder are considered, and a missing marker in
        // any of them simply excludes it.
        return Directory.GetDirectories(VersionsDir)
            .Select(Path.GetFileName)
            .Where(name => TryParseVersion(name, out _) && IsVerified(name) && !IsBad(name))
            .OrderByDescending(name => { TryParseVersion(name, out var v); return v; })
            .ToList();
    }

    // Which folder the loader should hand to the app, or null to start the copy installed with Revit.
    // `installed` is the loader's own version, which is the floor: only a newer download is started.
    public string ChooseFolderToLoad(Version installed)
    {
        // This runs before listing, so a version retired by the previous unfinished start is
        // already excluded below.
        SettleUnfinishedStart();

        foreach (var name in UsableVersions())
        {
            TryParseVersion(name, out var version);
            if (version > installed) return PathFor(name);
        }

        return null;
    }

    // Called by the loader right before it hands over a downloaded version. If this version already has
    // failed starts on record, the count is kept so the next failure can retire it.
    public void BeginStart(string version)
    {
        Directory.CreateDirectory(_root);

        var (type, count) = ReadStarting();
        // The count carries over only when the same version starts again. A different version
        // starts from 0.
        var carried = type == version ? count : 0;
        File.WriteAllText(StartingPath, version + "\n" + carried);
    }

    // Called once the app is well past startup. Process survival is not proof, the loader reports that
    // OnStartup returned with Succeeded.
    public void MarkHealthy()
    {
        if (File.Exists(StartingPath)) File.Delete(StartingPath);
    }

    // Retire a version that started but did not recover, so later starts stop retrying it.
    public void MarkBad(string version)
    {
        var folder = PathFor(version);
        // IsBad only checks that the marker exists; the timestamp text is not read by this class.
        if (Directory.Exists(folder)) File.WriteAllText(Path.Combine(folder, BadMarker), DateTime.UtcNow.ToString("o"));
    }

    // Keeps the newest two usable versions and removes the rest. Never removes the one that is currently
    // starting, so a rollback always has something to fall back to.
    public void Prune()
    {
        if (!Directory.Exists(VersionsDir)) return;

        // The starting version is kept even when it is outside the newest two or already marked
        // bad.
        var starting = ReadStarting().Type;
        var keep = new HashSet<string>(UsableVersions().Take(VersionsToKeep));
        if (starting != null) keep.Add(starting);

        foreach (var dir in Directory.GetDirectories(VersionsDir))
        {
            var name = Path.GetFileName(dir);
            // Folders whose names do not parse are never deleted. Bad and unverified versions
            // outside the keep set are.
            if (!TryParseVersion(name, out _) || keep.Contains(name)) continue;
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { }        // locked by Revit, next pass will get it
            catch (UnauthorizedAccessException) { }
        }
    }

    // The previous process never reached MarkHealthy. Count that, and retire the version once it has
    // failed the limit.
    void SettleUnfinishedStart()
    {
        var (type, count) = ReadStarting();
        if (type == null) return;

        // The record holds failures already counted, and this start adds one. "1.2.0\n0" becomes
        // "1.2.0\n1" and the version is tried again; "1.2.0\n1" reaches 2 and retires it.
        var attempts = count + 1;
        if (attempts >= FailedStartsBeforeBad)
        {
            MarkBad(type);
            // Clearing the record stops the retired version from being counted again on the next
            // start.
            MarkHealthy();
        }
        else
        {
            File.WriteAllText(StartingPath, type + "\n" + attempts);
        }
    }

    // First line is the version, second is the failed-attempt count.
    (string Type, int FailedAttempts) ReadStarting()
    {
        if (!File.Exists(StartingPath)) return (null, 0);
        var lines = File.ReadAllLines(StartingPath);
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) return (null, 0);
        // A missing or non-numeric second line counts as 0 failures.
        var failed = lines.Length > 1 && int.TryParse(lines[1], out var n) ? n : 0;
        return (lines[0].Trim(), failed);
    }

    // Release names look like "0.9.1-rc.1", so strip the pre-release tag before parsing.
    internal static bool TryParseVersion(string text, out Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var dash = text.IndexOf('-');
        // A leading dash is not stripped, so such a name is parsed whole and fails.
        // Version.TryParse needs at least major.minor, so "1" is rejected.
        return Version.TryParse(dash > 0 ? text.Substring(0, dash) : text, out version);
    }
}
