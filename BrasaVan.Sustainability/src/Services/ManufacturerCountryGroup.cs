using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// One country heading and its name list, the readable form of a
    /// catalog's compact manufacturer key.
    /// </summary>
    public sealed class ManufacturerCountryGroup
    {
        /// <summary>
        /// Names is kept as passed, not copied, so the count and text follow later changes to it; a
        /// null list makes both throw.
        /// </summary>
        public ManufacturerCountryGroup(string country, IReadOnlyList<string> names)
        {
            Country = country;
            Names = names;
        }

        public string Country { get; }

        public IReadOnlyList<string> Names { get; }

        /// <summary>
        /// The heading line, e.g. "Denmark (12)".
        /// </summary>
        public string Heading => $"{Country} ({Names.Count})";

        /// <summary>Just the comma-separated name list, for lining wrapped continuation lines up under the first one.</summary>
        public string NamesText => string.Join(", ", Names);
    }
}
