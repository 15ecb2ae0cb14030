using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Sustainability.Climate
{
    /// <summary>
    /// A consecutive series of hourly weather at one site. Hours are indexed from <see cref="StartUtc" />.
    /// </summary>
    public sealed class HourlyWeather
    {
        public DateTime StartUtc { get; set; }

        public double LatitudeDeg { get; set; }

        public double LongitudeDeg { get; set; }

        /// <summary>Air temperature at 2 m, degrees Celsius; NaN where the archive had no value.</summary>
        public double[] TemperatureC { get; set; }

        /// <summary>Irradiance received by a horizontal surface, direct plus diffuse, W/m².</summary>
        public double[] GlobalHorizontal { get; set; }

        /// <summary>Direct irradiance arriving on a plane facing the sun, W/m².</summary>
        public double[] BeamNormal { get; set; }

        public double[] DiffuseHorizontal { get; set; }
    }

    public static class HourlyWeatherParser
    {
        /// <summary>
        /// Reads the <c>parameter</c> object of a NASA POWER hourly answer: one keyed series per requested
        /// parameter. Returns null when temperature, the one parameter the panel cannot do without, is absent.
        /// Parameters are matched by name, not position, and series are aligned across parameters so an hour
        /// missing from one is not read against shifted neighbours.
        /// </summary>
        public static HourlyWeather Parse(JObject answer, double latitude, double longitude, double missingValue)
        {
            // Returns null when the answer has no properties.parameter object.
            var parameters = (answer?["properties"]?["parameter"]) as JObject;
            if (parameters == null) return null;

            if (!(parameters["T2M"] is JObject t) || !t.Properties().Any()) return null;
            // Keys in yyyyMMddHH are fixed-width, so ordinal order is chronological. The
            // temperature keys define the hour grid, and every other series is read by these same
            // keys.
            var keys = t.Properties().Select(p => p.Name).OrderBy(k => k, StringComparer.Ordinal).ToList();
            // The first key is read as UTC. Deriving hours as StartUtc plus index matches the keys
            // only when consecutive keys are one hour apart.
            var start = DateTime.ParseExact(keys[0], "yyyyMMddHH", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

            return new HourlyWeather
            {
                StartUtc = start,
                LatitudeDeg = latitude,
                LongitudeDeg = longitude,
                TemperatureC = Series(t, keys, missingValue),
                GlobalHorizontal = Series(parameters["ALLSKY_SFC_SW_DWN"] as JObject, keys, missingValue),
                BeamNormal = Series(parameters["ALLSKY_SFC_SW_DNI"] as JObject, keys, missingValue),
                DiffuseHorizontal = Series(parameters["ALLSKY_SFC_SW_DIFF"] as JObject, keys, missingValue)
            };
        }

        /// <summary>
        /// Joins answers of one site into a single consecutive series. The parts must follow each other
        /// without gaps or overlaps; otherwise an exception is thrown.
        /// </summary>
        public static HourlyWeather Concatenate(IReadOnlyList<HourlyWeather> parts)
        {
            // Parts must be non-empty. Each part's length is taken from its temperature array.
            var ordered = parts.OrderBy(p => p.StartUtc).ToList();
            var first = ordered[0];
            var expected = first.StartUtc.AddHours(first.TemperatureC.Length);
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].StartUtc != expected)
                    throw new InvalidOperationException(
                        $"The hourly series are not consecutive: expected {expected:yyyy-MM-dd HH}, got {ordered[i].StartUtc:yyyy-MM-dd HH}.");
                expected = expected.AddHours(ordered[i].TemperatureC.Length);
            }

            double[] Join(Func<HourlyWeather, double[]> pick)
            {
                // Every part must carry all four arrays. Parse always supplies them, filling
                // absent parameters with NaN.
                return ordered.SelectMany(pick).ToArray();
            }
            // Location is taken from the earliest part.
            return new HourlyWeather
            {
                StartUtc = first.StartUtc,
                LatitudeDeg = first.LatitudeDeg,
                LongitudeDeg = first.LongitudeDeg,
                TemperatureC = Join(p => p.TemperatureC),
                GlobalHorizontal = Join(p => p.GlobalHorizontal),
                BeamNormal = Join(p => p.BeamNormal),
                DiffuseHorizontal = Join(p => p.DiffuseHorizontal)
            };
        }

        private static double[] Series(JObject values, List<string> keys, double missingValue)
        {
            var v = new double[keys.Count];
            for (int i = 0; i < keys.Count; i++)
            {
                // A key absent from this parameter gives NaN. Values within 1e-9 of the
                // missing-value sentinel also become NaN, so they are skipped downstream rather
                // than read as real numbers.
                var d = (double?)values?[keys[i]] ?? double.NaN;
                v[i] = Math.Abs(d - missingValue) < 1e-9 ? double.NaN : d;
            };
            return v;
        }
    }
}
