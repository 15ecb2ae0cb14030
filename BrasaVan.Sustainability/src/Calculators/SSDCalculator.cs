using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Calculators;

using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

/// <summary>
/// Main orchestrator for SSD (Simple Self-Assessment) calculation
/// Supports dual mode: Manual (Excel carbon data) or Auto (API)
/// Cost: Always independent via CostDataService
/// Supports both v1 and v2 calculation modes (lightweight alternative to LCCA)
/// Integrates operational energy cost (v2 only)
/// </summary>
public class SSDCalculator
{
    private readonly MaterialDatabase _materialDb;
    private readonly CalculationLogger _logger;
    // Climate/operational-energy diagnostics live in Contracts so SSDCalculator can orchestrate the energy path without taking a dependency on a smart ILogger implementation.
    private readonly ISustainabilityLogger _diagLogger;
    private readonly ClimateService _climateService;
    private readonly OperationalEnergyCalculator _energyCalcV1;
    private readonly OperationalEnergyCalculatorV2 _energyCalcV2;
    private readonly MaterialEnrichmentService _enrichmentService;
    private readonly CostDataService _costService;
    private readonly IRebarPriceSource? _rebarPriceSource;
    private readonly HmsComplianceCalculator _hmsCalculator;
    private readonly RecordDatabaseResolver _recordDatabaseResolver;

    /// <summary>
    /// Initializes a new instance of SSDCalculator
    /// </summary>
    /// <param name="materialDb">Material database for API mode</param>
    /// <param name="logger">Calculation logger</param>
    /// <param name="costService">Cost data service (always provided)</param>
    public SSDCalculator(
        MaterialDatabase materialDb,
        CalculationLogger logger,
        CostDataService? costService = null,
        ISustainabilityLogger? diagLogger = null,
        string? cacheDirectory = null,
        MatchingVersion matching = MatchingVersion.V2,
        Matching.AiShortlistPicker? aiPicker = null,
        Services.TermTranslator? translator = null,
        BrasaVan.Sustainability.Services.IRebarPriceSource? rebarPriceSource = null)
    {
        _rebarPriceSource = rebarPriceSource;
        _materialDb = materialDb ?? throw new ArgumentNullException(nameof(materialDb));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _costService = costService ?? new CostDataService(null); // Default to manual cost mode
        // Null object default keeps SSDCalculator free of null checks and makes climate/F-class logs opt-in for hosts.
        _diagLogger = diagLogger ?? NullSustainabilityLogger.Instance;
        _climateService = new ClimateService(logger, cacheDirectory);
        _energyCalcV1 = new OperationalEnergyCalculator(_logger, _diagLogger);
        _energyCalcV2 = new OperationalEnergyCalculatorV2(_logger, _diagLogger);
        // The enrichment service shares this cost service, so CostService exposes the same
        // instance used for pricing.
        _enrichmentService = new MaterialEnrichmentService(_logger, _costService, cacheDirectory, matching) { AiPicker = aiPicker, Translator = translator };
        _hmsCalculator = new HmsComplianceCalculator(_logger);
        // The API clients are passed as a delegate rather than built here.
        _recordDatabaseResolver = new RecordDatabaseResolver(
            _logger, () => Factories.MaterialDatabaseFactory.GetAllApiClients(_logger, cacheDirectory: cacheDirectory));
    }

    /// <summary>
    /// Access the CostDataService instance for logging cost database info
    /// </summary>
    public CostDataService CostService => _costService;

    /// <summary>
    /// Decision trace accumulated during matching: one entry per material class for manual MappingTable lookup, per layer, and per non-layered element. Empty before CalculateAsync runs, and reset at the start of each run.
    /// </summary>
    public IReadOnlyList<MatchTrace> MatchTraces => _enrichmentService.MatchTraces;

    /// <summary>Matching backend label for the run ("v1"/"v2"/"ai"), for the F-log header.</summary>
    public string MatchingVersionLabel => _enrichmentService.MatchingVersionLabel;

