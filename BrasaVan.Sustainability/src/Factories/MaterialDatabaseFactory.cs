using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Factories
{
    /// <summary>
    /// Factory for creating material database clients based on region code.
    /// </summary>
    public class MaterialDatabaseFactory
    {
        /// <summary>
        /// These are process-wide statics, so every factory call sees the same engine, and the
        /// latest UseServerEc3 call replaces any earlier one.
        /// </summary>
        private static BrasaVan.Sustainability.Integrations.Ec3EpdSearchEngine _serverEc3Engine;
        private static string _serverEc3Token;

        /// <summary>
        /// Route EC3 lookups through an engine the host already holds instead of creating a client from app settings.
        /// </summary>
        public static void UseServerEc3(BrasaVan.Sustainability.Integrations.Ec3EpdSearchEngine engine, string apiToken)
        {
            _serverEc3Engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // A null token is kept as given. CreateEc3Client passes an empty string in its place.
            _serverEc3Token = apiToken;
        }

        /// <summary>Test hook: clears the EC3 engine set by <see cref="UseServerEc3"/>.</summary>
        internal static void ResetServerEc3()
        {
            _serverEc3Engine = null;
            _serverEc3Token = null;
        }

        /// <summary>
        /// Installed by the host: a function that reads the Environdec materials the host already holds.
        /// <para>Reading through a function means callers see whatever the host has refreshed,
        /// without this factory holding a stale reference.</para>
        /// </summary>
        private static Func<IReadOnlyList<MaterialData>> _serverEnvirondec;

        /// <summary>
        /// Replaces any earlier function. Once one is installed, GetAllApiClients adds an
        /// Environdec client even when includeEc3 is false.
        /// </summary>
        public static void UseServerEnvirondec(Func<IReadOnlyList<MaterialData>> materials)
        {
            _serverEnvirondec = materials ?? throw new ArgumentNullException(nameof(materials));
        }

        /// <summary>The host's Environdec catalog, or null when none has been installed.</summary>
        public static IReadOnlyList<MaterialData> ServerEnvirondecMaterials { get { return _serverEnvirondec?.Invoke(); } }

        public static string EnvirondecStamp
        {
            get
            {
                // The field is read once into a local, so a concurrent reset cannot clear it
                // between the null check and the call.
                var materials = _serverEnvirondec;
                // The result is "" when no function is installed and "0" when it returns null or
                // an empty list. Otherwise it is the count in invariant digits: 120 materials give
                // "120". Only the count is reflected, and the function runs on every read.
                return materials == null ? "" : (materials.Invoke()?.Count ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Test hook — see <see cref="ResetServerEc3"/>.</summary>
        internal static void ResetServerEnvirondec() => _serverEnvirondec = null;

        private static BrasaVan.Sustainability.Interfaces.IMaterialDatabaseClient CreateEnvirondecClient(BrasaVan.Sustainability.Services.CalculationLogger logger)
        {
            // No installed catalog: fall back to the remote register proxy.
            if (_serverEnvirondec == null)
                return BrasaVan.Sustainability.Integrations.Environdec.EnvirondecProxyClient.CreateFromAppSettings(logger);
            // The client receives the function, not a list, so each lookup reads what the host
            // currently holds.
            return new BrasaVan.Sustainability.Integrations.Environdec.EnvirondecCatalogClient(_serverEnvirondec, logger);
        }

        private static IMaterialDatabaseClient CreateEc3Client(BrasaVan.Sustainability.Services.CalculationLogger logger, bool restrictToKnownEn15804Only)
        {
            // A host that already owns an engine serves EC3 from that engine.
            if (_serverEc3Engine != null)
                return new BrasaVan.Sustainability.Integrations.Ec3ServerClient(_serverEc3Engine, _serverEc3Token ?? string.Empty, logger, restrictToKnownEn15804Only);
            // Without a host engine, the client and its token come from app settings.
            return BrasaVan.Sustainability.Integrations.Ec3Client.CreateFromAppSettings(logger, restrictToKnownEn15804Only);
        }

        /// <summary>
        /// Returns an IMaterialDatabaseClient appropriate for the given region code.
        /// For Iceland (IS), returns a composite client with both BM Valla (Icelandic manufacturers) and CO2data.fi (general Nordic data).
        /// For Nordic (FI), returns CO2data.fi.
        /// For Central Europe (DE, AT, CH), returns Ökobaudat.
        /// For North America (US, CA), returns EC3.
        /// Defaults to CO2data.fi for unknown regions.
        /// Regions with embedded manufacturer EPDs also get the manufacturer client.
        /// </summary>
        public static IMaterialDatabaseClient GetClientForRegion(string regionCode, CalculationLogger logger, string cacheDirectory = null)
        {
            if (string.IsNullOrEmpty(regionCode))
                throw new ArgumentException("Region code cannot be null or empty");

            var regional = GetRegionalClient(regionCode, logger, cacheDirectory);
            // A region with no embedded manufacturer sources gets the regional client unwrapped.
            // Otherwise the manufacturer client is listed first, matching the order in
            // SourcesForRegion.
            if (ManufacturerEpdClient.EmbeddedSourceNamesForRegion(regionCode.ToUpper()).Count == 0)
                return regional;

            // Manufacturer EPDs are embedded records for one market.
            return new CompositeMaterialDatabaseClient(new[]
            {
                new ManufacturerEpdClient(logger),
                regional
            });
        }

        private static IMaterialDatabaseClient GetRegionalClient(string regionCode, CalculationLogger logger, string cacheDirectory)
        {
            if (string.IsNullOrEmpty(regionCode))
                throw new ArgumentException("Region code cannot be null or empty");

            // The region sets hold upper-case codes, so "fi" matches as "FI". IS must be tested
            // before IsNordicRegion because the Nordic set also contains IS. Otherwise Iceland
            // would get CO2data.fi alone.
            string region = regionCode.ToUpper();

            // Iceland uses BM Valla as the primary source (Icelandic manufacturers EPDs)
            // with CO2data.fi as a secondary source for additional Nordic data
            if (region == "IS")
            {
                DortaRex.Instance.Info("[MaterialDatabaseFactory] Using BM Valla + CO2data.fi for region: IS");
                return new CompositeMaterialDatabaseClient(new IMaterialDatabaseClient[]
                {
                    new BmVallaEpdClient(logger),
                    new Co2DataFiClient(logger, cacheDirectory)
                });
            }
            // Nordic countries use CO2data.fi
            else if (IsNordicRegion(region))
            {
                DortaRex.Instance.Info($"[MaterialDatabaseFactory] Using CO2data.fi for region: {region}");
                return new Co2DataFiClient(logger, cacheDirectory);
            }
            // Central Europe uses Ökobaudat
            else if (IsCentralEuropeRegion(region))
            {
                DortaRex.Instance.Info($"[MaterialDatabaseFactory] Using Ökobaudat for region: {region}");
                return new OekobaudatClient(logger, cacheDirectory);
            }
            // North America uses EC3
            else if (IsNorthAmericaRegion(region))
            {
                DortaRex.Instance.Info($"[MaterialDatabaseFactory] Using EC3 for region: {region}");
                // A North American region never restricts EC3 to known EN 15804 data.
                return CreateEc3Client(logger, restrictToKnownEn15804Only: false);
            }
            // Global uses CO2data.fi as fallback
            else
            {
                // Codes matched by no set, including whitespace-only codes, land here.
                DortaRex.Instance.Info($"[MaterialDatabaseFactory] No specific database for region '{region}', defaulting to CO2data.fi");
                return new Co2DataFiClient(logger, cacheDirectory);
            }
        }

        /// <summary>
        /// Which databases a region means: the embedded manufacturer sources for the region
        /// followed by the regional database(s).
        /// </summary>
        public static IReadOnlyList<string> SourcesForRegion(string regionCode)
        {
            // Blank input yields an empty list here. GetClientForRegion throws on null or empty,
            // and the label methods fall back to IS.
            if (string.IsNullOrWhiteSpace(regionCode)) return Array.Empty<string>();
            string region = regionCode.Trim().ToUpper();

            IReadOnlyList<string> ownSource = ManufacturerEpdClient.OwnSourceNamesForRegion(region);

            // The "IS" arm precedes the Nordic test for the same reason as in GetRegionalClient.
            string[] regional = region switch
            {
                "IS" => new[] { "BM Valla", "CO2data.fi" },
                _ when IsNordicRegion(region) => new[] { "CO2data.fi" },
                _ when IsCentralEuropeRegion(region) => new[] { "Ökobaudat" },
                _ when IsNorthAmericaRegion(region) => new[] { "EC3" },
                _ => new[] { "CO2data.fi" }
            };
            // Manufacturer names come first. For IS the list is the IS manufacturer sources
            // followed by "BM Valla" and "CO2data.fi".
            return ownSource.Concat(regional).ToList();
        }

        /// <summary>
        /// The database label(s) the region selector shows for a region.
        /// </summary>
        public static IReadOnlyList<string> RegionDatabaseLabels(string regionCode)
        {
            // A blank region is shown as IS.
            var region = string.IsNullOrWhiteSpace(regionCode) ? "IS" : regionCode.Trim().ToUpper();
            return region switch
            {
                "IS" => new[] { "BM Valla (Iceland)", "CO2data.fi (Nordic)" },
                var r when IsNordicRegion(r) => new[] { "CO2data.fi (Nordic)" },
                var r when IsCentralEuropeRegion(r) => new[] { "Ökobaudat (Germany)" },
                var r when IsNorthAmericaRegion(r) => new[] { "EC3 (Building Transparency)" },
                _ => new[] { "CO2data.fi (Nordic)" }
            };
        }

        /// <summary>
        /// One line describing what the chosen region queries, plus the embedded manufacturer EPDs.
        /// </summary>
        public static string DescribeSources(string regionCode)
        {
            string region = string.IsNullOrWhiteSpace(regionCode) ? "IS" : regionCode.Trim().ToUpper();
            string regional = region switch
            {
                "IS" => "BM Valla (Iceland) + CO2data.fi (Finnish Building Products Database)",
                var r when IsNordicRegion(r) => "CO2data.fi (Finnish Building Products Database)",
                var r when IsCentralEuropeRegion(r) => "Ökobaudat (German Federal Database)",
                var r when IsNorthAmericaRegion(r) => "EC3 (Building Transparency - North American EPDs)",
                _ => "CO2data.fi (Default - Nordic Database)"
            };

            // EmbeddedSourceInfos takes no region, so the counts are the same whichever region is
            // chosen. Three sources holding 40, 25 and 10 records give "(3 sources, 75 records)".
            IReadOnlyList<ManufacturerSourceInfo> manufacturerSources = ManufacturerEpdClient.EmbeddedSourceInfos();
            int recordCount = manufacturerSources.Sum(i => i.RecordCount);
            return string.Format("{0} + Manufacturer EPDs ({1} sources, {2} records)", regional, manufacturerSources.Count, recordCount);
        }

        /// <summary>
        /// Creates clients for all available APIs that support web fetching.
        /// Used by board state initialization to ensure all sources are available.
        /// apiUrl is not read: the proxy clients take the engine address from the app settings.
        /// forceApi adds the engine's EC3 and Environdec searches.
        /// </summary>
        public static List<IMaterialDatabaseClient> GetAllApiClients(CalculationLogger logger, string apiUrl = null, bool forceApi = true, string regionCode = null, string cacheDirectory = null)
        {
            bool includeEc3 = forceApi;
            // These four clients are always created, whatever the region.
            List<IMaterialDatabaseClient> clients = new()
            {
                new BmVallaEpdClient(logger),
                new Co2DataFiClient(logger, cacheDirectory),
                new OekobaudatClient(logger, cacheDirectory),
                new BoverketClient(logger, cacheDirectory)
            };

            if (includeEc3)
            {
                // EC3 is restricted to known EN 15804 data unless no region is given or the region is North American.
                bool restrictToKnownEn15804Only = !string.IsNullOrEmpty(regionCode) && !IsNorthAmericaRegion(regionCode.ToUpper());
                clients.Add(CreateEc3Client(logger, restrictToKnownEn15804Only));
            }

            // With includeEc3 true and no installed catalog, the Environdec client falls back to
            // the proxy from app settings.
            if (includeEc3 || _serverEnvirondec != null) clients.Add(CreateEnvirondecClient(logger));

            // Each embedded manufacturer source becomes its own client and is added last.
            clients.AddRange(ManufacturerEpdClient.PerSource(logger));

            return clients;
        }

        private static bool IsNordicRegion(string regionCode)
        {
            // Matching is exact and case-sensitive, so callers pass upper-cased codes.
            HashSet<string> nordicCodes = new() { "FI", "IS", "SE", "NO", "DK", "FO", "GL", "AX" };
            return nordicCodes.Contains(regionCode);
        }

        private static bool IsNorthAmericaRegion(string regionCode)
        {
            // Only the exact upper-case codes "US" and "CA" match.
            return regionCode == "US" || regionCode == "CA";
        }

        private static bool IsCentralEuropeRegion(string regionCode)
        {
            HashSet<string> centralEuropeCodes = new() { "DE", "AT", "CH", "LI", "PL", "CZ", "NL", "BE" };
            return centralEuropeCodes.Contains(regionCode);
        }
    }
}
