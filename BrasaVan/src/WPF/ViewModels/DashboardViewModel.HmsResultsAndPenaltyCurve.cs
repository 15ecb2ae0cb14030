/*
 * Turns the current HMS result into display data for the HMS breakdown: one chart row per stage, a
 * measured-versus-default split, generic-versus-EPD product data, coverage counts, missing parts,
 * reference factors and a table of issues. Every HMS getter recomputes from HmsResult on each read
 * and keeps no cached state, so NotifyHmsResultChanged must raise each property name after a new
 * result arrives. The lifecycle strip combines the modelled product carbon with any applied proxy
 * stages and rebuilds its rows in NotifyLifecycleChanged. The penalty-curve settings are clamped,
 * redrawn through RebuildPenaltyCurve and saved through BuildPrefs. RebuildCapacityChartData sorts
 * elements with a positive capacity ratio into utilisation zones and refreshes the zone figures
 * and safety rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        // =====================================================================
        // HMS-Breakdown tab
        //
        // One row per stage: its value, its share of the included total and a
        // bar scaled to the largest stage. Excluded stages are drawn faded.
        // =====================================================================
        public System.Collections.Generic.List<DashboardViewModel.HmsChartRow> HmsChartRows
        {
            get
            {
                // A missing result, a null stage list or an empty one all give an empty list, so
                // the chart shows no rows.
                var result = HmsResult;
                if (result == null || result.Stages == null || result.Stages.Count == 0)
                    return new System.Collections.Generic.List<DashboardViewModel.HmsChartRow>();
                double max = 0;
                double total = 0;

                // max runs over every stage, excluded ones too, but total adds up only the
                // included stages. An excluded stage can therefore set the bar scale but never
                // takes a share.
                foreach (var s in result.Stages)
                {
                    if (s.AnnualKgCo2ePerM2 > max) max = s.AnnualKgCo2ePerM2;
                    if (s.IsIncludedInTotal) total += s.AnnualKgCo2ePerM2;
                }

                var rows = new System.Collections.Generic.List<DashboardViewModel.HmsChartRow>();
                foreach (var s in result.Stages)
                {
                    // Stages of 30 and 10 included and 20 excluded give a total of 40. The shares
                    // are 75% and 25%, and the third row reads "excluded".
                    double share = total > 0 && s.IsIncludedInTotal
                        ? s.AnnualKgCo2ePerM2 / total * 100.0
                        : 0;

                    // With track width W in that example, the bars are W for 30, W/3 for 10 and
                    // 2W/3 for the excluded 20. A zero-valued stage also gets the 2 px stub
                    // whenever max is positive, and every bar is 0 when no stage is above zero.
                    // Only Measured stages get the first fill colour; Derived and No data stages
                    // share the default colour.
                    rows.Add(new DashboardViewModel.HmsChartRow
                    {
                        Code = s.Code,
                        Value = s.AnnualKgCo2ePerM2.ToString("N2"),
                        Share = s.IsIncludedInTotal ? $"{share:N0}%" : "excluded",
                        Basis = s.Basis == HmsStageBasis.HmsDefault ? "HMS default"
                              : s.Basis == HmsStageBasis.Measured ? "Measured"
                              : s.Basis == HmsStageBasis.Derived ? "Derived"
                              : "No data",
                        // The longest bar fills the whole track; any other
                        // non-empty track keeps a stub of at least 2 px.
                        BarWidth = max > 0 ? Math.Max(2, s.AnnualKgCo2ePerM2 / max * HmsTrackWidth) : 0,
                        Fill = s.Basis == HmsStageBasis.Measured ? "#3A86B8" : "#C07C33",
                        Opacity = s.IsIncludedInTotal ? 1.0 : 0.45,
                    });
                }
                return rows;
            }
        }

        // The included stages, split: what is measured and what is an HMS
        // default. Excluded stages count as neither.
        private double HmsMeasuredTotal
        {
            // Any included stage whose basis is not HmsDefault counts here, including Derived and
            // No data stages. This total plus HmsDefaultedTotal therefore always equals the sum of
            // the included stages.
            get
            {
                double total = 0;
                var result = HmsResult;
                if (result?.Stages == null) return 0;
                foreach (var s in result.Stages)
                    if (s.IsIncludedInTotal && s.Basis != HmsStageBasis.HmsDefault)
                        total += s.AnnualKgCo2ePerM2;
                return total;
            }
        }

        /// <summary>
        /// The complement of HmsMeasuredTotal: included stages whose basis is HmsDefault, and 0
        /// when there is no result or stage list.
        /// </summary>
        private double HmsDefaultedTotal
        {
            get
            {
                double total = 0;
                var result = HmsResult;
                if (result?.Stages == null) return 0;
                foreach (var s in result.Stages)
                    if (s.IsIncludedInTotal && s.Basis == HmsStageBasis.HmsDefault)
                        total += s.AnnualKgCo2ePerM2;
                return total;
            }
        }

        /// <summary>
        /// Each access walks the stages twice, so every width and label below walks them again.
        /// </summary>
        private double HmsSplitTotal => HmsMeasuredTotal + HmsDefaultedTotal;

        /// <summary>
        /// With 60 measured and 40 defaulted, the bars are 0.6W and 0.4W and together fill the
        /// track. Both are 0 when the included total is not positive.
        /// </summary>
        public double HmsMeasuredBarWidth
            => HmsSplitTotal > 0 ? HmsMeasuredTotal / HmsSplitTotal * HmsTrackWidth : 0;

        public double HmsDefaultedBarWidth
            => HmsSplitTotal > 0 ? HmsDefaultedTotal / HmsSplitTotal * HmsTrackWidth : 0;

        /// <summary>
        /// In that example this reads "From the model  60%". With no included total the percentage
        /// is dropped and only the caption remains.
        /// </summary>
        public string HmsMeasuredLabel
            => HmsSplitTotal > 0
                ? $"From the model  {HmsMeasuredTotal / HmsSplitTotal * 100:N0}%"
                : "From the model";

        public string HmsDefaultedLabel
            => HmsSplitTotal > 0
                ? $"HMS defaults  {HmsDefaultedTotal / HmsSplitTotal * 100:N0}%"
                : "HMS defaults";

        // Where the product-stage kgCO2e came from: generic data or product
        // EPDs. The +25% uplift applied on top of generic data is reported
        // separately.
        public double HmsGenericBarWidth
        {
            get
            {
                // With no data-quality block the generic bar is 0, so HmsEpdBarWidth fills the
                // whole track.
                var dq = HmsResult?.DataQuality;
                if (dq == null) return 0;
                // The share is clamped to 0..100 before scaling. For example, 130 gives the full
                // track and -5 gives nothing.
                return Math.Max(0, Math.Min(100, dq.GenericSharePercent)) / 100.0 * HmsTrackWidth;
            }
        }

        /// <summary>
        /// Taken as the remainder, so the generic and EPD bars always add up to the track width.
        /// </summary>
        public double HmsEpdBarWidth => HmsTrackWidth - HmsGenericBarWidth;

        /// <summary>
        /// The labels print the raw GenericSharePercent without the clamp used for the bar, and
        /// show "-" when there is no data-quality block.
        /// </summary>
        public string HmsGenericLabel
            => HmsResult?.DataQuality == null
                ? "-"
                : $"Generic data  {HmsResult.DataQuality.GenericSharePercent:N0}%";

        /// <summary>
        /// The EPD share is 100 minus the generic share. A generic share of 35 reads "Product EPDs
        /// 65%".
        /// </summary>
        public string HmsEpdLabel
            => HmsResult?.DataQuality == null
                ? "-"
                : $"Product EPDs  {100.0 - HmsResult.DataQuality.GenericSharePercent:N0}%";

        public string HmsTopUpLabel
            => HmsResult?.DataQuality == null
                ? "-"
                : $"The +25% surcharge added {HmsResult.DataQuality.TopUpKgCo2e:N0} kgCO2e to the product stage.";

        // Information quality for the building. Counts over every node but the
        // grand total.
        private int HmsCoverageCount(HmsCoverageStatus status)
        {
            // Counts rows whose status matches exactly, and gives 0 when Coverage is null.
            var rows = HmsResult?.Coverage;
            if (rows == null) return 0;
            int n = 0;
            foreach (var r in rows)
                if (r.Status == status) n++;
            return n;
        }

        private int HmsCoverageTotal
        {
            get
            {
                // Excluding GrandTotal rows makes the denominator count only the individual nodes.
                var rows = HmsResult?.Coverage;
                if (rows == null) return 0;
                int n = 0;
                foreach (var r in rows)
                    if (r.Status != HmsCoverageStatus.GrandTotal) n++;
                return n;
            }
        }

        /// <summary>
        /// With 6 Present, 3 Defaulted, 1 Missing and one GrandTotal row, the total is 10 and the
        /// widths are 0.6W, 0.3W and 0.1W. Each call recounts both the status and the total.
        /// </summary>
        private double HmsCoverageWidth(HmsCoverageStatus status)
            => HmsCoverageTotal > 0
                ? (double)HmsCoverageCount(status) / HmsCoverageTotal * HmsTrackWidth
                : 0;

        public double HmsCoveragePresentWidth => HmsCoverageWidth(HmsCoverageStatus.Present);
        public double HmsCoverageDefaultedWidth => HmsCoverageWidth(HmsCoverageStatus.Defaulted);
        public double HmsCoverageMissingWidth => HmsCoverageWidth(HmsCoverageStatus.Missing);

        /// <summary>
        /// The labels show raw node counts, while the widths carry the proportion.
        /// </summary>
        public string HmsCoveragePresentLabel => $"In model  {HmsCoverageCount(HmsCoverageStatus.Present)}";
        public string HmsCoverageDefaultedLabel => $"Defaulted  {HmsCoverageCount(HmsCoverageStatus.Defaulted)}";
        public string HmsCoverageMissingLabel => $"Missing  {HmsCoverageCount(HmsCoverageStatus.Missing)}";

        // The stages the model is leaving exposed, by their HMS label, so the
        // list below the bar names them rather than repeating the arithmetic.
        public System.Collections.Generic.List<string> HmsMissingParts
        {
            get
            {
                // Labels keep Coverage order and duplicates are kept. A new list is built on every
                // read, and it is empty when Coverage is null.
                var missing = new System.Collections.Generic.List<string>();
                var rows = HmsResult?.Coverage;
                if (rows == null) return missing;
                foreach (var r in rows)
                    if (r.Status == HmsCoverageStatus.Missing)
                        missing.Add(r.Label);
                return missing;
            }
        }

        // The reference factors the calculation applied, as label-value pairs,
        // each with what it applies to.
        public System.Collections.Generic.List<DashboardViewModel.HmsReferenceRow> HmsReferences
        {
            get
            {
                // Six rows in a fixed order, or an empty list when AppliedReferences is null.
                // HeatingSource and BuildingCategory are passed through unchanged as the Applies
                // text.
                var rows = new System.Collections.Generic.List<DashboardViewModel.HmsReferenceRow>();
                var refs = HmsResult?.AppliedReferences;
                if (refs == null) return rows;

                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Electricity factor",
                    Value = $"{refs.ElectricityFactorKgPerKwh:N5} kgCO2e/kWh",
                    Applies = "Orkustofnun",
                });
                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Heat factor",
                    Value = $"{refs.HeatFactorKgPerKwh:N5} kgCO2e/kWh",
                    Applies = "Orkustofnun",
                });
                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Annual heating",
                    Value = $"{refs.HeatingKwhPerM2:N1} kWh/m2",
                    Applies = refs.HeatingSource,
                });
                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Annual electricity",
                    Value = $"{refs.ElectricityKwhPerM2:N1} kWh/m2",
                    Applies = refs.BuildingCategory,
                });
                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Technical systems",
                    Value = $"{refs.TechnicalSystemsKgPerM2:N0} kgCO2e/m2",
                    Applies = refs.TechnicalSystemsApplied ? "Applied, not modelled" : "Not applied",
                });
                // The factor is printed as a multiplier, so 1.25 reads "x1.25".
                rows.Add(new DashboardViewModel.HmsReferenceRow
                {
                    Label = "Generic surcharge",
                    Value = $"x{refs.TopUpFactor:N2}",
                    Applies = "A1-A3 without a product EPD",
                });
                return rows;
            }
        }

        // Where the reference data came from and when.
        public string HmsReferenceProvenance
            => HmsResult == null
                ? "-"
                : "hms.is  ·  version " + HmsResult.ReferenceDataVersion
                  + "  ·  retrieved " + HmsResult.ReferenceDataRetrieved;

        // What is currently weakening the figure, shown as a short table. Each
        // row carries its own accent colour.
        public System.Collections.Generic.List<DashboardViewModel.HmsIssueRow> HmsIssues
        {
            get
            {
                // Rebuilt on every read, in a fixed order: floor area, building parts, technical
                // systems, product EPDs, scope. With no result the list is empty.
                var issues = new System.Collections.Generic.List<DashboardViewModel.HmsIssueRow>();
                var result = HmsResult;
                if (result == null)
                {
                    return issues;
                }

                // No gross floor area: the figure cannot be normalised per m2.
                if (result.GrossFloorAreaM2 <= 0)
                {
                    // A zero or a negative floor area both raise this row.
                    issues.Add(new DashboardViewModel.HmsIssueRow
                    {
                        Label = "Gross floor area",
                        Value = "Missing",
                        Detail = "Required to normalise the figure",
                        Accent = "#C53030",
                    });
                }

                // Building parts absent from the model: A1-A3 is understated.
                int missingParts = HmsCoverageCount(HmsCoverageStatus.Missing);
                // Uses the same count as the coverage bar, so this number matches the Missing
                // label.
                if (missingParts > 0)
                {
                    issues.Add(new DashboardViewModel.HmsIssueRow
                    {
                        Label = "Building parts",
                        Value = $"{missingParts} missing",
                        Detail = "A1-A3 understated",
                        Accent = "#C53030",
                    });
                }

                // Technical systems not in the model show up as defaulted
                // coverage rows in the technical-systems group.
                bool technicalSystemsMissing = false;
                // The match is a case-insensitive prefix test on Group, and rows with no group are
                // skipped. The first Defaulted row that matches ends the scan, since one is enough
                // to raise the issue.
                if (result.Coverage != null)
                {
                    foreach (var row in result.Coverage)
                    {
                        if (row.Status == HmsCoverageStatus.Defaulted
                            && !string.IsNullOrEmpty(row.Group)
                            && row.Group.StartsWith("Taeknikerfi", StringComparison.OrdinalIgnoreCase))
                        {
                            technicalSystemsMissing = true;
                            break;
                        }
                    }
                }

                if (technicalSystemsMissing)
                {
                    issues.Add(new DashboardViewModel.HmsIssueRow
                    {
                        Label = "Technical systems",
                        Value = "Not modelled",
                        Detail = "HMS averages substituted",
                        Accent = "#B7791F",
                    });
                }

                // Generic data and the +25% top-up on part of the product stage.
                double genericSharePercent = result.DataQuality?.GenericSharePercent ?? 0;
                // DataQuality is non-null inside this branch, because a null block gives 0 through
                // the ?? fallback. A generic share of 35 reads "65% of product stage".
                if (genericSharePercent > 0)
                {
                    issues.Add(new DashboardViewModel.HmsIssueRow
                    {
                        Label = "Product EPDs",
                        Value = $"{100.0 - genericSharePercent:N0}% of product stage",
                        Detail = $"+25% added {result.DataQuality.TopUpKgCo2e:N0} kgCO2e",
                        Accent = "#B7791F",
                    });
                }

                // Submission not mandatory at the configured scope.
                if (!result.IsSubmissionMandatory)
                {
                    // Raised whenever the result reports that submission is not mandatory.
                    issues.Add(new DashboardViewModel.HmsIssueRow
                    {
                        Label = "Scope class",
                        Value = "Outside 2 and 3",
                        Detail = "Submission not required",
                        Accent = "#64748B",
                    });
                }

                return issues;
            }
        }

        /// <summary>
        /// Builds the whole issue list just to count it.
        /// </summary>
        public bool HasHmsIssues => HmsIssues.Count > 0;

        /// <summary>
        /// Shown once a sustainability result and a gross floor area are present.
        /// </summary>
        public bool LifecycleStripVisible
            => _currentUnified?.Sustainability != null && GrossFloorArea > 0;

        /// <summary>
        /// Null when there is no unified result, no sustainability result or no proxy stages.
        /// LifecycleApplied then reads false.
        /// </summary>
        private BrasaVan.Sustainability.Contracts.Domain.HmsProxyStagesResult LifecycleProxy
            => _currentUnified?.Sustainability?.HmsProxyStages;

        private bool LifecycleApplied => LifecycleProxy?.Applied ?? false;

        // The proxy total is kgCO2e/m2, so the product part derived from the
        // TotalCarbon (kgCO2e) has to come across on the same basis.
        private double LifecycleProductPerM2
            => GrossFloorArea > 0
                ? Math.Max(0, TotalCarbon - (LifecycleApplied ? LifecycleProxy.TotalKgCo2e : 0)) / GrossFloorArea
                : 0;

        // Star widths, each clamped to a small positive weight.
        public System.Windows.GridLength LifecycleModelledWidth
            => new System.Windows.GridLength(Math.Max(LifecycleProductPerM2, 0.0001), System.Windows.GridUnitType.Star);

        /// <summary>
        /// Star weights split the strip in proportion. With TotalCarbon 120000 kgCO2e, an applied
        /// proxy of 20000 kgCO2e and 500 m2, the modelled weight is (120000 - 20000) / 500 = 200.
        /// An added weight of 50 kgCO2e/m2 then gives 80% and 20%. The 0.0001 floor keeps each
        /// weight positive, so when the proxy is off the added segment takes a negligible share.
        /// </summary>
        public System.Windows.GridLength LifecycleAddedWidth
            => new System.Windows.GridLength(Math.Max(LifecycleApplied ? LifecycleProxy.TotalKgCo2ePerM2 : 0, 0.0001), System.Windows.GridUnitType.Star);

        public string LifecycleHint
        {
            get
            {
                // Switching the proxy does not change the figures until the
                // next analysis, so say so while the setting and the result
                // disagree.
                bool pending = _includeHmsProxyStages != LifecycleApplied;
                // pending is true whenever the saved setting and the applied state of the last
                // result differ. With no proxy result, Applied counts as false, so switching the
                // setting on shows the first hint.
                if (pending)
                    return _includeHmsProxyStages
                        ? "Click Analyze to add the HMS averages to the figures above."
                        : "Click Analyze to take the HMS averages out of the figures above.";

                // Once the setting and the result agree, a note from the proxy result takes
                // precedence over the default text.
                if (!string.IsNullOrEmpty(LifecycleProxy?.Note))
                    return LifecycleProxy.Note;

                return "Off: only the modelled A1-A3 carbon is counted. On adds HMS's Icelandic averages for A4, A5 and C1-C4. kgCO2e/m2.";
            }
        }

        /// <summary>
        /// Rebuilt here rather than observed, because the strip's labels carry
        /// the HMS codes and the proxy stages only exist once an analysis has run.
        /// </summary>
        private void NotifyLifecycleChanged()
        {
            // Clearing first keeps repeated calls from piling up rows. The A1-A3 row always comes
            // first, then one row per proxy stage in Stages order. When the strip is hidden, it is
            // left empty.
            LifecycleRows.Clear();

            if (LifecycleStripVisible)
            {
                LifecycleRows.Add(new DashboardViewModel.LifecycleStageRow
                {
                    Text = $"A1-A3 · {LifecycleProductPerM2:N0}",
                    Tooltip = "Product stage, from your elements and matched material records",
                });

                if (LifecycleApplied)
                {
                    foreach (var stage in LifecycleProxy.Stages)
                    {
                        LifecycleRows.Add(new DashboardViewModel.LifecycleStageRow
                        {
                            Text = $"{stage.Code} · {stage.KgCo2ePerM2:N0}",
                            Tooltip = $"{stage.Label}: HMS Icelandic average",
                        });
                    }
                }
            }

            // Raised after the rows are rebuilt, so the bindings read the new proxy state.
            OnPropertyChanged(nameof(LifecycleStripVisible));
            OnPropertyChanged(nameof(LifecycleModelledWidth));
            OnPropertyChanged(nameof(LifecycleAddedWidth));
            OnPropertyChanged(nameof(LifecycleHint));
        }

        private void NotifyHmsResultChanged()
        {
            // The lifecycle strip is refreshed first, then every HMS-derived property is raised.
            // None of them cache, so a new HMS property needs its own line here to update.
            NotifyLifecycleChanged();
            OnPropertyChanged(nameof(HmsResult));
            OnPropertyChanged(nameof(HmsProxyStagesNote));
            OnPropertyChanged(nameof(HasHmsProxyStagesNote));
            OnPropertyChanged(nameof(ShowHmsPanel));
            OnPropertyChanged(nameof(HmsTotalFormatted));
            OnPropertyChanged(nameof(HmsTotalUnit));
            OnPropertyChanged(nameof(HmsSubmissionStatus));
            OnPropertyChanged(nameof(HmsStages));
            OnPropertyChanged(nameof(HmsWarnings));
            OnPropertyChanged(nameof(HmsChartRows));
            OnPropertyChanged(nameof(HmsMeasuredBarWidth));
            OnPropertyChanged(nameof(HmsDefaultedBarWidth));
            OnPropertyChanged(nameof(HmsMeasuredLabel));
            OnPropertyChanged(nameof(HmsDefaultedLabel));
            OnPropertyChanged(nameof(HmsGenericBarWidth));
            OnPropertyChanged(nameof(HmsEpdBarWidth));
            OnPropertyChanged(nameof(HmsGenericLabel));
            OnPropertyChanged(nameof(HmsEpdLabel));
            OnPropertyChanged(nameof(HmsTopUpLabel));
            OnPropertyChanged(nameof(HmsCoveragePresentWidth));
            OnPropertyChanged(nameof(HmsCoverageDefaultedWidth));
            OnPropertyChanged(nameof(HmsCoverageMissingWidth));
            OnPropertyChanged(nameof(HmsCoveragePresentLabel));
            OnPropertyChanged(nameof(HmsCoverageDefaultedLabel));
            OnPropertyChanged(nameof(HmsCoverageMissingLabel));
            OnPropertyChanged(nameof(HmsMissingParts));
            OnPropertyChanged(nameof(HmsIssues));
            OnPropertyChanged(nameof(HmsReferences));
            OnPropertyChanged(nameof(HmsReferenceProvenance));
            OnPropertyChanged(nameof(HasHmsIssues));
        }

        public double PenaltyAt50Percent
        {
            get => _penaltyAt50Percent;
            set
            {
                // The comparison uses the stored value, but the new one is clamped to 1.0..3.0, so
                // setting 5 stores 3. Because 3 still differs from 5, setting 5 again repeats the
                // clamp, redraw and save.
                if (Math.Abs(_penaltyAt50Percent - value) > 0.0001)
                {
                    _penaltyAt50Percent = Math.Max(1.0, Math.Min(value, 3.0));
                    OnPropertyChanged(nameof(PenaltyAt50Percent));
                    // The field already holds the clamped value, so both the redrawn curve and the
                    // saved snapshot from BuildPrefs see it.
                    RebuildPenaltyCurve();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public double PenaltyBelowMinimum
        {
            get => _penaltyBelowMinimum;
            set
            {
                if (Math.Abs(_penaltyBelowMinimum - value) > 0.0001)
                {
                    // Same 1.0..3.0 clamp and order of steps as PenaltyAt50Percent.
                    _penaltyBelowMinimum = Math.Max(1.0, Math.Min(value, 3.0));
                    OnPropertyChanged(nameof(PenaltyBelowMinimum));
                    RebuildPenaltyCurve();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public double MinimumAcceptableRatio
        {
            get => _minimumAcceptableRatio;
            set
            {
                if (Math.Abs(_minimumAcceptableRatio - value) > 0.0001)
                {
                    // The upper bound is the current lower optimal ratio. With that at 0.6,
                    // setting 0.8 stores 0.6, and a negative value stores 0.
                    _minimumAcceptableRatio = Math.Max(0.0, Math.Min(value, _optimalCapacityRatioMin));
                    OnPropertyChanged(nameof(MinimumAcceptableRatio));
                    RebuildPenaltyCurve();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public bool ShowStructuralEfficiencyDetails
        {
            get => _showStructuralEfficiencyDetails;
            set
            {
                if (_showStructuralEfficiencyDetails != value)
                {
                    // Only a visibility flag, so it is saved without redrawing the curve.
                    _showStructuralEfficiencyDetails = value;
                    OnPropertyChanged(nameof(ShowStructuralEfficiencyDetails));
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        // ── BUILD CONFIG HELPER ──

        /// <summary>Creates a StructuralEfficiencyConfig from the current ViewModel state.</summary>
        private StructuralEfficiencyConfig BuildStructuralEfficiencyConfig()
        {
            // Copies the six fields as they stand. The penalty curve and the saved preferences
            // both read this snapshot.
            return new StructuralEfficiencyConfig
            {
                Enabled = _structuralEfficiencyEnabled,
                OptimalCapacityRatio = _optimalCapacityRatio,
                OptimalCapacityRatioMin = _optimalCapacityRatioMin,
                PenaltyAt50Percent = _penaltyAt50Percent,
                PenaltyBelowMinimum = _penaltyBelowMinimum,
                MinimumAcceptableRatio = _minimumAcceptableRatio,
            };
        }

        // ── PENALTY CURVE LAYOUT ──

        // The chart is as wide as the HMS bars.
        public double PenaltyCurveCanvasWidth => HmsTrackWidth;
        /// <summary>
        /// A fixed height, while the width follows the HMS track.
        /// </summary>
        public double PenaltyCurveCanvasHeight => 130.0;

        public System.Windows.Media.PointCollection PenaltyCurvePoints => _penaltyCurvePoints;
        /// <summary>
        /// These three positions are set only by RebuildPenaltyCurve and raised there.
        /// </summary>
        public double PenaltyCurveOptimalLeft { get; private set; }
        public double PenaltyCurveOptimalWidth { get; private set; }
        public double PenaltyCurveBaselineY { get; private set; }

        // Fixed pixel positions of the x-axis ticks at ratios 0, 0.5, 1.0 and 1.5.
        public double PenaltyCurveTickX_0_0 => CurvePlotLeft;
        public double PenaltyCurveTickX_0_5 => 137.33333333333331;
        public double PenaltyCurveTickX_1_0 => 242.66666666666666;
        public double PenaltyCurveTickX_1_5 => CurvePlotRight;

        // ── PENALTY CURVE DATA ──

        // Rebuild the penalty curve data from current config values.
        private void RebuildPenaltyCurve()
        {
            // Built from the fields, so the curve reflects the clamped values a setter has just
            // stored.
            var cfg = BuildStructuralEfficiencyConfig();

            // x runs from 0 to 1.5. y tops out 0.1 above the largest multiplier
            // (at least 1.1), so the steepest sample does not sit on the frame.
            double maxMultiplier = Math.Max(
                Math.Max(cfg.PenaltyAt50Percent, cfg.PenaltyBelowMinimum), 1.1) + 0.1;
            // With penalties 1.5 and 2.0, maxMultiplier is 2.0 + 0.1 = 2.1 and yRange is 1.1. With
            // both at 1.0 the 1.1 floor applies, giving 1.2 and a yRange of 0.2. The 1e-6 floor
            // keeps yRange from being zero.
            var bounds = new CurveBounds
            {
                yRange = Math.Max(maxMultiplier - 1.0, 1e-6),
                plotWidth = 316.0,
                plotHeight = 96.0,
            };
            const double xRange = 1.5;

            // Sample the multiplier every 0.025 of ratio.
            var points = new System.Windows.Media.PointCollection();
            // 1.5 / 60 = 0.025, so the loop takes 61 samples from 0 to 1.5. The tiny tolerance
            // keeps the last sample if the repeated sums land just above 1.5.
            const double step = xRange / 60.0;
            for (double r = 0.0; r <= xRange + 0.000000001; r += step)
            {
                // Each y value comes from the config's own multiplier, so the curve follows
                // whatever rule StructuralEfficiencyConfig applies.
                double m = cfg.CalculatePenaltyMultiplier(r);
                points.Add(new System.Windows.Point(PlotX(r, bounds.plotWidth), PlotY(m, bounds.yRange, bounds.plotHeight)));
            }
            // A new collection replaces the old one instead of being changed in place, and the
            // property is then raised.
            _penaltyCurvePoints = points;

            // The optimal band between the two optimal ratios.
            double x0 = PlotX(_optimalCapacityRatioMin, bounds.plotWidth);
            // If the lower optimal ratio lies above the upper one, the band width is held at 0
            // instead of going negative.
            double x1 = PlotX(_optimalCapacityRatio, bounds.plotWidth);
            PenaltyCurveOptimalLeft = x0;
            PenaltyCurveOptimalWidth = Math.Max(0, x1 - x0);

            // The baseline is drawn at multiplier 1.0, the lowest value either penalty setting can
            // be clamped to.
            PenaltyCurveBaselineY = PlotY(1.0, bounds.yRange, bounds.plotHeight);

            // Y-axis max label tracks the data so the caption matches the grid.
            PenaltyCurveYAxisMaxLabel =
                $"\u00d7{maxMultiplier:F2}";

            // Raised together after all the values are computed, so the chart never mixes old and
            // new geometry. A maxMultiplier of 2.1 gives the label "×2.10".
            OnPropertyChanged(nameof(PenaltyCurvePoints));
            OnPropertyChanged(nameof(PenaltyCurveOptimalLeft));
            OnPropertyChanged(nameof(PenaltyCurveOptimalWidth));
            OnPropertyChanged(nameof(PenaltyCurveBaselineY));
            OnPropertyChanged(nameof(PenaltyCurveYAxisMaxLabel));
        }

        // Recounts the elements that carry a capacity ratio per utilisation zone
        // and refreshes the chart and the zone figures.
        private void RebuildCapacityChartData()
        {
            // Elements with no ratio or a ratio of zero or below are ignored throughout. If none
            // is left, the method returns and the existing chart data and zone figures stay as
            // they were.
            if (_currentElements == null || !_currentElements.Any(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value > 0))
                return;

            // This config carries only Enabled and the two optimal ratios, read through the
            // properties, and is used only for the safety-check rows.
            var cfg = new StructuralEfficiencyConfig
            {
                Enabled = StructuralEfficiencyEnabled,
                OptimalCapacityRatioMin = OptimalCapacityRatioMin,
                OptimalCapacityRatio = OptimalCapacityRatio
            };

            // All three grades start at zero, so each zone gets a row and a count even when no
            // element falls in it.
            var zoneCount = new System.Collections.Generic.Dictionary<CapacityUtilizationGrade, int>
            {
                { CapacityUtilizationGrade.Underutilised, 0 },
                { CapacityUtilizationGrade.Optimal, 0 },
                { CapacityUtilizationGrade.Overstressed, 0 },
            };

            foreach (var element in _currentElements.Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value > 0))
            {
                // BandIndex maps the ratio to a position in ZoneGrades, and the count for that
                // grade goes up by one.
                zoneCount[ZoneGrades[CapacityColorScale.BandIndex(element.CapacityRatio.Value)]]++;
            }

            // The early return ensures at least one element is counted here. Counts of 3, 5 and 2
            // give 30%, 50% and 20%.
            var totalElements = zoneCount.Sum(x => x.Value);
            // The chart list is cleared and refilled in ZoneGrades order.
            CapacityUtilizationChartData.Clear();
            foreach (var zone in ZoneGrades)
            {
                var count = zoneCount[zone];
                CapacityUtilizationChartData.Add(new CapacityUtilizationItem
                {
                    Grade = zone.ToString(),
                    Count = count,
                    Percentage = totalElements > 0 ? count * 100.0 / totalElements : 0.0,
                    Description = GetGradeDescription(zone),
                    ColorHex = GetGradeColor(zone)
                });
            }

            OnPropertyChanged(nameof(CapacityUtilizationChartData));
            OnPropertyChanged(nameof(HasCapacityData));
            OnPropertyChanged(nameof(ShowCapacityUtilizationLegend));
            OnPropertyChanged(nameof(ShowStructuralEfficiencyDistribution));
            OnPropertyChanged(nameof(ShowDistributionCard));

            // Structural efficiency: per-zone counts, percentages, bar widths
            // and labels.
            OnPropertyChanged(nameof(UnderutilizedZoneCount));
            // Zone counts, percentages, bar widths and labels are raised together so the
            // distribution card updates as a whole.
            OnPropertyChanged(nameof(OptimalZoneElementCount));
            OnPropertyChanged(nameof(OverstressedZoneElementCount));
            OnPropertyChanged(nameof(TotalCapacityCount));
            OnPropertyChanged(nameof(UnderutilizedZonePct));
            OnPropertyChanged(nameof(OptimalZonePct));
            OnPropertyChanged(nameof(OverstressedZonePct));
            OnPropertyChanged(nameof(UnderutilizedBarWidth));
            OnPropertyChanged(nameof(UnderutilizedEmptyWidth));
            OnPropertyChanged(nameof(OptimalBarWidth));
            OnPropertyChanged(nameof(OptimalEmptyWidth));
            OnPropertyChanged(nameof(OverstressedBarWidth));
            OnPropertyChanged(nameof(OverstressedEmptyWidth));
            OnPropertyChanged(nameof(UnderutilizedCountText));
            OnPropertyChanged(nameof(OptimalCountText));
            OnPropertyChanged(nameof(OverstressedCountText));
            OnPropertyChanged(nameof(TotalAnalyzedText));

            // Overstressed alert (the count is computed inside the expression,
            // so we raise its notification explicitly to keep the UI in sync).
            OnPropertyChanged(nameof(OverstressedCount));
            OnPropertyChanged(nameof(HasOverstressedElements));

            // Safety check rows for the reclassified set.
            RebuildSafetyCheckRows(cfg);

            // The log reads the counts back through the zone properties after they have been
            // raised.
            DalmeZa.DortaRex.Instance.Info($"[RebuildCapacityChartData] Reclassified {totalElements} elements: " +
                $"Underutilised={UnderutilizedZoneCount}, Optimal={OptimalZoneElementCount}, Overstressed={OverstressedZoneElementCount}");
        }

        public bool IncludeMaterialInScore
        {
            get => _includeMaterialInScore;
            set
            {
                if (_includeMaterialInScore != value)
                {
                    // Setting the same value does nothing. A change updates the field, recomputes
                    // the aggregate scores and then saves the preferences.
                    _includeMaterialInScore = value;
                    OnPropertyChanged(nameof(IncludeMaterialInScore));
                    RecomputeAggregates();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public bool IncludeCarbonInScore
        {
            get => _includeCarbonInScore;
            set
            {
                if (_includeCarbonInScore != value)
                {
                    // Same order as the material toggle: store, notify, recompute the aggregates,
                    // save.
                    _includeCarbonInScore = value;
                    OnPropertyChanged(nameof(IncludeCarbonInScore));
                    RecomputeAggregates();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public bool IncludeEnergyInScore
        {
            get => _includeEnergyInScore;
            set
            {
                if (_includeEnergyInScore != value)
                {
                    // Same order as the material toggle: store, notify, recompute the aggregates,
                    // save.
                    _includeEnergyInScore = value;
                    OnPropertyChanged(nameof(IncludeEnergyInScore));
                    RecomputeAggregates();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        public bool IncludeStructuralInScore
        {
            get => _includeStructuralInScore;
            set
            {
                if (_includeStructuralInScore != value)
                {
                    // Same order as the material toggle: store, notify, recompute the aggregates,
                    // save.
                    _includeStructuralInScore = value;
                    OnPropertyChanged(nameof(IncludeStructuralInScore));
                    RecomputeAggregates();
                    _prefsService.Save(BuildPrefs());
                }
            }
        }

        /// <summary>
        /// Snapshot the preference-relevant state into a DashboardPreferences. Called
        /// from every setter that persists.
        /// </summary>
        private BrasaVan.WPF.Services.DashboardPreferences BuildPrefs() => new BrasaVan.WPF.Services.DashboardPreferences
        {
            IncludeMaterialInScore = _includeMaterialInScore,
            IncludeCarbonInScore = _includeCarbonInScore,
            IncludeEnergyInScore = _includeEnergyInScore,
            IncludeStructuralInScore = _includeStructuralInScore,
            LiveModeEnabled = _isLiveModeEnabled,
            ShareMappingCorrections = _shareMappingCorrections,
            ShareImportedCostData = _shareImportedCostData,
            BreakdownSummaryExpanded = _breakdownSummaryExpanded,
            SelectedCurrencyCode = _selectedCurrency?.Code ?? "EUR",
            StructuralEfficiency = BuildStructuralEfficiencyConfig(),
            HmsCompliance = BuildHmsComplianceConfig(),
            SelectedRegion = _selectedRegion,
            SelectedModelLanguage = _selectedModelLanguage,
            SelectedClimate = _selectedClimate,
            SelectedBuildingType = SelectedBuildingType,
            SelectedEnergyUse = _selectedEnergyUse,
            SelectedVentilation = _selectedVentilation,
            CountRoofDecksInGfa = _countRoofDecksInGfa,
            IncludeHmsProxyStages = _includeHmsProxyStages,
            Report = BuildReportPreferences()
        };

        /// <summary>
        /// The report tab's choices, saved along with the other preferences.
        /// </summary>
        private BrasaVan.WPF.Services.ReportPreferences BuildReportPreferences() => new BrasaVan.WPF.Services.ReportPreferences
        {
            LogoPath = _reportLogoPath,
            ProjectNumber = _reportProjectNumber,
            PresetIndex = _reportPresetIndex,
            PaperIndex = _reportPaperIndex,
            ClassificationIndex = _reportClassificationIndex,
            OpenWhenDone = _reportOpenWhenDone
        };
    }
}