    /// <summary>
    /// Main calculation method - Calculate SSD based on material extraction volumes
    /// </summary>
    public async Task<SSDResult> CalculateAsync(
        List<ElementData> elements,
        CalculationContext context,
        double? grossFloorAreaM2 = null)
    {
        if (elements == null) throw new ArgumentNullException(nameof(elements));
        if (context == null) throw new ArgumentNullException(nameof(context));

        foreach (var elem in elements)
        {
            // Null entries are skipped only by this normalising pass.
            if (elem == null) continue;
            // Re-canonicalise every element's material class before match + enrichment.
            elem.MaterialClass = BrasaVan.Sustainability.Services.MaterialClassLocalizer.Normalize(
                elem.MaterialClass, elem.MaterialName);
            if (elem.Layers == null) continue;
            foreach (var layer in elem.Layers)
            {
                if (layer == null) continue;
                layer.MaterialClass = BrasaVan.Sustainability.Services.MaterialClassLocalizer.Normalize(
                    layer.MaterialClass, layer.MaterialName);
            }
        }

        // This runs after normalisation so the sanitizer sees canonical classes.
        var correctedLayers = LayerThicknessSanitizer.Sanitize(elements, _logger);

        // Log calculation start
        _logger.LogStep("Starting SSD Calculation");
        _logger.LogInfo($"Total elements to process: {elements.Count}");
        if (correctedLayers > 0) _logger.LogInfo($"Layer thickness auto-corrections applied: {correctedLayers}");
        _logger.LogInfo($"Carbon Tax: €{context.CarbonTaxEurPerTco2:F2}/tCO₂e");
        _logger.LogInfo($"Operational Energy: {(context.IncludeOperationalEnergy ? "Enabled" : "Disabled")}");
        _logger.LogInfo($"Carbon Mode: {(context.UseAutoMode ? "Auto (API)" : "Manual (Excel)")}");
        _logger.LogInfo($"Cost Mode: CostDataService (always independent)");
        _logger.LogInfo("");

        var result = new SSDResult
        {
            TotalElements = elements.Count,
            CalculationDate = DateTime.Now,
            CarbonTax = context.CarbonTaxEurPerTco2
        };

        // Step 1: Gross floor area - the host's value wins, the context's value is the fallback.
        double? gfaNullable = grossFloorAreaM2 ?? context.GrossFloorAreaM2;
        // Null, zero, negative or NaN areas all become 0. All later per-m² figures and the HMS
        // proxy then skip or warn.
        double gfa = gfaNullable is > 0 ? gfaNullable.Value : 0;
        result.GrossFloorArea = gfa;

        if (gfa > 0)
            _logger.LogStep("Gross Floor Area supplied by host");
        else
            _logger.LogWarning("Gross Floor Area not provided; R_SSD will be 0");

        _logger.LogStep("Gross Floor Area supplied by host");
        _logger.LogInfo($"Gross Floor Area: {gfa:N2} m²");
        _logger.LogInfo("");

        // Step 2: Enrich elements with database data (kgCO2e/m³ and €/m³)
        _logger.LogStep("Enriching elements with material data");

        EnrichmentResult enrichmentResult;
        if (context.UseAutoMode)
        {
            // Auto mode: Search API databases
            _enrichmentService.ModelLanguage = context.ModelLanguage;
            enrichmentResult = await _enrichmentService.EnrichElementsAsync(
                elements,
                context.Region,
                _materialDb,
                context.CarbonTaxEurPerTco2);  // Pass carbon tax for inclusion criteria
        }
        else
        {
            // Manual mode: Use Excel MappingTable
            enrichmentResult = _enrichmentService.EnrichElementsManual(
                elements,
                _materialDb,
                context.CarbonTaxEurPerTco2);  // Pass carbon tax for inclusion criteria
        }

        _logger.LogInfo($"Enrichment: {enrichmentResult}");
        // This is taken from the service after enrichment, and the two review passes below append
        // to it.
        result.MappingReview = _enrichmentService.MappingReview;
        _logger.LogInfo("");

        // Step 2b: Reinforcement allowance - a steel mass added to every concrete element, applied here before the totals so it reaches the carbon-cost recompute and every cost figure.
        ApplyReinforcementAllowance(elements, context, result);

        // Step 3: Apply structural efficiency penalties
        _logger.LogStep("Applying structural efficiency penalty");
        ApplyStructuralEfficiencyPenalty(elements, context.StructuralEfficiencyConfig);
        _logger.LogInfo("");

        // Step 4: Calculate totals with inclusion criteria
        _logger.LogStep("Calculating totals");
        CalculateTotals(elements, result, context.CarbonTaxEurPerTco2);
        // Add the right-sized sizing penalty into the SSD when enabled.
        ApplyRightSizingTotals(elements, result, context.StructuralEfficiencyConfig);
        // This runs after the right-sizing penalty, so the penalty percent excludes the proxy
        // carbon cost. TotalLifecycleCost and R_SSD, read later, include it.
        ApplyHmsProxyStages(result, context);
        // Both review passes appended together so the order stays stable: intensity check first, then capped-layer.
        result.MappingReview = CappedLayerUnitCheck.Append(
            CategoryIntensityCheck.Append(result.MappingReview, elements), elements);

        _logger.LogInfo("");

        // Step 5: Calculate Operational Energy Cost (v2 only, if enabled)
        if (context.IncludeOperationalEnergy)
        {
            _logger.LogStep("Calculating Operational Energy");

            ClimateData? climate = null;

            if (!string.IsNullOrEmpty(context.ClimateCity))
            {
                climate = await _climateService.GetClimateAsync(context.ClimateCity);
            }

            // This covers both an empty city name and a lookup that found nothing. The run then
            // stops with an exception and returns no result.
            if (climate == null)
            {
                // Hard fail when climate data is missing.
                throw new Contracts.Domain.Exceptions.ClimateDataMissingException(context.ClimateCity);
            }

            OperationalEnergyResult energyResult;

            // Only V1 picks the old engine, and any other value runs V2.
            if (context.EnergyEngineVersion == EnergyEngineVersion.V1)
            {
                // Legacy v1 engine (kept for backward-compatibility)
                energyResult = _energyCalcV1.Calculate(elements, climate, context);
            }
            else
            {
                // V2 engine: orientation glazing, thermal mass buffer, internal gains, elasticity, PV
                energyResult = _energyCalcV2.Calculate(elements, climate, context);
            }

            // Store in result (headline totals)
            result.TotalOperationalEnergy = energyResult.TotalAnnualEnergy;
            result.TotalOperationalCost = energyResult.TotalLifetimeCost;
            // At this point TotalCost already includes reinforcement, the structural or
            // right-sizing penalty and the proxy carbon cost.
            result.TotalLifecycleCost = result.TotalCost + result.TotalOperationalCost;

            // Per-need energy breakdown
            result.HeatingEnergy = energyResult.TotalHeatingEnergy;
            result.HeatingDivisor = energyResult.HeatingDivisor;
            result.CoolingEnergy = energyResult.TotalCoolingEnergy;
            result.AssumedUValueElementCount = energyResult.AssumedUValueElementCount;
            result.VentilationEnergy = energyResult.TotalVentilationEnergy;
            result.DhwEnergy = energyResult.TotalDhwEnergy;
            result.InternalGainsOffset = energyResult.TotalInternalGainsOffset;

            result.ClimateSubstituted = climate.IsSubstituted;
            result.ClimateRequestedCity = climate.RequestedCity;
            result.EnergyDisclosure = energyResult.Disclosure;

            // NPV allocation by need: heating is billed at the heat tariff where the region supplies one, while cooling and DHW use the electricity tariff.
            double heatingAnnualCost = energyResult.TotalHeatingEnergy * (energyResult.HeatPrice > 0
                ? energyResult.HeatPrice
                : context.ElectricityPriceEurPerKwh);
            double coolingAnnualCost = energyResult.TotalCoolingEnergy * context.ElectricityPriceEurPerKwh;
            double dhwAnnualCost = energyResult.TotalDhwEnergy * context.ElectricityPriceEurPerKwh;
            result.HeatingCost = CalculateNPV(heatingAnnualCost,
                context.BuildingLifetimeYears, context.DiscountRate, context.EscalationRate);
            result.CoolingCost = CalculateNPV(coolingAnnualCost,
                context.BuildingLifetimeYears, context.DiscountRate, context.EscalationRate);
            result.DhwCost = CalculateNPV(dhwAnnualCost,
                context.BuildingLifetimeYears, context.DiscountRate, context.EscalationRate);

            _logger.LogInfo("");
        }
        else
        {
            result.TotalLifecycleCost = result.TotalCost;
        }

        // Step 6: Generate category breakdown
        _logger.LogStep("Generating category breakdown");
        result.CategoryBreakdown = GenerateCategoryBreakdown(elements);
        _logger.LogInfo($"Categories analyzed: {result.CategoryBreakdown.Count}");
        _logger.LogInfo("");

        // Step 7: Calculate R_SSD Score (€/m²)
        _logger.LogStep("Calculating R_SSD Score");

        if (result.GrossFloorArea > 0)
        {
            // For example, a lifecycle cost of 2,500,000 over 1000 m² gives an R_SSD of 2500 €/m².
            // This includes the operational NPV only when energy is enabled.
            result.R_SSD = result.TotalLifecycleCost / result.GrossFloorArea;
            result.MaterialCostPerM2 = result.MaterialCost / result.GrossFloorArea;
            result.CarbonCostPerM2 = result.TotalCarbonCost / result.GrossFloorArea;

            if (context.IncludeOperationalEnergy)
            {
                // This is set only when energy is included, so otherwise it keeps its initial
                // value.
                result.EnergyCostPerM2 = result.TotalOperationalCost / result.GrossFloorArea;
            }

            _logger.LogInfo($"R_SSD Score: €{result.R_SSD:N2}/m²");
            _logger.LogInfo($"  Material: €{result.MaterialCostPerM2:N2}/m²");
            _logger.LogInfo($"  Carbon: €{result.CarbonCostPerM2:N2}/m²");
            if (context.IncludeOperationalEnergy)
            {
                _logger.LogInfo($"  Energy: €{result.EnergyCostPerM2:N2}/m²");
            }
        }
        else
        {
            _logger.LogWarning("Gross Floor Area = 0, cannot calculate R_SSD per m²");
        }

        _logger.LogInfo("");

        // The resolved-match C2/D check's record lookup, completed before the compliance pass.
        if (context.HmsCompliance?.Enabled == true)
            await _recordDatabaseResolver.ResolveAsync(elements);

        // HMS compliance: applied after the SSD totals.
        result.HmsCompliance = _hmsCalculator.Calculate(elements, result, context);
        if (result.HmsCompliance != null) _logger.LogInfo("");

        // Step 8: Final summary logging
        _logger.LogStep("Calculation Complete");
        _logger.LogInfo($"Material Cost: €{result.MaterialCost:N0}");
        // This divides by 1000 to convert kg to tonnes.
        _logger.LogInfo($"Carbon Emissions: {result.TotalCarbon:N0} kgCO2e ({result.TotalCarbon / 1000:N1} tCO2e)");
        _logger.LogInfo($"Carbon Cost: €{result.TotalCarbonCost:N0}");

        if (context.IncludeOperationalEnergy)
        {
            _logger.LogInfo($"Operational Energy: {result.TotalOperationalEnergy:N0} kWh/year");
            _logger.LogInfo($"Operational Cost (NPV): €{result.TotalOperationalCost:N0}");
        }

        _logger.LogInfo($"Total Lifecycle Cost: €{result.TotalLifecycleCost:N0}");

        if (result.GrossFloorArea > 0)
        {
            _logger.LogInfo($"Building Area: {result.GrossFloorArea:N0} m²");
            _logger.LogInfo($"R_SSD: €{result.R_SSD:N2}/m²");
        }

        return result;
    }

