using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// A named assembly of EPD records with editable thicknesses. A template names records by SourceName and RecordIdentifier.
    /// </summary>
    public class AssemblyTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BuildingPart { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Basis is passed to AssemblyTotals.Compute and decides the unit of the per-unit totals.
        /// </summary>
        public string Basis { get; set; } = "m2";
        public string QuantityInput { get; set; }
        public string NotIncluded { get; set; }
        public List<AssemblyTemplateInput> Inputs { get; set; } = new List<AssemblyTemplateInput>();
        public List<AssemblyTemplateLayer> Layers { get; set; } = new List<AssemblyTemplateLayer>();
    }

    /// <summary>
    /// A user-editable value of a template, with its default and allowed range.
    /// </summary>
    public class AssemblyTemplateInput
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Unit { get; set; }
        public double Default { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// A layer of a template: the record it names, its thickness (a fixed value or an input key), and whether it is structural mass, which takes the regional multiplier.
    /// </summary>
    public class AssemblyTemplateLayer
    {
        public string MaterialName { get; set; }
        public string MaterialClass { get; set; }
        public string SourceName { get; set; }
        public string RecordIdentifier { get; set; }
        public double ThicknessMm { get; set; }
        /// <summary>
        /// When this is set it replaces ThicknessMm. It must name one of the template's inputs.
        /// </summary>
        public string ThicknessInput { get; set; }
        public bool StructuralMass { get; set; }
    }

    /// <summary>
    /// The multiplier applied to the carbon of structural-mass layers whose declaration comes from a region outside the Nordic countries. Layers that are not structural mass, Nordic declarations and declarations without a region take none.
    /// </summary>
    public static class RegionMultiplier
    {
        public static bool IsNordic(string regionCode)
        {
            // The code is trimmed and upper-cased first, so " is " counts as Nordic.
            return !string.IsNullOrWhiteSpace(regionCode)
                && Nordic.Contains(regionCode.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// A setting of zero or less, or NaN, counts as 1.0. For a structural layer, region "DE"
        /// with setting 1.2 gives 1.2, while "IS" or an empty region gives 1.0.
        /// </summary>
        public static double For(bool structuralMass, string regionCode, double setting)
        {
            return structuralMass && !string.IsNullOrWhiteSpace(regionCode) && !IsNordic(regionCode)
                ? (setting > 0 ? setting : 1.0)
                : 1.0;
        }

        private static readonly string[] Nordic = { "IS", "NO", "SE", "FI", "DK" };
    }

    /// <summary>The resolved inputs a template needs for one EPD record, carried across the Contracts boundary so the resolver does not depend on any provider type.</summary>
    public sealed class ResolvedEpdRecord
    {
        public string RecordName { get; set; }
        public string DatabaseSource { get; set; }
        public string RegionCode { get; set; }
        public double EmbodiedCarbon { get; set; }
        public string CarbonUnit { get; set; }
        public string EpdStage { get; set; }
        public double Density { get; set; }
        public double CostEurM3 { get; set; }
    }

    /// <summary>The result of resolving and weighting a template: the provisional assembly, its per-unit totals and the carbon of the whole quantity in scope.</summary>
    public sealed class ResolvedAssembly
    {
        public MaterialAssembly Assembly { get; set; }
        public AssemblyTotals Totals { get; set; }
        public double Quantity { get; set; }
        public double TotalCarbonKgCo2e { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Resolves a template against concrete input values into a provisional <see cref="MaterialAssembly"/> with its totals and regional weighting applied.
    /// </summary>
    public static class AssemblyTemplateResolver
    {
        /// <summary>Resolves <paramref name="template"/> using <paramref name="inputValues"/>; returns an error string and leaves <paramref name="result"/> null when the inputs are out of range or a record cannot be found.</summary>
        public static string Resolve(AssemblyTemplate template, IDictionary<string, double> inputValues, double multiplierSetting, Func<string, string, ResolvedEpdRecord> lookup, out ResolvedAssembly result)
        {
            // result stays null on every error path, and a null return signals success.
            result = null;
            if (template == null) return "Unknown assembly.";

            // Validate and collect the input values, falling back to defaults for any the caller did not supply.
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Input keys compare without regard to case. With duplicate keys, the later input
            // overwrites the earlier one.
            foreach (var input in template.Inputs)
            {
                var value = input.Default;
                if (inputValues != null && inputValues.TryGetValue(input.Key, out var supplied)) value = supplied;
                // NaN and infinity are rejected explicitly because comparisons with NaN are false
                // and would pass the range check. Min and Max are inclusive. The default is
                // checked too, so a default outside its range fails even when the caller supplies
                // nothing.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < input.Min || value > input.Max) return input.Label + " must be between " + input.Min + " and " + input.Max + " " + input.Unit + ".";
                values[input.Key] = value;
            }

            // Build the layers and resolve their EPD records.
            var layers = new List<AssemblyLayer>();
            var notes = new List<string>();
            foreach (var templateLayer in template.Layers)
            {
                // Each layer needs a record. A null lookup result stops the whole resolution, and
                // no partial assembly is returned.
                var record = lookup(templateLayer.SourceName, templateLayer.RecordIdentifier);
                if (record == null) return "The EPD record " + templateLayer.RecordIdentifier + " of " + templateLayer.SourceName + " is not available.";

                var thickness = templateLayer.ThicknessMm;
                if (!String.IsNullOrWhiteSpace(templateLayer.ThicknessInput))
                {
                    // An unknown input key is an error rather than a fallback to ThicknessMm.
                    if (!values.TryGetValue(templateLayer.ThicknessInput, out thickness)) return "Template input " + templateLayer.ThicknessInput + " is not defined.";
                }

                // The multiplier scales only the carbon; density and cost stay as the record
                // states. For example, 300 × 1.2 gives 360.
                var multiplier = RegionMultiplier.For(templateLayer.StructuralMass, record.RegionCode, multiplierSetting);
                // A note is added only when the weighting actually changed the value.
                if (multiplier != 1.0) notes.Add(templateLayer.MaterialName + ": mass multiplier " + multiplier + " applied, EPD region " + record.RegionCode + " is not Nordic.");

                layers.Add(new AssemblyLayer
                {
                    MaterialName = templateLayer.MaterialName,
                    MaterialClass = String.IsNullOrWhiteSpace(templateLayer.MaterialClass) ? "Unclassified" : templateLayer.MaterialClass,
                    RecordName = record.RecordName,
                    DatabaseSource = record.DatabaseSource,
                    EmbodiedCarbon = record.EmbodiedCarbon * multiplier,
                    CarbonUnit = record.CarbonUnit,
                    EpdStage = String.IsNullOrWhiteSpace(record.EpdStage) ? "Unknown" : record.EpdStage,
                    Density = record.Density,
                    CostEurM3 = record.CostEurM3,
                    ThicknessMm = thickness,
                    TemplateLayer = true
                });
            }

            var assembly = new MaterialAssembly { Name = template.Name, Layers = layers, UpdatedAt = DateTime.UtcNow };
            // Validation runs after every layer is built. Its message is returned as it is, and
            // result stays null.
            var error = MaterialAssembly.Validate(assembly);
            if (error != null) return error;

            // The quantity in scope, from the template's quantity input where it names one, otherwise one unit.
            var quantity = 1.0;
            // A QuantityInput that names no input quietly leaves the quantity at 1.
            if (!String.IsNullOrWhiteSpace(template.QuantityInput) && values.TryGetValue(template.QuantityInput, out var net)) quantity = net;

            // The totals are per unit of Basis, and the whole quantity multiplies them: 45
            // kgCO2e/m2 × 120 m2 gives 5400 kgCO2e.
            var totals = AssemblyTotals.Compute(layers, template.Basis);
            result = new ResolvedAssembly
            {
                Assembly = assembly,
                Totals = totals,
                Quantity = quantity,
                TotalCarbonKgCo2e = totals.CarbonKgCo2ePerUnit * quantity,
                Notes = notes
            };
            return null;
        }
    }
}
