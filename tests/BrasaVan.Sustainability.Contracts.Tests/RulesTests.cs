/*
 * Checks the shared rule classes by calling each one with fixed inputs and comparing the exact
 * number or text: unit parsing and conversion, density choice, efficiency grading and ratings,
 * mapping provenance, text cleaning and wording, the carbon price path, session refusals and the
 * GFA note. None of these tests needs the backend. The one static hook set here is reset in a
 * finally block, so it does not carry over into other tests.
 */
using System.Net.Http;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Export;
using BrasaVan.Sustainability.Contracts.Localization;
using BrasaVan.Sustainability.Contracts.Units;
using Xunit;

namespace BrasaVan.Sustainability.Contracts.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CarbonUnits_NormaliseAndConvertToPerM3()
        {
            Assert.Equal(CarbonUnits.PerM2, CarbonUnits.Normalize("kg CO₂e / m²"));
            Assert.Equal(CarbonUnits.PerM, CarbonUnits.Normalize("kgCO2e/lm"));
            // Unit text that matches no known unit falls back to per m³.
            Assert.Equal(CarbonUnits.PerM3, CarbonUnits.Normalize("per pallet"));
            Assert.True(CarbonUnits.TryToPerM3(1.5, "kgCO2e/kg", 0, "steel", out var perM3));
            // 11775 is 1.5 times 7850, so 7850 kg/m³ is the density applied to steel when 0 is
            // passed.
            Assert.Equal(11775, perM3, 6);
            // Conversion fails for a class with no density to fall back on, and for a value given
            // per m².
            Assert.False(CarbonUnits.TryToPerM3(1.5, "kgCO2e/kg", 0, "Gas", out _));
            Assert.False(CarbonUnits.TryToPerM3(5, "kgCO2e/m2", 0, "Concrete", out _));
        }

        [Fact]
        public void DensityRule_PrecedenceAndMismatchWarning()
        {
            // The user-typed 2100 wins over the other candidate densities and raises no warning.
            var typed = DensityRule.Resolve(2100, "User", 2400, 1800, false, "Concrete");
            Assert.Equal(2100, typed.KgM3);
            Assert.Null(typed.Warning);

            var record = DensityRule.Resolve(2400, "model", 2000, null, false, "Concrete");
            // Without a user value, the matched record's density is taken and the gap to the other
            // figure is reported.
            Assert.Equal("Matched record", record.Basis);
            Assert.NotNull(record.Warning);   // 2400 against 2000 is a 20 % gap

            // With every input 0 or null, wood gets an estimated density of 500.
            var estimate = DensityRule.Resolve(0, null, 0, null, false, "Wood");
            Assert.True(estimate.IsEstimate);
            Assert.Equal(500, estimate.KgM3);
        }

        [Fact]
        public void StructuralEfficiency_PenaltyCurveAndColourGrades()
        {
            var cfg = new StructuralEfficiencyConfig();
            // Sampled points of the curve: 0.1 gives 1.5, 0.4 gives 1.375 and 1.3 gives 1.0, while
            // a disabled config returns 1 even at 0.1.
            Assert.Equal(1.375, cfg.CalculatePenaltyMultiplier(0.4), 9);
            Assert.Equal(1.5, cfg.CalculatePenaltyMultiplier(0.1), 9);
            Assert.Equal(1.0, cfg.CalculatePenaltyMultiplier(1.3), 9);
            Assert.Equal(1.0, new StructuralEfficiencyConfig { Enabled = false }.CalculatePenaltyMultiplier(0.1));

            // Sampled grades: 0.2 is very underutilised, 0.85 approaching optimal, 0.9 optimal,
            // 1.0 approaching limit and 1.4 critical.
            Assert.Equal(CapacityUtilizationGrade.VeryUnderutilised, cfg.GetColorGrade(0.2));
            Assert.Equal(CapacityUtilizationGrade.ApproachingOptimal, cfg.GetColorGrade(0.85));
            Assert.Equal(CapacityUtilizationGrade.Optimal, cfg.GetColorGrade(0.9));
            Assert.Equal(CapacityUtilizationGrade.ApproachingLimit, cfg.GetColorGrade(1.0));
            Assert.Equal(CapacityUtilizationGrade.Critical, cfg.GetColorGrade(1.4));
        }

        [Fact]
        public void SSDResult_RatingBands()
        {
            // A result with nothing set has no rating, while 799 rates A, 1000 rates B and 3000
            // rates F on the default thresholds.
            Assert.Equal("N/A", new SSDResult().GetRating());
            Assert.Equal("A - Excellent", SSDResult.RatingFor(799, SSDResult.DefaultRatingThresholds));
            Assert.Equal("B - Very Good", SSDResult.RatingFor(1000, SSDResult.DefaultRatingThresholds));
            Assert.Equal("F - Poor", SSDResult.RatingFor(3000, SSDResult.DefaultRatingThresholds));
        }

        [Fact]
        public void CarbonMaterialMapping_TakesRecordProvenanceAndSaysWhoChose()
        {
            var mapping = new CarbonMaterialMapping { DatabaseSource = "Old", EpdStage = "A1-A3", GwpLuluc = 1 };
            // Only the record's non-blank fields replace the mapping's: the blank stage keeps
            // A1-A3, and the record id is trimmed.
            mapping.TakeRecordProvenance(new MaterialData { Source = "CO2data.fi", EpdStage = " ", GwpFossil = 250, RecordIdentifier = " 700 " });

            Assert.Equal("CO2data.fi", mapping.DatabaseSource);
            Assert.Equal("A1-A3", mapping.EpdStage);
            Assert.Equal(250, mapping.GwpFossil);
            Assert.Null(mapping.GwpBiogenic);   // NaN = not reported
            // The earlier luluc value of 1 is cleared, because the record reports none.
            Assert.Null(mapping.GwpLuluc);
            Assert.Equal("700", mapping.MatchedRecordId);

            // A ranking tag with a database source counts as the engine's choice; an override, or
            // a missing tag, counts as the user's.
            Assert.Equal("engine", CarbonMaterialMapping.ChosenBy("rank-v2", MappingSource.Database));
            Assert.Equal("user", CarbonMaterialMapping.ChosenBy("rank-v2", MappingSource.UserOverride));
            Assert.Equal("user", CarbonMaterialMapping.ChosenBy(null, MappingSource.Database));
        }

        [Fact]
        public void ExportTextGuard_StripsStackAndPaths()
        {
            const string error = "Could not read the file.\n   at BrasaVan.Sustainability.Integrations.Ec3Client.Search(String name) in C:\\src\\Ec3Client.cs:line 42";
            // Everything from the first stack line onward is dropped, including the file path.
            Assert.Equal("Could not read the file.", ExportTextGuard.Clean(error));
            Assert.Equal("Plain text", ExportTextGuard.Clean("Plain text"));
            // A message that is only a file reference is replaced with the generic error text.
            Assert.Equal(ExportTextGuard.GenericErrorText, ExportTextGuard.Clean("Program.cs:12"));
        }

        [Fact]
        public void BuildingElementTermLocalizer_AppendsTheFirstGloss()
        {
            // The first gloss is appended in brackets, and a name with no entry is returned
            // unchanged.
            Assert.Equal("Útihurð 2 (external door)", BuildingElementTermLocalizer.Annotate("Útihurð 2"));
            Assert.Equal("Hurðir (door)", BuildingElementTermLocalizer.Annotate("Hurðir"));
            Assert.Equal("Basic Wall", BuildingElementTermLocalizer.Annotate("Basic Wall"));
        }

        [Fact]
        public void RightSizingWording_LinesAndRow()
        {
            var lines = RightSizingWording.Lines(new RightSizingResult
            {
                WasteEur = 1234.6, WasteKgCo2e = 1200, WasteCount = 3, RangeMin = 0.8, RangeMax = 1, RangeNote = "default",
                CoverageShare = 0.456, CoveredCostEur = 10, ExcludedUnreliableCount = 2,
            });
            // 1234.6 euros become 1,235, and 1200 kg become 1.2 t.
            Assert.Equal("Waste EUR 1,235, 1.2 tCO2e (3 elements) on top of the bought material", lines[0]);
            // The fifth line shows the 0.456 coverage share as 46% and counts the excluded
            // elements.
            Assert.Equal("Covers 46% of structural cost; 2 left out (temporary support or flagged ratio)", lines[4]);
            // An element that was not assessed produces no row text.
            Assert.Equal(string.Empty, RightSizingWording.Row(new RightSizingElementResult { Status = "not_assessed" }));
        }

        [Fact]
        public void EnergyEndUseText_StatesAGapOverTolerance()
        {
            var d = new EnergyDisclosure { EndUses = { new EnergyEndUse { Name = "Heating", KwhPerYear = 6030 }, new EnergyEndUse { Name = "DHW", KwhPerYear = 4030 } } };
            // The end uses sum to 6030 + 4030 = 10060; a gap of 20 against 10040 gives no note,
            // while a gap of 60 against 10000 does.
            Assert.Equal("", EnergyEndUseText.ReconciliationNote(d, 10040));
            Assert.Equal("The end uses add to 10,060 kWh per year, but the annual demand is 10,000 kWh per year (a difference of 60 kWh per year).",
                EnergyEndUseText.ReconciliationNote(d, 10000));
            Assert.StartsWith("Annual energy by end use (per year):\nHeating: 6,030 kWh/yr", EnergyEndUseText.Summary(d));
        }

        [Fact]
        public void CarbonPriceReference_InterpolatesTheEibPath()
        {
            Assert.Equal(211.9, CarbonPriceReference.EibEurPerTco2(2025), 6);
            // For 2000 the expected value is Math.Round(80 × 1.2845, 1) = 102.8.
            Assert.Equal(Math.Round(80 * 1.2845, 1), CarbonPriceReference.EibEurPerTco2(2000), 6);
            Assert.Equal(2030, CarbonPriceReference.AggressiveYear(2025));
        }

        [Fact]
        public void Session_RefusalsAndBearerToken()
        {
            // A 401 with the sign-in code ends the session, a 403 for an inactive account does
            // not, and a 401 with no body is not treated as a refusal.
            Assert.True(SessionRefusedException.From(401, "{\"code\":\"SIGN_IN_REQUIRED\"}")!.SessionEnded);
            Assert.False(SessionRefusedException.From(403, "ACCOUNT_NOT_ACTIVE")!.SessionEnded);
            Assert.Null(SessionRefusedException.From(401, null));

            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
            // The token hook is static, so it is set only for this call and cleared in finally.
            ApiSession.GetAccessToken = () => Task.FromResult<string?>("t0k");
            try { ApiSession.AuthorizeAsync(request).GetAwaiter().GetResult(); }
            finally { ApiSession.GetAccessToken = null; }
            Assert.Equal("Bearer t0k", request.Headers.Authorization!.ToString());
        }

        [Fact]
        public void GfaNote_ListsTheRoofDecksLeftOutOnlyWhileTheyAreNotCounted()
        {
            // The two lines the Input tab's GFA note shows (DashboardViewModel.ResultTotals.cs, WPF).
            var leftOut = new GfaExclusionSummary(2, 40, 0, 0);
            var counted = new GfaExclusionSummary(2, 40, 0, 0, roofDecksCounted: true);

            // While roof decks are left out, the area line is the fixed usable-area text and the
            // exclusion line names them; counting them moves the decks into the area line and
            // leaves no exclusion line.
            Assert.Equal((GfaExclusionSummary.UsableAreaLine, "Not counted: 2 roof decks (40 m²). Their carbon and volume are included."), (leftOut.AreaLine, leftOut.ExclusionLine));
            Assert.Equal(("GFA is the usable floor area at each level plus 2 roof decks (40 m²).", null), (counted.AreaLine, counted.ExclusionLine));
        }
    }
}
