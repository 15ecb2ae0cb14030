using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Climate;
using BrasaVan.Sustainability.Contracts.Domain;

using DalmeZa;
namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// Fetches climate data from NASA POWER (Prediction Of Worldwide Energy Resources).
    /// NASA POWER provides heating degree days and hourly temperature and solar-radiation series.
    /// </summary>
    public class NasaClimateClient
    {
        /// <summary>
        /// One HttpClient, created by the constructor, is reused for every request this instance
        /// sends: climatology, hourly chunks and geocoding.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "https://power.larc.nasa.gov/api/temporal/climatology/point";

        /// <summary>
        /// Base temperature of the NASA POWER climatology value (°C; 18.3 °C = 65 °F).
        /// </summary>
        public const double NasaHddBaseC = 18.3;

        public const string NasaSourceLabel = "NASA POWER long-term climatology (heating degree days, base 18.3 °C)";

        /// <summary>Years of the hourly data series requested from NASA POWER.</summary>
        public const int HourlyFirstYear = 2011;
        public const int HourlyLastYear = 2020;

        private const string HourlyBaseUrl = "https://power.larc.nasa.gov/api/temporal/hourly/point";
        private const string HourlyParameters = "T2M,ALLSKY_SFC_SW_DWN,ALLSKY_SFC_SW_DNI,ALLSKY_SFC_SW_DIFF";
        private const double MissingValue = -999.0;  // NASA POWER's "no data" code

        // Exposed for provenance rows.
        public const string ClimatologyUrl = BaseUrl;
        public const string HourlyUrl = HourlyBaseUrl;
        public static readonly string HourlySourceName =
            $"NASA POWER hourly data {HourlyFirstYear} to {HourlyLastYear} (temperature from MERRA-2, " +
            "solar radiation from CERES SYN1deg)";

        public NasaClimateClient()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Get climate data for a specific location.
        /// </summary>
        public async Task<ClimateData> GetClimateDataAsync(double lat, double lon, string cityName)
        {
            try
            {
                // Two calls: the long-term climatology for the heating degree-days, and the
                // hourly series the derived climate values are computed from.
                double? hdd = await GetClimatologyHddAsync(lat, lon);
                // A missing heating degree-day value ends the lookup with null, so the hourly
                // series is never requested and no partial ClimateData is returned.
                if (!hdd.HasValue)
                    return null;

                HourlyWeather weather = await GetHourlyWeatherAsync(lat, lon);
                if (weather == null)
                    return null;

                DerivedClimate derived = HourlyClimateDeriver.Derive(weather);

                var data = new ClimateData
                {
                    City = cityName,
                    Country = "Global (NASA)",
                    Latitude = lat,
                    ClimateZone = DetermineZone(hdd.Value),
                    AnnualHDD = Math.Round(hdd.Value, 0),
                    HddBaseC = NasaHddBaseC,
                    Source = NasaSourceLabel,
                };
                // Apply runs before the heating degree-day row is added, and that row goes in at
                // index 0, so it comes ahead of whatever Provenance already holds.
                ClimateReferenceFill.Apply(data, derived, HourlySourceName, HourlyBaseUrl, DateTime.UtcNow.ToString("yyyy-MM-dd"));

                // Attribute the heating degree-day figure to its source.
                data.Provenance.Insert(0, new ClimateValueSource
                {
                    Quantity = "Heating degree-days",
                    Value = $"{data.AnnualHDD:N0} K-days (base {NasaHddBaseC} °C)",
                    Source = "NASA POWER climatology, parameter HDD18_3, long-term annual value",
                    Url = ClimatologyUrl,
                    RetrievedOn = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    Method = "",
                });
                return data;
            }
            catch (Exception ex)
            {
                // Any exception, including a malformed JSON body, becomes null, so callers cannot
                // tell a network failure from missing data.
                DortaRex.Instance.Error("[NasaClimateClient] NASA API call failed", ex);
                return null;
            }
        }

        /// <summary>The long-term annual heating-degree-day climatology (base 18.3 °C).
        /// Returns null where NASA has no value.</summary>
        private async Task<double?> GetClimatologyHddAsync(double lat, double lon)
        {
            // InvariantCulture keeps the decimal point a dot on every machine; 52.52 would
            // otherwise be written "52,52" under some cultures.
            string url = $"{ServiceUrls.Resolve(BaseUrl)}?parameters=HDD18_3&community=RE&latitude={lat.ToString(CultureInfo.InvariantCulture)}&longitude={lon.ToString(CultureInfo.InvariantCulture)}&format=JSON";

            HttpResponseMessage response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return null;

            string jsonString = await response.Content.ReadAsStringAsync();
            JObject data = JObject.Parse(jsonString);

            // A missing level anywhere on the path yields null through the ?. chain, and a JSON
            // null casts to null as well.
            return (double?)data["properties"]?["parameter"]?["HDD18_3"]?["ANN"];
        }

        /// <summary>The hourly temperature and solar-radiation series the derived climate values
        /// are computed from, fetched in two-year requests.</summary>
        private async Task<HourlyWeather> GetHourlyWeatherAsync(double lat, double lon)
        {
            var chunks = new List<Task<HourlyWeather>>();
            // Each request covers year and year + 1, which gives five requests: 2011–2012,
            // 2013–2014, 2015–2016, 2017–2018 and 2019–2020. If the span had an odd number of
            // years, the last chunk would run one year past HourlyLastYear.
            for (int year = HourlyFirstYear; year <= HourlyLastYear; year += 2)
            {
                string url = $"{ServiceUrls.Resolve(HourlyBaseUrl)}?parameters={HourlyParameters}" +
                             $"&community=RE&latitude={lat.ToString(CultureInfo.InvariantCulture)}&longitude={lon.ToString(CultureInfo.InvariantCulture)}" +
                             $"&start={year}0101&end={year + 1}1231&time-standard=UTC&format=JSON";
                chunks.Add(GetHourlyChunkAsync(url, lat, lon));
            }

            // The chunks are fetched concurrently, and WhenAll keeps them in request order, so the
            // parts are chronological. A single failed chunk discards the whole series rather than
            // leaving a gap.
            HourlyWeather[] parts = await Task.WhenAll(chunks);
            return parts.Any(p => p == null) ? null : HourlyWeatherParser.Concatenate(parts);
        }

        private async Task<HourlyWeather> GetHourlyChunkAsync(string url, double lat, double lon)
        {
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return null;

            string json = await response.Content.ReadAsStringAsync();
            return HourlyWeatherParser.Parse(JObject.Parse(json), lat, lon, MissingValue);
        }

        /// <summary>
        /// Get climate data for a city by name (first we get coordinates from OpenStreetMap's Nominatim API).
        /// </summary>
        public async Task<ClimateData> GetClimateDataAsync(string cityName)
        {
            // First, get coordinates for the city using Nominatim
            (double lat, double lon)? coords = await GetCoordinatesAsync(cityName);
            // Null here covers an empty result, a non-success status and any exception raised
            // during geocoding.
            if (!coords.HasValue)
            {
                DortaRex.Instance.Warn($"[NasaClimateClient] Could not find coordinates for '{cityName}'");
                return null;
            }

            // City is the name as the caller typed it, not Nominatim's resolved display name.
            return await GetClimateDataAsync(coords.Value.lat, coords.Value.lon, cityName);
        }

        /// <summary>
        /// Get latitude and longitude for a city name using free geocoding service.
        /// </summary>
        public async Task<(double lat, double lon)?> GetCoordinatesAsync(string cityName)
        {
            try
            {
                // Use Nominatim (OpenStreetMap's free geocoding service)
                string searchUrl = ServiceUrls.Resolve("https://nominatim.openstreetmap.org") + $"/search?q={Uri.EscapeDataString(cityName)}&format=json&limit=1";

                var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
                // Nominatim's usage policy asks for an identifying User-Agent, and requests
                // without one may be refused.
                request.Headers.Add("User-Agent", "BrasaVanApp/1.0");
                HttpResponseMessage response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                    return null;

                string json = await response.Content.ReadAsStringAsync();
                JArray results = JArray.Parse(json);

                if (results.Count > 0)
                {
                    // Nominatim returns lat and lon as JSON strings, and Value<double> converts
                    // them.
                    double lat = results[0]["lat"].Value<double>();
                    double lon = results[0]["lon"].Value<double>();
                    string resolvedName = results[0]["display_name"]?.Value<string>();

                    DortaRex.Instance.Info($"[NasaClimateClient] Geocoded '{cityName}' -> lat={lat:F4}, lon={lon:F4}" +
                        (string.IsNullOrEmpty(resolvedName) ? "" : $" ({resolvedName})"));

                    return (lat, lon);
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[NasaClimateClient] Geocoding failed", ex);
            }

            return null;
        }

        /// <summary>Coarse climate zone from the heating degree-day figure.</summary>
        public static string DetermineZone(double hdd)
        {
            // Both bounds are exclusive: exactly 4000 and exactly 1500 are both Temperate, and
            // these are degree-days at base 18.3 °C.
            if (hdd > 4000) return "Cold";
            if (hdd < 1500) return "Hot";
            return "Temperate";
        }
    }
}
