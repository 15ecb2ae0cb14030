/*
 * Tests the assembly arithmetic of the sustainability contracts: per-unit carbon and cost totals
 * over layers, assembly validation, and template resolution. In template resolution, input values
 * set layer thicknesses, a lookup supplies EPD records, a multiplier weights the structural layers
 * and the quantity input scales the totals.
 */
using BrasaVan.Sustainability.Contracts.Domain;
using Xunit;

namespace BrasaVan.Sustainability.Contracts.Tests
{
    public class AssemblyTests
    {
        /// <summary>
        /// Builds a layer from only the fields a test cares about; density and cost default to zero
        /// and the class to null.
        /// </summary>
        private static AssemblyLayer Layer(string name, double mm, double carbon, string unit, double density = 0, double cost = 0, string cls = null)
            => new AssemblyLayer { MaterialName = name, ThicknessMm = mm, EmbodiedCarbon = carbon, CarbonUnit = unit, Density = density, CostEurM3 = cost, MaterialClass = cls };

        [Fact]
        public void AssemblyTotals_Compute_SumsEachUnitOnItsOwnBasis()
        {
            var layers = new[]
            {
                Layer("Concrete", 200, 300, "kgCO2e/m3", cost: 100),   // 300 x 0.2 = 60, cost 20
                Layer("Steel plate", 10, 1.5, "kgCO2e/kg", cls: "Steel"), // class density 7850: 1.5 x 7850 x 0.01 = 117.75
                Layer("Membrane", 1, 5, "kg CO₂e / m²"),              // per m2 as it is
                Layer("Edge trim", 0, 2, "kgCO2e/m"),                  // per metre: not counted on an area basis
                Layer("Not looked up yet", 50, 0, null),               // thickness only
            };

            var t = AssemblyTotals.Compute(layers);

            // 60 + 117.75 + 5 = 182.75. The per-metre trim is the one layer not counted; the
            // null-unit layer adds no carbon and is not counted as left out either.
            Assert.Equal(182.75, t.CarbonKgCo2ePerM2, 6);
            Assert.Equal(t.CarbonKgCo2ePerM2, t.CarbonKgCo2ePerUnit);
            // Only the concrete has a cost: 100 EUR/m3 × 0.2 m = 20.
            Assert.Equal(20, t.CostEurPerM2, 6);
            // Thickness adds every layer whatever its unit: 200 + 10 + 1 + 0 + 50 = 261 mm.
            Assert.Equal(261, t.ThicknessMm, 6);
            Assert.Equal(1, t.LayersNotCounted);

            // Per metre of run only per-metre factors count; the area-based layers are the ones left out.
            var perMetre = AssemblyTotals.Compute(layers, AssemblyBasis.PerM);
            Assert.Equal(2, perMetre.CarbonKgCo2ePerUnit, 6);
            // Per metre, the concrete, steel and membrane are the three left out; the null-unit
            // layer again falls in neither count.
            Assert.Equal(3, perMetre.LayersNotCounted);
        }

        [Fact]
        public void MaterialAssembly_Validate()
        {
            // A zero-thickness layer is still valid. A blank name, no layers, or a layer without a
            // material is not, and the message numbers layers from 1.
            Assert.Null(MaterialAssembly.Validate(new MaterialAssembly { Name = "Wall A", Layers = { Layer("Gypsum", 0, 0, null) } }));
            Assert.NotNull(MaterialAssembly.Validate(new MaterialAssembly { Name = " ", Layers = { Layer("Gypsum", 12, 0, null) } }));
            Assert.NotNull(MaterialAssembly.Validate(new MaterialAssembly { Name = "Wall A" }));
            Assert.Equal("Layer 2 has no material.",
                MaterialAssembly.Validate(new MaterialAssembly { Name = "Wall A", Layers = { Layer("Gypsum", 12, 0, null), new AssemblyLayer { ThicknessMm = 10 } } }));
        }

        /// <summary>
        /// The core layer asks for input "CORE" while the input key is "core". The 72 kg checked
        /// below needs 0.2 m from the 200 mm default, so that lookup ignores case.
        /// </summary>
        private static AssemblyTemplate Template() => new AssemblyTemplate
        {
            Name = "Precast wall",
            QuantityInput = "area",
            Inputs =
            {
                new AssemblyTemplateInput { Key = "area", Label = "Area", Unit = "m2", Default = 10, Min = 1, Max = 1000 },
                new AssemblyTemplateInput { Key = "core", Label = "Core", Unit = "mm", Default = 200, Min = 100, Max = 300 },
            },
            Layers =
            {
                new AssemblyTemplateLayer { MaterialName = "Core", SourceName = "S", RecordIdentifier = "C1", ThicknessInput = "CORE", StructuralMass = true },
                new AssemblyTemplateLayer { MaterialName = "Insulation", SourceName = "S", RecordIdentifier = "I1", ThicknessMm = 100, StructuralMass = false },
            },
        };

        private static ResolvedEpdRecord Lookup(string source, string id) => id switch
        {
            "C1" => new ResolvedEpdRecord { RecordName = "Concrete C30", DatabaseSource = source, RegionCode = "DE", EmbodiedCarbon = 300, CarbonUnit = "kgCO2e/m3", Density = 2400, CostEurM3 = 150 },
            "I1" => new ResolvedEpdRecord { RecordName = "Mineral wool", DatabaseSource = source, RegionCode = "DE", EmbodiedCarbon = 2, CarbonUnit = "kgCO2e/m2" },
            _ => null,
        };

        [Fact]
        public void AssemblyTemplateResolver_WeightsStructuralMassAndScalesByQuantity()
        {
            // Only area is given, so the core takes its default of 200 mm; the area of 120 scales
            // the per-unit totals.
            var error = AssemblyTemplateResolver.Resolve(Template(), new Dictionary<string, double> { ["area"] = 120 }, 1.2, Lookup, out var result);

            Assert.Null(error);
            // Core 300 x 1.2 (non-Nordic structural mass) = 360 per m3 x 0.2 m = 72; insulation 2 per m2, no multiplier.
            Assert.Equal(360, result.Assembly.Layers[0].EmbodiedCarbon, 6);
            Assert.Equal(2, result.Assembly.Layers[1].EmbodiedCarbon, 6);
            Assert.Equal(74, result.Totals.CarbonKgCo2ePerUnit, 6);
            // 74 × 120 = 8880 kg for the whole quantity.
            Assert.Equal(74 * 120, result.TotalCarbonKgCo2e, 6);
            Assert.Single(result.Notes);
            // The padded lower-case region code still gives 1.0, not the 1.2 passed in.
            Assert.Equal(1.0, RegionMultiplier.For(true, " is ", 1.2));
        }

        [Fact]
        public void AssemblyTemplateResolver_ErrorsLeaveNoResult()
        {
            // NaN fails the 100 to 300 mm range check, and no result is handed out.
            Assert.Equal("Core must be between 100 and 300 mm.",
                AssemblyTemplateResolver.Resolve(Template(), new Dictionary<string, double> { ["core"] = double.NaN }, 1, Lookup, out var r1));
            Assert.Null(r1);

            var missing = Template();
            missing.Layers[1].RecordIdentifier = "gone";
            // A null input dictionary is accepted; the failure here comes from the lookup
            // returning null for record "gone".
            Assert.Equal("The EPD record gone of S is not available.",
                AssemblyTemplateResolver.Resolve(missing, null, 1, Lookup, out var r2));
            Assert.Null(r2);
        }
    }
}
