using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// Stage decomposition of an embodied-carbon target, per square metre of gross floor
    /// area and in total.
    /// </summary>
    public class HmsProxyStagesResult
    {
        public bool Applied { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }
        public double GrossFloorAreaM2 { get; set; }
        public double TotalKgCo2e { get; set; }
        /// <summary>
        /// Per square metre of GrossFloorAreaM2; nothing here keeps it in step with TotalKgCo2e.
        /// </summary>
        public double TotalKgCo2ePerM2 { get; set; }

        /// <summary>The target carbon priced, in euros.</summary>
        public double CarbonCostEur { get; set; }
        public List<HmsProxyStageItem> Stages { get; set; } = new List<HmsProxyStageItem>();
    }

    public class HmsProxyStageItem
    {
        public string Code { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Example: 12 kgCO2e/m2 over 1,500 m2 of gross floor area is 18,000 kgCO2e in KgCo2e.
        /// </summary>
        public double KgCo2ePerM2 { get; set; }

        public double KgCo2e { get; set; }
    }
}
