using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Revit.Updates;

/// <summary>
/// Downloads a payload archive into [VersionStore.TempDir], verifies its SHA-256 against the manifest, extracts it into a ".partial" folder beside the version directory and moves that folder into place under [VersionStore.VersionsDir]. An interrupted download leaves no half-written version behind; the ".verified" marker holding the hash is written before the version directory becomes visible.
///</summary>
internal static class PayloadInstaller
{
    /// <summary>Obtains a response stream for a download URL; tests can pass a stub that reads from memory.</summary>
    internal delegate Task<Stream> PayloadOpener(string url, CancellationToken ct);

    /// <summary>
    /// Returns AlreadyPresent, HashMismatch or Installed. Download, extraction and cancellation
    /// errors propagate, and the finally block still removes the temporary zip and partial folder.
    /// </summary>
    public static async Task<PayloadInstallResult> InstallAsync(VersionStore store, string version, string url, string expectedSha256, PayloadOpener open, CancellationToken ct)
    {
        // The version is interpolated into a path, so it must parse as a version number and cannot carry separators.
        if (!VersionStore.TryParseVersion(version, out _)) throw new ArgumentException("Not a version number: " + version, nameof(version));
        if (string.IsNullOrWhiteSpace(expectedSha256)) throw new ArgumentException("The manifest gave no SHA-256 for this payload.", nameof(expectedSha256));
        // A verified copy is never downloaded again.
        if (store.IsVerified(version)) return PayloadInstallResult.AlreadyPresent;

        Directory.CreateDirectory(store.TempDir);
        // A random name keeps concurrent installs from sharing a temporary file.
        var zipPath = Path.Combine(store.TempDir, Guid.NewGuid().ToString("N") + ".zip");
        var partial = store.PathFor(version) + ".partial";

        try
        {
            var actual = await DownloadAsync(open, url, zipPath, ct).ConfigureAwait(false);
            // Compared case-insensitively and trimmed. ToHex always produces lowercase.
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return PayloadInstallResult.HashMismatch;

            // Clears a partial folder left behind by an earlier interrupted run.
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
            Directory.CreateDirectory(partial);
            Extract(zipPath, partial);

            // Marker first: anything that reaches the final folder carries the hash it was verified against.
            File.WriteAllText(Path.Combine(partial, ".verified"), actual);

            var final = store.PathFor(version);
            // A version folder that is present but unverified is replaced.
            if (Directory.Exists(final)) Directory.Delete(final, recursive: true);
            Directory.CreateDirectory(store.VersionsDir);
            // The partial folder sits beside the final one, so the move stays on one volume.
            Directory.Move(partial, final);
            return PayloadInstallResult.Installed;
        }
        finally
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // After a successful move the partial folder no longer exists, so this only cleans up
            // failures.
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
        }
    }

    private static async Task<string> DownloadAsync(PayloadOpener open, string url, string path, CancellationToken ct)
    {
        using var source = await open(url, ct).ConfigureAwait(false);
        using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var sha = SHA256.Create();
        // 81920 bytes stays below the 85000-byte large-object-heap threshold.
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            // Hashing the same bytes as they are written avoids a second pass over the file.
            sha.TransformBlock(buffer, 0, read, null, 0);
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
        }
        // A zero-length final block completes the hash.
        sha.TransformFinalBlock(buffer, 0, 0);
        return ToHex(sha.Hash);
    }

    private static void Extract(string zipPath, string folder)
    {
        // Every entry must resolve inside the destination folder (the ZipSlip defense).
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The payload contains a path outside its folder: " + entry.FullName);
            // Directory entries have an empty Name or end with a backslash.
            if (string.IsNullOrEmpty(entry.Name) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// For example, bytes 0xAB, 0x01 give "ab01".
    /// </summary>
    private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
}