    /// <summary>
    /// Synchronous wrapper around <see cref="CalculateAsync"/>. Blocks until the async work completes. Kept for callers still on the sync signature.
    /// </summary>
    public SSDResult Calculate(List<ElementData> elements, CalculationContext context, double? grossFloorAreaM2 = null)
        => CalculateAsync(elements, context, grossFloorAreaM2).GetAwaiter().GetResult();

    /// <summary>
    /// Apply structural efficiency penalty to elements based on configuration
    /// Supports right-sizing - skip penalty when right-sizing is enabled
    /// </summary>
    private void ApplyStructuralEfficiencyPenalty(
        List<ElementData> elements,
        StructuralEfficiencyConfig? config)
    {
        if (config == null || !config.Enabled)
            return;

        if (config.RightSizingEnabled)
        {
            // Right-sizing mode: skip single-element penalty multiplier;
            // the sizing penalty is added in ApplyRightSizingTotals.
            foreach (var e in elements)
                e.StructuralEfficiencyMultiplier = 1.0;
            return;
        }

        int penaltyAppliedCount = 0;

        foreach (var element in elements)
        {
            // Skip non-structural elements or elements without CapacityRatio
            if (!element.CapacityRatio.HasValue)
            {
                element.StructuralEfficiencyMultiplier = 1.0;
                continue;
            }

            // This counts every element that has a ratio, including those whose multiplier comes
            // out at 1.0.
            penaltyAppliedCount++;

            double capacityRatio = element.CapacityRatio.Value;

            // Calculate penalty multiplier using use-rate-based steps
            double multiplier = config.CalculatePenaltyMultiplier(capacityRatio);
            element.StructuralEfficiencyMultiplier = multiplier;
            var colorGrade = config.GetColorGrade(capacityRatio);

            // Log significant penalties (multiplier > 1.0)
            if (multiplier > 1.0)
            {
                _logger.LogInfo($"Element {element.ElementId} ({element.ElementName}): " +
                    $"capacity ratio {capacityRatio:P0} → penalty multiplier {multiplier:F2}x");
            }
        }

        _logger.LogInfo($"Structural efficiency penalty applied to {penaltyAppliedCount} elements");
    }

