/*
 * Stores each value as a JSON file named after its key in an application-data folder, wrapped with
 * the UTC time it was saved so callers can judge its age. Load, save and clear log their failures
 * instead of throwing.
 */
using DalmeZa;
using System;
using System.IO;
using Newtonsoft.Json;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Tiny on-disk cache backing the offline fallback of price-feed fetches: the last
    /// successful response is stored together with the time it was cached.
    /// </summary>
    internal static class PriceFeedDiskCache
    {
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "PriceFeedCache");

        /// <summary>
        /// Wrapper written to and read from each file; CachedAtUtc is stamped at save time.
        /// </summary>
        private sealed class Envelope<T>
        {
            public DateTime CachedAtUtc { get; set; }
            public T Data { get; set; }
        }

        /// <summary>
        /// Returns false when the file is missing, parses to null or cannot be read; a file whose
        /// Data is null still returns true, with null data.
        /// </summary>
        public static bool TryLoad<T>(string key, out T data, out DateTime cachedAtUtc)
        {
            data = default;
            cachedAtUtc = default;
            try
            {
                var path = PathFor(key);
                if (!File.Exists(path)) return false;
                var json = File.ReadAllText(path);
                var env = JsonConvert.DeserializeObject<Envelope<T>>(json);
                if (env == null) return false;
                cachedAtUtc = env.CachedAtUtc;
                data = env.Data;
                return true;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"PriceFeedDiskCache: failed to load '{key}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Overwrites any earlier file for the key and stamps it with the current UTC time.
        /// </summary>
        public static void Save<T>(string key, T data)
        {
            try
            {
                Directory.CreateDirectory(CacheDir);
                var env = new Envelope<T> { CachedAtUtc = DateTime.UtcNow, Data = data };
                File.WriteAllText(PathFor(key), JsonConvert.SerializeObject(env));
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"PriceFeedDiskCache: failed to save '{key}': {ex.Message}");
            }
        }

        /// <summary>Deletes cached files (all, or those whose name starts with
        /// <paramref name="keyPrefix"/>).</summary>
        public static void Clear(string keyPrefix = null)
        {
            try
            {
                if (!Directory.Exists(CacheDir)) return;
                foreach (var file in Directory.GetFiles(CacheDir, "*.json"))
                {
                    // Example: the prefix "products_" deletes products_IS.json; the match is
                    // case-insensitive and uses the name without its extension, and a null prefix
                    // deletes every .json file.
                    if (keyPrefix == null ||
                        Path.GetFileNameWithoutExtension(file).StartsWith(keyPrefix,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the loop, so files after the failing one are left in place.
                DortaRex.Instance.Warn($"PriceFeedDiskCache: failed to clear cache (prefix='{keyPrefix}'): {ex.Message}");
            }
        }

        /// <summary>
        /// The key is used verbatim as the file name, so it has to be valid as one.
        /// </summary>
        private static string PathFor(string key) => Path.Combine(CacheDir, key + ".json");
    }
}
