/*
 * Copies the figures of a DerivedClimate into a ClimateData record, rounded for display, and
 * appends one provenance entry per copied figure, ten in all. Each entry names the dataset, link
 * and retrieval date passed in and the method behind the figure. The provenance values are
 * formatted from the already rounded fields of the target, so the assignments must run before the
 * entries are written.
 */
using System;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Climate
{
    /// <summary>
    /// Writes the climate figures derived from a measured year of hourly weather into a <see cref="ClimateData"/>
    /// record and notes the origin of every figure in its provenance list.
    /// </summary>
    public static class ClimateReferenceFill
    {
        public static void Apply(ClimateData target, DerivedClimate d, string datasetName, string url, string retrievedOn)
        {
            // Invariant culture keeps the decimal point a dot in the "0.#" figures; the "N0"
            // figures from string.Format follow the current culture instead.
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // Temperatures keep one decimal and solar figures none, so 21.46 °C is stored as 21.5
            // and 312.6 W/m² as 313; hour counts are copied unchanged.
            target.WinterDesignTemp = Math.Round(d.ColdestHoursTempC, 1);
            target.HeatingHours = d.HeatingHoursPerYear;
            target.SummerDesignTemp = Math.Round(d.CoolingHoursMeanTempC, 1);
            target.CoolingHours = d.CoolingHoursPerYear;
            target.SolarNorth = Math.Round(d.SolarNorthW);
            target.SolarEast = Math.Round(d.SolarEastW);
            target.SolarSouth = Math.Round(d.SolarSouthW);
            target.SolarWest = Math.Round(d.SolarWestW);
            target.SolarHorizontal = Math.Round(d.SolarHorizontalW);
            target.MeanGroundTemp = Math.Round(d.AnnualMeanTempC, 1);

            // "0.#" drops a zero fraction, so the 24 °C set-point reads "24".
            var coolingDef = "hours with an air temperature above " + HourlyClimateDeriver.CoolingBaseC.ToString("0.#", inv) + " °C (the cooling set-point)";
            var solarMethod = "mean over the " + d.CoolingHoursPerYear + " cooling hours of a year; beam plus diffuse light by the sun position (Spencer 1971) and an isotropic sky (Liu and Jordan 1963), no ground reflection";

            Prov("Heating hours", string.Format("{0:N0} h/yr", target.HeatingHours), "hours with an air temperature at or below " + HourlyClimateDeriver.HeatingThresholdC.ToString("0.#", inv) + " °C (Eurostat's heating threshold)");
            // The share of 0.004 appears in the text as "0.4" percent.
            Prov("Coldest-hours temperature", target.WinterDesignTemp.ToString("0.#", inv) + " °C", "temperature that " + (HourlyClimateDeriver.ColdestHoursShare * 100).ToString("0.#", inv) + " percent of the hours are colder than; used only if degree-days are missing");
            Prov("Cooling hours", string.Format("{0:N0} h/yr", target.CoolingHours), coolingDef);
            Prov("Outdoor temperature in cooling hours", target.SummerDesignTemp.ToString("0.#", inv) + " °C", "mean air temperature over the cooling hours");
            Prov("Solar radiation, north wall", string.Format("{0:N0} W/m²", target.SolarNorth), solarMethod);
            Prov("Solar radiation, east wall", string.Format("{0:N0} W/m²", target.SolarEast), solarMethod);
            Prov("Solar radiation, south wall", string.Format("{0:N0} W/m²", target.SolarSouth), solarMethod);
            Prov("Solar radiation, west wall", string.Format("{0:N0} W/m²", target.SolarWest), solarMethod);
            Prov("Solar radiation, horizontal", string.Format("{0:N0} W/m²", target.SolarHorizontal), solarMethod);
            Prov("Ground temperature", target.MeanGroundTemp.ToString("0.#", inv) + " °C", "annual mean air temperature taken as the ground temperature");

            // Captures target and the three source strings, so every entry of one call carries the
            // same dataset, link and retrieval date.
            void Prov(string quantity, string value, string method)
            {
                // Appends without looking for an earlier entry of the same quantity, so applying
                // twice to one record lists each figure twice.
                target.Provenance.Add(new ClimateValueSource
                {
                    Quantity = quantity, Value = value, Source = datasetName, Url = url, RetrievedOn = retrievedOn, Method = method
                });
            }
        }
    }
}
