using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One layer of an authored assembly: the material, the record it names (factor in
    /// <see cref="CarbonUnit"/>, density, cost per m3) and its thickness in mm. An EmbodiedCarbon
    /// of 0 means no record yet.
    /// </summary>
    public class AssemblyLayer
    {
        public string MaterialName { get; set; }
        public string MaterialClass { get; set; }
        public string RecordName { get; set; }
        public string DatabaseSource { get; set; }
        public double EmbodiedCarbon { get; set; }
        public string CarbonUnit { get; set; }
        public string EpdStage { get; set; }
        public double Density { get; set; }
        public double CostEurM3 { get; set; }
        public string CostSource { get; set; }
        public double ThicknessMm { get; set; }
        /// <summary>True for a layer resolved from a shipped template.</summary>
        public bool TemplateLayer { get; set; }
    }

    /// <summary>A named layer stack, as kept in the user's assembly library.</summary>
    public class MaterialAssembly
    {
        public string Name { get; set; }
        public List<AssemblyLayer> Layers { get; set; } = new List<AssemblyLayer>();
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Null when the assembly can be kept; otherwise the message to show. It needs a name and
        /// at least one layer, and each layer a material and a thickness that is not negative. A
        /// thickness of 0 and a layer without a record are allowed.
        /// </summary>
        public static string Validate(MaterialAssembly assembly)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(assembly.Name)) return "Give the assembly a name.";
            if (assembly.Layers == null || assembly.Layers.Count == 0) return "An assembly needs at least one layer.";
            for (int i = 0; i < assembly.Layers.Count; i++)
            {
                var l = assembly.Layers[i];
                if (l == null || string.IsNullOrWhiteSpace(l.MaterialName)) return "Layer " + (i + 1) + " has no material.";
                if (double.IsNaN(l.ThicknessMm) || double.IsInfinity(l.ThicknessMm) || l.ThicknessMm < 0)
                    return "Layer " + (i + 1) + " has an invalid thickness.";
            }
            return null;
        }
    }

    /// <summary>The per-unit figures of a layer stack.</summary>
    public sealed class AssemblyTotals
    {
        /// <summary>Carbon per unit of the basis: per m2, or per metre of run for basis "m".</summary>
        public double CarbonKgCo2ePerUnit { get; set; }
        /// <summary>Carbon per m2 of the layers whose factor is per m3, per kg or per m2.</summary>
        public double CarbonKgCo2ePerM2 { get; set; }
        public double CostEurPerM2 { get; set; }
        public double ThicknessMm { get; set; }
        /// <summary>Layers with a factor that cannot be counted on the basis (a per-metre factor on
        /// an area basis, an area factor on a per-metre basis, a per-kg factor with no density).</summary>
        public int LayersNotCounted { get; set; }

        /// <summary>
        /// Sums the layers: a per-m3 factor counts times the thickness, a per-kg factor times its
        /// density (or its class's typical density) and the thickness, a per-m2 factor as it is.
        /// On basis "m" only per-metre factors count. A layer without a factor adds only its
        /// thickness and cost.
        /// </summary>
        public static AssemblyTotals Compute(IEnumerable<AssemblyLayer> layers, string basis = AssemblyBasis.PerM2)
        {
            var totals = new AssemblyTotals();
            bool perMetre = string.Equals((basis ?? "").Trim(), AssemblyBasis.PerM, StringComparison.OrdinalIgnoreCase);
            foreach (var l in layers ?? Enumerable.Empty<AssemblyLayer>())
            {
                if (l == null) continue;
                double t = l.ThicknessMm > 0 ? l.ThicknessMm / 1000.0 : 0;
                totals.ThicknessMm += t * 1000.0;
                if (l.CostEurM3 > 0) totals.CostEurPerM2 += l.CostEurM3 * t;
                if (!(l.EmbodiedCarbon > 0)) continue;

                double perM2;
                if (CarbonUnits.IsPerM(l.CarbonUnit))
                {
                    if (perMetre) totals.CarbonKgCo2ePerUnit += l.EmbodiedCarbon;
                    else totals.LayersNotCounted++;
                    continue;
                }
                if (CarbonUnits.IsPerM2(l.CarbonUnit)) perM2 = l.EmbodiedCarbon;
                else if (CarbonUnits.TryToPerM3(l.EmbodiedCarbon, l.CarbonUnit, l.Density, l.MaterialClass, out var perM3)) perM2 = perM3 * t;
                else { totals.LayersNotCounted++; continue; }

                totals.CarbonKgCo2ePerM2 += perM2;
                if (perMetre) totals.LayersNotCounted++;
            }
            if (!perMetre) totals.CarbonKgCo2ePerUnit = totals.CarbonKgCo2ePerM2;
            return totals;
        }
    }
}