    /// <summary>
    /// Add the right-sized material sizing penalty (over-provisioned waste and under-provisioned shortfall) into the SSD totals when right-sizing is enabled. The result is appended after the material cost is computed; the emitted totals are therefore:
    ///   SSD.TotalCost = MaterialCost + TotalCarbonCost + RightSizingPenalty
    /// StructuralEfficiencyPenaltyPercent is rebased against the subtotal (TotalCost before this penalty).
    /// </summary>
    private void ApplyRightSizingTotals(
        List<ElementData> elements,
        SSDResult result,
        StructuralEfficiencyConfig? config)
    {
        if (config is not { Enabled: true, RightSizingEnabled: true })
            return;

        var sizing = RightSizingCalculator.Apply(elements, config);
        result.RightSizing = sizing;
        result.StructuralEfficiencyPenalty = sizing.TotalPenaltyEur;

        // Subtotal before the right-sizing penalty: MaterialCost + TotalCarbonCost.
        double pre = result.TotalCost;
        result.TotalCost += sizing.TotalPenaltyEur;
        // For example, a subtotal of 100000 with a 5000 penalty gives 5%. A subtotal of zero or
        // less gives 0.
        result.StructuralEfficiencyPenaltyPercent =
            pre > 0 ? sizing.TotalPenaltyEur / pre * 100.0 : 0.0;

        _logger.LogInfo(
            $"Right-sized material penalty (range {sizing.RangeMin:0.##} to {sizing.RangeMax:0.##}," +
            $" {sizing.RangeNote}): waste EUR {sizing.WasteEur:N0} ({sizing.WasteKgCo2e:N0} kgCO2e)" +
            $" + shortfall EUR {sizing.ShortfallEur:N0} ({sizing.ShortfallKgCo2e:N0} kgCO2e)" +
            $" = EUR {sizing.TotalPenaltyEur:N0}, added to the SSD;" +
            $" coverage {sizing.CoverageShare.GetValueOrDefault():P0} of structural cost");
    }

