/*
 * Holds the dashboard's bindable view state: heatmap colours, category search,
 * capacity-utilisation zones, carbon hotspots, pricing-feed state, comparison snapshots and report
 * composer settings, plus the command properties the views bind to. Most setters store a backing
 * field and raise PropertyChanged for that property and for every derived property that reads the
 * field. Some setters also start work: rebuilding the filtered category list, loading prices when
 * tab 2 opens, applying a material source, or saving report preferences. Zone percentages, bar
 * widths and summary strings are recomputed from CapacityUtilizationChartData and ElementCount on
 * every read, so bindings see new values only when PropertyChanged is raised for their names.
 * CategoryBreakdown is the single source for both FilteredCategoryBreakdown and CarbonHotspots,
 * which are rebuilt by separate methods.
 */
using System;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Threading.Tasks;
using DalmeZa;
using SoltaTor;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using BrasaVan.Revit.Services;
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using BrasaVan.StructuralAnalysis;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;


namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a new brush on every read, so a binding gets a fresh object whenever it re-reads
        /// the property. SelectedHeatmapIndex picks one of six five-stop palettes. Index 0 and any
        /// value outside 1 to 5 fall through to the standard palette.
        /// </summary>
        public System.Windows.Media.LinearGradientBrush HeatmapGradientBrush
        {
            // Each palette lists (hex colour, offset) pairs with offsets running 0.0 to 1.0. Most
            // palettes use quarter steps, but index 3 uses 0, 0.33, 0.66, 0.83 and 1.0, so its red
            // and brown bands are narrower.
            get
            {
                // Define Color Stops based on Style
                var stops = SelectedHeatmapIndex switch
                {
                    1 => new[] { // Blue Ocean
                        ("#2196F3", 0.0), ("#03A9F4", 0.25), ("#FFEB3B", 0.5), ("#FF5722", 0.75), ("#B71C1C", 1.0)
                    },
                    2 => new[] { // Cyber Purple
                        ("#00C853", 0.0), ("#FFC107", 0.25), ("#FF5722", 0.5), ("#D50000", 0.75), ("#7B1FA2", 1.0)
                    },
                    3 => new[] { // Earth Tone
                        ("#009688", 0.0), ("#FFEB3B", 0.33), ("#FF5722", 0.66), ("#C62828", 0.83), ("#795548", 1.0)
                    },
                    4 => new[] {
                         ("#4CAF50", 0.0), ("#FFEB3B", 0.25), ("#FF9800", 0.5), ("#F44336", 0.75), ("#3F51B5", 1.0)
                    },
                     5 => new[] { // High Contrast
                        ("#0D47A1", 0.0), ("#2196F3", 0.25), ("#FFEB3B", 0.5), ("#FF9800", 0.75), ("#C62828", 1.0)
                    },
                    _ => new[] { // Industrial (Standard)
                        ("#2E7D32", 0.0), ("#8BC34A", 0.25), ("#FFEB3B", 0.5), ("#FF9800", 0.75), ("#F44336", 1.0)
                    }
                };

                // StartPoint (0,0) and EndPoint (1,0) are relative to the painted area, which
                // makes the gradient run left to right across the full width with no vertical
                // change.
                var brush = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0)
                };
                
                foreach(var (colorHex, offset) in stops)
                {
                    // ColorConverter.ConvertFromString returns object, so the cast to Color is
                    // required. The stops are added in array order, which is already ascending by
                    // offset.
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex),
                        offset));
                }
                
                return brush;
            }
        }
        // ---------------------------------------------------------
        // Setup banner — SkyCiv retired
        // ---------------------------------------------------------
        public bool ShowSetupBanner => !_setupBannerDismissed && !IsSkyCivConfigured;
        /// <summary>
        /// Returns a constant true, so ShowSetupBanner evaluates to false whatever the dismissed
        /// flag holds.
        /// </summary>
        public bool IsSkyCivConfigured => true;
        /// <summary>
        /// The null! initialiser only silences the nullable warning. The private setter means
        /// nothing outside this class can assign the command.
        /// </summary>
        public ICommand DismissSetupBannerCommand { get; private set; } = null!;

        // ----- Category search / filter (Project Overview right panel) -----
        public string CategorySearchText
        {
            // Reads the raw backing field. Trimming happens only inside RefreshFilteredBreakdown,
            // so the text box keeps the user's spaces.
            get => _categorySearchText;
            // The list is rebuilt synchronously on every change, one keystroke at a time.
            // Assigning the same string again is ignored by the inequality guard.
            set { if (_categorySearchText != value) { _categorySearchText = value; OnPropertyChanged(nameof(CategorySearchText)); RefreshFilteredBreakdown(); } }
        }
        public ObservableCollection<CategoryBreakdownViewModel> FilteredCategoryBreakdown { get; private set; } = null!;

        /// <summary>
        /// Empties and refills the existing collection instead of replacing it, so bound views keep
        /// the same instance and receive Reset and Add notifications.
        /// </summary>
        private void RefreshFilteredBreakdown()
        {
            FilteredCategoryBreakdown.Clear();
            // A null or whitespace-only search becomes an empty filter, which lets every category
            // through.
            string filter = _categorySearchText?.Trim() ?? "";
            // The match is a case-insensitive substring test, so " wall " trims to "wall" and
            // matches both "Walls" and "Curtain Walls". With a non-empty filter, a null Category
            // gives null >= 0, which is false, so that item is dropped. Results are sorted by
            // TotalCarbon from highest to lowest.
            var src = CategoryBreakdown
                .Where(item => string.IsNullOrEmpty(filter) ||
                               (item.Category?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(item => item.TotalCarbon);
            foreach (var item in src)
                FilteredCategoryBreakdown.Add(item);
        }

        // ----- Sync With Revit Selection toggle -----
        public bool SyncWithRevitSelection
        {
            get => _syncWithRevitSelection;
            // Only stores the flag and notifies. Nothing in this setter contacts Revit.
            set { if (_syncWithRevitSelection != value) { _syncWithRevitSelection = value; OnPropertyChanged(nameof(SyncWithRevitSelection)); } }
        }

        public ICommand SyncSelectionCommand { get; private set; } = null!;

        // --- Materials & Costing page toggle (Mapping ↔ Results) ---
        public bool MaterialsShowResults
        {
            // The private setter means views change this only through SetMaterialsViewCommand.
            get => _materialsShowResults;
            private set
            {
                if (_materialsShowResults == value) return;
                _materialsShowResults = value;
                OnPropertyChanged(nameof(MaterialsShowResults));
                // MaterialsShowMapping is the inverse of this field, so it must be notified
                // alongside it.
                OnPropertyChanged(nameof(MaterialsShowMapping));
            }
        }
        public bool MaterialsShowMapping => !_materialsShowResults;
        /// <summary>
        /// The getter builds a new RelayCommand on each read. A parameter whose string form is "1"
        /// shows results. Any other value, including null or "0", shows the mapping view.
        /// </summary>
        public ICommand SetMaterialsViewCommand => new RelayCommand(
            p => MaterialsShowResults = p?.ToString() == "1");

        // --- Sidebar tab switch analytics: log every tab switch ---
        public int ActiveTabIndex
        {
            // The guard skips logging and side effects when the same tab index is assigned again.
            get => _activeTabIndex;
            set
            {
                if (_activeTabIndex == value) return;
                _activeTabIndex = value;
                OnPropertyChanged(nameof(ActiveTabIndex));
                // An index outside TabNames is logged as "#" plus the number, for example "#7", so
                // an unexpected value never throws here.
                string tabName = (value >= 0 && value < TabNames.Length) ? TabNames[value] : $"#{value}";
                DortaRex.Instance.Info($"UI tab switched → {tabName} (index {value})");
                
                // Runs every time the selection changes to index 2, not only on the first visit.
                // The location refresh runs synchronously on the calling thread.
                if (value == 2)
                {
                    RefreshProjectLocation(); // Auto-detect location on tab open
                    // LoadPriceFeedAsync runs on the thread pool. The task is discarded, so the
                    // setter returns without waiting for prices.
                    _ = Task.Run(() => LoadPriceFeedAsync()); // Lazy load: only fetch prices when this tab is opened
                }
            }
        }

        /// <summary>
        /// Holds a grade name such as "Underutilised", "Optimal" or "Overstressed", or null or
        /// empty for no filter.
        /// </summary>
        public string? ActiveGradeFilter
        {
            get => _activeGradeFilter;
            set
            {
                // No equality guard, so assigning the same value still raises all six
                // notifications.
                _activeGradeFilter = value;
                OnPropertyChanged(nameof(ActiveGradeFilter));
                OnPropertyChanged(nameof(HasGradeFilter));
                OnPropertyChanged(nameof(GradeFilterLabel));
                OnPropertyChanged(nameof(IsUnderutilisedZoneActive));
                OnPropertyChanged(nameof(IsOptimalZoneActive));
                OnPropertyChanged(nameof(IsOverstressedZoneActive));
            }
        }
        /// <summary>
        /// An empty string and null both count as no filter.
        /// </summary>
        public bool HasGradeFilter => !string.IsNullOrEmpty(_activeGradeFilter);
        /// <summary>
        /// The three zone flags compare with exact, case-sensitive string equality against the same
        /// grade names used in CapacityUtilizationChartData.
        /// </summary>
        public bool IsUnderutilisedZoneActive => _activeGradeFilter == "Underutilised";
        public bool IsOptimalZoneActive => _activeGradeFilter == "Optimal";
        public bool IsOverstressedZoneActive => _activeGradeFilter == "Overstressed";
        /// <summary>
        /// Empty when no filter is set, so a bound label shows no text.
        /// </summary>
        public string GradeFilterLabel => HasGradeFilter
            ? $"Filtered: {_activeGradeFilter} grade - click APPLY COLORS to visualize"
            : string.Empty;
        /// <summary>
        /// Maps the colour names "Green", "Yellow", "Orange" and "Red" to hex values. Any other
        /// value, including null or a grade name such as "Optimal", gets the same hex as "Red".
        /// </summary>
        public string GradeFilterColor => _activeGradeFilter switch
        {
            "Green"  => "#34C08A",
            "Yellow" => "#E0B04D",
            "Orange" => "#E8834F",
            "Red"    => "#EF6259",
            _ => "#EF6259"
        };
        // Command to drill into a grade — sets ActiveGradeFilter only (no element selection).
        // The HMS button reads ActiveGradeFilter to filter by grade at the time it is clicked,
        // so Choose + Apply generates a heatmap for ALL elements in that grade.
        public ICommand DrillIntoGradeCommand { get; private set; } = null!;
        // Aliases used by XAML for the heatmap pie chart slices
        public ICommand DrillIntoHeatMapCommand { get; private set; } = null!;
        /// <summary>
        /// Like the other command properties, this is assigned only inside this class because of
        /// the private setter.
        /// </summary>
        public ICommand ClearGradeFilterCommand { get; private set; } = null!;

        // Expose analytics if needed
        public bool HasCapacityData => CapacityUtilizationChartData?.Any(x => x.Count > 0) == true;
        public string EfficiencyAnalyticsSummary
        {
            get
            {
                // Checking here first means the Sum and FirstOrDefault calls below never run on a
                // null collection.
                if (!HasCapacityData)
                    return "Run structural analysis to see efficiency breakdown.";

                // The total sums every grade in the chart data, while TotalCapacityCount sums only
                // the three named grades, so the two can differ if other grade names are present.
                int total   = CapacityUtilizationChartData.Sum(x => x.Count);
                int optimal = CapacityUtilizationChartData.FirstOrDefault(x => x.Grade == "Optimal")?.Count ?? 0;
                int overstressed = CapacityUtilizationChartData.FirstOrDefault(x => x.Grade == "Overstressed")?.Count ?? 0;
                // Example with 10 underutilised, 15 optimal and 2 overstressed: the total is 27
                // and optimalPct is 55.55…. The "0" format rounds that to "56%", and the warning
                // reads "⚠ 2 overstressed".
                double optimalPct = total > 0 ? (optimal * 100.0 / total) : 0;
                string warning = overstressed > 0
                    ? $"  •  ⚠ {overstressed} overstressed"
                    : "";
                // "12 of 27,870 elements analyzed" reads cleanly even for a single
                // selected element. The engine only covers the structural members it
                // can resolve to a section and analytical model. Anything else
                // (non-structural categories, missing sections, FEA demand = 0) is
                // silently skipped.
                string scope = ElementCount > 0 && ElementCount > total
                    ? $"{total} of {ElementCount} elements analyzed"
                    : $"{total} elements analyzed";
                // With ElementCount 100 and the counts above, this yields "27 of 100 elements
                // analyzed • 15 optimal (56%) • Avg ratio: …" followed by the warning.
                return $"{scope}  •  {optimal} optimal ({optimalPct:0}%)  •  Avg ratio: {AverageCapacityRatioFormatted}{warning}";
            }
        }

        // ═══════════════════════════════════════════════════════════
        // ZONE STACKED BAR COMPUTED PROPERTIES
        // Each zone bar is a pair of star-sized columns: the filled
        // portion and the remaining empty portion.
        // ═══════════════════════════════════════════════════════════

        public int UnderutilizedZoneCount =>
            CapacityUtilizationChartData?.Where(x => x.Grade == "Underutilised").Sum(x => x.Count) ?? 0;

        /// <summary>
        /// Sums every item with this grade rather than taking the first one. A null collection
        /// gives 0.
        /// </summary>
        public int OptimalZoneElementCount =>
            CapacityUtilizationChartData?.Where(x => x.Grade == "Optimal").Sum(x => x.Count) ?? 0;

        /// <summary>
        /// Sums all matching items. OverstressedCount below takes only the first match, so the two
        /// differ if a grade appears twice.
        /// </summary>
        public int OverstressedZoneElementCount =>
            CapacityUtilizationChartData?.Where(x => x.Grade == "Overstressed").Sum(x => x.Count) ?? 0;

        /// <summary>
        /// Only these three grades contribute, so items with any other grade name are left out of
        /// every percentage.
        /// </summary>
        public int TotalCapacityCount =>
            UnderutilizedZoneCount + OptimalZoneElementCount + OverstressedZoneElementCount;

        /// <summary>Percentage of analyzed elements in each zone (0–100).</summary>
        public double UnderutilizedZonePct =>
            TotalCapacityCount > 0 ? UnderutilizedZoneCount * 100.0 / TotalCapacityCount : 0;
        /// <summary>
        /// Example counts 10, 15 and 2 give a total of 27, so the three percentages are 37.0, 55.6
        /// and 7.4. They add to 100 whenever the total is non-zero, and all are 0 when it is zero.
        /// </summary>
        public double OptimalZonePct =>
            TotalCapacityCount > 0 ? OptimalZoneElementCount * 100.0 / TotalCapacityCount : 0;
        /// <summary>
        /// The zero-total check prevents division by zero before any analysis has run.
        /// </summary>
        public double OverstressedZonePct =>
            TotalCapacityCount > 0 ? OverstressedZoneElementCount * 100.0 / TotalCapacityCount : 0;

        // Stacked-percent GridLength pairs: filled portion (Star) + empty portion (Star).
        public System.Windows.GridLength UnderutilizedBarWidth =>
            new(Math.Max(UnderutilizedZonePct, 0),       System.Windows.GridUnitType.Star);
        /// <summary>
        /// Each filled and empty pair adds up to 100 star units, so the filled column takes exactly
        /// its percentage of the row. For 37%, the widths are 37* and 63*. Math.Max stops a
        /// negative star value if a percentage ever exceeds 100.
        /// </summary>
        public System.Windows.GridLength UnderutilizedEmptyWidth =>
            new(Math.Max(100 - UnderutilizedZonePct, 0), System.Windows.GridUnitType.Star);

        /// <summary>
        /// Same star-pair layout as the underutilised bar, using the optimal percentage.
        /// </summary>
        public System.Windows.GridLength OptimalBarWidth =>
            new(Math.Max(OptimalZonePct, 0),             System.Windows.GridUnitType.Star);
        public System.Windows.GridLength OptimalEmptyWidth =>
            new(Math.Max(100 - OptimalZonePct, 0),       System.Windows.GridUnitType.Star);

        /// <summary>
        /// Same star-pair layout, using the overstressed percentage.
        /// </summary>
        public System.Windows.GridLength OverstressedBarWidth =>
            new(Math.Max(OverstressedZonePct, 0),        System.Windows.GridUnitType.Star);
        public System.Windows.GridLength OverstressedEmptyWidth =>
            new(Math.Max(100 - OverstressedZonePct, 0),  System.Windows.GridUnitType.Star);

        // Display strings
        public string UnderutilizedCountText  => $"{UnderutilizedZoneCount} elements · {UnderutilizedZonePct:F1}%";
        /// <summary>
        /// The F1 format shows one decimal place, for example "15 elements · 55.6%".
        /// </summary>
        public string OptimalCountText        => $"{OptimalZoneElementCount} elements · {OptimalZonePct:F1}%";
        public string OverstressedCountText   => $"{OverstressedZoneElementCount} elements · {OverstressedZonePct:F1}%";
        /// <summary>
        /// The "x of y" form appears only when the scan found more elements than received a ratio.
        /// Otherwise, only the analyzed count is shown.
        /// </summary>
        public string TotalAnalyzedText       =>
            ElementCount > 0 && ElementCount > TotalCapacityCount
                ? $"{TotalCapacityCount} of {ElementCount} elements analyzed  ·  Avg CR: {AverageCapacityRatioFormatted}"
                : $"{TotalCapacityCount} elements analyzed  ·  Avg CR: {AverageCapacityRatioFormatted}";

        public string TotalAnalyzedToolTip
        {
            get
            {
                // Clamped at zero, so a capacity count larger than ElementCount reports no skipped
                // elements instead of a negative number.
                int skipped = Math.Max(0, ElementCount - TotalCapacityCount);
                if (skipped == 0) return "All scanned elements received a capacity ratio.";
                // N0 adds thousands separators. With 27,870 scanned and 12 analyzed, this reads
                // "27,858 of 27,870 scanned elements…".
                return $"{skipped:N0} of {ElementCount:N0} scanned elements did not receive a capacity ratio.\n\n" +
                       "Only beams, columns, structural walls, floors and slabs are analyzed by " +
                       "the capacity engine. Elements skipped include:\n" +
                       "  • Non-structural items (railings, finishes, furniture, ceilings, doors, windows)\n" +
                       "  • MEP elements (pipes, ducts, fittings)\n" +
                       "  • Generic models and detail items\n" +
                       "  • Structural members missing section data, an analytical model, or with FEA demand = 0";
            }
        }
        /// <summary>
        /// Takes only the first "Overstressed" item's count. Returns 0 when there is no capacity
        /// data or no such item.
        /// </summary>
        public int OverstressedCount
        {
            get
            {
                if (!HasCapacityData) return 0;
                return CapacityUtilizationChartData.FirstOrDefault(x => x.Grade == "Overstressed")?.Count ?? 0;
            }
        }

        public bool HasOverstressedElements => OverstressedCount > 0;

        /// <summary>
        /// A null collection gives null &gt; 0, which is false.
        /// </summary>
        public bool HasSafetyCheckRows => SafetyCheckRows?.Count > 0;
        /// <summary>
        /// Same value as HasSafetyCheckRows, so any safety-check row at all counts as a critical
        /// element.
        /// </summary>
        public bool HasCriticalElements => HasSafetyCheckRows;

        public ObservableCollection<SafetyCheckRowItem> SafetyCheckRows { get; private set; } = null!;
        public System.ComponentModel.ICollectionView SafetyCheckRowsView { get; private set; } = null!;
        public ObservableCollection<CategoryBreakdownViewModel> CategoryBreakdown { get; private set; } = null!;
        /// <summary>
        /// Reads Count directly, so it depends on CarbonHotspots already existing.
        /// RebuildCarbonHotspots raises this notification after refilling the list.
        /// </summary>
        public bool HasCarbonHotspots => CarbonHotspots.Count > 0;

        public string? CarbonHotspotInsight
        {
            get => _carbonHotspotInsight;
            // No guard, so every assignment, including null, notifies both this property and
            // HasCarbonHotspotInsight.
            private set
            {
                _carbonHotspotInsight = value;
                OnPropertyChanged(nameof(CarbonHotspotInsight));
                OnPropertyChanged(nameof(HasCarbonHotspotInsight));
            }
        }
        public bool HasCarbonHotspotInsight => !string.IsNullOrEmpty(_carbonHotspotInsight);

        // Rebuild the top-N carbon hotspots after CategoryBreakdown changes.
        // Insight is the same materiality-weighted story used across the
        // other ESG modules: the driver must be >=5% of carbon AND its
        // carbon share must be >= 2x its volume share. Otherwise null —
        // a small driver that isn't an outlier is not worth interpreting.
        private void RebuildCarbonHotspots()
        {
            // Clearing first means a category that no longer qualifies drops out, and the insight
            // resets to null before it is re-derived.
            CarbonHotspots.Clear();
            CarbonHotspotInsight = null;

            // The total volume includes every category, including those with zero carbon, so
            // volume shares are measured against the whole breakdown.
            double totalVolume = CategoryBreakdown.Sum(c => c.Volume);
            // Only categories with positive carbon are kept. At most the five largest are taken,
            // in descending carbon order, which also sets the list order.
            var ranked = CategoryBreakdown
                .Where(c => c.TotalCarbon > 0)
                .OrderByDescending(c => c.TotalCarbon)
                .Take(5)
                .ToList();

            foreach (var cat in ranked)
            {
                // CarbonSharePct is copied from the category. VolumeSharePct is computed here and
                // is 0 when the total volume is 0, which later removes that item from driver
                // selection.
                CarbonHotspots.Add(new CarbonHotspotItem
                {
                    Category = cat.Category,
                    CarbonKg = cat.TotalCarbon,
                    CarbonSharePct = cat.CarbonSharePct,
                    VolumeSharePct = totalVolume > 0 ? cat.Volume / totalVolume * 100d : 0d,
                    VolumeM3 = cat.Volume,
                    IsEstimate = cat.DataQualityTier == "Estimated" || cat.DataQualityTier == "Unmatched"
                });
            }

            // Requiring VolumeSharePct > 0 keeps the ratio below from dividing by zero. Example: A
            // has 30% carbon on 10% volume (ratio 3) and B has 8% carbon on 2% volume (ratio 4).
            // Both pass, and B wins because its ratio is higher.
            var driver = CarbonHotspots
                .Where(h => h.VolumeSharePct > 0 && h.CarbonSharePct >= 5 && h.CarbonSharePct >= 2 * h.VolumeSharePct)
                .OrderByDescending(h => h.CarbonSharePct / h.VolumeSharePct)
                .FirstOrDefault();

            // When no hotspot passes, the insight stays null from the reset above, and
            // HasCarbonHotspotInsight stays false.
            if (driver != null)
                CarbonHotspotInsight =
                    $"{driver.Category} is {driver.VolumeSharePct:N1}% of the volume but {driver.CarbonSharePct:N1}% of the carbon.";

            // Notified last so the flag is read only after the collection is fully rebuilt.
            OnPropertyChanged(nameof(HasCarbonHotspots));
        }
        public ObservableCollection<BrasaVan.Revit.Services.HeatmapLegendItem> HeatmapLegend { get; private set; } = null!;

        // Chart data
        public ObservableCollection<CategoryChartItem> CostChartData { get; private set; } = null!;
        public ObservableCollection<CategoryChartItem> CarbonChartData { get; private set; } = null!;
        public ObservableCollection<CategoryChartItem> CarbonByMaterialChartData { get; private set; } = null!;
        public ObservableCollection<MaterialSegmentItem> MaterialLegendItems { get; private set; } = null!;
        public ObservableCollection<CategoryChartItem> EnergyChartData { get; private set; } = null!;
        public ObservableCollection<CategoryChartItem> StructuralCategoryChartData { get; private set; } = null!;
        public ObservableCollection<CapacityUtilizationItem> CapacityUtilizationChartData { get; private set; } = null!;
        public ObservableCollection<PieChartItem> CostBreakdownPieChart { get; private set; } = null!;
        
        // Calculation Log
        public string? CalculationLog
        {
            // No equality check on this setter, so every assignment notifies, even when the same
            // text is assigned again.
            get { return _calculationLog; }
            set
            {
                _calculationLog = value;
                OnPropertyChanged(nameof(CalculationLog));
            }
        }

        // Database Status
        public string? DatabaseStatus
        {
            get { return _databaseStatus; }
            set
            {
                _databaseStatus = value;
                OnPropertyChanged(nameof(DatabaseStatus));
            }
        }

        // Computed chart max values
        public double MaxCostValue { get; private set; }
        /// <summary>
        /// These setters raise no PropertyChanged, so bindings pick up a new value only when a
        /// notification for the name is raised elsewhere.
        /// </summary>
        public double MaxCarbonValue { get; private set; }
        public double MaxEnergyValue { get; private set; }

        public ObservableCollection<CategoryChartItem> MaterialByMaterialChartData { get; private set; } = null!;


        public ObservableCollection<MaterialSegmentItem> CarbonCategoryLegendItems { get; private set; } = null!;
        public ObservableCollection<MaterialSegmentItem> MaterialCategoryLegendItems { get; private set; } = null!;

        // ── CARBON VIEW TOGGLE (0 = By Element, 1 = By Material) ──────────────────

        public int CarbonViewMode
        {
            get => _carbonViewMode;
            set
            {
                // Values other than 0 and 1 are stored as given and make both Show flags false,
                // which hides both views.
                if (_carbonViewMode == value) return;
                _carbonViewMode = value;
                OnPropertyChanged(nameof(CarbonViewMode));
                OnPropertyChanged(nameof(ShowCarbonByElement));
                OnPropertyChanged(nameof(ShowCarbonByMaterial));
            }
        }

        public bool ShowCarbonByElement => _carbonViewMode == 0;
        public bool ShowCarbonByMaterial => _carbonViewMode == 1;
        public ICommand SetCarbonViewModeCommand { get; private set; } = null!;
        public ICommand ToggleStrCacheCommand { get; private set; } = null!;

        // ── MATERIAL VIEW TOGGLE (0 = By Category, 1 = By Material) ───────────────

        public int MaterialViewMode
        {
            get => _materialViewMode;
            set
            {
                // Same rule as the carbon toggle: only 0 and 1 show a view, and any other value
                // hides both.
                if (_materialViewMode == value) return;
                _materialViewMode = value;
                OnPropertyChanged(nameof(MaterialViewMode));
                OnPropertyChanged(nameof(ShowMaterialByCategory));
                OnPropertyChanged(nameof(ShowMaterialByMaterial));
            }
        }

        public bool ShowMaterialByCategory => _materialViewMode == 0;
        public bool ShowMaterialByMaterial => _materialViewMode == 1;
        public ICommand SetMaterialViewModeCommand { get; private set; } = null!;

        // Material-Based Mode Properties
        public ObservableCollection<MaterialSourceItem>? AvailableMaterialSources
        {
            get { return _availableMaterialSources; }
            set
            {
                // Replacing the collection raises a notification, but SelectedMaterialSource is
                // not reset, so a previous selection can remain set.
                _availableMaterialSources = value;
                OnPropertyChanged(nameof(AvailableMaterialSources));
            }
        }

        public MaterialSourceItem? SelectedMaterialSource
        {
            get { return _selectedMaterialSource; }
            set
            {
                // Compares by reference unless MaterialSourceItem overrides the operator.
                // Re-selecting the current item does not re-run ApplyMaterialSource.
                if (_selectedMaterialSource != value)
                {
                    _selectedMaterialSource = value;
                    OnPropertyChanged(nameof(SelectedMaterialSource));
                    // Runs after the notification, so handlers of the change see the new selection
                    // before the source is applied.
                    ApplyMaterialSource();
                }
            }
        }

        public string? MaterialSourceInfo
        {
            get { return _materialSourceInfo; }
            set
            {
                _materialSourceInfo = value;
                OnPropertyChanged(nameof(MaterialSourceInfo));
            }
        }

        public ObservableCollection<CostEntryViewModel>? CostEntries
        {
            get => _costEntries;
            set
            {
                _costEntries = value;
                OnPropertyChanged(nameof(CostEntries));
            }
        }

        public string? CostStatusInfo
        {
            get => _costStatusInfo;
            set
            {
                _costStatusInfo = value;
                OnPropertyChanged(nameof(CostStatusInfo));
            }
        }

        public bool UseAutoPricingMode
        {
            get => _useAutoPricingMode;
            set
            {
                // Turning auto mode on or off also sets PriceFeedEnabled, which pushes the change
                // to the cost service and refreshes the badge.
                if (_useAutoPricingMode == value) return;
                _useAutoPricingMode = value;
                PriceFeedEnabled = value;
                OnPropertyChanged(nameof(UseAutoPricingMode));
                OnPropertyChanged(nameof(ShowManualPricingControls));
                OnPropertyChanged(nameof(ShowAutoPricingControls));
            }
        }

        /// <summary>
        /// The manual and auto flags are complements of each other, so exactly one set of controls
        /// is visible.
        /// </summary>
        public bool ShowManualPricingControls => !UseAutoPricingMode;
        public bool ShowAutoPricingControls => UseAutoPricingMode;

        public bool PriceFeedEnabled
        {
            get => _priceFeedEnabled;
            set
            {
                // The guard keeps the cost service from being called again with an unchanged
                // value.
                if (_priceFeedEnabled == value) return;
                _priceFeedEnabled = value;
                _costService.SetPriceFeedEnabled(value);
                OnPropertyChanged(nameof(PriceFeedEnabled));
                OnPropertyChanged(nameof(PriceFeedBadgeText));
            }
        }

        public bool IsPriceFeedLoading
        {
            get => _isPriceFeedLoading;
            private set
            {
                // No guard, so setting the same value still notifies both the flag and the badge
                // text.
                _isPriceFeedLoading = value;
                OnPropertyChanged(nameof(IsPriceFeedLoading));
                OnPropertyChanged(nameof(PriceFeedBadgeText));
            }
        }

        public string PriceFeedBadgeText
        {
            get
            {
                // Precedence: loading first, then any explicit badge text, then the service state.
                // An active feed shows "Live" or "Paused" depending on whether it is enabled, and
                // an inactive feed shows "Loading feed…".
                if (_isPriceFeedLoading) return "Loading…";
                if (!string.IsNullOrEmpty(_priceFeedBadgeText)) return _priceFeedBadgeText;
                return _costService.PriceFeedActive
                    ? (_priceFeedEnabled ? "Live" : "Paused")
                    : "Loading feed…";
            }
        }

        public ICommand RefreshPriceFeedCommand { get; private set; } = null!;

        // ----- Comparison snapshot bar (VS COMPARISON tab) -----
        public SnapshotBarItem? SelectedSnapshot
        {
            get { return _selectedSnapshot; }
            set
            {
                // Compares by reference, so re-selecting the current snapshot changes nothing.
                if (_selectedSnapshot != value)
                {
                    // Clears the old item's IsSelected first, so at most one snapshot bar is
                    // highlighted through this property.
                    if (_selectedSnapshot != null) _selectedSnapshot.IsSelected = false;
                    _selectedSnapshot = value;
                    if (_selectedSnapshot != null)
                    {
                        _selectedSnapshot.IsSelected = true;
                        // The detail view updates only for a non-null selection. Setting null
                        // clears the highlight but leaves the detail view as it was.
                        UpdateComparisonDetailView(_selectedSnapshot);
                    }
                    OnPropertyChanged(nameof(SelectedSnapshot));
                }
            }
        }

        // Commands
        public ICommand CalculateCommand { get; private set; } = null!;
        public ICommand CancelCommand { get; private set; } = null!;
        public ICommand ExportCommand { get; private set; } = null!;
        public ICommand ExportBreakdownCsvCommand { get; private set; } = null!;
        public ICommand CloseBreakdownDetailCommand { get; private set; } = null!;
        public ICommand ShowBreakdownElementCommand { get; private set; } = null!;
        public ICommand ExportHmsWorkbookCommand { get; private set; } = null!;
        public ICommand ApplyHeatmapCommand { get; private set; } = null!;
        public ICommand ClearHeatmapCommand { get; private set; } = null!;
        public ICommand ViewLogCommand { get; private set; } = null!;
        public ICommand ExportLogCommand { get; private set; } = null!;
        public ICommand DownloadTemplateCommand { get; private set; } = null!;
        public ICommand UploadDatabaseCommand { get; private set; } = null!;
        public ICommand ExportCostTemplateCommand { get; private set; } = null!;
        public ICommand ImportCostDataCommand { get; private set; } = null!;
        public ICommand ResetCostsCommand { get; private set; } = null!;

        public ICommand SaveSnapshotCommand { get; private set; } = null!;
        public ICommand AddSnapshotCommand { get; private set; } = null!;
        public ICommand ClearComparisonCommand { get; private set; } = null!;

        public ICommand ExportComparisonReportCommand { get; private set; } = null!;

        public ICommand NavigateToConfigCommand { get; private set; } = null!;
        public ICommand OpenMaterialResultsCommand { get; private set; } = null!;
        public ICommand ExportReportCommand { get; private set; } = null!;
        public ICommand PickReportLogoCommand { get; private set; } = null!;
        public ICommand ToggleAllReportSectionsCommand { get; private set; } = null!;
        public ICommand RunStrAnalysisCommand { get; private set; } = null!;
        public ICommand CreateAnalyticalModelCommand { get; private set; } = null!;

        // ── APP SERVICES CONFIGURATION (Loads) ──────────────────────────────────
        public ICommand SaveLoadsConfigCommand { get; private set; } = null!;
        /// <summary>
        /// Like every command here, this starts as null! and can be assigned only from inside this
        /// class.
        /// </summary>
        public ICommand ResetLoadsConfigCommand { get; private set; } = null!;
        public ICommand AddLoadComboCommand { get; private set; } = null!;
        public ICommand RemoveLoadComboCommand { get; private set; } = null!;
        public ICommand AddAreaLoadCommand { get; private set; } = null!;
        public ICommand RemoveAreaLoadCommand { get; private set; } = null!;

        // ----- Report Composer settings -----
        // Each setter persists the whole preferences block.

        // Preset 0 = Full Report, 1 = Concept, 2 = Permit, 3 = Custom.
        public int ReportPresetIndex
        {
            // The setter has no equality guard and calls ApplyReportPreset before saving, so the
            // save runs after the preset has been applied. Every assignment writes the
            // preferences, even an unchanged value.
            get => _reportPresetIndex;
            set { _reportPresetIndex = value; OnPropertyChanged(nameof(ReportPresetIndex)); ApplyReportPreset(); _prefsService.Save(BuildPrefs()); }
        }

        public string ReportLogoPath
        {
            get => _reportLogoPath;
            // ReportLogoFileName is derived from this path, so both are notified before the
            // preferences are saved.
            set { _reportLogoPath = value; OnPropertyChanged(nameof(ReportLogoPath)); OnPropertyChanged(nameof(ReportLogoFileName)); _prefsService.Save(BuildPrefs()); }
        }

        /// <summary>
        /// A blank path or the placeholder "No logo selected" shows "No file chosen". Otherwise
        /// only the last segment is shown, so logos\firm.png becomes "firm.png".
        /// </summary>
        public string ReportLogoFileName =>
            string.IsNullOrWhiteSpace(_reportLogoPath) || _reportLogoPath == "No logo selected"
                ? "No file chosen"
                : System.IO.Path.GetFileName(_reportLogoPath);

        public int ReportPaperIndex
        {
            get => _reportPaperIndex;
            // Saves the full preferences block on every set, as the other composer settings do.
            set { _reportPaperIndex = value; OnPropertyChanged(nameof(ReportPaperIndex)); _prefsService.Save(BuildPrefs()); }
        }

        public bool ReportOpenWhenDone
        {
            get => _reportOpenWhenDone;
            // Has no equality guard, so re-assigning the same value still triggers a save.
            set { _reportOpenWhenDone = value; OnPropertyChanged(nameof(ReportOpenWhenDone)); _prefsService.Save(BuildPrefs()); }
        }

        public string ReportProjectNumber
        {
            get => _reportProjectNumber;
            // A save runs for each assignment, so typing into a box bound to this property with
            // per-keystroke updates would save once per change.
            set { _reportProjectNumber = value; OnPropertyChanged(nameof(ReportProjectNumber)); _prefsService.Save(BuildPrefs()); }
        }

        // Classification 0 = Research Only, 1 = Confidential, 2 = Not Confidential.
        public int ReportClassificationIndex
        {
            get => _reportClassificationIndex;
            // Uses the index mapping listed above. Values outside 0 to 2 are stored and saved
            // without a check.
            set { _reportClassificationIndex = value; OnPropertyChanged(nameof(ReportClassificationIndex)); _prefsService.Save(BuildPrefs()); }
        }

        public bool IsExportingReport
        {
            get => _isExportingReport;
            // The only composer property that is not persisted. It just stores the flag and
            // notifies.
            set { _isExportingReport = value; OnPropertyChanged(nameof(IsExportingReport)); }
        }
    }
}
