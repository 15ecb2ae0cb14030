using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// Climate data for a project location: design temperatures for HVAC sizing,
    /// heating degree days for operational energy, and solar irradiance for glazing.
    /// </summary>
    public class ClimateData
    {
        public string ClimateZone { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public double Latitude { get; set; }
        public double WinterDesignTemp { get; set; }  // C (ASHRAE 99.6% design condition)
        public int HeatingHours { get; set; }
        /// <summary>
        /// Degree days mean nothing without their base, so this is read together with HddBaseC.
        /// </summary>
        public double AnnualHDD { get; set; }  // Heating degree days, at HddBaseC
        public double SummerDesignTemp { get; set; }  // C
        public int CoolingHours { get; set; }
        public double SolarNorth { get; set; }  // kWh/m2/year, vertical North
        /// <summary>
        /// Same unit as SolarNorth, on the east-facing vertical; the west, south and horizontal
        /// values follow the same pattern.
        /// </summary>
        public double SolarEast { get; set; }
        public double SolarSouth { get; set; }
        public double SolarWest { get; set; }
        public double SolarHorizontal { get; set; }
        public double MeanGroundTemp { get; set; }  // Mean ground temperature (C)
        /// <summary>
        /// The base temperature, in C, that AnnualHDD was counted against. It has no default, so an
        /// unset value reads as 0.
        /// </summary>
        public double HddBaseC { get; set; }
        /// <summary>
        /// This is one provenance string for the whole record; the per-value citations are in
        /// Provenance.
        /// </summary>
        public string Source { get; set; }  // Provenance

        /// <summary>
        /// True when the values are an offline estimate rather than resolved climate data.
        /// The whole-building demand figure rests on them, so the panel marks the demand as an
        /// estimate instead of quoting it as a measured location.
        /// </summary>
        public bool IsOfflineEstimate { get; set; }

        /// <summary>
        /// True when the values are for a location other than the one requested: a transposed
        /// spelling, or a nearby city of another name.
        /// </summary>
        public bool IsSubstituted { get; set; }

        /// <summary>What was typed, shown inside the label when the values are for another place.</summary>
        public string RequestedCity { get; set; }

        /// <summary>
        /// The label shown beside the climate tab: city, country and
        /// ASHRAE zone, for example "Shanghai, CN (4A)".
        /// </summary>
        public string DisplayName { get => $"{City}, {Country} ({ClimateZone})"; }

        /// <summary>Value citations: where each value came from, when, by what method,
        /// and from what location.</summary>
        public List<ClimateValueSource> Provenance { get; set; } = new List<ClimateValueSource>();
    }

    /// <summary>
    /// One citation per climate quantity. Every field is a string, so a value keeps the text and
    /// unit it was quoted in.
    /// </summary>
    public class ClimateValueSource
    {
        public string Quantity { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
        public string Url { get; set; }
        public string RetrievedOn { get; set; }
        public string Method { get; set; }
    }
}
