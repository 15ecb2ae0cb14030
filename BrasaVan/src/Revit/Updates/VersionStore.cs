using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrasaVan.Revit.Updates;

/// <summary>
/// The on-disk layout of downloaded plugin versions. A plain value type over a
/// single root folder — no service, no singleton — so everything below is
/// testable without Revit, Firebase or the network.
/// </summary>
internal sealed class VersionStore
{
    /// <summary>
    /// A version is marked bad once it has failed to finish starting this many
    /// times in a row.
    ///
    /// Counting failed starts rather than completed sessions keeps crashes and
    /// product hangs inside this catch: the marker settles once the *following*
    /// startup supersedes the failed one.
    /// </summary>
    public const int FailedStartsBeforeBad = 2;

    /// <summary>
    /// Prune keeps this many of the newest usable versions, plus whichever version is recorded as
    /// currently starting.
    /// </summary>
    public const int VersionsToKeep = 2;

    /// <summary>Hash-checked and ready to load.</summary>
    internal const string VerifiedMarker = ".verified";

    /// <summary>Failed to start too often: never loaded again.</summary>
    internal const string BadMarker = ".bad";

    /// <summary>The version currently starting and its count of failed starts.</summary>
    private const string StartingFile = "starting.txt";

    private readonly string _root;

    public VersionStore(string root)
    {
        // Only a blank root is rejected here; the folder itself is created later, by BeginStart.
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("A folder is required.", nameof(root));
        _root = root;
    }

    /// <summary>One folder per downloaded version.</summary>
    public string VersionsDir => Path.Combine(_root, "versions");

    /// <summary>Staging area for an in-flight download.</summary>
    public string TempDir => Path.Combine(_root, "tmp");

    /// <summary>The folder a named version lives in, whatever its state.</summary>
    public string PathFor(string version) => Path.Combine(VersionsDir, version);

    private string StartingPath => Path.Combine(_root, StartingFile);

    public bool IsVerified(string version) =>
        File.Exists(Path.Combine(PathFor(version), VerifiedMarker));

    /// <summary>Excludes a version for good — no TTL, no periodic retry.</summary>
    public bool IsBad(string version) =>
        File.Exists(Path.Combine(PathFor(version), BadMarker));

    /// <summary>
    /// Every version loadable from disk, newest first: verified and not bad.
    /// </summary>
    public IReadOnlyList<string> UsableVersions()
    {
        if (!Directory.Exists(VersionsDir)) return Array.Empty<string>();
        // Folder names that do not parse as versions are ignored. Sorting by parsed Version puts
        // "0.10.0" above "0.9.1", which plain string order would reverse.
        return Directory.GetDirectories(VersionsDir)
            .Select(Path.GetFileName)
            .Where(name => TryParseVersion(name!, out _)
                && IsVerified(name!)
                && !IsBad(name!))
            .OrderByDescending(name => { TryParseVersion(name!, out var v); return v; })
            .ToList();
    }

    /// <summary>
    /// Where the loader should look first — but only when the disk's newest
    /// usable version is newer than the running one, so the installed version
    /// always stands ready. Null means the loader keeps what it has.
    /// </summary>
    public string? ChooseFolderToLoad(Version installed)
    {
        // Settle first, so a version that has just been marked bad is already excluded from this
        // choice.
        SettleUnfinishedStart();
        foreach (var name in UsableVersions())
        {
            TryParseVersion(name, out var version);
            // The list is newest first, so the first entry newer than the installed version is the
            // newest such entry.
            if (version > installed) return PathFor(name);   // only ever forward
        }
        return null;
    }

    /// <summary>
    /// Records the version before it loads. The failed-start count carries over only when the same
    /// version starts again. For example, with "0.9.3\n1" on disk, BeginStart("0.9.3") keeps 1,
    /// while BeginStart("0.9.4") writes 0.
    /// </summary>
    public void BeginStart(string version)
    {
        Directory.CreateDirectory(_root);
        var (name, failedStarts) = ReadStarting();
        var count = name == version ? failedStarts : 0;   // a new version starts at zero
        File.WriteAllText(StartingPath, $"{version}\n{count}");
    }

    /// <summary>The product finished starting: the version earns its keep.</summary>
    public void MarkHealthy()
    {
        // Deleting the record means the next SettleUnfinishedStart finds nothing to count.
        if (File.Exists(StartingPath)) File.Delete(StartingPath);
    }

    /// <summary>
    /// Does nothing when the version folder is gone. Only the marker's existence is checked; its
    /// timestamp content is never read.
    /// </summary>
    public void MarkBad(string version)
    {
        var dir = PathFor(version);
        if (Directory.Exists(dir))
            File.WriteAllText(Path.Combine(dir, BadMarker), DateTime.UtcNow.ToString("o"));
    }

    public void Prune()
    {
        if (!Directory.Exists(VersionsDir)) return;

        var runningVersion = ReadStarting().version;
        // The recorded starting version is kept even when it is unverified or outside the newest
        // VersionsToKeep.
        var keep = new HashSet<string>(UsableVersions().Take(VersionsToKeep)); // .verified and not .bad
        if (runningVersion != null) keep.Add(runningVersion);

        foreach (var dir in Directory.GetDirectories(VersionsDir))
        {
            var name = Path.GetFileName(dir);
            // Folders whose names do not parse as versions are never deleted.
            if (!TryParseVersion(name!, out _) || keep.Contains(name!)) continue;

            // A folder that cannot be deleted now is left for a later prune.
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { /* mid-load files stay; Prune reruns */ }
            catch (UnauthorizedAccessException) { /* same */ }
        }
    }

    /// <summary>
    /// A start left unmarked by the previous run counts as a failed start.
    /// Once a version has failed <see cref="FailedStartsBeforeBad"/> starts in
    /// a row it is marked bad and the record is cleared.
    ///
    /// Reading this at startup also covers a host that was killed or crashed
    /// before the start could be marked healthy.
    /// </summary>
    private void SettleUnfinishedStart()
    {
        var (version, failedStarts) = ReadStarting();
        if (version == null) return;

        // With FailedStartsBeforeBad = 2, a first unfinished start writes count 1 and the
        // following BeginStart for that version keeps it. A second unfinished start reaches 2 and
        // marks the version bad.
        var failed = failedStarts + 1;
        if (failed < FailedStartsBeforeBad)
        {
            File.WriteAllText(StartingPath, $"{version}\n{failed}");
            return;
        }

        MarkBad(version);
        // Clearing the record stops the bad version from being counted again on later startups.
        MarkHealthy();   // settled once
    }

    private (string? version, int failedStarts) ReadStarting()
    {
        if (!File.Exists(StartingPath)) return (null, 0);
        var lines = File.ReadAllLines(StartingPath);
        // A missing file, an empty file or a blank first line all mean no start is recorded. A
        // missing or unparseable count reads as 0.
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) return (null, 0);

        var failedStarts = lines.Length > 1 && int.TryParse(lines[1], out var count)
            ? count : 0;
        return (lines[0].Trim(), failedStarts);
    }

    /// <summary>"0.9.1" or the manifest's build spelling "0.9.3-2".</summary>
    internal static bool TryParseVersion(string text, out Version version)
    {
        version = null!;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var dash = text.IndexOf('-');
        // Text after the first dash is dropped, so "0.9.3-2" and "0.9.3" parse to the same
        // Version. A leading dash is not stripped, so such a name fails to parse.
        return Version.TryParse(dash > 0 ? text.Substring(0, dash) : text, out version!);
    }
}