    private static bool IsStructuralElement(string? category)
    {
        if (string.IsNullOrEmpty(category)) return false;

        string[] structuralCategories = { "Columns", "Beams", "Braces", "Beams and Columns", "Structural Foundations" };
        string lowerCategory = category.ToLower();

        return structuralCategories.Any(cat => lowerCategory.Contains(cat.ToLower()));
    }

    /// <summary>
    /// Calculate NPV of lifecycle operational energy cost
    /// </summary>
    private static double CalculateNPV(
        double annualCost,
        int lifetime,
        double discountRate,
        double escalationRate)
    {
        double totalNPV = 0;

        // Escalation starts in year 2 and discounting starts in year 1. For example, annual 1000
        // over 2 years at 5% discount and 2% escalation gives 1000/1.05 + 1020/1.1025 ≈ 952.38 +
        // 925.17 = 1877.55. A lifetime of zero or less gives 0.
        for (int year = 1; year <= lifetime; year++)
        {
            double escalatedCost = annualCost * Math.Pow(1 + escalationRate, year - 1);
            double discountedCost = escalatedCost / Math.Pow(1 + discountRate, year);
            totalNPV += discountedCost;
        }

        return totalNPV;
    }

    /// <summary>
    /// The reinforcement allowance. Adds a steel mass to each concrete element in proportion to its concrete volume, then costs it: the mass at the mapped rebar record's kgCO2e/kg, and when a steel price is available a purchase cost too. Both ride on top of the concrete element. Takes place before the totals are derived, so the allowance flows into the total carbon and the carbon cost. Overwrites an element's own ReinforcementKg/ReinforcementCarbonKg. A no-op for anything that is not concrete.
    /// </summary>
    private void ApplyReinforcementAllowance(
        List<ElementData> elements,
        CalculationContext context,
        SSDResult result)
    {
        var reinforcement = context.Reinforcement;
        if (reinforcement is not { Enabled: true }) return;

        _logger.LogStep("Applying reinforcement allowance");

        var kgPerM3 = reinforcement.FactorKgCo2ePerKg;
        if (reinforcement.FactorFellBackToDefault)
            _logger.LogWarning($"Mapped rebar record '{reinforcement.Rebar?.Name}' is in '{reinforcement.Rebar?.Unit}', which cannot be converted to kgCO2e/kg; using the default record instead");
        _logger.LogInfo($"Rebar record: {reinforcement.FactorSource}, {kgPerM3:0.###} kgCO2e/kg" +
            (reinforcement.FactorFellBackToDefault || reinforcement.Rebar is null
                ? string.Empty
                : $" (record value {reinforcement.Rebar.Value:0.###} {reinforcement.Rebar.Unit})"));
        result.ReinforcementRebarSource = reinforcement.FactorSource;
        result.ReinforcementFactorKgCo2ePerKg = kgPerM3;

        // The price per kg. A mapped rebar record that carries its own price wins. Should it not price the bar, fall back to the Steel class price from the cost database, then to the rebar price feed, and finally to nothing - the mass and its kgCO2e still go in and only the purchase cost is left at zero.
        var rebar = reinforcement.Rebar ?? RebarMaterial.CreateDefault();
        double costPerM3;
        string costSource;
        // A null, zero or negative record price falls through to the cost database.
        if (reinforcement.Rebar?.CostEurM3 is > 0)
        {
            costPerM3 = reinforcement.Rebar.CostEurM3.Value;
            costSource = "set by the user for the mapped rebar";
        }
        else
        {
            costPerM3 = _costService.GetPriceOrZero("Steel");
            costSource = $"Steel class price: {_costService.GetCostReference("Steel")}";

            // With no cost-database price and no record price, take the rebar price feed and scale it by this rebar's own density so the price and the mass-per-m3 agree.
            var feedPrice = costPerM3 > 0 ? null : _rebarPriceSource?.Get();
            if (feedPrice is { EurPerKg: > 0 })
            {
                costPerM3 = feedPrice.EurPerKg * rebar.EffectiveDensityKgM3;
                costSource = $"Rebar price from the price feed: {feedPrice.Reference}";
            }
        }
        var costPerKg = costPerM3 / rebar.EffectiveDensityKgM3;
        if (costPerM3 <= 0)
            _logger.LogWarning("No Steel price is available, so no purchase cost is added for the rebar");
        else
            _logger.LogInfo($"Rebar price: {costPerKg:0.###} EUR/kg ({costPerM3:N0} EUR/m3, {costSource})");
        result.ReinforcementCostSource = costPerM3 > 0 ? costSource : "no price available";

        // Steel mass per m3 of the element's cast concrete part, summed per category for the log.
        var byCategory = new SortedDictionary<string, (double Concrete, double Steel)>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in elements)
        {
            // Only the element's cast concrete part takes a steel allowance.
            var concreteVolume = 0.0;
            // When an element has layers, only its cast-concrete layers count, and the element's
            // own class is ignored.
            if (element.Layers is { Count: > 0 })
            {
                foreach (var layer in element.Layers)
                    if (IsCastConcrete(layer.MaterialClass, layer.MatchedRecordName))
                        concreteVolume += layer.VolumeM3;
            }
            else if (IsCastConcrete(element.MaterialClass, element.MatchedRecordName))
            {
                concreteVolume = element.Volume;
            }
            var originalSteelKg = reinforcement.SteelKg(element.Category, concreteVolume);
            // Elements with no cast concrete or no steel are skipped. Their existing
            // ReinforcementKg, ReinforcementCarbonKg and ReinforcementCost stay as they were.
            if (originalSteelKg <= 0) continue;

            // Steel kg times kgCO2e/kg gives the added kgCO2e, which every derived figure below (carbon cost, the category breakdown) reads.
            var extraKgCo2e = originalSteelKg * kgPerM3;
            element.ReinforcementKg = originalSteelKg;
            element.ReinforcementCarbonKg = extraKgCo2e;
            element.TotalCarbon += extraKgCo2e;
            // With no price, the steel mass and its kgCO2e are still added, and only the purchase
            // cost stays zero.
            var extraCost = costPerM3 > 0 ? originalSteelKg * costPerKg : 0.0;
            element.ReinforcementCost = extraCost;
            element.TotalCost += extraCost;
            result.ReinforcementCost += extraCost;
            // The whole element carbon is re-priced, not just the steel, so this overwrites the
            // carbon cost enrichment gave. For example, 5000 kgCO2e in total at €100/tCO₂e gives
            // €500. CalculateTotals sums this value, which is why the allowance must run after
            // enrichment and before the totals.
            element.CarbonCost = element.TotalCarbon / 1000.0 * context.CarbonTaxEurPerTco2;
            result.ReinforcementKg += originalSteelKg;
            result.ReinforcementCarbonKg += extraKgCo2e;

            var key = string.IsNullOrWhiteSpace(element.Category) ? "(no category)" : element.Category;
            // The log row accumulates concrete volume and steel mass per category key.
            var current = byCategory.TryGetValue(key, out var found) ? found : (0, 0);
            byCategory[key] = (current.Concrete + concreteVolume, current.Steel + originalSteelKg);
        }

