/*
 * Turns a browser pick into a user-override mapping, filters rows by scope for mapping passes, and
 * loads EPD material lists for a named database. The loader routes the name to a checked custom
 * subset, the whole custom database, a composite of all API clients, or one API client. Custom
 * values are merged into API results unless excluded. Also here are a comparer that orders
 * category groups by total carbon, a relay command tied to WPF requery, and a gate that fires only
 * on a second press on the same row within a time window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;
namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        private sealed partial class bv
        {
            internal void ApplyBrowserSelection()
            {
                // The browser flag is cleared before the null check, so it closes even when there
                // is no row to update.
                zd.za.IsBrowserOpen = false;
                if (zd.row == null)
                    return;
                // current is null when the row is not a FamilyMappingRow or has no mapping. Names
                // then come from the row itself, and other fields fall to their defaults.
                CarbonMaterialMapping current = (zd.row as FamilyMappingRow)?.GetMapping();
                // Each field takes the applied carbon or cost record first, then the current
                // mapping, then a fixed default. With neither, carbon is 0.0, unit "kgCO2e/m3",
                // stage "Unknown" and density 0.0. CostConfidence is 1.0 only when a cost record
                // was applied.
                CarbonMaterialMapping selected = new CarbonMaterialMapping()
                {
                    FamilyName = current?.FamilyName ?? zd.row.FamilyName,
                    FamilyTypeName = current?.FamilyTypeName ?? zd.row.FamilyTypeName,
                    MaterialClass = current?.MaterialClass,
                    OriginalRevitMaterialName = current?.OriginalRevitMaterialName,
                    MaterialDataName = dvm.AppliedCarbon?.Name ?? current?.MaterialDataName,
                    DatabaseSource = dvm.AppliedCarbon == null ? current?.DatabaseSource : MappingLabels.RealCarbonSource(dvm.AppliedCarbon.Source, activeDbName),
                    EmbodiedCarbonKgCo2eM3 = dvm.AppliedCarbon?.EmbodiedCarbon ?? current?.EmbodiedCarbonKgCo2eM3 ?? 0.0,
                    CarbonUnit = dvm.AppliedCarbon?.CarbonUnit ?? current?.CarbonUnit ?? "kgCO2e/m3",
                    EpdStage = dvm.AppliedCarbon?.EpdStage ?? current?.EpdStage ?? "Unknown",
                    Density = dvm.AppliedCarbon?.Density ?? current?.Density ?? 0.0,
                    Confidence = 1.0,
                    Notes = "Picked manually via dual-source browser.",
                    Source = MappingSource.UserOverride,
                    CostEurM3 = dvm.AppliedCost?.PriceEurM3 ?? current?.CostEurM3 ?? 0.0,
                    CostSku = dvm.AppliedCost?.Sku ?? current?.CostSku,
                    CostProductName = dvm.AppliedCost?.Name ?? current?.CostProductName,
                    CostSource = dvm.AppliedCost?.Source ?? current?.CostSource,
                    CostConfidence = dvm.AppliedCost != null ? 1.0 : (current?.CostConfidence ?? 0.0),
                    CostReasoning = dvm.AppliedCost == null ? current?.CostReasoning : "Picked manually via dual-source browser."
                };
                // This runs after the initializer and receives the applied carbon record, which
                // may be null here.
                selected.TakeRecordProvenance(dvm.AppliedCarbon);
                zd.za.ApplyBrowserResult(zd.row, selected);
            }
        }
        /// <summary>
        /// The owner fills these fields and uses the predicates to pick which rows a mapping pass
        /// touches. layered holds mapping keys to skip.
        /// </summary>
        private sealed class RowScopeFilter
        {
            public HashSet<IMappingRow> inScope;
            public AutoMapRun auto;
            public HashSet<string> layered;
            public MaterialMappingViewModel owner;
            public RowScopeFilter()
            {
            }
            /// <summary>
            /// The staleness test counts only when an auto run is set. Without one, a row is picked
            /// only if it waits for carbon.
            /// </summary>
            internal bool NeedsCarbonOrRefresh(FamilyMappingRow r) => this.inScope.Contains((IMappingRow)r) && (MaterialMappingViewModel.WaitsForCarbon(r) || this.auto != null && r.IsStale) && !this.layered.Contains(r.MappingKey);
            /// <summary>
            /// Same as InstanceUnmapped, but true only when no auto run is set.
            /// </summary>
            internal bool InstanceUnmappedWithoutAuto(InstanceMappingRow r) => this.auto == null && this.inScope.Contains((IMappingRow)r) && r.GetOverride().Source == MappingSource.Default;
            /// <summary>
            /// Passes inScope.Contains as the predicate, so the result is true only if some waiting
            /// layer row is in scope and no auto run is set.
            /// </summary>
            internal bool HasWaitingLayerRows() => this.auto == null && this.owner.WaitingLayerRows().Any<LayerMappingRow>(new Func<LayerMappingRow, bool>(this.inScope.Contains));
            internal bool NeedsCarbon(FamilyMappingRow r) => this.inScope.Contains((IMappingRow)r) && MaterialMappingViewModel.WaitsForCarbon(r) && !this.layered.Contains(r.MappingKey);
            internal bool InstanceUnmapped(InstanceMappingRow r) => this.inScope.Contains((IMappingRow)r) && r.GetOverride().Source == MappingSource.Default;
        }
        /// <summary>
        /// Never returns null in the custom branches. On a client failure it returns the rows
        /// gathered before the exception.
        /// </summary>
        private async Task<List<MaterialData>> LoadEpdsForDatabaseAsync(string dbName)
        {
            // Both null and the all-ticked option fall back to the selected database. An empty
            // name then reaches the single-client branch, which picks the first client.
            if (dbName == null)
                dbName = this.SelectedDatabase ?? string.Empty;
            if (string.Equals(dbName, AllTickedOption, StringComparison.OrdinalIgnoreCase))
                dbName = this.SelectedDatabase ?? string.Empty;
            List<MaterialData> fileRows;
            // The "Custom: " prefix must be tested before the broader "Custom" substring.
            // Otherwise subset names would load the whole custom database.
            if (dbName.StartsWith("Custom: ", StringComparison.OrdinalIgnoreCase))
            {
                List<MaterialData> list = await this.LoadEpdsForCheckedSubsetAsync(dbName);
                fileRows = list;
            }
            else if (dbName.IndexOf("Custom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MaterialDatabase customDb = this._customDb;
                List<MaterialData> list;
                if (customDb == null)
                    list = (List<MaterialData>)null;
                else
                    list = customDb.GetAllMaterials().ToList<MaterialData>();
                fileRows = list ?? new List<MaterialData>();
            }
            else
            {
                IMaterialDatabaseClient client;
                bool isEc3;
                if (dbName.StartsWith("Combined", StringComparison.OrdinalIgnoreCase))
                {
                    // With no API clients the client stays null. The result is then only custom
                    // values, or an empty list.
                    client = this._apiClients.Count > 0 ? (IMaterialDatabaseClient)new CompositeMaterialDatabaseClient((IEnumerable<IMaterialDatabaseClient>)this._apiClients) : (IMaterialDatabaseClient)null;
                    isEc3 = false;
                }
                else
                {
                    IMaterialDatabaseClient materialDatabaseClient;
                    // An unknown name falls back to the first client, or null if there are none.
                    if ((materialDatabaseClient = this._apiClients.FirstOrDefault<IMaterialDatabaseClient>(c => string.Equals(c.DatabaseName, dbName, StringComparison.OrdinalIgnoreCase))) == null)
                        materialDatabaseClient = this._apiClients.FirstOrDefault<IMaterialDatabaseClient>();
                    client = materialDatabaseClient;
                    isEc3 = client is Ec3Client;
                }
                List<MaterialData> dbRows = new List<MaterialData>();
                if (client != null)
                {
                    try
                    {
                        if (isEc3)
                        {
                            // EC3 is searched once per keyword, up to 30 results each, so at most
                            // 7 × 30 = 210 rows. The results are concatenated without removing
                            // duplicates.
                            string[] localClauses = new string[7]
                            {
                "concrete",
                "steel",
                "timber",
                "glass",
                "masonry",
                "insulation",
                "aluminium"
                            };
                            for (int ci = 0; ci < localClauses.Length; ++ci)
                            {
                                string localClause = localClauses[ci];
                                List<MaterialData> materialDataList = await client.SearchMaterialAsync(localClause, (string)null, 30);
                                List<MaterialData> clauseRows = materialDataList;
                                // A null result for a keyword is skipped, not treated as an error.
                                if (clauseRows != null)
                                    dbRows.AddRange((IEnumerable<MaterialData>)clauseRows);
                            }
                        }
                        else
                        {
                            // Other clients get one unfiltered query capped at 9999 rows.
                            List<MaterialData> materialDataList = await client.SearchMaterialAsync((string)null, (string)null, 9999);
                            dbRows = materialDataList;
                        }
                    }
                    catch (Exception ex)
                    {
                        Exception ex1 = ex;
                        // The failure is logged, not rethrown. For EC3, rows from earlier keywords
                        // already in dbRows are kept.
                        DortaRex.Instance.Warn("[MaterialMapping] EPD load failed for '" + dbName + "': " + ex1.Message);
                    }
                }
                // This merge also runs when no client was found, so custom values still appear.
                if (this._customDb != null && !this._excludeCustomValues)
                {
                    dbRows = MaterialResultMerger.Merge((IEnumerable<MaterialData>)dbRows, (IEnumerable<MaterialData>)this._customDb.GetAllMaterials());
                }
                fileRows = dbRows;
            }
            return fileRows;
        }
    }
    /// <summary>
    /// Sorts groups by descending total carbon, then by name, ignoring case.
    /// </summary>
    internal sealed class CategoryGroupComparer : IComparer
    {
        private readonly Func<IEnumerable<CategoryTotalItem>> _totals;

        public CategoryGroupComparer(Func<IEnumerable<CategoryTotalItem>> totals) => this._totals = totals;

        public int Compare(object x, object y)
        {
            // Comparing y to x gives descending order. For example, groups with 120 and 50 kgCO2e
            // sort as 120 first.
            int num = this.CarbonOf(y).CompareTo(this.CarbonOf(x));
            return num != 0 ? num : string.Compare(CategoryGroupComparer.NameOf(x), CategoryGroupComparer.NameOf(y), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A non-group object, or a group whose name is not a string, sorts under the empty name.
        /// </summary>
        private static string NameOf(object group) => (group as CollectionViewGroup)?.Name as string ?? string.Empty;

        private double CarbonOf(object group)
        {
            string name = CategoryGroupComparer.NameOf(group);
            // The delegate runs on every comparison, so sorting sees the current totals but scans
            // them each time.
            IEnumerable<CategoryTotalItem> totals = this._totals();
            CategoryTotalItem categoryTotalItem;
            if (totals == null)
                categoryTotalItem = (CategoryTotalItem)null;
            else
                categoryTotalItem = totals.FirstOrDefault<CategoryTotalItem>((Func<CategoryTotalItem, bool>)(t => string.Equals(t.Category, name, StringComparison.OrdinalIgnoreCase)));
            CategoryTotalItem match = categoryTotalItem;
            // A category with no matching total counts as 0.0 and sorts after any group with
            // positive carbon.
            return match?.TotalCarbonKgCo2e ?? 0.0;
        }
    }
    internal class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // A null execute action is rejected at construction, so Execute never calls null.
            this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this._canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => this._canExecute == null || this._canExecute(parameter);

        public void Execute(object parameter) => this._execute(parameter);

        /// <summary>
        /// Subscribers attach to CommandManager.RequerySuggested, so WPF's requery prompts
        /// re-evaluation without the command raising the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
    public sealed class RepeatKeyGate
    {
        /// <summary>
        /// The window is inclusive. If armed at t=0, a press at t=3.0s still fires.
        /// </summary>
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(3.0);

        /// <summary>
        /// Compared with ==, which tests object references, so only the same row instance counts as
        /// a repeat.
        /// </summary>
        private object _armedFor;
        private DateTime _armedAt;

        /// <summary>True on the second press. Arms on the first.</summary>
        public bool Press(object row, DateTime now)
        {
            // A null row returns false and leaves the armed state unchanged.
            if (row == null)
                return false;

            // For example, arming at t=0 then pressing at 2.5s returns true. Pressing at 3.5s
            // instead re-arms with the new time and returns false.
            if (_armedFor == row && now - _armedAt <= Window)
            {
                // Disarming means a third press starts a new pair instead of firing again.
                _armedFor = null;
                return true;
            }

            _armedFor = row;
            _armedAt = now;
            return false;
        }
    }
}
