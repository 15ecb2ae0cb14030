using BrasaVan.AI.Tests;

namespace BrasaVan.Services.Tests
{
    /// <summary>
    /// The add-in's own appsettings.json (006) beside the test assemblies, with the stand-in's fixed
    /// address swapped for the port the fixture chose; per-user folders (AppData, LocalAppData) are
    /// temporary folders of the test run's own.
    /// </summary>
    public static class Settings
    {
        public static void PointAt(BackendFixture backend)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("brasavan-appdata").FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("brasavan-localappdata").FullName);
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BrasaVan", "appsettings.json")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            var json = File.ReadAllText(Path.Combine(root, "BrasaVan", "appsettings.json"))
                .Replace("\"ApiKey\": \"\"", "\"ApiKey\": \"" + BackendFixture.ApiKey + "\"");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), json.Replace("http://localhost:52843", backend.BaseUrl));
        }
    }
}
