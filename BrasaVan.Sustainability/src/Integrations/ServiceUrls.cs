using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// Where a public service's fixed address is sent instead: the "ServiceUrls" section of the
    /// appsettings files Ec3Client.LoadConfig reads, keyed by the service's host name, replaces the
    /// scheme and host of the address. Without an entry the address is used as written.
    ///
    /// Example: { "ServiceUrls": { "api.boverket.se": "http://localhost:52843/api.boverket.se" } }
    /// </summary>
    internal static class ServiceUrls
    {
        public static string Resolve(string url)
        {
            try
            {
                var uri = new Uri(url);
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                var env = "Production";
                var envFile = Path.Combine(exePath, "environment.json");
                if (File.Exists(envFile))
                    env = JObject.Parse(File.ReadAllText(envFile))["Environment"]?.Value<string>() ?? "Production";

                foreach (var configFile in new[] { Path.Combine(exePath, $"appsettings.{env}.json"), Path.Combine(exePath, "appsettings.json") })
                {
                    if (!File.Exists(configFile))
                        continue;
                    var target = JObject.Parse(File.ReadAllText(configFile))["ServiceUrls"]?[uri.Host]?.Value<string>();
                    if (!string.IsNullOrEmpty(target))
                        return target.TrimEnd('/') + url.Substring(uri.GetLeftPart(UriPartial.Authority).Length);
                }
            }
            catch
            {
                // fall through to the address as written
            }
            return url;
        }
    }
}
