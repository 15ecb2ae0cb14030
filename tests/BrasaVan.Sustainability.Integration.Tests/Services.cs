using BrasaVan.AI.Tests;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Integration.Tests
{
    /// <summary>
    /// Points the clients at the stand-in: appsettings.json beside the test assemblies gets the
    /// engine settings and a "ServiceUrls" entry for every public service host, and the per-user
    /// folder the currency rates are cached in is a folder of the test run's own.
    /// </summary>
    public static class Services
    {
        public static readonly string[] Hosts =
        {
            "buildingtransparency.org", "apim.prod.environdec.com", "www.oekobaudat.de", "co2data.fi", "api.boverket.se",
            "power.larc.nasa.gov", "nominatim.openstreetmap.org", "api.frankfurter.dev", "open.er-api.com",
            "api.cognitive.microsofttranslator.com", "api.anthropic.com", "timeapi.io",
        };

        public static void PointAt(BackendFixture backend)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("brasavan-config").FullName);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonConvert.SerializeObject(new
            {
                SustainabilityEngine = new { backend.BaseUrl, ApiKey = BackendFixture.ApiKey },
                ServiceUrls = Hosts.ToDictionary(h => h, h => backend.BaseUrl + "/" + h),
            }));
        }

        public static string TempDir() => Directory.CreateTempSubdirectory("brasavan-cache").FullName;
    }
}
