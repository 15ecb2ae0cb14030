/*
 * Chooses which material database clients drive automatic material mapping, builds the search
 * terms sent to them, and scores price-feed products against a Revit material mapping to pick a
 * cost candidate, with a class default cost as the fallback. Cost scoring first checks that both
 * sides fall in the same material class group, then blends token or character-bigram name
 * similarity with a structural-form check. The remaining methods run design comparison: saving the
 * current analysis as a .opt snapshot, loading several snapshots plus at most one "Current Design"
 * bar into ComparisonBarChartData, and recomputing bar heights, display text and per-category
 * deltas for the metric in SelectedComparisonMetricIndex. AddSnapshot calls
 * RegenerateComparisonBars after changing the bars so that heights, the baseline highlight,
 * HoveredSnapshot and ComparisonResult stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalmeZa;
using Microsoft.Win32;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Api.V2; // For unified API models
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Interfaces; // For IMaterialDatabaseClient
using BrasaVan.Sustainability.Integrations; // For CompositeMaterialDatabaseClient
using BrasaVan.Sustainability;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.Views;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        // Find AutoMap client that matches the user's selected database and region
        private Sustainability.Interfaces.IMaterialDatabaseClient GetAutoMapClient(string selectedDb, string regionCode, CalculationLogger logger)
        {
            // Every API client for the region is fetched first; the branches below only filter
            // this list or wrap it.
            var clients = MaterialDatabaseFactory.GetAllApiClients(logger, regionCode: regionCode);

            // An empty selection, or one starting with "Combined" in any case, searches all
            // clients at once; the region client is used only when the list is empty.
            if (string.IsNullOrWhiteSpace(selectedDb) ||
                selectedDb.StartsWith("Combined", StringComparison.OrdinalIgnoreCase))
            {
                return clients.Count > 0
                    ? new CompositeMaterialDatabaseClient(clients)
                    : MaterialDatabaseFactory.GetClientForRegion(regionCode, logger);
            }

            // A "Custom: " selection carries database names separated by '|', e.g. "Custom: A|B",
            // matched against DatabaseName ignoring case. One hit is returned unwrapped and
            // several are combined. If none match, control falls through to the exact-name lookup
            // and then to the region fallback.
            if (selectedDb.StartsWith("Custom: ", StringComparison.OrdinalIgnoreCase))
            {
                var names = selectedDb.Substring("Custom: ".Length)
                    .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var selected = clients.Where(c => names.Contains(c.DatabaseName, StringComparer.OrdinalIgnoreCase)).ToList();
                if (selected.Count > 0)
                {
                    return selected.Count == 1 ? selected[0] : new CompositeMaterialDatabaseClient(selected);
                }
            }

            // A plain selection must equal a client's DatabaseName ignoring case; anything
            // unmatched ends at the region's default client.
            var match = clients.FirstOrDefault(c =>
                string.Equals(c.DatabaseName, selectedDb, StringComparison.OrdinalIgnoreCase));

            return match ?? MaterialDatabaseFactory.GetClientForRegion(regionCode, logger);
        }

        private static List<string> BuildAutoMapSearchTerms(Sustainability.Contracts.Domain.CarbonMaterialMapping mapping)
        {
            // Terms are appended in priority order: the explicit carbon hint, the cleaned material
            // name, any strength-grade code, known keywords, broad classes from the family, then
            // MaterialClass. The final Distinct keeps the first occurrence of each term, so this
            // order survives.
            var terms = new List<string>();

            if (!string.IsNullOrWhiteSpace(mapping.CarbonHint)) terms.Add(mapping.CarbonHint!);

            // OriginalRevitMaterialName wins over MaterialDataName; when both are null all
            // name-based terms are skipped.
            var revitName = mapping.OriginalRevitMaterialName ?? mapping.MaterialDataName ?? "";
            if (!string.IsNullOrWhiteSpace(revitName))
            {
                var cleaned = CleanRevitMaterialName(revitName);
                if (!string.IsNullOrWhiteSpace(cleaned)) terms.Add(cleaned);

                // The raw name, not the cleaned one, is searched for a grade code: "C" plus two
                // digits with an optional "/" and two more, "fc" plus two or more digits, or "B"
                // plus three digits. For example, "C30/37 Concrete" yields "C30/37".
                var m = System.Text.RegularExpressions.Regex.Match(
                    revitName,
                    @"(C\s*\d{2}(/\d{2})?|fc\s*\d{2,}|B\s*\d{3})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success) terms.Add(m.Value.Trim());

                terms.AddRange(ExtractMaterialKeywords(revitName));
            }

            // Family and type names are joined with a space and lowercased, so a null part just
            // leaves one side empty. "rc " needs a following space, so "RC Beam" qualifies but
            // "rcbeam" does not. Several classes can be added at once, e.g. "Steel Reinforced
            // Concrete" adds both Concrete and Steel.
            var fam = (mapping.FamilyName + " " + mapping.FamilyTypeName).ToLowerInvariant();
            if (fam.ContainsAny("concrete", "beton", "rc ", "reinforced", "c30", "c25")) StringAutoMapExtensions.TryAdd(terms, "Concrete");
            if (fam.ContainsAny("steel", "stål", "metal"))                                 StringAutoMapExtensions.TryAdd(terms, "Steel");
            if (fam.ContainsAny("wood", "timber", "glulam", "clt", "lvl"))                 StringAutoMapExtensions.TryAdd(terms, "Timber");
            if (fam.ContainsAny("glass", "glazing"))                                       StringAutoMapExtensions.TryAdd(terms, "Glass");
            if (fam.ContainsAny("brick", "masonry", "block"))                              StringAutoMapExtensions.TryAdd(terms, "Masonry");
            if (fam.ContainsAny("insulation", "mineral wool"))                             StringAutoMapExtensions.TryAdd(terms, "Insulation");
            if (fam.ContainsAny("gypsum", "plaster", "drywall"))                           StringAutoMapExtensions.TryAdd(terms, "Gypsum");

            if (!string.IsNullOrWhiteSpace(mapping.MaterialClass))
                StringAutoMapExtensions.TryAdd(terms, mapping.MaterialClass);

            // Blank terms are dropped and duplicates are removed ignoring case, so a hint
            // "concrete" and the family-derived "Concrete" appear only once.
            return terms
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string CleanRevitMaterialName(string name)
        {
            // Null or whitespace input is returned unchanged rather than turned into an empty
            // string.
            if (string.IsNullOrWhiteSpace(name)) return name;
            // A leading single letter followed by '-' or '_' is removed as a prefix; separators
            // then become spaces and runs of spaces collapse. Example: "M_Concrete-Cast-in-Place"
            // becomes "Concrete-Cast-in-Place" and then "Concrete Cast in Place".
            var cleaned = Regex.Replace(name.Trim(), @"^[A-Za-z][-_]", "");
            cleaned = Regex.Replace(cleaned, @"[,\-_/\\]", " ");
            cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
            return cleaned;
        }

        private static IEnumerable<string> ExtractMaterialKeywords(string materialName)
        {
            // This is a lazy iterator, so nothing is scanned until the caller enumerates. Each
            // keyword from _materialKeywords is matched as a plain substring of the lowercased
            // name and yielded in its own casing.
            if (string.IsNullOrWhiteSpace(materialName)) yield break;
            string lower = materialName.ToLowerInvariant();
            foreach (var kw in _materialKeywords)
                if (lower.Contains(kw.ToLower())) yield return kw;
        }


        private static double ScoreCostCandidate(
            BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct product,
            Sustainability.Contracts.Domain.CarbonMaterialMapping mapping)
        {
            // A missing product, or one without a positive per-m³ price, scores 0 and cannot
            // outscore any priced candidate.
            if (product == null || product.PriceEurM3 <= 0) return 0;

            string pName = (product.Name ?? "").ToLowerInvariant();
            // Both sides get an effective class. The product uses its declared class or one
            // inferred from its name. The mapping uses its normalized class or one inferred from
            // material, family and type names plus the Revit category.
            string pClass = Sustainability.Matching.MaterialClassInference
                .Effective(product.MaterialClass, product.Name, null).ToLowerInvariant();
            string qClass = Sustainability.Matching.MaterialClassInference
                .Effective(
                    Sustainability.Services.MaterialClassLocalizer.Normalize(mapping.MaterialClass),
                    Sustainability.Matching.MatchScorer.QueryName(
                        mapping.OriginalRevitMaterialName, mapping.FamilyName, mapping.FamilyTypeName),
                    mapping.Category)
                .ToLowerInvariant();
            string fam = (mapping.FamilyName ?? "").ToLowerInvariant();
            string rev = (mapping.OriginalRevitMaterialName ?? mapping.MaterialDataName ?? "").ToLowerInvariant();

            // Classes are gated through _classGroup. An unknown class on either side scores 0, and
            // a known but different group scores 0.02. Both are below the lowest same-group score
            // of 0.575.
            string qGroup = _classGroup.GetValueOrDefault(qClass);
            string pGroup = _classGroup.GetValueOrDefault(pClass);
            if (qGroup == null || pGroup == null) return 0;
            if (qGroup != pGroup) return 0.02;

            double classFactor = 1.0;
            // The lowercased Revit material name, or the query class when that name is empty, is
            // compared with the product name, taking the higher of token Jaccard and bigram Dice.
            var qKeyword = string.IsNullOrEmpty(rev) ? qClass : rev;
            double nameSim = Math.Max(JaccardTokenSim(qKeyword, pName), BigramSim(qKeyword, pName));

            bool formMatch = false;
            // Each form rule needs a structural word in the family name and a matching word in the
            // product name. The rules are tried in turn and the first one satisfied sets
            // formMatch, so a family mentioning both beam and wall can match through either rule.
            if (fam.ContainsAny("beam", "purlin", "joist")
                && pName.ContainsAny("beam", "profile", "section", "bar", "rebar", "hea", "heb", "ipe", "upn")) formMatch = true;
            else if (fam.ContainsAny("column", "pillar", "post")
                && pName.ContainsAny("column", "pipe", "rhs", "shs", "hollow", "bar")) formMatch = true;
            else if (fam.ContainsAny("slab", "floor", "plate")
                && pName.ContainsAny("slab", "concrete", "floor", "plate")) formMatch = true;
            else if (fam.ContainsAny("wall")
                && pName.ContainsAny("wall", "block", "brick", "concrete")) formMatch = true;
            double formFactor = formMatch ? 1.0 : 0.5;

            // With classFactor fixed at 1, a same-group score is 0.5 + 0.35×nameSim +
            // 0.15×formFactor. Example: nameSim 0.4 with a form match gives 0.5 + 0.14 + 0.15 =
            // 0.79, and without one 0.5 + 0.14 + 0.075 = 0.715. Min caps the result at 1.0, which
            // is also the highest possible sum.
            return Math.Min(classFactor * 0.5 + nameSim * 0.35 + formFactor * 0.15, 1.0);
        }

        private static double JaccardTokenSim(string a, string b)
        {
            // Jaccard divides shared tokens by all distinct tokens. Example, if none are
            // stopwords: "concrete c30 slab" and "ready mix concrete slab" share 2 of 5 tokens,
            // giving 0.4. An empty side after tokenizing returns 0 before the union could be zero.
            var ta = TokenizeForScoring(a, _scoringStopwords);
            var tb = TokenizeForScoring(b, _scoringStopwords);
            if (ta.Count == 0 || tb.Count == 0) return 0;
            int inter = ta.Intersect(tb).Count();
            int uni = ta.Union(tb).Count();
            return (double)inter / uni;
        }

        private static double BigramSim(string a, string b)
        {
            // Dice coefficient over character-bigram sets: 2 × shared / (size A + size B).
            // Example: "slab" {sl, la, ab} against "slabs" {sl, la, ab, bs} gives 2×3/7 ≈ 0.857.
            // Strings shorter than two characters produce no bigrams and score 0.
            var ba = Bigrams(a);
            var bb = Bigrams(b);
            if (ba.Count == 0 || bb.Count == 0) return 0;
            int i = 0;
            foreach (var x in ba) if (bb.Contains(x)) i++;
            return 2.0 * i / (ba.Count + bb.Count);
        }

        private static HashSet<string> Bigrams(string s)
        {
            // Everything except ASCII letters and digits becomes a space, so accented letters such
            // as "å" split words. Spaces inside the text still form bigrams such as "e " and " s".
            // The input must not be null.
            s = System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9]", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            var r = new HashSet<string>();
            for (int i = 0; i < s.Length - 1; i++) r.Add(s.Substring(i, 2));
            return r;
        }

        private (double value, string reasoning) FallbackCostEurM3(
            Sustainability.Contracts.Domain.CarbonMaterialMapping mapping)
        {
            // An explicit MaterialClass is used as given. Only a blank one is inferred from names
            // and category, the same way ScoreCostCandidate builds its query. The mapping service
            // then supplies both the default cost and its explanatory text for that class.
            var cls = !string.IsNullOrWhiteSpace(mapping.MaterialClass)
                ? mapping.MaterialClass
                : Sustainability.Matching.MaterialClassInference.Effective(
                    mapping.MaterialClass,
                    Sustainability.Matching.MatchScorer.QueryName(
                        mapping.OriginalRevitMaterialName, mapping.FamilyName, mapping.FamilyTypeName),
                    mapping.Category);
            return (_carbonMappingService.ClassDefaultCost(cls), _carbonMappingService.ClassDefaultCostReasoning(cls));
        }

        private static HashSet<string> TokenizeForScoring(string? text, HashSet<string> stopwords)
        {
            // Splits on whitespace, commas, hyphens, slashes, parentheses, dots and underscores,
            // keeping only tokens longer than two characters that are not stopwords. Case is not
            // changed, so callers lowercase first. A null text yields an empty set.
            return new HashSet<string>(
                System.Text.RegularExpressions.Regex.Split(text ?? "", @"[\s,\-/\(\)\._]+")
                    .Select(t => t.Trim())
                    .Where(t => t.Length > 2 && !stopwords.Contains(t)));
        }
        
        private void SaveSnapshot()
        {
            DortaRex.Instance.Info("User clicked SAVE SNAPSHOT (comparison)");
            
            // Saving needs a finished analysis in _currentUnified; without one the user is told to
            // run an analysis and no file dialog opens.
            if (_currentUnified == null)
            {
                TaskDialog.Show("Error", "Run an analysis first");
                return;
            }
            
            try
            {
                // The suggested name replaces spaces in ProjectName with underscores and appends a
                // local yyyyMMdd_HHmmss timestamp.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "BrasaVan Snapshot (*.opt)|*.opt",
                    FileName = $"Snapshot_{ProjectName.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.opt",
                    Title = "Save Snapshot for Comparison",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                
                // Cancelling the dialog returns without saving or showing a message.
                if (FileDialogHost.ShowOnTop(saveDialog) == true)
                {
                    var sourceModelPath = _uidoc.Document.PathName;
                    // The SSD result extracted from the unified analysis is preferred;
                    // _currentResult is used only when extraction gives null.
                    SSDResult? ssdResultForSnapshot = ExtractSSDResultFromUnified(_currentUnified);
                    ssdResultForSnapshot ??= _currentResult;
                    _optFileService.SaveSnapshot(saveDialog.FileName, ssdResultForSnapshot, ProjectName, sourceModelPath);
                    _logger.LogStep($"✓ Snapshot saved: {Path.GetFileName(saveDialog.FileName)}");
                    
                    TaskDialog.Show(
                        "Success",
                        $"✓ Snapshot saved!\n\n" +
                        $"File: {Path.GetFileName(saveDialog.FileName)}\n\n" +
                        $"Now click 'ADD SNAPSHOT' to load it for comparison.");
                }
            }
            catch (Exception ex)
            {
                // Any failure while showing the dialog or writing the file is reported to the user
                // and logged, not thrown back to the caller.
                TaskDialog.Show("Error", $"Failed to save snapshot: {ex.Message}");
                _logger.LogError("Snapshot save failed", ex);
            }
        }
        
        private void AddSnapshot()
        {
            DortaRex.Instance.Info("User clicked ADD SNAPSHOT - opening file picker");
            
            try
            {
                // Multiselect lets several .opt files be added in one pass. Each file is handled
                // separately, so one bad file does not stop the rest.
                var openDialog = new OpenFileDialog
                {
                    Filter = "BrasaVan Snapshot (*.opt)|*.opt",
                    Title = "Load Snapshots to Compare",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Multiselect = true
                };
                
                if (FileDialogHost.ShowOnTop(openDialog) == true)
                {
                    int snapshotsLoaded = 0;
                    int failedFiles = 0;
                    var failedFileNames = new List<string>();
                    
                    // The collection is created on first load and appended to afterwards, so
                    // repeated adds accumulate bars instead of replacing them.
                    if (ComparisonBarChartData == null)
                        ComparisonBarChartData = new ObservableCollection<SnapshotBarItem>();
                    
                    foreach (var snapshotPath in openDialog.FileNames)
                    {
                        try
                        {
                            OptSnapshot? loadedSnapshot = _optFileService.LoadSnapshot(snapshotPath);
                            // A null load counts as a failure just like an exception, and its file
                            // name is kept for the error list.
                            if (loadedSnapshot == null)
                            {
                                failedFileNames.Add(Path.GetFileName(snapshotPath));
                                failedFiles++;
                                continue;
                            }
                            
                            // The project name stored in the snapshot wins over the file name, the
                            // timestamp keeps only the date, and a missing average capacity ratio
                            // becomes 0.
                            var snapshotBarItem = new SnapshotBarItem
                            {
                                Name = loadedSnapshot.Metadata.ProjectName ?? Path.GetFileNameWithoutExtension(snapshotPath),
                                Timestamp = loadedSnapshot.Metadata.Timestamp.ToString("yyyy-MM-dd"),
                                TotalCost = loadedSnapshot.Metrics.TotalCost,
                                MaterialCost = loadedSnapshot.Metrics.MaterialCost,
                                CarbonCostValue = loadedSnapshot.Metrics.TotalCarbonCost,
                                EnergyCost = loadedSnapshot.Metrics.TotalOperationalCost,
                                TotalCarbon = loadedSnapshot.Metrics.TotalCarbon,
                                TotalEnergy = loadedSnapshot.Metrics.TotalOperationalEnergy,
                                SsdScore = loadedSnapshot.Metrics.R_SSD,
                                CapacityRatio = loadedSnapshot.Metrics.AverageCapacityRatio ?? 0,
                                GrossFloorArea = loadedSnapshot.Metrics.GrossFloorArea,
                                IsCurrent = false,
                                SnapshotData = loadedSnapshot
                            };
                            
                            ComparisonBarChartData.Add(snapshotBarItem);
                            // This is set on every successful load, so after the loop it holds the
                            // last file that loaded.
                            _optFileService.SelectedOptFilePath = snapshotPath;
                            snapshotsLoaded++;
                        }
                        catch (Exception fileEx)
                        {
                            failedFileNames.Add(Path.GetFileName(snapshotPath));
                            failedFiles++;
                            _logger.LogError($"Failed to load: {snapshotPath}", fileEx);
                        }
                    }
                    
                    // When no file in this batch loads, the user sees the failed names and the
                    // chart stays as it was, with no current bar added and no regeneration.
                    if (snapshotsLoaded == 0)
                    {
                        TaskDialog.Show("Error", 
                            $"Failed to load {failedFiles} file(s):\n• {string.Join("\n• ", failedFileNames)}");
                        return;
                    }
                    
                    // The "Current Design" bar is added at most once, and only when a current
                    // result exists. It is appended after this batch, so snapshots added later sit
                    // after it.
                    if (!ComparisonBarChartData.Any(x => x.IsCurrent) && _currentResult != null)
                    {
                        ComparisonBarChartData.Add(new SnapshotBarItem
                        {
                            Name = "Current Design",
                            Timestamp = "Now",
                            TotalCost = _currentResult.TotalLifecycleCost,
                            MaterialCost = _currentResult.MaterialCost,
                            GrossFloorArea = _currentResult.GrossFloorArea,
                            CarbonCostValue = _currentResult.TotalCarbonCost,
                            EnergyCost = _currentResult.TotalOperationalCost,
                            TotalCarbon = _currentResult.TotalCarbon,
                            TotalEnergy = _currentResult.TotalOperationalEnergy,
                            SsdScore = _currentResult.R_SSD,
                            CapacityRatio = _currentResult.AverageCapacityRatio ?? 0,
                            IsCurrent = true,
                            ResultData = _currentResult
                        });
                    }
                    
                    // Recomputes heights, the baseline and ComparisonResult for the new set of
                    // bars before the summary dialog appears.
                    RegenerateComparisonBars();
                    
                    _logger.LogStep($"✓ {snapshotsLoaded} snapshot(s) loaded");
                    
                    string msg = $"✓ {snapshotsLoaded} snapshot(s) added";
                    if (failedFiles > 0)
                        msg += $"\n⚠ {failedFiles} file(s) failed";
                    // The total counts every bar, including earlier batches and the current-design
                    // bar.
                    msg += $"\n\nTotal: {ComparisonBarChartData.Count} designs in comparison";
                    
                    TaskDialog.Show("Snapshots Added", msg);
                    OnPropertyChanged(nameof(ShowComparison));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to load snapshots", ex);
                TaskDialog.Show("Error", $"Failed to load snapshots: {ex.Message}");
            }
        }

        
        private void ClearComparison()
        {
            DortaRex.Instance.Info("User clicked CLEAR COMPARISON");
            
            // Both collections are emptied in place rather than replaced, so bound views keep the
            // same instances; a null collection is skipped.
            ComparisonBarChartData?.Clear();
            ComparisonCostChartData?.Clear();
            HoveredSnapshot = null;
            ComparisonResult = null;
            OnPropertyChanged(nameof(ShowComparison));
        }
        
        private void RegenerateComparisonBars()
        {
            // Returning early on an empty chart leaves ComparisonResult and HoveredSnapshot
            // untouched.
            if (ComparisonBarChartData == null || !ComparisonBarChartData.Any())
                return;
            
            // Update bar heights based on current metric
            UpdateComparisonBarsForMetric(SelectedComparisonMetricIndex);
            // Heights are computed before the baseline highlight is refreshed. The first bar then
            // becomes the hovered one, so the detail view has an item to show.
            RefreshBaselineHighlight();
            
            if (ComparisonBarChartData.Count > 0)
            {
                HoveredSnapshot = ComparisonBarChartData.FirstOrDefault();
            }

            // Populate ComparisonResult for summary block and category comparison; the baseline is
            // the chosen baseline bar, read from its saved snapshot when it is one.
            if (_currentResult != null)
            {
                // ElementAtOrDefault gives null when _baselineBarIndex is out of range. In that
                // case, and when the baseline bar is the current design, the baseline is built
                // from _currentResult, so Baseline and Current describe the same data.
                var baselineBar = ComparisonBarChartData.ElementAtOrDefault(_baselineBarIndex);
                ComparisonResult = new ComparisonResult
                {
                    Baseline = baselineBar?.SnapshotData != null ? BuildComparisonSnapshot(baselineBar.SnapshotData) : BuildComparisonSnapshot(_currentResult),
                    Current = BuildComparisonSnapshot(_currentResult)
                };
            }

            // Bar properties were changed in place, so these notifications make bindings re-read
            // the collection and the comparison visibility.
            OnPropertyChanged(nameof(ComparisonBarChartData));
            OnPropertyChanged(nameof(ShowComparison));
        }
        
        private void UpdateComparisonBarsForMetric(int metricIndex)
        {
            if (ComparisonBarChartData == null || !ComparisonBarChartData.Any())
                return;
            
            // Find max value for scaling
            double maxValue = 0;
            
            // Metric indexes 0–7 select SSD score, total carbon, material cost, carbon cost,
            // energy cost, total energy, capacity ratio and carbon intensity. The largest value
            // for the chosen metric sets the 100% mark.
            foreach (var bar in ComparisonBarChartData)
            {
                switch (metricIndex)
                {
                    case 0: maxValue = Math.Max(maxValue, bar.SsdScore); break;
                    case 1: maxValue = Math.Max(maxValue, bar.TotalCarbon); break;
                    case 2: maxValue = Math.Max(maxValue, bar.MaterialCost); break;
                    case 3: maxValue = Math.Max(maxValue, bar.CarbonCostValue); break;
                    case 4: maxValue = Math.Max(maxValue, bar.EnergyCost); break;
                    case 5: maxValue = Math.Max(maxValue, bar.TotalEnergy); break;
                    case 6: maxValue = Math.Max(maxValue, bar.CapacityRatio); break;
                    case 7: maxValue = Math.Max(maxValue, bar.CarbonIntensity); break;
                }
            }
            
            if (maxValue <= 0) maxValue = 1; // Prevent division by zero
            
            // Update each bar's height percentage and value text based on metric
            foreach (var bar in ComparisonBarChartData)
            {
                // A metric index outside 0–7 leaves currentValue at 0 and DisplayValue unchanged,
                // so every bar drops to height 0.
                double currentValue = 0;
                switch (metricIndex)
                {
                    case 0: 
                        currentValue = bar.SsdScore; 
                        bar.DisplayValue = FormatCurrency(currentValue, "N0") + "/m²";
                        break;
                    case 1: 
                        // Carbon switches unit at 1000 kg: 50000 shows as "50.0 tCO₂e" and 800 as
                        // "800 kgCO₂e".
                        currentValue = bar.TotalCarbon; 
                        bar.DisplayValue = currentValue >= 1000
                            ? $"{currentValue / 1000:N1} tCO₂e"
                            : $"{currentValue:N0} kgCO₂e";
                        break;
                    case 2: 
                        currentValue = bar.MaterialCost; 
                        bar.DisplayValue = FormatCurrency(currentValue, "N0");
                        break;
                    case 3: 
                        currentValue = bar.CarbonCostValue; 
                        bar.DisplayValue = FormatCurrency(currentValue, "N0");
                        break;
                    case 4: 
                        currentValue = bar.EnergyCost; 
                        bar.DisplayValue = FormatCurrency(currentValue, "N0");
                        break;
                    case 5: 
                        currentValue = bar.TotalEnergy; 
                        bar.DisplayValue = $"{currentValue:N0} kWh";
                        break;
                    case 6: 
                        // P1 multiplies by 100, so a ratio of 0.853 shows as 85.3 with a percent
                        // sign.
                        currentValue = bar.CapacityRatio; 
                        bar.DisplayValue = $"{currentValue:P1}";
                        break;
                    case 7: 
                        currentValue = bar.CarbonIntensity; 
                        bar.DisplayValue = $"{currentValue:N1} kgCO₂e/m²";
                        break;
                }
                
                // Heights are relative to the largest value: carbon totals of 50000 and 40000 give
                // 100 and 80.
                bar.BarHeightPercentage = (currentValue / maxValue) * 100;
            }
        }
        
        private void UpdateComparisonDetailView(SnapshotBarItem item)
        {
            // Rows are rebuilt from scratch on each call, and a null item leaves the table empty.
            ComparisonCostChartData.Clear();
            if (item == null) return;

            int metricIndex = SelectedComparisonMetricIndex;
            // A baseline is used only when there are at least two bars and _baselineBarIndex is in
            // range; otherwise the item is shown with no deltas.
            var baseline = ComparisonBarChartData.Count > 1 && _baselineBarIndex < ComparisonBarChartData.Count
                ? ComparisonBarChartData[_baselineBarIndex]
                : null;

            // Reference equality decides whether the selected item is the baseline itself, in
            // which case comparing it with itself is skipped.
            bool isBaselineBar = baseline == null || ReferenceEquals(item, baseline);

            IEnumerable<string> categories;
            // Saved snapshots and the live result store categories in different structures.
            // SnapshotData is checked first, matching the order in GetCategoryMetricValue.
            if (item.SnapshotData != null)
                categories = item.SnapshotData.Breakdown.CategoryBreakdowns.Select(c => c.Category);
            else
                categories = item.ResultData?.CategoryBreakdown.Select(c => c.Category) ?? Enumerable.Empty<string>();

            if (!isBaselineBar && baseline != null)
            {
                IEnumerable<string> baselineCats;
                if (baseline.SnapshotData != null)
                    baselineCats = baseline.SnapshotData.Breakdown.CategoryBreakdowns.Select(c => c.Category);
                else
                    baselineCats = baseline.ResultData?.CategoryBreakdown.Select(c => c.Category) ?? Enumerable.Empty<string>();

                // The union adds categories that only the baseline has. These still produce no row
                // below, because the item's own value for them is null.
                categories = categories.Union(baselineCats);
            }

            // Rows are sorted by name, so they appear in a stable order whichever bar is selected.
            foreach (var cat in categories.OrderBy(c => c))
            {
                double? value = GetCategoryMetricValue(item, cat, metricIndex);
                // Categories with no value, or a value at or below 0.001, are omitted. For metric
                // 6 every category yields null, so the table ends up empty.
                if (!value.HasValue || value.Value <= 0.001) continue;

                double deltaPercent = 0;
                bool hasDelta = false;
                string baselineFormatted = string.Empty;

                if (!isBaselineBar && baseline != null)
                {
                    double? bv = GetCategoryMetricValue(baseline, cat, metricIndex);
                    if (bv.HasValue && bv.Value > 0.001)
                    {
                        // The delta is relative to the baseline: an item value of 120 against a
                        // baseline of 100 gives +20. A baseline at or below 0.001 gives no delta,
                        // which avoids dividing by a near-zero value.
                        deltaPercent = (value.Value - bv.Value) / bv.Value * 100.0;
                        hasDelta = true;
                        baselineFormatted = FormatCategoryMetric(bv.Value, metricIndex);
                    }
                }
                ComparisonCostChartData.Add(new CategoryComparisonItem
                {
                    Category = cat,
                    DeltaFormatted = FormatCategoryMetric(value.Value, metricIndex),
                    BaselineFormatted = baselineFormatted,
                    DeltaPercent = deltaPercent,
                    HasDelta = hasDelta,
                });
            }
            OnPropertyChanged(nameof(ComparisonCostChartData));
            // Notification comes first so the category table refreshes, then the selected item's
            // overall delta is updated.
            RefreshComparisonDelta(item);
        }
        
        /// <summary>
        /// Get a single metric value for a specific category from a snapshot bar item.
        /// Returns null if the category is not found.
        /// </summary>
        private double? GetCategoryMetricValue(SnapshotBarItem item, string categoryName, int metricIndex)
        {
            // SnapshotData takes precedence over ResultData when both are set. Categories match by
            // exact, case-sensitive name, and the first match is used. Metric 0 here is the
            // category's total cost, not the SSD score the bars use for index 0, and any unknown
            // index falls back to total cost.
            if (item.SnapshotData != null)
            {
                var cat = item.SnapshotData.Breakdown.CategoryBreakdowns
                    .FirstOrDefault(c => c.Category == categoryName);
                if (cat == null) return null;
                return metricIndex switch
                {
                    0 => cat.TotalCost,
                    1 => cat.TotalCarbon,
                    2 => cat.MaterialCost,
                    3 => cat.TotalCarbonCost,
                    4 => cat.OperationalEnergyCost,
                    5 => cat.OperationalEnergy,
                    6 => null, // Capacity ratio not per-category
                    7 => cat.TotalCarbon, // Intensity proxy
                    _ => cat.TotalCost
                };
            }
            // The live-result branch uses the same metric mapping as snapshots, so bars from
            // either source compare like for like.
            if (item.ResultData != null)
            {
                var cat = item.ResultData.CategoryBreakdown
                    .FirstOrDefault(c => c.Category == categoryName);
                if (cat == null) return null;
                return metricIndex switch
                {
                    0 => cat.TotalCost,
                    1 => cat.TotalCarbon,
                    2 => cat.MaterialCost,
                    3 => cat.TotalCarbonCost,
                    4 => cat.OperationalEnergyCost,
                    5 => cat.OperationalEnergy,
                    6 => null,
                    7 => cat.TotalCarbon,
                    _ => cat.TotalCost
                };
            }
            // A bar with neither snapshot nor result data has no category values.
            return null;
        }
    }
}
