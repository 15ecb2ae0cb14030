using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// One material from the Oekobaudat embodied-carbon database, in ready-to-use form.
    ///
    /// A record describes a reference product, so it can be in any of three units:
    /// per kg, per m2 at a given thickness, or per cubic metre. <see cref="ConversionNote"/>
    /// records each conversion so the number cannot be used without its context, and
    /// <see cref="Confidence"/> states how far the converted value can be trusted.
    ///
    /// The extra fields below come straight from Oekobaudat and exist because a bare
    /// GWP number is not an ecological quality: two EPDs with the same GWP can differ
    /// widely in fossil versus biogenic versus land-use share.
    /// </summary>
    public class OekobaudatMaterial
    {
        /// <summary>Unit of <see cref="EmbodiedCarbon"/>; kg CO2e per m3 unless set otherwise.</summary>
        public string CarbonUnit { get; set; } = "kgCO2e/m3";

        /// <summary>cradle-to-gate / cradle-to-grave / as declared; "Unknown" when the source exports neither flag.</summary>
        public string EpdStage { get; set; } = "Unknown";

        /// <summary>GWP breakdown. NaN when the source reports no GWP breakdown, so a record
        /// that never carried one is not compared with a 0 against the declared total.</summary>
        public double GwpFossil { get; set; } = double.NaN;
        /// <summary>
        /// Same NaN rule as GwpFossil. Test these with double.IsNaN, because NaN never compares
        /// equal, not even to itself.
        /// </summary>
        public double GwpBiogenic { get; set; } = double.NaN;
        public double GwpLuluc { get; set; } = double.NaN;

        public string Description { get; set; }
        public string Applicability { get; set; }
        public string Composition { get; set; }
        public string DatasetKind { get; set; }
        public string UUID { get; set; }
        public string GermanName { get; set; }
        public string EnglishName { get; set; }
        public string ClassificationId { get; set; }
        public string Classification { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Expressed in CarbonUnit. Two values can only be summed or compared when their CarbonUnit
        /// strings agree.
        /// </summary>
        public double EmbodiedCarbon { get; set; }
        public double Density { get; set; }

        /// <summary>
        /// The record's declared functional unit ("1 m2", "1 kg", "1 m3" or "1 Stk"),
        /// or null where the cache carries none.
        /// </summary>
        public string FunctionalUnit { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Belongs with EmbodiedCarbon. A converted figure read without this note loses the unit it
        /// was converted from.
        /// </summary>
        public string ConversionNote { get; set; }
    }

    /// <summary>
    /// A cached set of Oekobaudat materials, with the date the cache was taken and
    /// the number of materials it holds.
    /// </summary>
    public class OekobaudatCacheData
    {
        public DateTime CacheDate { get; set; }
        /// <summary>
        /// A stored figure, not computed from Materials. It holds whatever the cache file declared.
        /// </summary>
        public int MaterialCount { get; set; }
        /// <summary>
        /// May be null when the cache file has no materials array.
        /// </summary>
        public List<OekobaudatMaterial> Materials { get; set; }
    }
}
