using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Autodesk.Revit.UI;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Revit.Services;
using BrasaVan.AI.UI;
using BrasaVan.Revit.Commands;
using BrasaVan.StructuralAnalysis.Core;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using System.Windows.Resources;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Views;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for the Sustainability Dashboard.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        #region Public Methods

        /// <summary>
        /// Initiates the sustainability calculation process asynchronously.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task CalculateAsync()
        {
            DortaRex.Instance.Info("User clicked ANALYZE - starting sustainability calculation");
            _cancellationTokenSource = new CancellationTokenSource();
            IsCalculating = true;
            IsMaterialCalculating = true;
            IsCarbonCalculating = true;
            IsEnergyCalculating = true;
            IsStructuralCalculating = true;
            ProgressValue = 0;
            // Each run starts a fresh calculation log, so the detailed log shows only this run.
            _logger.Clear();
            var calculationStart = DateTime.Now;

            try
            {
                // Extract region code from selected region (e.g., "AT - AUSTRIA" -> "AT")
                var regionCode = ExtractRegionCode(SelectedRegion);
                var calcContext = new CalculationContext
                {
                    Region = regionCode,
                    IncludeHmsProxyStages = IncludeHmsProxyStages,
                    UseAutoMode = UseAutoMode,
                    CarbonTaxEurPerTco2 = CarbonPrice,
                    IncludeOperationalEnergy = IncludeOperationalEnergy,
                    Reinforcement = BuildReinforcementAllowance(),
                    ClimateCity = IncludeOperationalEnergy ? ExtractCityFromClimate(SelectedClimate) : null,
                    ElectricityPriceEurPerKwh = ElectricityPrice,
                    OccupancyType = SelectedOccupancyType,
                    VentilationStrategy = SelectedVentilationStrategy,
                    BuildingLifetimeYears = BuildingLifetimeYears,
                    DiscountRate = DiscountRate,
                    EscalationRate = EscalationRate,
                    ProjectName = _uidoc.Document.Title,
                    StructuralEfficiencyConfig = BuildStructuralEfficiencyConfig()
                };

                // Step 1: Extract GFA from Revit elements
                var totalGfa = RevitGfaExtractor.Extract(_uidoc.Document, _logger, out var gfaExclusions, _countRoofDecksInGfa);
                GfaExclusions = gfaExclusions; // Surface to UI

                // Show the active settings either once per session, or again whenever the
                // detected profile is one the user hasn't yet seen (e.g. switching to a
                // different building that resolves to another city/climate zone).
                var regionWarningText = IncludeOperationalEnergy && HasRegionWarning ? RegionWarning : "";
                // An empty warning is never "new". A warning counts as new only when its text
                // differs from the one last confirmed, so the same warning does not re-open the
                // review on every run.
                var regionWarningIsNew = regionWarningText.Length > 0 && regionWarningText != _acknowledgedRegionWarning;
                var showAnalysisReview = !_hasShownSettingsSummaryThisSession || regionWarningIsNew;

                // Step 1b: read the design facts (levels, walls, columns, floors, roof) back from
                // the model so the user sees what the model has and fixes it before sending. Runs
                // only when the review is actually shown, so subsequent runs stay automatic.
                StructuralReviewSummary? structuralReview = null;
                // Structural facts are read only when the settings summary will be shown.
                // Otherwise the dialog receives null for them.
                if (showAnalysisReview && StructuralEfficiencyEnabled)
                {
                    // ConfigureAwait(true) keeps the rest of this method on the UI thread, which
                    // the dialog and the bound progress properties below require.
                    structuralReview = await TryExtractStructuralReviewForReviewDialogAsync(
                        calcContext.ProjectName).ConfigureAwait(true);
                }

                _logger.LogInfo($"Carbon Price: €{CarbonPrice}/tonne");
                _logger.LogInfo($"Operational Energy: {(IncludeOperationalEnergy ? "ENABLED" : "DISABLED")}");
                if (IncludeOperationalEnergy)
                {
                    _logger.LogInfo($"Climate: {calcContext.ClimateCity}");

                    // Surface the report/region mismatch warning in the calculation log so the
                    // user can see exactly which analysis-region fallback was applied.
                    if (HasRegionWarning)
                        _logger.LogWarning(RegionWarning);

                    _logger.LogInfo($"Electricity Price: €{ElectricityPrice}/kWh");
                }

                ProgressMessage = "Extracting model geometry...";
                ProgressValue = 5;

                // Step 2: Extract geometry from Revit
                _currentElements = await _scanner.ScanAsync(_cancellationTokenSource.Token);
                // The quantity review is filled from the fresh scan before the dialog decision
                // below reads QuantityReviewItems.Count.
                UpdateQuantityReview(_currentElements);

                _logger.LogStep($"Scanned {_currentElements.Count} elements from Revit");
                ActivateMappingScope(_currentElements);

                // Mirror the scanned list across the cross-step services so the map and the API
                // see the same data. Publishing each step's output here guarantees the API body
                // reflects everything we applied.
                _carbonMappingService?.ApplyMappingsToElements(_currentElements);
                // These run in order, each on the already updated list, before the mapping grid
                // loads the rows.
                _instanceOverrideService?.ApplyOverridesToElements(_currentElements);
                _layerOverrideService?.ApplyOverridesToElements(_currentElements);
                MappingViewModel?.LoadRows(_currentElements);

                // Let the model parameters fill in any field the user hasn't overridden, then
                // show the review - per-element material, dimensions, the route taken and what
                // it multiplies out to - so the numbers the service will compute are verified
                // once, up-front, rather than discovered from a bad report afterwards.
                var autoMappingReview = await RunAutoMappingStepAsync().ConfigureAwait(true);
                // The dialog opens whenever there is anything to confirm: the settings summary,
                // auto-mapping results, or quantity rows. A run with none of these goes straight
                // to analysis.
                if (showAnalysisReview || autoMappingReview?.HasContent == true || QuantityReviewItems.Count > 0)
                {
                    var dialog = new AnalysisReviewDialog(
                        showAnalysisReview
                            ? new AnalysisSettingsSummary
                            {
                                Region = regionCode,
                                ClimateCity = calcContext.ClimateCity,
                                BuildingType = SelectedBuildingType,
                                GrossFloorAreaM2 = totalGfa,
                                LiveLoadKnPerM2 = DefaultLiveLoad,
                                StructuralEfficiencyEnabled = _structuralEfficiencyEnabled,
                                OptimalCapacityRatio = _optimalCapacityRatio,
                                MinimumAcceptableRatio = _minimumAcceptableRatio,
                                ElectricityPriceEurPerKwh = ElectricityPrice,
                                BuildingLifetimeYears = BuildingLifetimeYears,
                                HmsComplianceEnabled = _hmsComplianceEnabled,
                                RegionWarning = regionWarningText
                            }
                            : null,
                        structuralReview,
                        selectInModel: SelectElementsInModel,
                        mapping: autoMappingReview,
                        quantities: QuantityReviewItems.ToList());
                    var reviewStart = DateTime.Now;
                    // The run goes ahead only when the window returned true and the dialog itself
                    // recorded a confirmation. Closing the window any other way counts as
                    // declining.
                    var confirmed = dialog.ShowDialog() == true && dialog.Confirmed;
                    // Time spent in the review dialog is pushed onto the start time, so the
                    // reported duration counts only the machine's work. For example, a 10 s run
                    // with 4 s spent reading the dialog reports "Calculated in 6.0s".
                    calculationStart += DateTime.Now - reviewStart;
                    if (!confirmed)
                    {
                        // "Correct mapping" isn't a cancel - the user is chasing a material that
                        // fell through (e.g. GP1-8 -> timber). Open the map on exactly those
                        // records so they can fix them; a Recalculate starts at extraction.
                        if (dialog.CorrectMappingRequested)
                            OpenMappingForCorrection();
                        // Throwing the cancellation type sends a declined review to the cancel
                        // handler. That handler resets progress quietly, without an error dialog
                        // or a sign-in reset.
                        throw new OperationCanceledException(
                            "User declined the analysis review.");
                    }
                    if (showAnalysisReview)
                    {
                        // Only a confirmed settings summary marks the session as reviewed. A
                        // dialog opened just for mapping or quantity rows leaves both flags
                        // untouched, so the summary still appears on the next run.
                        _hasShownSettingsSummaryThisSession = true;
                        _acknowledgedRegionWarning = regionWarningText;
                    }
                }

                _logger.LogInfo($"Gross Floor Area: {totalGfa:N2} m²");

                // Step 3: Run STR analysis in parallel with sustainability API when Structural
                // Efficiency is enabled. This is a pragmatic "Option A" implementation: keep
                // the dashboard's single sequential API call for now, but overlap STR extraction
                // and analysis with the response so the existing two-pass flow remains valid.
                var strAnalysisTask = Task.CompletedTask;
                if (StructuralEfficiencyEnabled)
                {
                    _logger.LogInfo("Structural Efficiency enabled - STR analysis running in parallel with sustainability API");
                    ProgressMessage = "Calculating structural capacity ratios...";
                    ProgressValue = 15;

                    // Invalidate cached results and SkyCiv model if the model may have changed.
                    // If the "Extract & Analyze" button just ran, its populated cache must be
                    // preserved — skip the invalidation so the dashboard reuses the fresh data.
                    var cache = AnalysisSessionCache.ForDocument(_uidoc?.Document?.PathName ?? "Unsaved");
                    // IsModelDirty is left alone only right after a fresh "Extract & Analyze", so
                    // its cached results are reused. The SkyCiv model below is cleared on every
                    // run regardless.
                    if (!_skipNextStrExtraction)
                    {
                        cache.IsModelDirty = true;
                    }
                    cache.SkyCivModel = null;

                    // The task is started but not awaited here. The DTO building and the phase-1
                    // call below overlap with it, and it is awaited only in the phase-2 branch.
                    strAnalysisTask = RunStrAnalysisAsync();
                }

                // Step 4: Send to Sustainability Engine
                ProgressMessage = "Calling Sustainability Engine API...";
                ProgressValue = 40;

                // A floor area of zero or below goes out as null rather than 0.
                var projectDto = new ProjectSettingsDto
                {
                    Name = calcContext.ProjectName,
                    Region = calcContext.Region,
                    ModelLanguage = ModelLanguageCode,
                    BuildingLifetimeYears = calcContext.BuildingLifetimeYears,
                    IncludeOperationalEnergy = calcContext.IncludeOperationalEnergy,
                    IncludeHmsProxyStages = calcContext.IncludeHmsProxyStages,
                    GrossFloorAreaM2 = totalGfa > 0 ? totalGfa : null,
                    ClimateCity = calcContext.ClimateCity,
                    ElectricityPrice = calcContext.ElectricityPriceEurPerKwh,
                    OccupancyType = calcContext.OccupancyType.ToString(),
                    VentilationStrategy = calcContext.VentilationStrategy.ToString(),
                    DiscountRate = calcContext.DiscountRate,
                    EscalationRate = calcContext.EscalationRate,
                    ReinforcementAllowance = calcContext.Reinforcement is null ? null : new ReinforcementAllowanceDto
                    {
                        Enabled = calcContext.Reinforcement.Enabled,
                        KgPerM3ByCategory = calcContext.Reinforcement.KgPerM3ByCategory,
                        ApplyExposedUplift = calcContext.Reinforcement.ApplyExposedUplift,
                        RebarMaterial = calcContext.Reinforcement.Rebar is null ? null : new RebarMaterialDto
                        {
                            Name = calcContext.Reinforcement.Rebar.Name,
                            Source = calcContext.Reinforcement.Rebar.Source,
                            RecordIdentifier = calcContext.Reinforcement.Rebar.RecordIdentifier,
                            Value = calcContext.Reinforcement.Rebar.Value,
                            Unit = calcContext.Reinforcement.Rebar.Unit,
                            DensityKgM3 = calcContext.Reinforcement.Rebar.DensityKgM3,
                            Confidence = calcContext.Reinforcement.Rebar.Confidence,
                            CostEurM3 = calcContext.Reinforcement.Rebar.CostEurM3
                        }
                    }
                };

                // Carbon is always priced at the user's own rate. The method and level are fixed
                // to "custom".
                var carbonPricingDto = new CarbonPricingDto
                {
                    Method = "custom",
                    Level = "custom",
                    CustomPricePerTco2 = calcContext.CarbonTaxEurPerTco2
                };

                // Map Revit elements to API ElementDtos. CapacityRatio, when present, has already
                // been resolved per-element — by the SkyCiv solver when this run requests STR
                // sizing, or straight off the element's own envelope-ratio parameter when it
                // does not. Either way the API can penalise embodied-carbon and cost against
                // how loaded each element is relative to its design target.
                var elementDtos = _currentElements
                    .Where(ed => ed.Volume > 0 && !string.IsNullOrEmpty(ed.MaterialClass))
                    .Select(ed =>
                    {
                        // Ground truth for a user override: the instance keeps the exact record
                        // the user pinned. Only with nothing pinned is the rule-level map consulted.
                        double? eci; string eciUnit; var eciInstanceLevel = false;
                        string? eciName = null; string? eciSource = null; string? eciChosenBy = null;
                        // Starts from the scanned density; the mapping may supply one when the
                        // scan had none.
                        var rebarDensity = ed.MaterialDensity;
                        // A per-element cost override rides to the API the same way the rate
                        // does, so it drives the report row's basis - see CostEurM3Override.
                        var costOverride = ed.CostEurM3Override.GetValueOrDefault() > 0
                            ? ed.CostEurM3Override
                            : null;
                        if (ed.EmbodiedCarbon > 0)
                        {
                            // ECI arrived with the element itself; it is credited to the user
                            // together with the record name and source it was taken from.
                            eci = ed.EmbodiedCarbon;
                            // A missing unit is taken as per cubic metre.
                            eciUnit = ed.CarbonUnit ?? "kgCO2e/m3";
                            eciInstanceLevel = ed.HasInstanceCarbonOverride;
                            eciName = ed.CarbonRecordNameOverride;
                            eciSource = ed.CarbonDatabaseSourceOverride;
                            eciChosenBy = "user";
                        }
                        else
                        {
                            // Reached only when the element carries no positive ECI of its own.
                            // The rule-level map is keyed by family and type name.
                            var mapping = _carbonMappingService?.FindMapping(ed.FamilyName, ed.FamilyTypeName);
                            // A mapping counts only when its carbon status is identified.
                            // Otherwise ECI, unit, name, source and chooser all stay null, and the
                            // API resolves the element itself.
                            var resolved = mapping != null && MappingStatus.IsIdentified(MappingStatus.Carbon(mapping));
                            eci = resolved ? mapping!.EmbodiedCarbonKgCo2eM3 : null;
                            eciUnit = resolved ? (mapping!.CarbonUnit ?? "kgCO2e/m3") : null;
                            // The database record that resolved this element, with the user's own
                            // geometry names alongside it.
                            eciName = resolved ? MatchedRecordSummary.FromMapping(
                                mapping!.MaterialDataName,
                                new[] { mapping.OriginalRevitMaterialName, ed.MaterialName }) : null;
                            // The source is sent only alongside a record name, so the API never
                            // receives an origin with no record.
                            eciSource = eciName != null ? mapping!.DatabaseSource : null;
                            // A mapping result is credited to the user in the same way as a direct
                            // override.
                            eciChosenBy = resolved ? "user" : null;

                            // Mapping fallbacks for the rebar option, which needs density and cost
                            // rather than embodied carbon. Embodied carbon itself is 0 here and is
                            // left untouched.
                            if (rebarDensity <= 0 && resolved && mapping!.Density > 0)
                                rebarDensity = mapping.Density;
                            // The element's own cost override wins, and a zero or negative value
                            // counts as none. The mapping's cost is used only when the map marks
                            // it as user-overridden and positive.
                            if (costOverride == null && mapping is { CostOverridden: true, CostEurM3: > 0 })
                                costOverride = mapping.CostEurM3;
                        }

                        return new ElementDto
                        {
                            // UniqueId is stable across runs; the int fallback covers elements whose
                            // UniqueId failed to read (very rare - corrupted documents or linked models)
                            // so the API still gets a non-empty identifier to key the response on.
                            ElementId = !string.IsNullOrEmpty(ed.UniqueId) ? ed.UniqueId : ed.ElementId.ToString(),
                            ElementName = !string.IsNullOrWhiteSpace(ed.ElementName)
                                ? ed.ElementName
                                : (string.IsNullOrWhiteSpace(ed.FamilyName)
                                    ? null
                                    : $"{ed.FamilyName}:{ed.FamilyTypeName}"),
                            Category = ed.Category,
                            MaterialClass = ed.MaterialClass,
                            MaterialName = ed.MaterialName,
                            VolumeM3 = ed.Volume,
                            CapacityRatio = ed.CapacityRatio,
                            CapacitySizing = ed.CapacitySizing,
                            EciKgCo2eM3Override = eci,
                            EciCarbonUnit = eciUnit,
                            EciOverrideIsInstanceLevel = eciInstanceLevel,
                            // Name and origin travel with the instance value; the mapping lookup
                            // knows both where its own value came from.
                            EciRecordName = eci is not null ? eciName : null,
                            EciDatabaseSource = eci is not null && eciName is not null ? eciSource : null,
                            EciChosenBy = eci is not null ? eciChosenBy : null,
                            CostEurM3Override = costOverride,
                            LengthM = ed.LengthM,
                            // Send the rebar mass basis whenever the element has a density, even
                            // for a native element.
                            MaterialDensityKgM3 = rebarDensity > 0 ? rebarDensity : null,
                            StatedStrengthMpa = ed.StatedStrengthMpa,
                            DensitySource = rebarDensity > 0 ? (ed.DensitySource ?? "model") : null,
                            EciRecordDensityKgM3 = eci is not null && ed.EciRecordDensity > 0
                                ? ed.EciRecordDensity : null,
                            // Geometry so the API can tell a layered envelope - whose describing
                            // layers already carry their own embodied carbon - from a single-material
                            // structural element that still needs its own governing constituent.
                            AreaM2 = ed.AreaM2,
                            ThicknessM = ed.ThicknessM,
                            SurfaceType = ed.SurfaceType,
                            Orientation = ed.Orientation,
                            UValueOverride = ed.UValueOverride,
                            EnvelopeAreaM2 = ed.EnvelopeAreaM2,
                            WallFunction = ed.WallFunction,
                            WallOnFootprintBoundary = ed.WallOnFootprintBoundary,
                            // Shares the WallFunction gate: the flag only means something for a wall.
                            WallIsAccessory = ed.WallFunction is null ? null : ed.WallIsAccessory,
                            // Only a wall has a level the estimator can enter, so the value ships
                            // exactly when a wall function does.
                            WallLevel = ed.WallFunction is not null ? ed.Level : null,
                            Layers = ed.Layers?.Count > 0
                                ? ed.Layers.Select(l => new MaterialLayerDto
                                {
                                    MaterialName = l.MaterialName,
                                    MaterialClass = l.MaterialClass,
                                    ThicknessM = l.ThicknessM,
                                    VolumeM3 = l.VolumeM3,
                                    DensityKgM3 = l.DensityKgM3,
                                    DensitySource = l.DensityKgM3 > 0 ? (l.DensitySource ?? "model") : null,
                                    StatedStrengthMpa = l.StatedStrengthMpa,
                                    EciKgCo2eM3Override = l.EmbodiedCarbonKgCo2eM3Override,
                                    EciCarbonUnit = l.CarbonUnitOverride,
                                    // Record name and origin travel with the value, captured
                                    // at commit rather than searched back out of the list.
                                    EciRecordName = l.EmbodiedCarbonKgCo2eM3Override is not null
                                        ? l.RecordNameOverride : null,
                                    EciDatabaseSource = l.EmbodiedCarbonKgCo2eM3Override is not null && l.RecordNameOverride is not null
                                        ? l.DatabaseSourceOverride : null,
                                    // A layer-level value is always the user's choice.
                                    EciChosenBy = l.EmbodiedCarbonKgCo2eM3Override is not null
                                        ? "user" : null,
                                    // Per-layer density of a structural constituent, so the API can
                                    // turn a layer's cost from EUR/m3 into EUR/kg.
                                    EciRecordDensityKgM3 = l.EmbodiedCarbonKgCo2eM3Override is not null && l.EciRecordDensity > 0
                                        ? l.EciRecordDensity : null,
                                    IsStructural = l.IsStructural,
                                    // ECO-300: identifies the SkyCiv sub-member to write the per-member
                                    // governing ratio back to, in the same order the API's κ pass emits.
                                    MaterialId = l.MaterialId,
                                    LayerIndex = l.LayerIndex,
                                    CostEurM3Override = l.CostEurM3Override
                                }).ToList()
                                : null
                        };
                    }).ToList();

                var document = _uidoc?.Document;

                // While STR is still in flight its ratios are not ready, so phase 1 goes without
                // structural data and phase 2 below carries it once the analysis completes.
                var strAnalysisPending = StructuralEfficiencyEnabled && !strAnalysisTask.IsCompleted;
                // With Structural Efficiency off, the task is already complete, so this is false
                // and the run stays single-pass. It is also false when STR finished before this
                // point, in which case its ratios go out with phase 1.
                if (StructuralEfficiencyEnabled && strAnalysisTask.IsCompleted)
                {
                    // STR already finished, so its ratios are final for this run. An exception
                    // from STR surfaces here and ends the run through the general error handler.
                    await strAnalysisTask;
                    var ratios = _currentElements?
                        .Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value >= 0 && e.CapacityRatio.Value <= 50)
                        .Select(e => e.CapacityRatio!.Value)
                        .ToList() ?? new List<double>();
                    // Only ratios from 0 to 50 count toward the maximum. For example, ratios 0.8,
                    // 1.2 and 120 give 1.2, and a run with no usable ratio gives null.
                    MaxCapacityRatio = ratios.Count > 0 ? ratios.Max() : (double?)null;
                    IsStructuralCalculating = false;
                }

                // These DTOs leave out elements with zero volume or no material class, so the list
                // can be shorter than the scan. Phase 2 changes CapacityRatio on these same
                // objects, so this stored list ends up carrying the phase-2 ratios.
                _lastElementDtos = elementDtos;
                _lastProjectDto = projectDto;
                _lastCarbonPricingDto = carbonPricingDto;

                // Built from the cache before the call, but sent only when STR is not pending. A
                // pending run sends null here and rebuilds the payload for phase 2.
                var structuralResultsDto = BuildStructuralResultsDtoFromCache(document);

                _logger.LogStep($"Calling Sustainability Engine API (phase 1) - {elementDtos.Count} elements, STR data={structuralResultsDto != null && !strAnalysisPending}");

                // Both API calls take the run's token, so cancelling stops the request and lands
                // in the cancellation handler.
                _currentUnified = await _sustainabilityEngineClient.AnalyzeAsync(
                    elementDtos,
                    projectDto,
                    carbonPricingDto,
                    strAnalysisPending ? null : structuralResultsDto,
                    BuildStructuralEfficiencyConfig(),
                    structuralAdequacyLiveLoadKnPerM2: DefaultLiveLoad,
                    hmsCompliance: BuildHmsComplianceConfig(),
                    cancellationToken: _cancellationTokenSource?.Token ?? CancellationToken.None);
                // Runs only after phase 1. The phase-2 response does not pass through it.
                SyncReplacedMappings(_currentUnified);

                _logger.LogInfo($"API response received - Success={_currentUnified?.Success}, " +
                    $"Elements={_currentUnified?.Elements?.Count ?? 0}, " +
                    $"Sustainability={(_currentUnified?.Sustainability != null ? "present" : "NULL")}, " +
                    $"Structural={(_currentUnified?.Structural != null ? "present" : "null")}");
                DalmeZa.DortaRex.Instance.Info($"[CalculateAsync] Unified response - Success={_currentUnified?.Success}, " +
                    $"Elements={_currentUnified?.Elements?.Count ?? 0}, " +
                    $"Sustainability={(_currentUnified?.Sustainability != null ? "present" : "NULL")}");

                // Extract SSDResult from unified response for the dashboard
                _currentResult = ExtractSSDResultFromUnified(_currentUnified);
                if (_currentResult != null)
                {
                    _logger.LogInfo($"SSDResult extracted - R_SSD={_currentResult.R_SSD:N2} €/m², " +
                        $"Elements={_currentResult.TotalElements}, " +
                        $"Categories={_currentResult.CategoryBreakdown?.Count ?? 0}");
                }
                else
                {
                    _logger.LogWarning("SSDResult is null - dashboard will attempt to display from unified response directly");
                }
                // When phase 2 follows, the HMS result is announced only after it, so listeners
                // never see the structural-free phase-1 standard as final.
                if (!strAnalysisPending) NotifyHmsResultChanged();
                // A two-phase run raises AnalysisCompleted twice, once here with the phase-1
                // response and once after phase 2. Subscribers must tolerate being replaced.
                AnalysisCompleted?.Invoke(_currentUnified, ProjectName);

                // A run with Structural Efficiency on computes its ratios inside this call; that
                // cache holds the PREVIOUS run's adequacy until STR extraction overwrites it, so
                // the staleness note would contradict the fresh standard the API just returned.
                if (!StructuralEfficiencyEnabled)
                {
                    // Reads the same per-document cache that STR extraction writes to.
                    var docCache = _uidoc?.Document != null
                        ? AnalysisSessionCache.ForDocument(_uidoc.Document.PathName ?? "Unsaved")
                        : null;
                    // The note is added only when this document's cache still holds capacity
                    // results from an earlier structural run. The cache key follows the same
                    // path-or-"Unsaved" rule used above.
                    if ((docCache?.CapacityResults?.Count > 0) || (docCache?.PlateCapacityResults?.Count > 0))
                        AiChatViewModel.AddStaleStructuralNote();
                }

                // Merge per-element STR efficiency (and the API's user-override ECI) back
                // onto the local scan so dashboard's relaunch backfill works and the read-out
                // shows overrides.
                if (_currentUnified?.Elements != null && _currentElements != null)
                {
                    // Only elements with a UniqueId are indexed. Elements sent under the numeric
                    // ElementId fallback find no match below and are not merged. Keys compare
                    // case-insensitively, and a repeated UniqueId keeps the last element.
                    var localByUid = new Dictionary<string, ElementData>(StringComparer.OrdinalIgnoreCase);
                    foreach (var e in _currentElements)
                        if (!string.IsNullOrEmpty(e.UniqueId)) localByUid[e.UniqueId] = e;

                    var afterEnrich = new List<ElementData>(_currentUnified.Elements.Count);
                    foreach (var apiEl in _currentUnified.Elements)
                    {
                        // API elements with no id, or with an id not found locally, are skipped
                        // rather than failing the merge.
                        if (string.IsNullOrEmpty(apiEl.ElementId)) continue;
                        if (!localByUid.TryGetValue(apiEl.ElementId, out var localEl)) continue;

                        // The API is the only side that ever resolves a true mapping-vs-fallback:
                        // the local scan can only fold in the sidecar's naming. The remembered/
                        // embodied badge reads this field, never the ECI source string.
                        if (!string.IsNullOrEmpty(apiEl.DataSource))
                            localEl.DataSource = apiEl.DataSource;

                        // The record the copy came from, for the clipboard's quoted row.
                        // Three layers of resolution: the API's own name for the
                        // referenced record, then the layers' matched records, then
                        // the record name the user picked.
                        var matched = apiEl.MatchedRecordName;
                        if (string.IsNullOrWhiteSpace(matched) && apiEl.Layers != null)
                        {
                            // A layered element's built-up matches live on the layers
                            // only; the deduplicated summary gives one record, or a
                            // "first +N" digest when the composition spans several.
                            matched = MatchedRecordSummary.FromLayers(
                                apiEl.Layers.Where(l => l != null)
                                            .Select(l => (l.MatchedRecordName, l.CarbonKgCo2eq)));
                        }
                        // The user's picked record name is the last resort, and only for elements
                        // the API tagged exactly "User Mapping".
                        if (string.IsNullOrWhiteSpace(matched) && apiEl.DataSource == "User Mapping")
                            matched = localEl.CarbonRecordNameOverride;
                        // A blank result leaves any earlier MatchedRecordName in place instead of
                        // clearing it.
                        if (!string.IsNullOrWhiteSpace(matched))
                            localEl.MatchedRecordName = matched;

                        // Curated foreign/open origin for the cost basis, as reported by the API.
                        localEl.SourceIsForeign = apiEl.SourceIsForeign;

                        // Per-layer carbon and cost, copied only when the layer lists line up.
                        if (localEl.Layers != null && apiEl.Layers != null &&
                            localEl.Layers.Count == apiEl.Layers.Count)
                        {
                            // The per-layer copy goes by index, which is why it runs only when
                            // both lists have the same count. A length mismatch leaves every local
                            // layer's carbon and cost unchanged.
                            for (var i = 0; i < apiEl.Layers.Count; i++)
                            {
                                // A null layer skips that layer's carbon/cost copy; it
                                // must not abort the rest of this element's merge.
                                if (apiEl.Layers[i] == null) continue;
                                localEl.Layers[i].TotalCarbon = apiEl.Layers[i].CarbonKgCo2eq;
                                localEl.Layers[i].TotalCost = apiEl.Layers[i].MaterialCostEur;
                            }
                        }

                        var sustainability = apiEl.Sustainability;
                        // Without a sustainability block, the element keeps the data source,
                        // record name, foreign flag and layer values set above. It is left out of
                        // the list handed to the carbon review grid.
                        if (sustainability is null) continue;

                        localEl.TotalCost = sustainability.MaterialCostEur;
                        localEl.CarbonCost = sustainability.CarbonCostEur;
                        localEl.TotalCarbon = sustainability.CarbonKgCo2eq;
                        // Missing energy figures are stored as 0, so an element without
                        // operational energy reads as zero rather than unknown.
                        localEl.OperationalEnergyCost = sustainability.EnergyCostEur ?? 0;
                        localEl.OperationalEnergyAnnual = sustainability.AnnualEnergyKwh ?? 0;
                        localEl.HeatingLoad = sustainability.HeatingLoadKwhYr ?? 0;
                        localEl.CoolingLoad = sustainability.CoolingLoadKwhYr ?? 0;

                        // A ratio already on the local element, from STR or its own parameter,
                        // takes precedence. The API's combined ratio fills in only an empty one.
                        if (localEl.CapacityRatio is null && apiEl.Structural is not null)
                            localEl.CapacityRatio = apiEl.Structural.CombinedRatio;

                        // The list follows the API's element order, not the scan order.
                        afterEnrich.Add(localEl);
                    }

                    // Feed the carbon review grid the same mapped set the dashboard reads,
                    // so rows reverting to database still show their full carbon content.
                    MappingViewModel?.ApplyAnalysedCarbon(afterEnrich);
                }

                // Step 5: Update progress
                ProgressMessage = "Computing sustainability metrics...";
                ProgressValue = 60;

                // Step 7: Apply costs (API already returns costs, but update UI)
                ProgressMessage = "Applying cost calculations...";
                ProgressValue = 65;
                // Yields so the progress text and value can render before the parameter write
                // begins.
                await Task.Delay(100); // Brief pause for UI update

                // Step 9: Write results to Revit parameters (show progress)
                ProgressMessage = "Writing results to Revit parameters...";
                ProgressValue = 75;

                // Submit write request to Revit's external event handler
                _writeParametersHandler.SetData(_uidoc.Document, _currentElements);
                // Revit model changes have to run inside an external event, so the elements are
                // handed to the handler first and the write happens when Revit processes the
                // raised event.
                _writeParametersEvent.Raise();

                // Wait for parameter write to complete with a 5 second timeout (50 × 100ms polls)
                await Task.Run(() =>
                {
                    int maxWaitCycles = 50; // 5 seconds total
                    int cyclesWaited = 0;

                    // Polling runs on a pool thread so the UI stays responsive. After 50 polls of
                    // 100 ms the run continues whether or not the write has finished, and no
                    // timeout is reported.
                    while (_writeParametersEvent.IsPending && cyclesWaited < maxWaitCycles)
                    {
                        Thread.Sleep(100); // Check every 100ms for faster response
                        cyclesWaited++;
                    }
                });

                // Step 10: Update dashboard UI
                ProgressMessage = "Finalizing analysis and updating dashboard...";
                ProgressValue = 90;
                // The dashboard shows the phase-1 numbers first. A two-phase run redraws it below
                // once the structural refinement returns.
                await UpdateDashboardAsync(_currentResult);
                UpdateChartData(_currentResult);
                if (strAnalysisPending)
                {
                    ProgressMessage = strAnalysisTask.IsCompleted
                        ? "Computing structural efficiency penalty..."
                        : "Waiting for structural analysis...";
                    ProgressValue = 92;
                    // An exception from STR surfaces here and ends the run through the general
                    // error handler.
                    await strAnalysisTask;

                    // Update MaxCapacityRatio for structural notice
                    var ratios = _currentElements?
                        .Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value >= 0 && e.CapacityRatio.Value <= 50)
                        .Select(e => e.CapacityRatio!.Value)
                        .ToList() ?? new List<double>();
                    MaxCapacityRatio = ratios.Count > 0 ? ratios.Max() : (double?)null;

                    // Without a scan there is nothing to copy, and the DTOs keep their phase-1
                    // ratios.
                    if (_currentElements != null)
                    {
                        // Keys follow the same UniqueId-or-number rule as ElementDto.ElementId, so
                        // each DTO finds its source element. Two elements with the same key make
                        // ToDictionary throw, which ends the run through the error path.
                        var apiEcById = _currentElements.ToDictionary(
                            e => !string.IsNullOrEmpty(e.UniqueId) ? e.UniqueId : e.ElementId.ToString(),
                            e => e);

                        foreach (var elementDto in elementDtos)
                        {
                            // Every matched DTO takes the element's current ratio, null included,
                            // replacing whatever phase 1 sent.
                            if (apiEcById.TryGetValue(elementDto.ElementId, out var apiEc))
                                elementDto.CapacityRatio = apiEc.CapacityRatio;
                        }
                    }

                    // The pass-2 payload carries the fresh STR data, so rebuild it now that
                    // the analysis has completed.
                    var structuralResultsDtoForAPI = BuildStructuralResultsDtoFromCache(document);

                    // The phase-2 response replaces _currentUnified and _currentResult. The
                    // per-element merge above is not repeated for it.
                    _logger.LogStep("Calling Sustainability Engine API (phase 2) - STR penalty refinement");

                    // Whatever this call returns is the standard for the dashboard and the
                    // report.
                    _currentUnified = await _sustainabilityEngineClient.AnalyzeAsync(
                        elementDtos,
                        projectDto,
                        carbonPricingDto,
                        structuralResultsDtoForAPI,
                        BuildStructuralEfficiencyConfig(),
                        structuralAdequacyLiveLoadKnPerM2: DefaultLiveLoad,
                        hmsCompliance: BuildHmsComplianceConfig(),
                        cancellationToken: _cancellationTokenSource?.Token ?? CancellationToken.None);
                    _currentResult = ExtractSSDResultFromUnified(_currentUnified);

                    await UpdateDashboardAsync(_currentResult);
                    UpdateChartData(_currentResult);
                    // The phase-2 call above is the moment the structural ratios have flown in,
                    // so close out its spinner here.
                    IsStructuralCalculating = false;
                    // Phase 2 is where the HMS result becomes final, so it is announced here
                    // rather than after phase 1.
                    NotifyHmsResultChanged();

                    AnalysisCompleted?.Invoke(_currentUnified, ProjectName);
                }

                ProgressValue = 100;
                var elapsed = DateTime.Now - calculationStart;
                CalculationTime = $"Calculated in {elapsed.TotalSeconds:F1}s";
                // Falls back from the analysed count to the scanned count, then to 0.
                ProgressMessage = $"Complete: {_currentResult?.TotalElements ?? _currentElements?.Count ?? 0:N0} elements analyzed";
                CalculationLog = _logger.GetDetailedLog();
            }
            catch (OperationCanceledException)
            {
                // Covers both a declined review and a cancelled token. The detailed log is not
                // refreshed here.
                ProgressMessage = "Calculation cancelled";
                ProgressValue = 0;
                _logger.LogInfo("Calculation was cancelled by user");
            }
            catch (Exception ex)
            {
                // A refused or recovered session leaves the saved token dead on the server; the
                // next click must sign back in rather than replay a token nobody will accept.
                if (ex is SessionRefusedException refused && refused.SessionEnded)
                    CalculateSSDCommand.ForgetSignIn();

                ProgressMessage = $"Error: {ex.Message}";
                ProgressValue = 0;
                _logger.LogError("Calculation failed", ex);
                DortaRex.Instance.Error($"[CalculateAsync] Unhandled exception - Type={ex.GetType().Name}, " +
                    $"Message={ex.Message}\nStackTrace={ex.StackTrace}", ex);
                CalculationLog = _logger.GetDetailedLog();

                IsCalculating = false;
                IsMaterialCalculating = false;
                IsCarbonCalculating = false;
                IsEnergyCalculating = false;
                IsStructuralCalculating = false;

                // Shown after the spinners are cleared, so the dashboard is idle behind the modal
                // error.
                TaskDialog.Show("Error", $"Calculation error:\n\n{ex.Message}\n\nCheck the log file for full details.");
            }
            finally
            {
                IsCalculating = false;
                IsMaterialCalculating = false;
                IsCarbonCalculating = false;
                IsEnergyCalculating = false;
                IsStructuralCalculating = false;
                // These properties depend on the new results, so bindings are refreshed whether
                // the run succeeded or not.
                OnPropertyChanged(nameof(CanExport));
                OnPropertyChanged(nameof(ShowCarbonCostCard));
                OnPropertyChanged(nameof(ShowEnergyMetrics));

                // Dispose and release the token source
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    // Cleared so the token arguments above fall back to CancellationToken.None
                    // instead of touching a disposed source.
                    _cancellationTokenSource = null;
                }
                try
                {
                    // A failure to clear the status bar is swallowed so it cannot replace the
                    // original outcome of the run.
                    RevitStatusBar.Clear();
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
