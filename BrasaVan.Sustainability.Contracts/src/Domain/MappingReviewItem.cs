using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One line of the analysis's mapping review: a material (or a layer, or a whole category)
    /// whose saved record the engine questioned, the record the engine scored for it, and the
    /// elements or layers it concerns. Scope is "element", "layer" or "category"; ChosenBy is
    /// "engine" or "user". Informs only: the figure it names is not changed by the item itself.
    /// </summary>
    public class MappingReviewItem
    {
        public string Category { get; set; }
        public string MaterialName { get; set; }
        public string Scope { get; set; }
        public string ChosenBy { get; set; }
        /// <summary>True where the analysis used the engine's record in place of the saved one.</summary>
        public bool Replaced { get; set; }

        /// <summary>The saved record the review looked at.</summary>
        public string SavedRecordName { get; set; }

        public string EngineRecordName { get; set; }
        public string EngineRecordSource { get; set; }
        public string EngineRecordId { get; set; }
        public double EngineFactor { get; set; }
        public string EngineUnit { get; set; }
        public string EngineEpdStage { get; set; }
        public double EngineDensity { get; set; }
        public double EngineScore { get; set; }
        public string EngineScoreBasis { get; set; }
        public double? EngineGwpFossil { get; set; }
        public double? EngineGwpBiogenic { get; set; }
        public double? EngineGwpLuluc { get; set; }
        /// <summary>Carbon the item concerns, kgCO2e.</summary>
        public double EngineCarbonKg { get; set; }

        public int ElementCount { get; set; }
        public List<Target> Targets { get; set; } = new List<Target>();
        public string Note { get; set; }

        /// <summary>An element the item concerns, and the layer where the item is about one layer.</summary>
        public class Target
        {
            public string ElementId { get; set; }
            public int? LayerIndex { get; set; }
        }
    }
}
