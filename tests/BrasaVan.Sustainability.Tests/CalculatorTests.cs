/*
 * Exercises the sustainability calculators on small hand-built inputs. It covers the SSD
 * calculator's carbon and cost totals, name matching through a translator in auto mode, a user
 * cost override, and biogenic carbon passed on to the HMS check. It also covers operational
 * heating energy in both calculator versions, HMS stage totals and right-sizing penalties. Each
 * SSD test gives the calculator and its cost service a temporary folder of its own. The contexts
 * switch off the parts a test does not measure, so each expected value can be traced by hand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Calculators;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Tests
{
    public class CalculatorTests
    {
        /// <summary>
        /// Three records: two priced per cubic metre, and the steel per kilogram with its density,
        /// so the totals test covers both unit bases.
        /// </summary>
        private static MaterialDatabase DatabaseWithRecords()
        {
            var db = new MaterialDatabase();
            db.UpsertMaterial(new MaterialData { Name = "Concrete C30/37", Category = "Concrete", EmbodiedCarbon = 300, CarbonUnit = "kgCO2e/m3", Density = 2400, Source = "BM Valla", Confidence = 0.9 });
            db.UpsertMaterial(new MaterialData { Name = "Steel S355", Category = "Steel", EmbodiedCarbon = 1.2, CarbonUnit = "kgCO2e/kg", Density = 7850, Source = "BM Valla", Confidence = 0.9 });
            db.UpsertMaterial(new MaterialData { Name = "Glulam GL30c", Category = "Wood", EmbodiedCarbon = 60, CarbonUnit = "kgCO2e/m3", Density = 470, Source = "BM Valla", Confidence = 0.9 });
            return db;
        }

        /// <summary>
        /// Each element's material name matches one record exactly; only the floor has an area.
        /// </summary>
        private static List<ElementData> Elements() => new List<ElementData>
        {
            new ElementData { ElementId = 1, Category = "Floors", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Volume = 10, AreaM2 = 40 },
            new ElementData { ElementId = 2, Category = "Structural Framing", MaterialClass = "Steel", MaterialName = "Steel S355", Volume = 0.5 },
            new ElementData { ElementId = 3, Category = "Structural Columns", MaterialClass = "Wood", MaterialName = "Glulam GL30c", Volume = 2 },
        };

        [Fact]
        public void SsdCalculator_TotalsFollowFromTheElements()
        {
            using var tmp = new TempDir();
            var costs = new CostDataService(tmp.Path);
            var calc = new SSDCalculator(DatabaseWithRecords(), new CalculationLogger(), costs, cacheDirectory: tmp.Path);
            // Auto mode, operational energy, reinforcement and structural efficiency are off, so
            // total carbon is the embodied carbon of the three elements alone.
            var context = new CalculationContext
            {
                UseAutoMode = false, IncludeOperationalEnergy = false, CarbonTaxEurPerTco2 = 100,
                Reinforcement = new ReinforcementAllowance { Enabled = false },
                StructuralEfficiencyConfig = new StructuralEfficiencyConfig { Enabled = false },
            };
            var elements = Elements();

            // The third argument is the divisor that R_SSD is checked against below.
            var result = calc.Calculate(elements, context, 100);

            // 10 m3 x 300 + 0.5 m3 x 7850 kg/m3 x 1.2 + 2 m3 x 60
            double carbon = 3000 + 4710 + 120;
            // 3000 + 4710 + 120 = 7830 kg, where the steel is 0.5 m3 × 7850 kg/m3 × 1.2 kgCO2e/kg.
            Assert.Equal(carbon, result.TotalCarbon, 6);
            // Carbon cost prices tonnes: 7830 / 1000 × 100 EUR/t = 783 EUR.
            Assert.Equal(carbon / 1000 * 100, result.TotalCarbonCost, 6);
            // Material cost is volume times the cost service's price for each class, so the
            // expected value follows whatever prices the service holds. The next line guards
            // against all of those prices being zero.
            double material = elements.Sum(e => e.Volume * costs.GetPriceOrZero(e.MaterialClass));
            Assert.True(material > 0);
            Assert.Equal(material, result.MaterialCost, 6);
            Assert.Equal(result.MaterialCost + result.TotalCarbonCost, result.TotalCost, 6);
            // R_SSD is the total cost divided by the 100 passed to Calculate.
            Assert.Equal(result.TotalCost / 100, result.R_SSD, 6);
            // Three elements in three categories give three breakdown entries.
            Assert.Equal(3, result.CategoryBreakdown.Count);
        }

        /// <summary>
        /// The same switched-off context as the totals test, for tests that change one setting.
        /// </summary>
        private static CalculationContext ManualContext() => new CalculationContext
        {
            UseAutoMode = false, IncludeOperationalEnergy = false, CarbonTaxEurPerTco2 = 100,
            Reinforcement = new ReinforcementAllowance { Enabled = false },
            StructuralEfficiencyConfig = new StructuralEfficiencyConfig { Enabled = false },
        };

        /// <summary>Answers Icelandic words from a two-word list, and no names.</summary>
        private sealed class WordBook : ITranslationProvider
        {
            /// <summary>
            /// Returns one translation per word, in the order given. Only a lower-case "krumpholt"
            /// in language "is" gets an alternative, so a match proves the translator passed the
            /// word lower-cased together with the model language.
            /// </summary>
            public Task<IReadOnlyList<TextTranslation>> TranslateWordsAsync(IReadOnlyList<(string Word, string InName)> words, string marketLanguage, CancellationToken ct)
                => Task.FromResult<IReadOnlyList<TextTranslation>>(words.Select(w => new TextTranslation
                {
                    Alternatives = marketLanguage == "is" && w.Word == "krumpholt" ? new List<string> { "glulam" } : new List<string>(),
                }).ToList());

            /// <summary>
            /// Every name gets an empty translation, so any match has to come through the words.
            /// </summary>
            public Task<IReadOnlyList<TextTranslation>> TranslateNamesAsync(IReadOnlyList<string> names, string marketLanguage, CancellationToken ct)
                => Task.FromResult<IReadOnlyList<TextTranslation>>(names.Select(_ => new TextTranslation()).ToList());
        }

        [Fact]
        public async Task SsdCalculator_AutoModeMatchesModelLanguageNamesThroughTheTranslator()
        {
            using var tmp = new TempDir();
            var calc = new SSDCalculator(DatabaseWithRecords(), new CalculationLogger(), new CostDataService(tmp.Path), cacheDirectory: tmp.Path,
                translator: new TermTranslator(new WordBook(), tmp.Path));
            var context = ManualContext();
            context.UseAutoMode = true;
            context.ModelLanguage = "is";
            // No material class is set, so the record can be reached only through the name.
            var column = new ElementData { ElementId = 4, Category = "Structural Columns", MaterialName = "Krumpholt", Volume = 2 };

            await calc.CalculateAsync(new List<ElementData> { column }, context, 100);

            // "Krumpholt" reaches WordBook as "krumpholt", gets "glulam" back, and matches the
            // glulam record; 2 m3 × 60 = 120 kg.
            Assert.Equal("Glulam GL30c", column.MatchedRecordName);
            Assert.Equal(120, column.TotalCarbon, 6);
        }

        [Fact]
        public void SsdCalculator_UserPriceOnALayeredElementWinsOverTheLayerPrices()
        {
            using var tmp = new TempDir();
            var calc = new SSDCalculator(DatabaseWithRecords(), new CalculationLogger(), new CostDataService(tmp.Path), cacheDirectory: tmp.Path);
            var wall = new ElementData
            {
                ElementId = 5, Category = "Walls", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Volume = 4, AreaM2 = 20, CostEurM3Override = 500,
                Layers = new List<MaterialLayer> { new MaterialLayer { MaterialClass = "Concrete", MaterialName = "Concrete C30/37", ThicknessM = 0.2, VolumeM3 = 4 } },
            };

            var result = calc.Calculate(new List<ElementData> { wall }, ManualContext(), 100);

            // The element carries the 500 override itself, and the result's material cost is 4 ×
            // 500 = 2000 rather than the layer's class price.
            Assert.Equal(500, wall.MaterialCost, 6);
            Assert.Equal(4 * 500, result.MaterialCost, 6);
        }

        [Fact]
        public void SsdCalculator_RecordBiogenicCarbonReachesTheHmsCredit()
        {
            using var tmp = new TempDir();
            var db = new MaterialDatabase();
            db.UpsertMaterial(new MaterialData { Name = "Glulam GL30c", Category = "Wood", EmbodiedCarbon = 60, GwpBiogenic = -700, CarbonUnit = "kgCO2e/m3", Density = 470, Source = "BM Valla", Confidence = 0.9 });
            var calc = new SSDCalculator(db, new CalculationLogger(), new CostDataService(tmp.Path), cacheDirectory: tmp.Path);
            var context = ManualContext();
            context.HmsCompliance = new HmsComplianceConfig { Enabled = true, IncludeTechnicalSystemDefaults = false };
            var elements = new List<ElementData>
            {
                new ElementData { ElementId = 6, Category = "Walls", MaterialClass = "Wood", MaterialName = "Glulam GL30c", Volume = 2 },
                new ElementData
                {
                    ElementId = 7, Category = "Floors", MaterialClass = "Wood", MaterialName = "Glulam GL30c", Volume = 1, AreaM2 = 5,
                    Layers = new List<MaterialLayer> { new MaterialLayer { MaterialClass = "Wood", MaterialName = "Glulam GL30c", ThicknessM = 0.2, VolumeM3 = 1 } },
                },
            };

            // Both elements count, the plain wall by its volume and the floor through its layer:
            // −700 × (2 + 1) = −2100.
            var result = calc.Calculate(elements, context, 100);

            // -700 kgCO2e/m3 over 2 m3 of wall and 1 m3 of floor layer, credited at A1-A3.
            Assert.Equal(-2100, result.HmsCompliance.DataQuality.BiogenicCreditKgCo2e, 6);
            // The reversal is the same amount with the sign flipped, +2100.
            Assert.Equal(-result.HmsCompliance.DataQuality.BiogenicCreditKgCo2e, result.HmsCompliance.DataQuality.BiogenicReversalKgCo2e, 6);
        }

        /// <summary>
        /// The climate has no cooling hours, so every test that uses it expects zero cooling.
        /// </summary>
        private static ClimateData Climate() => new ClimateData
        {
            City = "Testville", Country = "Iceland", ClimateZone = "Test", WinterDesignTemp = -5, HeatingHours = 2000,
            SummerDesignTemp = 20, CoolingHours = 0, AnnualHDD = 4000, HddBaseC = 18.3,
        };

        [Fact]
        public void OperationalEnergyV1_HeatingFollowsTheDesignTemperature()
        {
            var wall = new ElementData { ElementId = 7, Category = "Walls", SurfaceType = "exterior_wall", Orientation = "N", AreaM2 = 10, UValueOverride = 0.35 };
            var context = new CalculationContext { ElectricityPriceEurPerKwh = 0.2, BuildingLifetimeYears = 1, DiscountRate = 0, EscalationRate = 0 };

            var result = new OperationalEnergyCalculator(new CalculationLogger()).Calculate(new List<ElementData> { wall }, Climate(), context);

            // U 0.35 x 10 m2 x 25 K x 2000 h / 1000 / COP 2.5
            Assert.Equal(70, result.TotalHeatingEnergy, 6);
            Assert.Equal(0, result.TotalCoolingEnergy, 6);
            // With one year, no discount and no escalation, the lifetime cost is one year's energy
            // at 0.2: 70 × 0.2 = 14 EUR.
            Assert.Equal(70 * 0.2, result.TotalLifetimeCost, 6);
            // The override on the wall means its U-value is not flagged as assumed.
            Assert.False(wall.UValueIsAssumed);
        }

        [Fact]
        public void OperationalEnergyV2_DistrictHeatInIcelandIsBoughtAtTheHeatTariff()
        {
            var wall = new ElementData { ElementId = 7, Category = "Walls", SurfaceType = "exterior_wall", AreaM2 = 100, UValueOverride = 0.2 };
            var context = new CalculationContext { Region = "IS", GrossFloorAreaM2 = 0, ElectricityPriceEurPerKwh = 0.2, BuildingLifetimeYears = 1, DiscountRate = 0, EscalationRate = 0 };

            var result = new OperationalEnergyCalculatorV2(new CalculationLogger()).Calculate(new List<ElementData> { wall }, Climate(), context);

            // UA 20 W/K x 4000 degree days x 24 h / 1000, district water bought one to one
            Assert.Equal(1.0, result.HeatingDivisor);
            Assert.Equal(1920, result.TotalHeatingEnergy, 6);
            // The expected price is read from HeatingSystemDefaults for IS, so the test follows
            // that table instead of restating its value.
            double tariff = HeatingSystemDefaults.PriceEurPerKwh("IS").Value;
            Assert.Equal(tariff, result.HeatPrice, 9);
            Assert.Equal(1920 * tariff, result.TotalLifetimeCost, 6);
            // The disclosure's end uses add up to the annual energy.
            Assert.Equal(result.TotalAnnualEnergy, result.Disclosure.EndUses.Sum(u => u.KwhPerYear), 6);
        }

        [Fact]
        public void OperationalEnergyV2_DirectElectricHeatIsBoughtAtTheElectricityPrice()
        {
            var wall = new ElementData { ElementId = 7, Category = "Walls", SurfaceType = "exterior_wall", AreaM2 = 100, UValueOverride = 0.2 };
            // Same wall, climate and region; only the heating system is switched to direct
            // electric.
            var context = new CalculationContext { Region = "IS", HeatingSystem = HeatingSystem.DirectElectric, GrossFloorAreaM2 = 0, ElectricityPriceEurPerKwh = 0.2, BuildingLifetimeYears = 1, DiscountRate = 0, EscalationRate = 0 };

            var result = new OperationalEnergyCalculatorV2(new CalculationLogger()).Calculate(new List<ElementData> { wall }, Climate(), context);

            Assert.Equal(1920, result.TotalHeatingEnergy, 6);
            // No heat tariff applies, and 1920 × 0.2 = 384 EUR comes from the electricity price.
            Assert.Equal(0, result.HeatPrice);
            Assert.Equal(1920 * 0.2, result.TotalLifetimeCost, 6);
            Assert.Equal("Electricity", result.Disclosure.EndUses.Single(u => u.Name == "Space heating").Carrier);
        }

        [Fact]
        public void HmsCompliance_TopsUpGenericDataAndNormalisesByFloorArea()
        {
            var elements = new List<ElementData>
            {
                new ElementData { ElementId = 1, Category = "Floors", MaterialClass = "Concrete", Volume = 10, TotalCarbon = 1000, DataSource = "Class estimate" },
                new ElementData { ElementId = 2, Category = "Walls", MaterialClass = "Concrete", Volume = 5, TotalCarbon = 500, DataSource = "BM Valla" },
            };
            var ssd = new SSDResult { GrossFloorArea = 100 };
            var context = new CalculationContext { HmsCompliance = new HmsComplianceConfig { Enabled = true, IncludeTechnicalSystemDefaults = false } };

            // TotalCarbon and DataSource are set on the elements directly, so only the compliance
            // calculator is under test.
            var result = new HmsComplianceCalculator(new CalculationLogger()).Calculate(elements, ssd, context);

            var a13 = result.Stages.Single(s => s.Stage == HmsStage.A1A3);
            // The class estimate is generic data and takes the 25% top-up; the product EPD does not.
            Assert.Equal(1000 * 1.25 + 500, a13.KgCo2e, 6);
            // 1000 × 1.25 + 500 = 1750 kg at A1-A3; the total sums only the stages included in it.
            Assert.Equal(result.Stages.Where(s => s.IsIncludedInTotal).Sum(s => s.KgCo2e), result.TotalKgCo2e, 6);
            // Per m2 per year: the total divided by the 100 m2 floor area and then by 50.
            Assert.Equal(result.TotalKgCo2e / 100 / 50, result.TotalAnnualKgCo2ePerM2, 9);
        }

        [Fact]
        public void RightSizing_PenalisesWasteAndShortfallInProportionToTheRatio()
        {
            // The range runs from 0.6 to 0.9; a ratio below it counts as waste and one above it as
            // shortfall.
            var config = new StructuralEfficiencyConfig { OptimalCapacityRatioMin = 0.6, OptimalCapacityRatio = 0.9, RightSizingEnabled = true };
            var sizing = new CapacitySizing();
            var elements = new List<ElementData>
            {
                new ElementData { Category = "Structural Framing", Volume = 2, MaterialCost = 1000, TotalCarbon = 400, CapacityRatio = 0.3, CapacitySizing = sizing },
                new ElementData { Category = "Structural Columns", Volume = 3, MaterialCost = 1000, TotalCarbon = 600, CapacityRatio = 1.2, CapacitySizing = sizing },
                new ElementData { Category = "Structural Columns", Volume = 1, MaterialCost = 1000, CapacityRatio = 0.75, CapacitySizing = sizing },
            };

            // The money base is MaterialCost × Volume: 1000 × 2 = 2000 and 1000 × 3 = 3000.
            var result = RightSizingCalculator.Apply(elements, config);

            // CR 0.3 vs 0.6: half of EUR 2000 is waste; CR 1.2 vs 0.9: a third of EUR 3000 is shortfall.
            Assert.Equal(1000, result.WasteEur, 6);
            // (1.2 − 0.9) / 0.9 = 1/3 of 3000 = 1000 shortfall, beside the 1000 waste from (0.6 −
            // 0.3) / 0.6 = 0.5 of 2000.
            Assert.Equal(1000, result.ShortfallEur, 6);
            // Carbon waste uses TotalCarbon as it stands, 400 × 0.5 = 200, with no volume factor.
            Assert.Equal(200, result.WasteKgCo2e, 6);
            // The penalty is waste plus shortfall, 2000; only the 0.75 column is within range.
            Assert.Equal(2000, result.TotalPenaltyEur, 6);
            Assert.Equal(1, result.WithinRangeCount);
            Assert.Equal("fails the code check", elements[1].RightSizing.Label);
            // Every element here carries a ratio, and the coverage share is 1.0.
            Assert.Equal(1.0, result.CoverageShare);
        }
    }
}
