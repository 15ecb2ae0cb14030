/*
 * Covers the reinforcement allowance and the quantity plausibility checks. The allowance gives
 * steel per cubic metre by category, applies its overrides and works out the rebar carbon factor.
 * The plausibility checks flag suspect element quantities in a report without changing the
 * quantities.
 */
using BrasaVan.Sustainability.Contracts.Domain;
using Xunit;

namespace BrasaVan.Sustainability.Contracts.Tests
{
    public class QuantityAndReinforcementTests
    {
        [Fact]
        public void ReinforcementEstimator_SteelForColumnsWithUpliftAndOverrides()
        {
            var allowance = new ReinforcementAllowance();
            // Columns midpoint 325 kg/m3: 2 m3 carry 650 kg; no volume, no steel.
            Assert.Equal(650, allowance.SteelKg("structural columns", 2), 6);
            // Category names match regardless of case, and zero volume gives zero steel.
            Assert.Equal(0, allowance.SteelKg("Structural Columns", 0));
            // Exposed walls: 85 kg/m3 + 50 %.
            allowance.ApplyExposedUplift = true;
            Assert.Equal(127.5, allowance.KgPerM3For("Walls"), 6);
            // A kg/m3 override beats a percent override, which beats the source row.
            allowance.ApplyExposedUplift = false;
            allowance.PercentByCategory = new() { ["Floors"] = 1.5, ["Walls"] = 1.0 };
            allowance.KgPerM3ByCategory = new() { ["WALLS"] = 90 };
            // A percent override is a share of steel at 7850 kg/m3: 1.5 % of 7850 = 117.75.
            Assert.Equal(117.75, allowance.KgPerM3For("Floors"), 6);
            // Walls have both kinds of override, and the kg/m3 value of 90 wins over 1.0 % (78.5);
            // the key "WALLS" also matches "Walls".
            Assert.Equal(90, allowance.KgPerM3For("Walls"), 6);
            // A category with no source row and no override gets 0.
            Assert.Equal(0, allowance.KgPerM3For("Doors"));
        }

        [Fact]
        public void ReinforcementEstimator_FactorFromAVolumeRecordOrBackToTheBuiltIn()
        {
            // The unit string has spaces and a superscript three, yet it is read as per cubic
            // metre.
            var allowance = new ReinforcementAllowance { Rebar = new RebarMaterial { Value = 5495, Unit = "kgCO2e / m³", DensityKgM3 = 7850 } };
            // 5495 kgCO2e/m3 divided by the record's 7850 kg/m3 gives 0.7 kgCO2e/kg.
            Assert.Equal(0.7, allowance.FactorKgCo2ePerKg, 6);
            Assert.False(allowance.FactorFellBackToDefault);

            // A per-m3 record without its own density cannot be converted: the built-in 0.67 is used, not zero.
            allowance.Rebar = new RebarMaterial { Value = 5495, Unit = "kgCO2e/m3" };
            Assert.Equal(0.67, allowance.FactorKgCo2ePerKg, 6);
            Assert.True(allowance.FactorFellBackToDefault);
            // The source text names the built-in record that the fallback came from.
            Assert.Contains("7000000301", allowance.FactorSource);
        }

        [Fact]
        public void QuantityPlausibility_FlagsImpossibleQuantitiesAndSummarises()
        {
            var facts = new[]
            {
                new QuantityFacts { ElementId = "1", Category = "Walls", VolumeM3 = 2.5, BoundingBoxVolumeM3 = 2.0 },
                new QuantityFacts { ElementId = "2", Category = "Floors", VolumeM3 = -1, AreaM2 = -3, LayerVolumesM3 = new() { 0.2, -0.1 } },
                new QuantityFacts { ElementId = "3", Category = "Roofs", VolumeM3 = 1, VolumeSource = "BOUNDING_BOX", DensityKgM3 = 0 },
                new QuantityFacts { ElementId = "4", Category = "Walls", VolumeM3 = 1, BoundingBoxVolumeM3 = 2 },
            };

            var report = QuantityPlausibility.CheckAll(facts);

            // Element 4 sits well inside its box and is the only one not flagged.
            Assert.Equal(4, report.ElementsChecked);
            Assert.Equal(3, report.FlaggedElements);
            // Warnings come in element order. Element 2 yields one non-positive volume and two
            // negative quantities: the area of −3 and the −0.1 layer.
            Assert.Equal(
                new[] { "volume_exceeds_bounding_box", "non_positive_volume", "negative_quantity", "negative_quantity", "volume_from_bounding_box", "density_zero" },
                report.Warnings.Select(w => w.Rule));
            // The summary lists each rule with its count, in alphabetical order.
            Assert.Equal("Quantity plausibility: 3 of 4 elements flagged (density_zero=1, negative_quantity=2, non_positive_volume=1, "
                + "volume_exceeds_bounding_box=1, volume_from_bounding_box=1). No quantity was changed.", report.SummaryLine());
        }

        [Fact]
        public void QuantityPlausibility_EdgeCases()
        {
            // NaN volume: one warning, not a second one from the box test.
            var nan = QuantityPlausibility.Check(new QuantityFacts { ElementId = "n", VolumeM3 = double.NaN, BoundingBoxVolumeM3 = 1 });
            // NaN trips only the non-positive rule; the box comparison is not made as well.
            Assert.Equal(new[] { QuantityPlausibility.RuleNonPositiveVolume }, nan.Select(w => w.Rule));
            Assert.Single(QuantityPlausibility.Check(new QuantityFacts { VolumeM3 = double.PositiveInfinity }));
            // 0.1 % rounding tolerance over the box: 2.002 passes, 2.003 is flagged.
            Assert.Empty(QuantityPlausibility.Check(new QuantityFacts { VolumeM3 = 2.002, BoundingBoxVolumeM3 = 2.0 }));
            // With the tolerance, 2.0 × 1.001 = 2.002 is the most allowed.
            Assert.Single(QuantityPlausibility.Check(new QuantityFacts { VolumeM3 = 2.003, BoundingBoxVolumeM3 = 2.0 }));
            // Missing (null) optional values are not flagged; a null list reads as nothing checked.
            Assert.Empty(QuantityPlausibility.Check(new QuantityFacts { VolumeM3 = 1 }));
            // A null list gives zero counts and "(none)".
            Assert.Equal("Quantity plausibility: 0 of 0 elements flagged (none). No quantity was changed.",
                QuantityPlausibility.CheckAll(null).SummaryLine());
        }

        [Fact]
        public void QuantityPlausibility_ToFactsCarriesWhatRevitSent()
        {
            var element = new ElementData
            {
                ElementId = 12345, Category = "Walls", Volume = 3, BoundingBoxVolumeM3 = 4, AreaM2 = 10, MaterialDensity = 2400,
                Layers = new List<MaterialLayer> { new MaterialLayer { VolumeM3 = 1 }, new MaterialLayer { VolumeM3 = 2 } },
            };

            var facts = QuantityPlausibility.ToFacts(element);

            // The numeric id becomes a string; the volume, the layer volumes in order, and the
            // material density carry over.
            Assert.Equal("12345", facts.ElementId);
            Assert.Equal(3, facts.VolumeM3);
            Assert.Equal(new[] { 1.0, 2.0 }, facts.LayerVolumesM3);
            Assert.Equal(2400, facts.DensityKgM3);
        }
    }
}
