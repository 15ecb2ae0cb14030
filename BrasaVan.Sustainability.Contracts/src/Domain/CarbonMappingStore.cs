using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// The project's file of remembered choices, one carbon factor per material, kept
    /// beside the model. A schema envelope plus the entries, so the format can change later.
    /// </summary>
    public class CarbonMappingStore
    {
        /// <summary>
        /// A store created in code starts at "1.0"; a store read back from a file carries whatever
        /// value that file holds.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0";
        /// <summary>
        /// No default is set, so a store that has never been saved reports DateTime.MinValue.
        /// </summary>
        public System.DateTime LastSaved { get; set; }

        /// <summary>
        /// The project a saved mapping was made for, so a different project's file is not
        /// mistaken for this one's.
        /// </summary>
        public string ProjectHint { get; set; }

        /// <summary>Mappings keyed by mapping key.</summary>
        public Dictionary<string, CarbonMaterialMapping> Mappings { get; set; }
            = new Dictionary<string, CarbonMaterialMapping>();

        /// <summary>
        /// Scenarios are kept apart, not merged: the same material can carry different choices
        /// in a retrofit, which demolishes the existing fabric, than in new construction. Each
        /// scope holds its own mappings, keyed by mapping key.
        /// </summary>
        public Dictionary<string, Dictionary<string, CarbonMaterialMapping>> Scopes { get; set; }
            = new Dictionary<string, Dictionary<string, CarbonMaterialMapping>>();

        /// <summary>The scenario last saved, so a saved study reopens as it was left.</summary>
        public string ActiveScope { get; set; }
    }
}
