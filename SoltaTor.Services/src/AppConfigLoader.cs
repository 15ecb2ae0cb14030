using System;
using System.IO;
using System.Reflection;
using SoltaTor.Models;
using Newtonsoft.Json;

namespace SoltaTor.Services
{
    /// <summary>
    /// Loads SoltaTor configuration from a file next to the application or from an embedded resource.
    /// </summary>
    public static class AppConfigLoader
    {
        private const string CONFIG_FILE_NAME = "soltator.config.json";
        /// <summary>
        /// A manifest resource name is the default namespace followed by the file name; if either
        /// changes, this fallback finds nothing.
        /// </summary>
        private const string EMBEDDED_RESOURCE_NAME = "SoltaTor.soltator.config.json";
        private static SoltaTorConfig _config;

        /// <summary>
        /// Gets the singleton configuration instance, loading it on first access.
        /// </summary>
        public static SoltaTorConfig Config
        {
            get
            {
                // Only a successful load is cached. A load that throws leaves _config null, so the
                // next access tries again.
                if (_config == null)
                    _config = Load();
                return _config;
            }
        }

        /// <summary>
        /// Search order is: beside this assembly, beside the host executable, the working
        /// directory, then the embedded resource. The first hit wins, and a file is never merged
        /// with the resource.
        /// </summary>
        private static SoltaTorConfig Load()
        {
            // Try external file first (allows override for testing/debugging)
            string json = TryLoadFromFile();

            // Fall back to embedded resource if no external file found
            if (json == null)
                json = TryLoadFromEmbeddedResource();

            if (json == null)
                throw new FileNotFoundException($"Configuration '{CONFIG_FILE_NAME}' not found. Ensure the embedded resource exists or place the file next to the application.");

            // An empty file or one holding only null deserialises to null and is reported as a
            // parse failure. Malformed JSON throws from Newtonsoft instead.
            var config = JsonConvert.DeserializeObject<SoltaTorConfig>(json);
            if (config == null)
                throw new InvalidOperationException($"Failed to parse '{CONFIG_FILE_NAME}'. Ensure it contains valid JSON.");

            return config;
        }

        private static string TryLoadFromFile()
        {
            // 1. Next to the currently executing assembly (the deployed DLL)
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var filePath = Path.Combine(assemblyPath, CONFIG_FILE_NAME);
            if (File.Exists(filePath))
                return File.ReadAllText(filePath);

            // 2. Next to the entry assembly (host process, e.g. Revit)
            var entryAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly is null when the runtime is hosted from unmanaged code, so this
            // step is then skipped.
            if (entryAssembly != null)
            {
                var entryPath = Path.GetDirectoryName(entryAssembly.Location);
                filePath = Path.Combine(entryPath, CONFIG_FILE_NAME);
                if (File.Exists(filePath))
                    return File.ReadAllText(filePath);
            }

            // 3. Current working directory
            filePath = Path.Combine(Directory.GetCurrentDirectory(), CONFIG_FILE_NAME);
            if (File.Exists(filePath))
                return File.ReadAllText(filePath);

            return null;
        }

        private static string TryLoadFromEmbeddedResource()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(EMBEDDED_RESOURCE_NAME))
            {
                if (stream == null)
                    return null;

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Forces a reload of the configuration on next access. Useful for testing.
        /// </summary>
        public static void Reload()
        {
            // Clears only the cache. Objects that already copied values out of Config keep the old
            // ones.
            _config = null;
        }
    }
}
