using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// A parsed ILCD EPD process dataset: identity, descriptive text, declared unit,
    /// GWP aggregates per life-cycle module and any warnings raised while reading it.
    /// </summary>
    public sealed class IlcdEpdRecord
    {
        // ---------------- identity ----------------
        public string RegistrationNumber { get; set; }
        public string ProcessUuid { get; set; }
        public string Name { get; set; }
        /// <summary>Date the EPD was last published or revised.</summary>
        public DateTime? PublicationDate { get; set; }
        /// <summary>Year the EPD's validity ends. <c>null</c> when not stated.</summary>
        public int? ValidUntilYear { get; set; }
        /// <summary>Year the process data represents. <c>null</c> when not stated.</summary>
        public int? ReferenceYear { get; set; }
        /// <summary>Kind of dataset, for example "Product EPD" or "Industry EPD".</summary>
        public string DatasetKind { get; set; }
        /// <summary>Name of the product flow the dataset refers to.</summary>
        public string ProductFlowName { get; set; }
        /// <summary>Free-text technological description of the product.</summary>
        public string TechnologyDescription { get; set; }
        /// <summary>Where and how the product may be used.</summary>
        public string Applicability { get; set; }
        /// <summary>Classification rendered as a single path
        /// (`Product type > Cement > CEM II`).</summary>
        public string ClassificationPath { get; set; }
        /// <summary>Country or region code such as `NO`, `FI`, `SE`, `DE`, `GLO` for global datasets.</summary>
        public string GeographyCode { get; set; }
        public string GeographyDescription { get; set; }
        public string UseAdvice { get; set; }

        /// <summary>Is the reported GWP-total the sum of its parts? <c>null</c> when not checked.</summary>
        public bool? GwpPartsConsistent { get; set; }

        // ---------------- declaration ----------------
        /// <summary>The dataset's general comment.</summary>
        public string GeneralComment { get; set; }
        /// <summary>Physical properties stated in the dataset, keyed by property name
        /// (case-insensitive), each with its stated unit.</summary>
        public Dictionary<string, MaterialProperty> MaterialProperties { get; } = new Dictionary<string, MaterialProperty>(StringComparer.OrdinalIgnoreCase);

        // ---------------- declared unit ----------------
        /// <summary>The functional unit the LCIA values are declared per ("m3", "kg").</summary>
        public string DeclaredUnit { get; set; } = "Unknown";
        /// <summary>The amount of the declared unit the values refer to.</summary>
        public double DeclaredUnitAmount { get; set; } = double.NaN;
        /// <summary>Mass of the declared unit in kilograms. NaN when unknown.</summary>
        public double MassPerDeclaredUnitKg { get; set; } = double.NaN;
        /// <summary>Density implied by a declared unit of `m3`: mass per declared amount.
        /// NaN unless the declared unit is `m3`, the amount is positive and the mass is known.</summary>
        public double DensityKgPerM3
        {
            get
            {
                // The comparison is exact and case-sensitive, so only the unit string "m3" yields
                // a density. Examples: 2400 kg per 1 m3 gives 2400 kg/m3, and 1200 kg per 0.5 m3
                // also gives 2400. An amount of zero or a NaN amount gives NaN rather than
                // infinity.
                return DeclaredUnit == "m3" && DeclaredUnitAmount > 0 && !double.IsNaN(MassPerDeclaredUnitKg)
                    ? MassPerDeclaredUnitKg / DeclaredUnitAmount
                    : double.NaN;
            }
        }

        /// <summary>What part of the life cycle this EPD covers.
        /// <para>Values such as `A1-A3`, `Cradle-to-grave`; `Unknown` when not determined.</para></summary>
        public string EpdStage { get; set; } = "Unknown";

        /// <summary>Compliance labels declared in this EPD (for example `CE-marked`);
        /// empty when none are declared.</summary>
        public List<string> ComplianceDeclarations { get; } = new List<string>();

        // ---------------- GWP components ----------------
        public double GwpFossilA1A3 { get; set; } = double.NaN;          // GWP-fossil
        public double GwpBiogenicA1A3 { get; set; } = double.NaN;        // GWP-biogenic
        public double GwpLulucA1A3 { get; set; } = double.NaN;           // GWP-luluc
        /// <summary>GWP-total.</summary>
        public double GwpTotalA1A3 { get; set; } = double.NaN;
        public double GwpGhgA1A3 { get; set; } = double.NaN;              // GWP-GHG
        public double GwpA1StyleA1A3 { get; set; } = double.NaN;

        // ---------------- Aggregates ----------------
        public double GwpTotalA4 { get; set; } = double.NaN;
        /// <summary>End of life (C1–C4).</summary>
        public double GwpTotalC1C4 { get; set; } = double.NaN;
        /// <summary>
        /// NaN rather than zero marks a module the dataset did not report, so a reported zero stays
        /// distinct from an absent value. Any sum that includes an unreported module is NaN too.
        /// </summary>
        public double GwpTotalD { get; set; } = double.NaN;

        // ---------------- Diagnostics ----------------
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>One named physical property with its stated unit as written (`kg/m3`).</summary>
    public sealed class MaterialProperty
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Value is formatted with the current culture, so 2400.5 may print as "2400,5 kg/m3".
        /// </summary>
        public override string ToString() => string.Format("{0} {1}", Value, Unit);
    }
}
