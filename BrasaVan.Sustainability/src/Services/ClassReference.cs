/*
 * Turns a material class, with an optional material name and category, into the library record
 * whose carbon figure stands for it, and formats that record as a citation. Resolve is the entry
 * point. A non-material reason is checked first, then the class is looked up directly through For,
 * then a class is inferred from the name and category, and only then is the material marked
 * unknown. Every table hit passes through ForName, so a wood class whose name reads as cross
 * laminated timber gets the CLT record instead of sawn timber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>One class's attribution, with the record a checker can open.</summary>
    public sealed class ClassReference
    {
        public string MaterialClass { get; set; }
        public string RecordName { get; set; }
        public string RecordId { get; set; }
        public string Database { get; set; }
        public double Carbon { get; set; }
        public string CarbonUnit { get; set; }
        public double Density { get; set; }
        public string Why { get; set; }
        /// <summary>
        /// Defaults to the shared read date of the table rows; the CLT record sets its own.
        /// </summary>
        public string ReadOn { get; set; } = ClassReferenceValues.ReadOn;
        public bool IsUnknown { get; set; }

        /// <summary>
        /// Unknown is checked first; otherwise a null RecordName, as every NotCounted row has,
        /// reads as not counted.
        /// </summary>
        public string SourceLabel => IsUnknown ? "Unknown material" : (RecordName == null ? "Not counted" : ClassReferenceValues.SourceLabel);

        /// <summary>
        /// With no record only the reason is shown. The format "0.####" trims the figure, so 0.110
        /// prints as 0.11 and 0.00480 as 0.0048.
        /// </summary>
        public string Citation => RecordName == null
            ? Why
            : string.Format(CultureInfo.InvariantCulture,
                "{0}, \"{1}\" (record {2}): {3:0.####} {4}, A1-A3, read {5}. {6}",
                Database, RecordName, RecordId, Carbon, CarbonUnit, ReadOn, Why);
    }

    /// <summary>The library records behind each class's carbon figure.</summary>
    public static class ClassReferenceValues
    {
        public const string ReadOn = "2026-11-14";
        public const string SourceLabel = "Class estimate";
        private const string Co2Data = "CO2data.fi (Finnish Environment Institute)";
        private const string PerKg = "kgCO2e/kg";

        /// <summary>
        /// Every row built here is per kilogram from the same database. A density of 0 is stored
        /// where the record states none.
        /// </summary>
        private static ClassReference Co2(string cls, string record, string id, double carbon, double density, string why)
            => new ClassReference { MaterialClass = cls, RecordName = record, RecordId = id, Database = Co2Data, Carbon = carbon, CarbonUnit = PerKg, Density = density, Why = why };

        /// <summary>
        /// Leaves RecordName null and Carbon and Density at 0, so the row cites only its reason and
        /// counts nothing.
        /// </summary>
        private static ClassReference NotCounted(string cls, string why)
            => new ClassReference { MaterialClass = cls, CarbonUnit = "kgCO2e/m3", Why = why };

        /// <summary>
        /// Holds only the table rows; the CLT record is reachable only through ForName.
        /// </summary>
        public static IReadOnlyCollection<ClassReference> All => Table.Values;

        public static string CarbonReferenceText(string materialClass, string materialName = null, string category = null)
        {
            var reference = Resolve(materialClass, materialName, category);
            // The "Reference: " prefix is added only when there is a record to cite.
            return reference.RecordName != null ? "Reference: " + reference.Citation : reference.Citation;
        }

        public static ClassReference For(string materialClass)
        {
            // Blank or unlisted classes give null, and callers fall back to inference.
            if (string.IsNullOrWhiteSpace(materialClass)) return null;
            var key = materialClass.Trim();
            // Maps the British spelling to the table key; the case-insensitive table already
            // handles any casing of "Aluminum".
            if (key.Equals("Aluminium", StringComparison.OrdinalIgnoreCase)) key = "Aluminum";
            return Table.TryGetValue(key, out var reference) ? reference : null;
        }

        public static ClassReference Resolve(string materialClass, string materialName = null, string category = null)
        {
            // A non-material reason wins before any lookup, even for a class the table lists.
            var nonMaterial = NonMaterial.Reason(materialClass, materialName);
            if (nonMaterial != null) return NotCounted(Label(materialClass), nonMaterial);
            // The class as first given is kept, so the unknown label shows it even after "Liquid"
            // is cleared below.
            var unclassed = materialClass;
            // Clearing "Liquid" means the Liquid row is never hit here; For(null) returns null and
            // inference from the name and category decides.
            if (string.Equals((materialClass ?? "").Trim(), "Liquid", StringComparison.OrdinalIgnoreCase)) materialClass = null;
            var direct = For(materialClass);
            if (direct != null) return ForName(direct, materialName);
            var inferred = MaterialClassInference.Effective(materialClass, materialName, category);
            var fromName = For(inferred);
            if (fromName != null) return ForName(fromName, materialName);
            // Reached when neither the given class nor the inferred one is in the table.
            return new ClassReference { MaterialClass = Label(unclassed), CarbonUnit = "kgCO2e/m3", IsUnknown = true,
                Why = "The material could not be identified, so nothing is counted for it until it is mapped." };
        }

        /// <summary>
        /// A blank class is labelled "Unknown"; any other class is only trimmed.
        /// </summary>
        private static string Label(string materialClass) => string.IsNullOrWhiteSpace(materialClass) ? "Unknown" : materialClass.Trim();

        /// <summary>
        /// Keys are case-insensitive class names. Two rows with the same class in any casing would
        /// make ToDictionary throw when the type is first used.
        /// </summary>
        private static readonly Dictionary<string, ClassReference> Table = new[]
        {
            Co2("Concrete", "Ready-mix concrete, C30/37", "7000001106", 0.110d, 2400,
                "C30/37 is the strength class assumed for concrete that states none."),
            Co2("Steel", "Structural steel for load bearing structure", "7000000297", 2.50d, 7850,
                "The database's general structural steel, used when the steel product is not known."),
            Co2("Metal", "Structural steel for load bearing structure", "7000000297", 2.50d, 7850,
                "Metal in a building model is steel unless it says otherwise."),
            Co2("Aluminum", "Aluminium profile, -tube or -rod, extruded, scrap 0%", "7000000280", 6.00d, 2700,
                "Extruded profile from primary aluminium: the higher of the database's profile records."),
            Co2("Wood", "Sawn timber", "7000000390", 0.067d, 487,
                "The plain timber product. Carbon stored in the wood is reported separately, not in this figure."),
            Co2("Glass", "Float glass", "7000000424", 1.20d, 2500,
                "Plain flat glass, the base of every glazing product."),
            Co2("Masonry", "Brick, red", "7000000213", 0.180d, 1300,
                "The common fired clay brick."),
            Co2("Insulation", "Stone wool, low-density for general building insulation, average density 30 kg/m3", "7000000244", 0.500d, 30,
                "The database's general building insulation."),
            Co2("Gypsum", "Gypsum plasterboard, interiors", "7000000258", 0.260d, 670,
                "The standard interior board."),
            Co2("Stone", "Floor and facade stone, natural stone", "7000000572", 0.970d, 2700,
                "Cut stone for floors and facades, the building use of stone."),
            Co2("Ceramic", "Ceramic tile for walls", "7000000539", 0.640d, 0,
                "The higher of the database's two tile records. It states no density, so the class's typical density is used."),
            Co2("Plastic", "Water vapor barrier, PE", "7000000252", 2.20d, 925,
                "Polyethylene sheet, the most common plastic layer in a building model."),
            NotCounted("Paint", "Paint and coatings are counted by area only: no per-m2 record was matched, so nothing is counted."),
            NotCounted("PaintOrCoating", "Paint and coatings are counted by area only: no per-m2 record was matched, so nothing is counted."),
            Co2("Textile", "Textile flooring, polyamide", "7000000543", 5.40d, 0,
                "The database's textile floor covering. It states no density, so the class's typical density is used."),
            Co2("Carpet", "Textile flooring, polyamide", "7000000543", 5.40d, 0,
                "The database's textile floor covering. It states no density, so the class's typical density is used."),
            Co2("Earth", "Crushed rock", "7000000345", 0.00480d, 1500,
                "Fill and sub-base material."),
            Co2("Soil", "Crushed rock", "7000000345", 0.00480d, 1500,
                "Fill and sub-base material."),
            Co2("Asphalt", "Dense asphalt concrete (DAC)", "7000001130", 0.0680d, 2500,
                "The general paving mix."),
            NotCounted("Liquid", NonMaterial.Reason("Liquid", null)),
            NotCounted("Gas", NonMaterial.Reason("Gas", null)),
        }.ToDictionary(r => r.MaterialClass, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike the table rows, this figure is per cubic metre and comes from a product EPD, with
        /// its own read date.
        /// </summary>
        public static readonly ClassReference CrossLaminatedTimber = new ClassReference
        {
            MaterialClass = "Wood", RecordName = "KLH CLT cross laminated timber (Katsch plant)",
            RecordId = "EPD-IES-0026631:001", Database = "EPD International (KLH Massivholz GmbH)",
            Carbon = 86.060d, CarbonUnit = "kgCO2e/m3", Density = 470,
            ReadOn = "2026-10-07",
            Why = "Cross laminated timber is a glued engineered panel, not plain sawn timber. "
                + "Taken from the higher of the two KLH CLT EPDs in the library; a matched product record replaces it.",
        };

        private static ClassReference ForName(ClassReference reference, string materialName)
        {
            // Only a wood-class record with a non-empty matching name is swapped. A "Metal" or
            // "Steel" record, or a wood record with no name, is returned as it is.
            return reference != null && string.Equals(reference.MaterialClass, "Wood", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(materialName) && CltName.IsMatch(materialName) ? CrossLaminatedTimber : reference;
        }

        /// <summary>
        /// Matches "cross laminated" with spaces or hyphens, "brettsperrholz", or CLT and CLTs as a
        /// whole word. The lookarounds exclude letters, including accented Latin ones, on either
        /// side, so "CLT panel" matches but "CLTX" does not. Case is ignored.
        /// </summary>
        private static readonly Regex CltName = new Regex(
            @"cross[\s-]*laminated|(?<![A-Za-zÀ-ÿ])CLTs?(?![A-Za-zÀ-ÿ])|brettsperrholz", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
