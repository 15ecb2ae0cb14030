using System.Collections.Generic;
using System.Globalization;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// The quantities of one element that <see cref="QuantityPlausibility"/> checks. A null
    /// optional value was not reported and is not checked.
    /// </summary>
    public sealed class QuantityFacts
    {
        public string ElementId { get; set; }
        public string Category { get; set; }
        public double VolumeM3 { get; set; }
        public double? BoundingBoxVolumeM3 { get; set; }
        public string VolumeSource { get; set; }
        public double? AreaM2 { get; set; }
        public double? LengthM { get; set; }
        public List<double> LayerVolumesM3 { get; set; }
        public double? DensityKgM3 { get; set; }
    }

    /// <summary>One quantity that cannot be right: the element, the rule it breaks, the value and why.</summary>
    public sealed class QuantityWarning
    {
        public string ElementId { get; set; }
        public string Category { get; set; }
        public string Rule { get; set; }
        public double Value { get; set; }
        public string Unit { get; set; }
        public string Reason { get; set; }

        /// <summary>Short title of the row in the review: the element and the value that broke the rule.</summary>
        public string Heading() => string.Format(CultureInfo.InvariantCulture, "{0} {1}: {2:0.###} {3}",
            string.IsNullOrWhiteSpace(Category) ? "Element" : Category, ElementId, Value, Unit);

        /// <summary>
        /// The key a user's "this is right" is remembered under: element, rule and value, so the
        /// same warning stays confirmed and a changed value is asked about again.
        /// </summary>
        public string ConfirmationKey() => string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:R}", ElementId, Rule, Value);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "element {0} ({1}) {2}: {3} ({4:0.###} {5})",
            ElementId, Category, Rule, Reason, Value, Unit);
    }
}
