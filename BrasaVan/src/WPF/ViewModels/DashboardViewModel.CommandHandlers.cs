/*
 * Finds alternative carbon records and cost products for a mapped material, and holds the
 * dashboard's static option lists, lookup tables, chart helpers and command handlers. Carbon
 * lookups run several searches against a client, merge and de-duplicate the hits, then rank them
 * with MatchScorer and re-check each one with MatchReview. Cost lookups score every product in the
 * region's feed against the mapping. Most handlers come in pairs: one that acts and one that tells
 * the command whether it can run. Both ignore their object argument unless they cast it, and many
 * just forward to methods of the same name elsewhere in the class. Navigation handlers move the
 * view by setting numeric ActiveTabIndex and SelectedHeatmapIndex values.
 */
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// View model for the main settings dashboard.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Searches with up to eight terms, merges and de-duplicates the hits, and drops excluded
        /// records and those with non-positive embodied carbon. It keeps the best
        /// MaxAlternativesPerRow by scorer rank. The Score and NeedsReview returned come from
        /// MatchReview, not from the ranking score. An empty pool returns an empty array before any
        /// scoring.
        /// </summary>
        private async Task<IReadOnlyList<CarbonAlternative>> FindCarbonAlternativesAsync(
            CarbonMaterialMapping mapping)
        {
            string regionCode = ExtractRegionCode(SelectedRegion);
            // A fresh logger is made for each lookup and handed to the client.
            var logger = new CalculationLogger();
            var client = GetAutoMapClient(MappingViewModel.SelectedDatabase, regionCode, logger);

            // The combined material and family name feeds both term generation and the final match
            // query.
            string name = MatchScorer.QueryName(mapping.OriginalRevitMaterialName, mapping.FamilyName, mapping.FamilyTypeName);

            // Search by friendly name and the built-in lexicon, merge into one pool.
            var terms = new List<string>();
            // The hint is added first so it survives the Take(8) cap below.
            if (!string.IsNullOrWhiteSpace(mapping.CarbonHint)) terms.Add(mapping.CarbonHint);
            terms.AddRange(MaterialEnrichmentService.SearchTermsFor(mapping.MaterialClass, name, mapping.Category, regionCode));
            terms.AddRange(BuildAutoMapSearchTerms(mapping));
            // Blank terms are removed and duplicates collapse case-insensitively, with earlier
            // sources winning. For example, a hint "CLT" followed by an enrichment term "clt"
            // leaves one term. The cap of eight limits how many searches run.
            terms = terms.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();

            string searchClass = MaterialClassInference.Effective(mapping.MaterialClass, name, mapping.Category);
            // Metal is searched as Steel. The match query below still uses the mapping's own
            // class.
            if (string.Equals(searchClass, "Metal", StringComparison.OrdinalIgnoreCase)) searchClass = "Steel";

            var pool = new List<MaterialData>();
            foreach (var term in terms)
            {
                // Searches run one after another, each capped at 15 hits, so the pool holds at
                // most 120 records before de-duplication.
                var hits = await client.SearchMaterialAsync(term, searchClass, 15);
                if (hits != null) pool.AddRange(hits);
            }
            // Records sharing name, source and carbon unit collapse to the first one found, so the
            // earliest term's hit is kept.
            pool = pool.GroupBy(r => r.Name + "|" + r.Source + "|" + r.CarbonUnit).Select(g => g.First()).ToList();
            if (pool.Count == 0) return Array.Empty<CarbonAlternative>();

            var query = new MatchQuery { MaterialClass = mapping.MaterialClass, MaterialName = name, Category = mapping.Category, Market = regionCode };
            return MatchScorer.ScoreAll(query, pool)
                .Where(s => !s.Excluded && s.Candidate.EmbodiedCarbon > 0)
                .OrderByDescending(s => s.Score)
                .Take(MaxAlternativesPerRow)
                .Select(s =>
                {
                    // Each kept candidate is reviewed against the whole pool, not only the other
                    // top results.
                    var review = MatchReview.Evaluate(query, s.Candidate, pool);
                    return new CarbonAlternative
                    {
                        Record = s.Candidate, Score = review.Score, NeedsReview = review.NeedsReview, ReviewReason = review.Reason
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Fetches the region's product feed on every call and returns an empty list when the feed
        /// is null. The score threshold is strict: a product scoring exactly 0.15 is dropped, while
        /// one scoring 0.16 is kept.
        /// </summary>
        private async Task<IReadOnlyList<CostAlternative>> FindCostAlternativesAsync(
            CarbonMaterialMapping mapping)
        {
            var feed = await _sustainabilityEngineClient.GetProductsAsync(ExtractRegionCode(SelectedRegion));
            if (feed == null) return Array.Empty<CostAlternative>();

            // Fuzzy-match the currently mapped material to the feed. A feed product that scores
            // poorly was just never an alternative for this material, so don't list it.
            return feed
                .Select(p => new CostAlternative { Product = p, Score = ScoreCostCandidate(p, mapping) })
                .Where(x => x.Score > 0.15)
                .OrderByDescending(x => x.Score)
                .Take(MaxAlternativesPerRow)
                .ToList();
        }

        /// <summary>
        /// Pairs of display label and language code. The first entry has a null code, meaning the
        /// language follows the region.
        /// </summary>
        private static readonly (string Label, string Code)[] ModelLanguages =
        {
            ("Auto (from region)", null),
            ("English", "en"),
            ("Icelandic", "is"),
            ("German", "de"),
            ("Danish", "da"),
            ("Swedish", "sv"),
            ("Norwegian", "nb"),
            ("Finnish", "fi")
        };

        /// <summary>
        /// Built with a null logger and a null second argument, for use with the built-in climate
        /// data.
        /// </summary>
        private static readonly BrasaVan.Sustainability.Services.ClimateService BuiltInClimates = new((CalculationLogger)null, null);
        public static IReadOnlyList<string> ClimateCityOptions { get; } = BrasaVan.Sustainability.Services.ClimateService.BuiltInCityNames;

        public static IReadOnlyList<string> EnergyUseOptions { get; } = new[] { "Residential", "Office", "Retail" };

        /// <summary>
        /// Display labels only; the air-change figures in them are text and are not parsed here.
        /// </summary>
        public static IReadOnlyList<string> VentilationOptions { get; } = new[]
        {
            "Natural (0.5 air changes per hour)",
            "Mechanical extract (0.5 air changes per hour)",
            "Heat recovery, 75% (net 0.125 per hour)",
            "Passive House heat recovery, 85% (net 0.045 per hour)"
        };

        /// <summary>
        /// The handlers below navigate by numeric tab index, for example 1 when drilling into the
        /// heat map and 3 for the materials results.
        /// </summary>
        private static readonly string[] TabNames = {
            "Dashboard", "Heat Map", "Configuration", "Materials",
            "Reports", "Comparison", "Structural Efficiency", "HMS Requirements"
        };

        private static readonly string[] _classificationLabels =
        {
            "Confidential", "Draft", "For green-bond review", "For construction", "Internal use only", "Unrestricted"
        };

        /// <summary>
        /// Each group pairs a heading with the section ids it contains, in display order.
        /// </summary>
        private static readonly (string, string[])[] _reportSectionGroups =
        {
            ("Front matter", new[] { "cover", "toc", "exec-summary", "project-info" }),
            ("Results", new[] { "sustainability-score", "embodied-carbon", "operational-energy", "material-cost", "structural-efficiency" }),
            ("Analysis", new[] { "heat-maps", "critical-elements", "structural-appendix", "optimization-journey", "recommendations" }),
            ("Reference", new[] { "compliance", "methodology", "data-sources" })
        };

        /// <summary>
        /// Case-insensitive, and includes multi-word entries such as "cast in place" as well as
        /// abbreviations like CLT and XPS.
        /// </summary>
        private static readonly HashSet<string> _materialKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "concrete", "reinforced", "prestressed", "precast", "cast-in-place", "cast in place",
            "steel", "structural steel", "stainless", "galvanised", "galvanized",
            "timber", "wood", "glulam", "CLT", "LVL", "plywood", "OSB",
            "glass", "glazing", "tempered", "laminated",
            "brick", "masonry", "block", "clay",
            "insulation", "mineral wool", "glasswool", "rockwool", "XPS", "EPS",
            "gypsum", "plasterboard", "drywall",
            "aluminum", "aluminium", "copper", "zinc",
            "stone", "granite", "limestone", "sandstone"
        };

        /// <summary>
        /// Maps a material class to a broader family. The lookup is case-insensitive, so "steel"
        /// and "STEEL" both give "metal".
        /// </summary>
        private static readonly Dictionary<string, string> _classGroup = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Concrete", "cementitious" }, { "Mortar", "cementitious" }, { "Grout", "cementitious" },
            { "Steel", "metal" }, { "Metal", "metal" }, { "Aluminium", "metal" }, { "Aluminum", "metal" },
            { "Copper", "metal" }, { "Zinc", "metal" },
            { "Timber", "bio" }, { "Wood", "bio" }, { "CLT", "bio" }, { "Glulam", "bio" }, { "LVL", "bio" },
            { "Masonry", "mineral" }, { "Brick", "mineral" }, { "Stone", "mineral" },
            { "Glass", "glass" }, { "Glazing", "glass" },
            { "Insulation", "insulation" }, { "Mineral wool", "insulation" }, { "XPS", "insulation" }, { "EPS", "insulation" },
            { "Gypsum", "gypsum" }, { "Ceramic", "ceramic" }, { "Plastic", "plastic" }
        };

        /// <summary>
        /// "cast" and "place" are treated as stopwords so that the phrase "cast in place"
        /// contributes no tokens to scoring.
        /// </summary>
        private static readonly HashSet<string> _scoringStopwords = new(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "of", "in", "for", "and", "or", "with", "cast", "place"
        };

        /// <summary>
        /// Three grades, ordered from under-used through optimal to overstressed.
        /// </summary>
        private static readonly CapacityUtilizationGrade[] ZoneGrades = {
            CapacityUtilizationGrade.Underutilised,
            CapacityUtilizationGrade.Optimal,
            CapacityUtilizationGrade.Overstressed,
        };

        /// <summary>
        /// Maps a capacity ratio linearly from 0 at CurvePlotLeft to CurveXMax at the right edge.
        /// With CurveXMax 2 and a width of 400, a ratio of 1 lands 200 px right of the left edge.
        /// </summary>
        private static double PlotX(double cr, double plotWidth) =>
            CurvePlotLeft + (cr - 0) / CurveXMax * plotWidth;

        /// <summary>
        /// A value of 1 sits on CurvePlotBottom, and larger values rise because screen y decreases
        /// upward. A value of 1 + yRange reaches the top of the plot.
        /// </summary>
        private static double PlotY(double v, double yRange, double plotHeight) =>
            CurvePlotBottom - (v - 1) / yRange * plotHeight;

        /// <summary>
        /// Reads one metric per category, drops values that are not positive, sorts them descending
        /// and stores the result in slot index of _metricSeries. Percentage sizes each bar relative
        /// to the largest value, while FormattedPercentage is the share of the total. For values
        /// 300 and 100, the bars are 100 and 33.3 and the labels read 75.0% and 25.0%.
        /// </summary>
        private void BuildMetricChart(int index, Func<CategoryBreakdownDto, double> value,
            IEnumerable<KeyValuePair<string, CategoryBreakdownDto>> source)
        {
            var rows = source
                .Select(kv => (Category: kv.Key, V: value(kv.Value)))
                .Where(r => r.V > 0)
                .OrderByDescending(r => r.V)
                .ToList();

            double total = rows.Sum(r => r.V), max = rows.Count > 0 ? rows.Max(r => r.V) : 1d;
            _metricSeries[index] = rows.Select(r => new CategoryChartItem
            {
                Category = r.Category,
                Value = r.V,
                FormattedValue = FormatCurrency(r.V, "N0"),
                FormattedPercentage = total > 0 ? (r.V / total).ToString("P1") : "0%",
                Percentage = max > 0 ? r.V / max * 100d : 0d,
                ColorBrush = new SolidColorBrush(Color.FromRgb(26, 36, 54))
            }).ToList();
        }

        /// <summary>
        /// The swatch colour is built from the hex string by Swatch.
        /// </summary>
        private void AddGfaComponent(double m2, string name, string tip, string hex)
        {
            if (m2 < 0.5) return; // sub-rounding noise; don't show a "0.0 m²" row
            GfaComponents.Add(new GfaComponentItem { Name = name, AreaText = FormatFloorArea(m2), Tooltip = tip, Swatch = Swatch(hex) });
        }

        /// <summary>
        /// Clears the calculation details and closes any open side panel.
        /// </summary>
        private void ClearDetails(object a)
        {
            CalcDetailsViewModel.Clear();
            ActiveSidePanel = SidePanelMode.None;
        }

        private void DismissSetupBanner(object a)
        {
            // The flag is set before notifying, so ShowSetupBanner reads the new value when the
            // view re-queries it.
            _setupBannerDismissed = true;
            OnPropertyChanged(nameof(ShowSetupBanner));
        }

        private void SwitchToSyncSelection(object a) => ApplySyncSelection();

        /// <summary>
        /// Needs both the heat map switched on and a loaded element set.
        /// </summary>
        private bool CanApplySelectedHeatmap(object a) => IsHeatmapEnabled && _currentElements != null;

        /// <summary>
        /// Lets a command start the Task-based write; the command itself does not wait for it to
        /// finish.
        /// </summary>
        private async void WriteCapacityRatios(object _ = null) => await WriteCapacityRatiosAsync();

        private bool CanWriteCapacityRatiosParameter(object a) => CanWriteCapacityRatios;

        /// <summary>
        /// Clicking the active grade again clears the filter and stays on the current tab. Any
        /// other grade sets the filter on both the view model and the visualize handler, then opens
        /// the capacity-grade heat map on tab 1. An empty string clears the filter but still
        /// navigates, and a non-string argument does nothing.
        /// </summary>
        private void DrillGrade(object param)
        {
            if (param is string grade)
            {
                DortaRex.Instance.Info($"User clicked DRILL INTO GRADE '{grade}'");
                if (ActiveGradeFilter == grade)
                {
                    ActiveGradeFilter = null;
                    if (_strVisualizeHandler != null) _strVisualizeHandler.GradeFilter = null;
                }
                else
                {
                    ActiveGradeFilter = string.IsNullOrEmpty(grade) ? null : grade;
                    if (_strVisualizeHandler != null) _strVisualizeHandler.GradeFilter = string.IsNullOrEmpty(grade) ? null : grade;
                    SelectedHeatmapIndex = 6; // Structural Capacity Grade
                    ActiveTabIndex = 1;
                }
            }
        }

        private bool CanGoToCarbon(object a) => HasCapacityData;

        private void GoToCarbon(object param)
        {
            DortaRex.Instance.Info($"User clicked DRILL INTO HEAT MAP ({param ?? "default"})");
            // A null or unknown argument falls through to heat map 0.
            SelectedHeatmapIndex = param switch
            {
                "cost" => 2,
                "carbon" => 1,
                "energy" => 5,
                _ => 0,
            };
            ActiveTabIndex = 1;
        }

        private void ClearGradeFilter(object a)
        {
            // Clears the filter in both places it is held, as a second click in DrillGrade does.
            DortaRex.Instance.Info("User clicked CLEAR GRADE FILTER");
            ActiveGradeFilter = null;
            if (_strVisualizeHandler != null) _strVisualizeHandler.GradeFilter = null;
        }

        private async void Calculate(object _ = null) => await CalculateAsync();

        private bool CanRunCalculate(object a) => CanCalculate;

        private void CancelCalculation(object a) => Cancel();

        private bool CanCancelCalculation(object a) => CanCancel;

        private async void Export(object _ = null) => await ExportAsync();

        private bool CanExportReport(object a) => CanExport;

        private void CloseBreakdownDetail(object a) => BreakdownDetail.Close();

        private bool CanCloseBreakdownDetail(object a) => BreakdownDetail.IsOpen;


        /// <summary>
        /// Only a change to Selected clears the Revit selection; other property changes are
        /// ignored.
        /// </summary>
        private void OnBreakdownTabPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Selected")
                ClearBreakdownSelectionInRevit();
        }
        private void ShowBreakdownElement(object p) => ShowBreakdownElementInRevit(p as CategoryElementRow);
        private void ExportBreakdownCsv(object a) => ExportBreakdownCsv();

        /// <summary>
        /// A null breakdown gives a null comparison, which counts as false.
        /// </summary>
        private bool CanExportBreakdownCsv(object a) => FilteredCategoryBreakdown?.Count > 0;

        private async void ExportHmsWorkbook(object _ = null) => await ExportHmsWorkbookAsync();

        private bool CanExportHmsWorkbook(object a) => HmsResult != null;

        private void ApplySelectedHeatmap(object a) => ApplySelectedHeatmap();

        private bool CanApplyHeatmapCommand(object a) => CanApplyHeatmap;



        /// <summary>
        /// Clearing is allowed under the same condition as applying.
        /// </summary>
        private bool CanClearHeatmapCommand(object a) => CanApplyHeatmap;

        private void ViewLog(object a) => ViewCalculationLog();

        private void ExportLogFile(object a) => ExportLog();

        private void Download(object a) => DownloadTemplate();

        private void Upload(object a) => UploadDatabase();

        private void ExportCostTpl(object a) => ExportCostTemplate();

        private void ImportCost(object a) => ImportCostData();

        private void ResetCost(object a) => ResetCostsToDefaults();

        /// <summary>
        /// Restores the five thresholds, which rise from A to E.
        /// </summary>
        private void ResetSsdThresholds(object a)
        {
            SsdThresholdA = 800d;
            SsdThresholdB = 1200d;
            SsdThresholdC = 1600d;
            SsdThresholdD = 2200d;
            SsdThresholdE = 3000d;
        }

        private void Save(object a) => SaveSnapshot();

        /// <summary>
        /// Saving and adding to the comparison both need a current unified result.
        /// </summary>
        private bool CanSaveAltDesign(object a) => _currentUnified != null;

        private void AddToComparison(object a) => AddSnapshot();

        private bool CanAddToComparison(object a) => _currentUnified != null;

        private void ClearComparison(object a) => ClearComparison();

        private void ExportComparison(object a) => ExportComparisonReport();

        /// <summary>
        /// Finds the bar's position in the current chart data; a bar that is not in the list leaves
        /// the baseline unchanged.
        /// </summary>
        private void SetBaselineBar(object param)
        {
            if (param is SnapshotBarItem bar && ComparisonBarChartData != null)
            {
                int index = ComparisonBarChartData.IndexOf(bar);
                if (index >= 0) BaselineBarIndex = index;
            }
        }

        private void ViewMappingQuality(object a) => ActiveTabIndex = 2;

        private void ViewFullResults(object a)
        {
            // The flag is set before the tab switch, so the materials tab opens showing results.
            MaterialsShowResults = true;
            ActiveTabIndex = 3;
        }

        private async void ExportReportInline(object _ = null) => await ExportReportInlineAsync();

        private void PickReportLogo(object a) => PickReportLogo();

        private void ToggleAllSections(object a) => ToggleAllReportSections();

        private async void RefreshPriceFeed(object _ = null) => await LoadPriceFeedAsync();

        /// <summary>
        /// Disabled while a price-feed load is in progress.
        /// </summary>
        private bool CanRefreshPriceFeed(object a) => !_isPriceFeedLoading;

        /// <summary>
        /// After a rerun, the mappings are refreshed by reloading the price feed.
        /// </summary>
        private Task RefreshMappingsAfterRerun() => LoadPriceFeedAsync();

        private async void AnalyzeAllStructures(object _ = null) => await RunStrAnalysisAsync();

        /// <summary>
        /// Both structural commands are disabled while an analysis runs.
        /// </summary>
        private bool CanRunStrAnalysis(object a) => !StrIsRunning;
        
        private async void CreateAnalyticalModel(object param = null) => await CreateAnalyticalModelAsync();

        private bool CanCreateAnalyticalModel(object a) => !StrIsRunning;

        private void ToggleUseCache(object a) => StrUseCache = !StrUseCache;

        private void SaveLoadsConfig(object a) => SaveLoadsConfig();

        private void LoadLoadsConfig(object a) => LoadLoadsConfig();

        private void AddLoadCombo(object a)
        {
            // The id comes from the current count: with three combinations present, the new one is
            // LC4. LoadsModified marks the loads as changed.
            LoadCombinations.Add(new LoadComboViewModel { Id = $"LC{LoadCombinations.Count + 1}", Name = "New Combination", Type = "Strength" });
            LoadsModified = true;
        }

        private void RemoveLoadCombo(object param)
        {
            // Ignores arguments of any other type.
            if (param is LoadComboViewModel comboVm)
            {
                LoadCombinations.Remove(comboVm);
                LoadsModified = true;
            }
        }

        private void AddAreaLoad(object a)
        {
            // Numbered the same way as combinations, for example L3 after two loads, and starts in
            // group DL.
            AreaLoads.Add(new LoadRowViewModel { LoadId = $"L{AreaLoads.Count + 1}", Name = "New Load", LoadGroup = "DL" });
            LoadsModified = true;
        }

        private void RemoveAreaLoad(object param)
        {
            if (param is LoadRowViewModel loadVm)
            {
                AreaLoads.Remove(loadVm);
                LoadsModified = true;
            }
        }

        private void ToggleAiPanel(object a) => AiPanelOpen = !AiPanelOpen;

        private void ToggleNav(object a) => IsNavCollapsed = !IsNavCollapsed;

        private void ToggleHideDashboard(object a) => IsDashboardHidden = !IsDashboardHidden;

        /// <summary>
        /// The argument must be a numeric string; anything else is ignored without logging.
        /// </summary>
        private void SetCarbonViewMode(object param)
        {
            if (param is string s && int.TryParse(s, out var mode))
            {
                DortaRex.Instance.Info($"User set CARBON view mode → {mode}");
                CarbonViewMode = mode;
            }
        }

        private void SetMaterialViewMode(object param)
        {
            if (param is string s && int.TryParse(s, out var mode))
            {
                DortaRex.Instance.Info($"User set MATERIAL view mode → {mode}");
                MaterialViewMode = mode;
            }
        }

        private void ForwardAnalysisResultToAi(UnifiedAnalysisResponse result, string projectName)
            => AiChatViewModel.OnAnalysisResultReceived(result, projectName);

        private IReadOnlyList<double> GetSsdThresholds()
        {
            return SsdThresholds;
        }

        private bool ShareMappingCorrectionsEnabled() => _shareMappingCorrections;

        /// <summary>
        /// Each committed correction is queued with the region code selected at that moment.
        /// </summary>
        private void OnMappingCorrectionCommitted(CarbonMappingChange change)
            => _materialEventUploader.Enqueue(change, ExtractRegionCode(SelectedRegion));

        /// <summary>
        /// The status text is posted to the UI dispatcher without waiting. Nothing happens when
        /// there is no current Application.
        /// </summary>
        private void OnMatchStatusChanged(string text)
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                MappingViewModel.StatusText = text));
        }
    }
}