        foreach (var row in byCategory)
            _logger.LogInfo($"  {row.Key}: {row.Value.Concrete:F1} m3 concrete x {reinforcement.KgPerM3For(row.Key):0.##} kg/m3 ({reinforcement.PercentFor(row.Key):0.##}% of volume) = {row.Value.Steel:N0} kg rebar, {row.Value.Steel * kgPerM3:N0} kgCO2e, {row.Value.Steel * costPerKg:N0} EUR");
        _logger.LogInfo($"Reinforcement allowance: {result.ReinforcementKg:N0} kg of rebar, {result.ReinforcementCarbonKg:N0} kgCO2e, {result.ReinforcementCost:N0} EUR");
        _logger.LogInfo("");
    }

    /// <summary>True for cast in-situ concrete, the only material the reinforcement allowance applies to. Counts a layer or element whose class is concrete AND whose own record (when it has matched one) is not a screed, mortar or plaster mix. With no matched record at all, concrete is accepted, so the allowance still applies in manual (no-API) mode.</summary>
    private static bool IsCastConcrete(string? materialClass, string? recordName)
    {
        if (!string.Equals(MaterialClassLocalizer.Normalize(materialClass), "Concrete",
                StringComparison.OrdinalIgnoreCase))
            return false;
        // An unmatched record still counts as concrete, which keeps the allowance working in
        // manual mode.
        if (string.IsNullOrEmpty(recordName)) return true;
        // The match is a case-insensitive substring test on the record name, so a record whose
        // name contains "mortar" anywhere is excluded.
        return recordName.IndexOf("screed", StringComparison.OrdinalIgnoreCase) < 0
            && recordName.IndexOf("mortar", StringComparison.OrdinalIgnoreCase) < 0
            && recordName.IndexOf("plaster", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// The HMS average-value proxy stages. Folds the HMS default A4/A5/C1-C4
    /// per m2 into the total, scaled by the SSD's gross floor area. Iceland only, as
    /// those averages are the HMS Icelandic reference data. Independent of
    /// HmsCompliance.
    /// </summary>
    private void ApplyHmsProxyStages(SSDResult result, CalculationContext context)
    {
        if (!context.IncludeHmsProxyStages) return;

        var stages = new HmsProxyStagesResult
        {
            Source = "HMS Icelandic average values (hms.is/lifsferilsgreining/islensk-medaltalsgildi-lca)",
        };
        result.HmsProxyStages = stages;

        // Outside IS the result still carries a proxy object with a note, but no stages, and
        // Applied is not set.
        if (!string.Equals(context.Region, "IS", StringComparison.OrdinalIgnoreCase))
        {
            stages.Note = "The HMS averages are Icelandic, so they are not added outside Iceland.";
            _logger.LogInfo("HMS proxy stages requested but the region is not IS; not applied.");
            return;
        }

        if (result.GrossFloorArea <= 0)
        {
            stages.Note = "The HMS averages are per m2 of floor area, and no floor area was given, so they are not added.";
            _logger.LogWarning("HMS proxy stages requested but the floor area is 0; not applied.");
            return;
        }

        var defaults = HmsReferenceData.Default.StageDefaults;
        var items = new (string Code, HmsReferenceData.StageDefault? Value)[]
        {
            ("A4", defaults.A4),
            ("A5", defaults.A5),
            ("C1", defaults.C1),
            ("C2", defaults.C2),
            ("C3", defaults.C3),
            ("C4", defaults.C4),
        };

        foreach (var (code, def) in items)
        {
            // Stages with no default value are left out of both the list and the sums.
            if (def is null) continue;
            stages.Stages.Add(new HmsProxyStageItem
            {
                Code = code,
                Label = def.LabelEn,
                KgCo2ePerM2 = def.KgCo2ePerM2,
                KgCo2e = def.KgCo2ePerM2 * result.GrossFloorArea,
            });
        }

        stages.GrossFloorAreaM2 = result.GrossFloorArea;
        stages.TotalKgCo2e = stages.Stages.Sum(s => s.KgCo2e);
        stages.TotalKgCo2ePerM2 = stages.Stages.Sum(s => s.KgCo2ePerM2);
        // For example, 50 kgCO2e/m2 over 1000 m2 gives 50000 kg, which is 50 t at €100 = €5000.
        stages.CarbonCostEur = stages.TotalKgCo2e / 1000.0 * context.CarbonTaxEurPerTco2;
        stages.Applied = true;
        stages.Note = $"Includes HMS average values for the stages after A1-A3 (A4, A5, C1 to C4): {stages.TotalKgCo2ePerM2:N1} kgCO2e/m2 over {result.GrossFloorArea:N0} m2.";

        // Fold the proxy into the SSD aggregates (carbon + its carbon cost).
        result.TotalCarbon += stages.TotalKgCo2e;
        result.TotalCarbonCost += stages.CarbonCostEur;
        result.TotalCost += stages.CarbonCostEur;

        _logger.LogInfo($"HMS proxy stages added: {stages.TotalKgCo2e:N0} kgCO2e (EUR {stages.CarbonCostEur:N0} carbon cost).");
    }

    /// <summary>
    /// Calculate total volumes and costs with inclusion criteria
    /// </summary>
    private void CalculateTotals(List<ElementData> elements, SSDResult result, double carbonTax)
    {
        result.TotalVolume = elements.Sum(e => e.Volume);
        result.TotalCarbon = elements.Sum(e => e.TotalCarbon);
        // MaterialCost is the distributed cost: each element's M3.EUR scaled by the per-element structural-efficiency multiplier (>= 1; 1 = no penalty), plus its reinforcement cost.
        result.MaterialCost = elements.Sum(e => e.Volume * e.MaterialCost * e.StructuralEfficiencyMultiplier + e.ReinforcementCost);
        result.TotalCarbonCost = elements.Sum(e => e.CarbonCost);

        // Distributed-cost total: material cost plus carbon cost.
        result.TotalCost = result.MaterialCost + result.TotalCarbonCost;

        // Total structural-efficiency penalty (cost added by the multiplier). Zero when
        // no element got a multiplier > 1.
        double penalty = elements.Sum(e => e.Volume * e.MaterialCost * (e.StructuralEfficiencyMultiplier - 1.0));
        result.StructuralEfficiencyPenalty = penalty;
        // % of the pre-penalty (base) material cost: penalty / (MaterialCost - penalty).
        if (result.MaterialCost > 0) result.StructuralEfficiencyPenaltyPercent = penalty / (result.MaterialCost - penalty) * 100.0;

        // Calculate average capacity ratio over the ratios within the 0-50x band; ratios outside it are left out.
        var elementsWithCapacityRatio = elements.Where(e => e.CapacityRatio.HasValue).ToList();
        var cappedRatios = elementsWithCapacityRatio
            .Select(e => e.CapacityRatio!.Value)
            .Where(r => r >= 0.0 && r <= 50.0)
            .ToList();
        if (cappedRatios.Count > 0)
            result.AverageCapacityRatio = cappedRatios.Average();

        _logger.LogInfo($"Total Volume: {result.TotalVolume:F1} m³");
        _logger.LogInfo($"Total Carbon: {result.TotalCarbon:N0} kgCO2e ({result.TotalCarbon / 1000:N1} tCO2e)");
        _logger.LogInfo($"Material Cost (base): €{result.MaterialCost - result.StructuralEfficiencyPenalty:N0}");

        if (result.StructuralEfficiencyPenalty > 0)
        {
            _logger.LogInfo($"Structural Efficiency Penalty: €{result.StructuralEfficiencyPenalty:N0} ({result.StructuralEfficiencyPenaltyPercent:F1}%)");
        }

        _logger.LogInfo($"Material Cost (total): €{result.MaterialCost:N0}");
        _logger.LogInfo($"Carbon Cost (@ €{carbonTax}/tCO2e): €{result.TotalCarbonCost:N0}");
        _logger.LogInfo($"Total Cost (Material + Carbon): €{result.TotalCost:N0}");

        if (result.AverageCapacityRatio.HasValue)
        {
            _logger.LogInfo($"Average Capacity Ratio: {result.AverageCapacityRatio:P1}");
        }

        // Calculate carbon cost percentage
        if (result.TotalCost > 0 && result.TotalCarbonCost > 0)
        {
            double carbonPercentage = (result.TotalCarbonCost / result.TotalCost) * 100;
            _logger.LogInfo($"Carbon Cost is {carbonPercentage:F1}% of Total Cost");
        }
    }

    private static string NormalizeMaterialClass(string? materialClass)
        => BrasaVan.Materials.Contracts.MaterialClass.Normalize(materialClass);

    /// <summary>
    /// Generate category breakdown with data availability tracking and capacity ratio details
    /// </summary>
    private List<CategoryBreakdown> GenerateCategoryBreakdown(List<ElementData> elements)
    {
        var breakdown = elements
            .GroupBy(e => e.Category)
            .Select(g =>
            {
                var bdown = new CategoryBreakdown
                {
                    Category = g.Key,
                    ElementCount = g.Count()
                };

                bdown.TotalVolume = g.Sum(e => e.Volume);
                bdown.TotalCarbon = g.Sum(e => e.TotalCarbon);
                // Same distributed-cost semantics as CalculateTotals, plus the right-sizing penalty.
                bdown.MaterialCost = g.Sum(e => e.Volume * e.MaterialCost * e.StructuralEfficiencyMultiplier + e.ReinforcementCost);
                bdown.TotalCarbonCost = g.Sum(e => e.CarbonCost);
                // This adds each element's own right-sizing penalty when it carries one. The
                // top-level total instead adds the penalty once, from the sizing result.
                bdown.TotalCost = bdown.MaterialCost + bdown.TotalCarbonCost
                    + g.Sum(e => e.RightSizing?.PenaltyEur ?? 0.0);
                bdown.AverageConfidence = g.Average(e => e.Confidence);

                // v2: Include operational energy cost NPV
                bdown.OperationalEnergyCost = g.Sum(e => e.OperationalEnergyCost);
                bdown.OperationalEnergy = g.Sum(e => e.OperationalEnergyAnnual);

                // Capacity Ratio aggregation
                var structuralElements = g.Where(e => e.CapacityRatio.HasValue).ToList();
                bdown.StructuralElementsAnalyzed = structuralElements.Count;

                if (structuralElements.Count > 0)
                {
                    bdown.AverageCapacityRatio = structuralElements.Average(e => e.CapacityRatio!.Value);
                }

                // Incl. the right-sizing penalty, same as the total.
                bdown.StructuralEfficiencyPenalty =
                    g.Sum(e => e.Volume * e.MaterialCost * (e.StructuralEfficiencyMultiplier - 1.0))
                    + g.Sum(e => e.RightSizing?.PenaltyEur ?? 0.0);

                // Track material carbon breakdown for MaterialCarbonBreakdown table
                bdown.MaterialCarbonBreakdown = g.GroupBy(e => NormalizeMaterialClass(e.MaterialClass))
                    .ToDictionary(
                        mg => mg.Key,
                        mg => mg.Sum(e => e.TotalCarbon)
                    );

                return bdown;
            })
            .OrderByDescending(c => c.TotalCost)
            .ToList();

        // Log breakdown
        foreach (var category in breakdown)
        {
            _logger.LogInfo($"Category: {category.Category}");
            _logger.LogInfo($"  Elements: {category.ElementCount}");

            if (category.StructuralElementsAnalyzed > 0)
            {
                _logger.LogInfo($"  Structural Elements: {category.StructuralElementsAnalyzed} analyzed");
                if (category.AverageCapacityRatio.HasValue)
                {
                    _logger.LogInfo($"  Average Capacity Ratio: {category.AverageCapacityRatio:P1}");
                }
                if (category.StructuralEfficiencyPenalty > 0)
                {
                    _logger.LogInfo($"  Structural Efficiency Penalty: €{category.StructuralEfficiencyPenalty:N0}");
                }
            }

            _logger.LogInfo($"  Carbon: {category.TotalCarbon:N0} kgCO2e");
            _logger.LogInfo($"  Material Cost: €{category.MaterialCost:N0}");
            _logger.LogInfo($"  Carbon Cost: €{category.TotalCarbonCost:N0}");

            // v2: Log operational energy
            if (category.OperationalEnergyCost > 0)
            {
                _logger.LogInfo($"  Operational Energy: {category.OperationalEnergy:N0} kWh/yr");
                _logger.LogInfo($"  Operational Cost: €{category.OperationalEnergyCost:N0}");
            }

            _logger.LogInfo($"  Total Cost: €{category.TotalCost:N0}");
        }

        return breakdown;
    }
}
