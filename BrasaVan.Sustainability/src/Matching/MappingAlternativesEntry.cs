/*
 * Holds a mapping row's picked alternative, its other candidates (an empty list by default, not
 * null), an optional plausibility warning and two flags.
 */
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Matching
{
    public sealed class MappingAlternativesEntry
    {
        public MappingAlternative Pick { get; set; }
        public List<MappingAlternative> Alternatives { get; set; } = new List<MappingAlternative>();
        public string PlausibilityWarning { get; set; }
        public bool Uncertain { get; set; }
        public bool Offer { get; set; }
    }
}
