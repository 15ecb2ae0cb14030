using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Climate
{
    /// <summary>
    /// Figures for the climate panel, computed from a measured series of hourly weather.
    /// </summary>
    public sealed class DerivedClimate
    {
        /// <summary>
        /// Valid hours divided by 8766; for example, 17532 valid hours give 2.0 years.
        /// </summary>
        public double YearsOfData { get; set; }

        public double AnnualMeanTempC { get; set; }

        /// <summary>Temperature below which 0.4 per cent of all hours fall: the coldest-hours design temperature.</summary>
        public double ColdestHoursTempC { get; set; }

        public int HeatingHoursPerYear { get; set; }

        /// <summary>Sum of (heating base − daily mean) over the days whose mean is at or below the heating threshold, per year.</summary>
        public double HeatingDegreeDaysPerYear { get; set; }

        public int CoolingHoursPerYear { get; set; }

        public double CoolingDegreeDaysPerYear { get; set; }

        public double CoolingHoursMeanTempC { get; set; }

        public double SolarNorthW { get; set; }

        public double SolarEastW { get; set; }

        public double SolarSouthW { get; set; }

        public double SolarWestW { get; set; }

        public double SolarHorizontalW { get; set; }
    }

    public static class HourlyClimateDeriver
    {
        /// <summary>Above this temperature an hour counts as a cooling hour: the cooling set-point.</summary>
        public const double CoolingBaseC = 24d;

        /// <summary>Base temperature for heating degree-days.</summary>
        public const double HeatingBaseC = 18d;

        /// <summary>At or below this temperature an hour counts as a heating hour: Eurostat's heating threshold.</summary>
        public const double HeatingThresholdC = 15d;

        /// <summary>Share of hours colder than the coldest-hours design temperature.</summary>
        public const double ColdestHoursShare = 0.004;

        /// <summary>Mean hours per year: 365.25 days of 24 hours.</summary>
        private const double MeanHoursPerYear = 8766d;

        /// <param name="w">Hourly weather of at least one day, at LatitudeDeg, LongitudeDeg.</param>
        public static DerivedClimate Derive(HourlyWeather w)
        {
            if (w == null) throw new ArgumentNullException("w");
            var n = w.TemperatureC?.Length ?? 0;
            // The count here includes NaN hours, so the check is repeated after they are removed.
            if (n < 24) throw new ArgumentException("At least one day of hourly data is needed.", "w");

            var temps = new List<double>(n);
            double tempSum = 0; int heatHours = 0;
            int coolingHours = 0; double coolMeanSum = 0;
            var solarSums = new double[5];

            var dailyMeans = new List<double>();
            double dayT = 0; int dayN = 0;

            var facings = new[]
            {
                SolarGeometry.Facing.North, SolarGeometry.Facing.East, SolarGeometry.Facing.South,
                SolarGeometry.Facing.West, SolarGeometry.Facing.Horizontal
            };

            for (int h = 0; h < n; h++)
            {
                var t = w.TemperatureC[h];
                // A NaN hour is dropped from every figure, including the daily grouping.
                if (double.IsNaN(t)) continue;
                temps.Add(t);
                tempSum += t;

                if (t <= HeatingThresholdC) heatHours++;

                // A "day" is 24 consecutive valid hours, not a calendar day. A skipped hour shifts
                // later boundaries, and a trailing partial day is discarded.
                dayT += t; dayN++;
                if (dayN == 24)
                {
                    dailyMeans.Add(dayT / 24d);
                    dayT = 0; dayN = 0;
                }

                if (t > CoolingBaseC)
                {
                    coolingHours++;
                    coolMeanSum += t;
                    // The timestamp uses the raw index h, so skipped hours do not shift the sun
                    // position.
                    var sun = SolarGeometry.SunDirection(w.StartUtc.AddHours(h), w.LatitudeDeg, w.LongitudeDeg);
                    for (int f = 0; f < facings.Length; f++)
                    {
                        // Missing radiation values count as 0 W/m².
                        solarSums[f] += SolarGeometry.Irradiance(
                            facings[f], sun,
                            Value(w.GlobalHorizontal, h), Value(w.BeamNormal, h), Value(w.DiffuseHorizontal, h));
                    }
                }
            }

            if (temps.Count < 24) throw new ArgumentException("Too few valid hourly temperatures.", "w");

            double years = temps.Count / MeanHoursPerYear;
            // A day with a mean of 10 °C adds 18 − 10 = 8 degree-days. For cooling, a day with a
            // mean of 27 °C adds 3.
            double heatingSum = dailyMeans.Where(m => m <= HeatingThresholdC).Sum(m => HeatingBaseC - m);
            double coolingSum = dailyMeans.Where(m => m > CoolingBaseC).Sum(m => m - CoolingBaseC);

            temps.Sort();
            // With 8760 valid hours the index is floor(35.04) = 35, the 36th coldest hour. The Min
            // keeps the index in range.
            int icx = Math.Min(temps.Count - 1, (int)Math.Floor(ColdestHoursShare * temps.Count));

            // Per-year figures are scaled by YearsOfData, so a partial year is extrapolated to a
            // full one. With no cooling hours, the cooling-hours mean falls back to the 24 °C
            // set-point and all solar figures are 0.
            return new DerivedClimate
            {
                YearsOfData = years,
                AnnualMeanTempC = tempSum / temps.Count,
                ColdestHoursTempC = temps[icx],
                HeatingHoursPerYear = (int)Math.Round(heatHours / years),
                HeatingDegreeDaysPerYear = heatingSum / years,
                CoolingHoursPerYear = (int)Math.Round(coolingHours / years),
                CoolingDegreeDaysPerYear = coolingSum / years,
                CoolingHoursMeanTempC = coolingHours > 0 ? coolMeanSum / coolingHours : CoolingBaseC,
                SolarNorthW = PerCoolingHour(solarSums[0], coolingHours),
                SolarEastW = PerCoolingHour(solarSums[1], coolingHours),
                SolarSouthW = PerCoolingHour(solarSums[2], coolingHours),
                SolarWestW = PerCoolingHour(solarSums[3], coolingHours),
                SolarHorizontalW = PerCoolingHour(solarSums[4], coolingHours)
            };
        }

        private static double Value(double[] series, int i)
        {
            // An absent series, an index beyond its end, or a NaN value all yield 0.
            return series != null && i < series.Length && !double.IsNaN(series[i]) ? series[i] : 0d;
        }

        /// <summary>Solar sum over the cooling hours alone, read back as W/m² of surface per those hours: night and heating season carry no solar load.</summary>
        private static double PerCoolingHour(double sum, int coolingHours)
        {
            return coolingHours > 0 ? sum / coolingHours : 0d;
        }
    }
}
