/*
 * Calls small sustainability rule helpers with hand-picked inputs and asserts their results. The
 * areas covered are mapping-state resolution and combination, class-price conversion to EUR per
 * cubic metre, carbon plausibility bands, regional heating and electricity defaults, and the
 * operational-energy calculator's U-value fallback. Each test builds its own inputs inline and
 * shares no state with the others.
 */
using System.Collections.Generic;
using BrasaVan.Sustainability.Calculators;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Tests
{
    public class RuleTests
    {
        [Fact]
        public void MappingStatus_ResolveAndCombineFollowTheirPrecedence()
        {
            // A zero value is No match even under an explicit override.
            Assert.Equal(MappingState.NoMatch, MappingStatus.Resolve(0, "BM Valla", "Class estimate", MappingSource.Database, true, false));
            // The class sentinel is checked before the mapping-wide manual mark.
            Assert.Equal(MappingState.ClassEstimate, MappingStatus.Resolve(5, "Class estimate", "Class estimate", MappingSource.UserOverride, false, true));
            // Same source and flags as the DatabaseMatch case below; only the label differs, and
            // that alone turns the result into Override.
            Assert.Equal(MappingState.Override, MappingStatus.Resolve(5, "Your price", "Class default", MappingSource.Database, false, false));
            Assert.Equal(MappingState.DatabaseMatch, MappingStatus.Resolve(5, "BM Valla", "Class estimate", MappingSource.Database, false, false));
            // A positive value with no provenance is Unknown, not a match.
            Assert.Equal(MappingState.Unknown, MappingStatus.Resolve(5, "Default", "Class estimate", MappingSource.Database, false, false, "k"));

            // An identified carbon beside a missing price reads as partly priced; a missing carbon stays No match.
            Assert.Equal(MappingState.ClassEstimate, MappingStatus.Combined(MappingState.DatabaseMatch, MappingState.NoMatch));
            // Swapping the two arguments of the case above gives NoMatch instead of ClassEstimate,
            // so the order of the arguments to Combined matters.
            Assert.Equal(MappingState.NoMatch, MappingStatus.Combined(MappingState.NoMatch, MappingState.DatabaseMatch));
            // An Override first state beside a DatabaseMatch second state keeps Override.
            Assert.Equal(MappingState.Override, MappingStatus.Combined(MappingState.Override, MappingState.DatabaseMatch));
            // Over a list of layers, Override and DatabaseMatch together come out as
            // DatabaseMatch, not Override.
            Assert.Equal(MappingState.DatabaseMatch, MappingStatus.OfLayers(new[] { MappingState.Override, MappingState.DatabaseMatch }));
            // A layer with no match pulls the whole list down to ClassEstimate, the same result
            // Combined gives for this pair.
            Assert.Equal(MappingState.ClassEstimate, MappingStatus.OfLayers(new[] { MappingState.DatabaseMatch, MappingState.NoMatch }));
        }

        [Fact]
        public void ClassPrice_RefusesAConversionItCannotCarry()
        {
            // Per kilogram times density: 0.8 × 2400 kg/m3 = 1920 per m3.
            Assert.Equal(1920, ClassPrice.ToEurM3(0.8, ClassPriceUnit.PerKilogram, 1, 0, 2400).EurM3, 9);
            // Per tonne: 120 × 2.4 t/m3 = 288 per m3.
            Assert.Equal(288, ClassPrice.ToEurM3(120, ClassPriceUnit.PerTonne, 1, 0, 2400).EurM3, 9);
            // Per square metre ignores density (0 here): 30 × area 10 = 300, spread over the third
            // argument 0.5, gives 600 per m3.
            Assert.Equal(600, ClassPrice.ToEurM3(30, ClassPriceUnit.PerSquareMetre, 0.5, 10, 0).EurM3, 9);
            // A mass unit with zero density cannot convert, and the result names "density" as the
            // missing input.
            Assert.Equal("density", ClassPrice.ToEurM3(0.8, ClassPriceUnit.PerKilogram, 1, 0, 0).Missing);
            Assert.Equal("area", ClassPrice.ToEurM3(30, ClassPriceUnit.PerSquareMetre, 0.5, 0, 0).Missing);
            // A NaN price fails even when every other input is non-zero.
            Assert.False(ClassPrice.ToEurM3(double.NaN, ClassPriceUnit.PerCubicMetre, 1, 1, 1).Ok);
        }

        [Fact]
        public void PlausibilityBands_FlagOnlyRecordsTheirBandSpeaksTo()
        {
            // Builds a record holding only the three fields these cases vary.
            MaterialData Concrete(string name, double carbon, string unit) => new MaterialData { Name = name, EmbodiedCarbon = carbon, CarbonUnit = unit };

            // 1500 kgCO2e/m3 for a C30/37 concrete falls outside its band; 280 on the next line
            // falls inside.
            Assert.Contains("outside the plausible range", PlausibilityBands.Violation(Concrete("Concrete C30/37", 1500, "kgCO2e/m3")));
            Assert.Null(PlausibilityBands.Violation(Concrete("Concrete C30/37", 280, "kgCO2e/m3")));
            // Another unit, or a name the band excludes, is not judged by it.
            Assert.Null(PlausibilityBands.Violation(Concrete("Concrete C30/37", 1500, "kgCO2e/kg")));
            Assert.Null(PlausibilityBands.Violation(Concrete("Aerated concrete block", 1500, "kgCO2e/m3")));
        }

        [Fact]
        public void HeatingSystem_IcelandBuysDistrictWaterElsewhereAHeatPump()
        {
            // Padding and lower case still resolve to Iceland's district heating.
            Assert.Equal(HeatingSystem.DistrictHeating, HeatingSystemDefaults.ForRegion(" is "));
            Assert.Equal(HeatingSystem.HeatPump, HeatingSystemDefaults.ForRegion("NO"));
            // District heating divides by 1, while a heat pump divides by its coefficient of
            // performance.
            Assert.Equal(1.0, HeatingSystemDefaults.Divisor(HeatingSystem.DistrictHeating));
            Assert.Equal(HeatingSystemDefaults.HeatPumpCop, HeatingSystemDefaults.Divisor(HeatingSystem.HeatPump));
            // Norway has no heating price, so the result is null rather than a default.
            Assert.Null(HeatingSystemDefaults.PriceEurPerKwh("NO"));
            Assert.True(ElectricityPriceDefaults.GetDefaultForRegion("EL") > 0);
            // An unknown region code gets the fallback price.
            Assert.Equal(ElectricityPriceDefaults.FallbackEurPerKwh, ElectricityPriceDefaults.GetDefaultForRegion("ZZ"));
        }

        [Fact]
        public void OperationalEnergy_ImplausibleUValueFallsBackToTheClassDefault()
        {
            var climate = new ClimateData { City = "T", Country = "T", WinterDesignTemp = -5, HeatingHours = 2000, SummerDesignTemp = 20 };
            // A U-value override of 25 is implausible for a wall, so the calculator must not use
            // it.
            var wall = new ElementData { ElementId = 1, Category = "Walls", SurfaceType = "exterior_wall", AreaM2 = 10, UValueOverride = 25 };
            // This interior wall has no override and sits inside the building, so it adds no
            // heating energy and is not counted as assumed.
            var interior = new ElementData { ElementId = 2, Category = "Walls", SurfaceType = "interior", AreaM2 = 10 };

            var result = new OperationalEnergyCalculator(new CalculationLogger()).Calculate(
                new List<ElementData> { wall, interior }, climate, new CalculationContext { BuildingLifetimeYears = 1 });

            // The Walls default 0.35 is used, so the heating matches the 0.35 case, and only the external wall counts.
            Assert.True(wall.UValueIsAssumed);
            // Only the overridden exterior wall is counted as having an assumed U-value.
            Assert.Equal(1, result.AssumedUValueElementCount);
            Assert.Equal(70, result.TotalHeatingEnergy, 6);
        }
    }
}
