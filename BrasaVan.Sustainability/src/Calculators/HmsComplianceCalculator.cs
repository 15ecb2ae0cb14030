/*
 * Builds an Icelandic HMS life-cycle carbon result from model elements, an SSD energy run and
 * per-project configuration, and normalises every stage to kg CO2e per gross m2 per year.
 * Calculate checks its inputs and reads reference values from HmsReferenceData. It then adds
 * stages in a fixed order: measured A1-A3, defaulted A4 and A5, replacement-based B4, operational
 * B6, defaulted C1 to C3, C4 with a biogenic reversal, and an optional zero module D. A1-A3 must
 * run first because it fills the data-quality figures that C4 and the module D note read later.
 * Totals, building-part coverage and submission readiness come from the collected stages, and a
 * summary with every warning then goes to the CalculationLogger.
 */
using System;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Calculators
{
    /// <summary>
    /// Keeps no per-run state apart from the logger and reference data, and each Calculate call
    /// builds a fresh result, so one instance can serve repeated runs.
    /// </summary>
    public class HmsComplianceCalculator
    {
        /// <summary>
        /// Run log that receives step, info and warning lines. The constructor rejects null, so no
        /// later call checks it.
        /// </summary>
        private readonly CalculationLogger _logger;
        /// <summary>
        /// Reference values read by every stage calculation: categories, stage defaults, service
        /// lives, energy profiles, database top-up rules and building parts.
        /// </summary>
        private readonly HmsReferenceData _data;
        /// <summary>
        /// Exact tag for a value typed in the mapping dialog. HmsSourceOf and the A1-A3 loop
        /// compare against it with ordinal, case-sensitive equality.
        /// </summary>
        private const string UserMappingSource = "User Mapping";

        /// <summary>
        /// referenceData is optional; passing null makes every later lookup use
        /// HmsReferenceData.Default.
        /// </summary>
        public HmsComplianceCalculator(CalculationLogger logger, HmsReferenceData referenceData = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _data   = referenceData ?? HmsReferenceData.Default;
        }

        /// <summary>
        /// Returns null when HMS compliance is unconfigured or disabled. With a non-positive gross
        /// floor area it returns a result that holds only a warning and no stages. Otherwise the
        /// result is fully populated and already logged.
        /// </summary>
        public HmsComplianceResult Calculate(System.Collections.Generic.List<ElementData> elements, SSDResult ssdResult, CalculationContext context)
        {
            if (elements == null)
                throw new ArgumentNullException(nameof(elements));
            if (ssdResult == null)
                throw new ArgumentNullException(nameof(ssdResult));
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var cfg = context.HmsCompliance;
            if (cfg == null || !cfg.Enabled)
                return null;

            // A configured period of zero or less falls back to the reference study period. For
            // example, 0 with a 50-year reference gives 50, and that value then divides every
            // annual per-m2 figure.
            int period = cfg.CalculationPeriodYears > 0 ? cfg.CalculationPeriodYears : _data.ReferenceStudyPeriodYears;
            var category = _data.GetCategory(cfg.BuildingCategory);

            var result = new HmsComplianceResult
            {
                GrossFloorAreaM2 = ssdResult.GrossFloorArea,
                CalculationPeriodYears = period,
                IsSubmissionMandatory = cfg.IsSubmissionMandatory,
                ReferenceDataVersion = _data.Version,
                ReferenceDataRetrieved = _data.Retrieved
            };

            _logger.LogStep("Assembling HMS compliance result (Iceland)");
            _logger.LogInfo($"Building category: {category.LabelEn} ({category.EnergyClass})");
            _logger.LogInfo($"Scope class: umfangsflokkur {(int)cfg.ScopeClass}, submission {(cfg.IsSubmissionMandatory ? "mandatory" : "not mandatory")}");
            _logger.LogInfo($"Heating source: {cfg.HeatingSource}, B6 basis: {cfg.B6Basis}");
            _logger.LogInfo($"Reference study period: {period} years");
            _logger.LogInfo($"HMS reference values: v{_data.Version} (retrieved {_data.Retrieved})");

            DalmeZa.DortaRex.Instance.Info("[HmsComplianceCalculator] HMS compliance run starting: " + $"{category.LabelEn}, " +
                $"umfangsflokkur {(int)cfg.ScopeClass}, {cfg.HeatingSource}, B6 basis {cfg.B6Basis}");

            // Every per-m2 figure divides by this area, so a zero or negative value ends the run
            // here. In that case no stage, coverage row or readiness check is produced.
            double gfa = ssdResult.GrossFloorArea;
            if (gfa <= 0)
            {
                _logger.LogWarning("Gross floor area (BTA) is missing, so no HMS figure can be normalised. HMS requires kg CO2e per gross m2 per year.");
                result.Warnings.Add("Gross floor area (BTA) is missing, so no HMS figure can be normalised. HMS requires kg CO2e per gross m2 per year.");
                result.IsSubmissionReady = false;
                return result;
            }

            // A non-mandatory project still gets every figure computed. IsSubmissionReady still
            // ends false, because the final readiness check also requires mandatory submission.
            if (!cfg.IsSubmissionMandatory)
            {
                result.Warnings.Add("This project is declared outside umfangsflokkur 2 and 3, where HMS LCA submission is mandatory for new buildings. The figures below are still produced, but they are not a required permit submission.");
            }

            var factors = _data.B6.Factors;
            var profile = _data.GetB6Profile(cfg.HeatingSource, category.EnergyClass);
            // These references echo inputs used later. The 1.25 top-up fallback and the
            // TechnicalSystemsApplied condition use the same expressions as CalculateA1ToA3, so
            // what is reported matches what was applied. Without a matching energy profile, both
            // kWh figures show 0.
            result.AppliedReferences = new HmsAppliedReferences
            {
                ElectricityFactorKgPerKwh = factors.Electricity,
                HeatFactorKgPerKwh = factors.Heat,
                BuildingCategory = category.LabelEn,
                EnergyClass = category.EnergyClass,
                HeatingSource = cfg.HeatingSource == HmsHeatingSource.DistrictHeating ? "Hitaveita (district heat)" : "Rafhitun (electric heat)",
                HeatingKwhPerM2 = profile?.HeatingKwhPerM2 ?? 0,
                ElectricityKwhPerM2 = profile?.ElectricityKwhPerM2 ?? 0,
                TechnicalSystemsKgPerM2 = category.TechnicalSystemsKgCo2ePerM2,
                TechnicalSystemsApplied = cfg.IncludeTechnicalSystemDefaults && !HasTechnicalSystemElements(elements),
                TopUpFactor = _data.Databases.TopUpFactor > 0 ? _data.Databases.TopUpFactor : 1.25,
                DefaultServiceLifeYears = _data.ServiceLife.DefaultYears,
                ServiceLifeSource = _data.ServiceLife.Source
            };

            // Lists service lives longest first and breaks ties by material class name, ignoring
            // case. For example, a 60-year row precedes a 40-year row, and two 60-year rows appear
            // in alphabetical order.
            foreach (var row in System.Linq.Enumerable.OrderByDescending(_data.ServiceLife.ByMaterialClass, e => e.Value).ThenBy(e => e.Key, System.StringComparer.OrdinalIgnoreCase))
            {
                result.AppliedReferences.ServiceLives.Add(new HmsServiceLifeRow { MaterialClass = row.Key, Years = row.Value });
            }

            // A1-A3 must run before every later stage. Besides its carbon, it writes DataQuality
            // figures and warnings that the C4 reversal and the module D note depend on.
            var a13 = CalculateA1ToA3(elements, cfg, category, gfa, result);
            AddStage(result, HmsStage.A1A3, "A1-A3", a13.CarbonKg, gfa, period, HmsStageBasis.Measured, a13.Note);

            // A4 and A5 are flat per-m2 reference defaults scaled by floor area; no model quantity
            // enters them.
            AddDefaultStage(result, HmsStage.A4, "A4", _data.StageDefaults.A4, gfa, period);
            AddDefaultStage(result, HmsStage.A5, "A5", _data.StageDefaults.A5, gfa, period);

            // B4 reports basis Derived whatever it finds, including zero replacements.
            var b4 = CalculateB4(elements, cfg, period, result);
            AddStage(result, HmsStage.B4, "B4", b4.CarbonKg, gfa, period, HmsStageBasis.Derived, b4.Note);

            // The B6 basis comes from CalculateB6. It is HmsDefault, Measured or NotAvailable,
            // depending on the configured basis and the data available.
            var b6 = CalculateB6(ssdResult, cfg, category, gfa, period, result);
            AddStage(result, HmsStage.B6, "B6", b6.CarbonKg, gfa, period, b6.Basis, b6.Note);

            AddDefaultStage(result, HmsStage.C1, "C1", _data.StageDefaults.C1, gfa, period);
            AddDefaultStage(result, HmsStage.C2, "C2", _data.StageDefaults.C2, gfa, period);
            AddDefaultStage(result, HmsStage.C3, "C3", _data.StageDefaults.C3, gfa, period);

            // A1-A3 stores the biogenic credit as a negative amount, so negating it gives a
            // positive C4 amount. For example, a credit of -12000 becomes a +12000 reversal, and
            // the two sum to zero over the life cycle.
            double biogenicReversal = -result.DataQuality.BiogenicCreditKgCo2e;
            result.DataQuality.BiogenicReversalKgCo2e = biogenicReversal;
            AddC4WithBiogenicReversal(result, biogenicReversal, gfa, period);

            // The timber warning needs both warning text in the reference data and at least one
            // element whose own material class is Wood. IsTimber does not look at layer material
            // classes.
            if (!string.IsNullOrWhiteSpace(_data.StageDefaults.BiogenicWarning) &&
                System.Linq.Enumerable.Any(elements, e => IsTimber(e)))
            {
                result.Warnings.Add(_data.StageDefaults.BiogenicWarning);
            }

            // Collects each (element, layer) pair whose layer thickness was auto-corrected. Null
            // elements, elements without layers and null layers are skipped.
            var thicknessCapped = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.SelectMany(
                    System.Linq.Enumerable.Where(elements, e => e?.Layers != null),
                    e => System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(e.Layers, l => l != null && l.ThicknessAutoCorrected),
                        l => (element: e, layer: l))));

            if (thicknessCapped.Count > 0)
            {
                // Keeps up to four distinct example strings, each showing the authored millimetres
                // and the capped thickness converted from metres; for example, 0.3 m prints as
                // 300mm. The count in the warning still covers every capped layer, including those
                // with duplicate text.
                var examples = System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Select(thicknessCapped, cl =>
                            $"{cl.layer.MaterialName} ({cl.layer.OriginalThicknessMm:N0}mm -> {cl.layer.ThicknessM * 1000.0:N0}mm)")),
                    4);
                result.Warnings.Add(
                    $"{thicknessCapped.Count} compound-structure layer(s) were authored at an implausible " +
                    "thickness for their material class and were capped to a conservative ceiling before " +
                    "cost and carbon were calculated: " + string.Join(", ", examples) + ". This is a " +
                    "Revit-family data issue, not a calculation error; the figures below are real but " +
                    "conservative until the source family is corrected.");
            }

            // A credit smaller than 0.001 kg in magnitude counts as none.
            // AddC4WithBiogenicReversal uses the same threshold, so the module D note and the C4
            // note agree on whether a reversal happened.
            bool biogenicApplied = Math.Abs(result.DataQuality.BiogenicCreditKgCo2e) > 0.001;
            // Module D is added when requested, and also whenever a biogenic credit applied, so
            // the biogenic balance note has somewhere to appear. It is always excluded from the
            // total and reported as zero.
            if (cfg.IncludeModuleD || biogenicApplied)
            {
                string note = "Module D is optional under HMS. No source EPD in this run carried real module D data (recycling, reuse or energy-recovery benefits beyond the system boundary), so that part is reported as zero rather than estimated.";
                if (biogenicApplied)
                {
                    note += " Biogenic carbon balance, per EN 15804+A2's -1(A)/+1(C) convention: " +
                        $"{result.DataQuality.BiogenicCreditKgCo2e:N0} kgCO2e credited at A1-A3, " +
                        $"{result.DataQuality.BiogenicReversalKgCo2e:N0} kgCO2e reversed at C4, " +
                        $"net {result.DataQuality.BiogenicCreditKgCo2e + result.DataQuality.BiogenicReversalKgCo2e:N1} kgCO2e over the full life cycle " +
                        "(non-zero only from rounding or partial coverage; the two are computed from the same elements and should otherwise cancel exactly), " +
                        $"covering {result.DataQuality.BiogenicDataCoveragePercent:N0}% of measured material by carbon share.";
                }
                result.Stages.Add(new HmsStageResult
                {
                    Stage = HmsStage.D,
                    Code = "D",
                    Basis = HmsStageBasis.NotAvailable,
                    IsIncludedInTotal = false,
                    Note = note
                });
                result.ModuleDAnnualKgCo2ePerM2 = 0;
            }

            // Not-included exclusions are reported but never added.
            result.TotalKgCo2e = System.Linq.Enumerable.Sum(
                System.Linq.Enumerable.Where(result.Stages, s => s.IsIncludedInTotal),
                s => s.KgCo2e);
            // Per-m2 and per-year totals use the same area and period as the stage rows. For
            // example, 600000 kg over 2000 m2 and 60 years gives 300 kg/m2 and 5 kg/m2/yr.
            result.TotalKgCo2ePerM2 = result.TotalKgCo2e / gfa;
            result.TotalAnnualKgCo2ePerM2 = result.TotalKgCo2ePerM2 / period;

            // Coverage is built after the totals. It adds rows and possibly a warning but changes
            // no carbon figure.
            result.Coverage = BuildCoverage(elements, cfg, result);
            // Ready only when no building part is Missing, every stage counted in the total has a
            // basis other than NotAvailable, and submission is mandatory. A B6 without an energy
            // profile therefore blocks readiness, because AddStage counts it in the total.
            result.IsSubmissionReady = System.Linq.Enumerable.All(result.Coverage, c => c.Status != HmsCoverageStatus.Missing)
                                    && System.Linq.Enumerable.All(result.Stages, s => s.Basis != HmsStageBasis.NotAvailable || !s.IsIncludedInTotal)
                                    && cfg.IsSubmissionMandatory;

            // Logging comes last so the summary includes every stage, warning and coverage row; a
            // warning added after this call would not reach the log.
            LogSummary(result);

            return result;
        }

        /// <summary>
        /// Holds one stage's raw carbon, note and basis until AddStage normalises it into a result
        /// row.
        /// </summary>
        private struct StageAmount
        {
            public double CarbonKg;
            public string Note;
            public HmsStageBasis Basis;
        }

        /// <summary>
        /// Sums carbon over in-scope, non-reused elements, split into layer parts. Surcharged
        /// sources are multiplied by the top-up factor, EPD-backed ones are taken as they are, and
        /// known biogenic amounts are added as a credit. Technical-system averages are added when
        /// no such systems are modelled. As side effects it writes the DataQuality figures and
        /// several warnings onto result.
        /// </summary>
        private StageAmount CalculateA1ToA3(System.Collections.Generic.List<ElementData> elements, HmsComplianceConfig cfg, HmsReferenceData.BuildingCategoryEntry category, double gfa, HmsComplianceResult result)
        {
            // A top-up factor of zero or less in the reference data falls back to 1.25.
            double topUp = _data.Databases.TopUpFactor > 0 ? _data.Databases.TopUpFactor : 1.25;
            // If no required building part lists a category, the set is empty and the scope filter
            // below lets every element through.
            var required = RequiredCategorySet();

            var usages = new System.Collections.Generic.Dictionary<string, HmsDataSourceUsage>(System.StringComparer.OrdinalIgnoreCase);
            double total = 0;
            double epdBacked = 0, generic = 0, topUpKg = 0;
            double biogenicCredit = 0;
            double carbonInBiogenicData = 0;
            int reused = 0, outOfScope = 0, unrecorded = 0;
            double unrecordedAmount = 0;

            foreach (var elem in elements)
            {
                if (elem == null)
                    continue;

                // Reused elements add nothing here or in B4; they only appear in the count used
                // for the reused warning.
                if (elem.IsReused)
                {
                    reused++;
                    continue;
                }

                // A null category is compared as an empty string, so it falls out of scope
                // whenever the required set is non-empty.
                if (required.Count > 0 && !required.Contains(elem.Category ?? string.Empty))
                {
                    outOfScope++;
                    continue;
                }

                foreach (var part in BuildCarbonParts(elem))
                {
                    double carbon = part.Carbon;

                    // A value typed in the mapping dialog carries no recorded database; it is
                    // counted here so the user can be told to record where it comes from.
                    if (string.Equals(part.DataSource, UserMappingSource, StringComparison.Ordinal))
                    {
                        // The tag survives only when HmsSourceOf found no recorded database, so
                        // this counts exactly the mapped values with no recorded source. Their raw
                        // carbon is summed for the warning.
                        unrecorded++;
                        unrecordedAmount += carbon;
                    }

                    // ResolveDatabase decides, per source, whether the surcharge applies. For
                    // example, 100 kg of surcharged data adds 125 to total, 100 to generic and 25
                    // to topUpKg, while 100 kg of EPD-backed data adds 100 to total and 100 to
                    // epdBacked.
                    var db = _data.ResolveDatabase(part.DataSource);
                    double withTopUp = db.ApplyTopUp ? carbon * topUp : carbon;
                    total += withTopUp;

                    if (db.ApplyTopUp)
                    {
                        generic += carbon;
                        topUpKg += withTopUp - carbon;
                    }
                    else
                    {
                        epdBacked += carbon;
                    }

                    // A real biogenic split is credited as a negative A1-A3 amount, per the
                    // EN 15804+A2 convention. NaN means no real biogenic value is known, so
                    // nothing is credited and the part counts against coverage.
                    if (!double.IsNaN(part.BiogenicCarbonKg))
                    {
                        // carbonInBiogenicData records the pre-surcharge carbon of parts with a
                        // biogenic value. Divided by measured carbon, it becomes the biogenic
                        // coverage percentage.
                        total += part.BiogenicCarbonKg;
                        biogenicCredit += part.BiogenicCarbonKg;
                        carbonInBiogenicData += carbon;
                    }

                    // Parts with no data source are grouped under "(unknown)". Keys ignore case,
                    // so two spellings share one usage row, and its top-up flag and reason come
                    // from the first part seen.
                    string sourceKey = part.DataSource ?? "(unknown)";
                    if (usages.TryGetValue(sourceKey, out var usage) == false)
                    {
                        usage = new HmsDataSourceUsage
                        {
                            DataSource = sourceKey,
                            TopUpApplied = db.ApplyTopUp,
                            TopUpReason = db.Reason
                        };
                        usages[sourceKey] = usage;
                    }

                    usage.ElementCount++;
                    // Usage amounts are pre-surcharge carbon, so they match the measured figures
                    // rather than the A1-A3 total.
                    usage.KgCo2e += carbon;
                }
            }

            double technicalSystemsCarbon = 0;
            string technicalNote = null;
            // This is the same condition reported as TechnicalSystemsApplied. A single element in
            // any technical-system category suppresses every default, including lifts, escalators
            // and solar panels.
            if (cfg.IncludeTechnicalSystemDefaults && !HasTechnicalSystemElements(elements))
            {
                // HMS requires technical systems and does not accept a zero. Where they have
                // not been modelled, the per-part averages stand in.
                technicalSystemsCarbon = CalculateTechnicalSystemDefaults(cfg, category, gfa, out technicalNote);
                total += technicalSystemsCarbon;
                result.Warnings.Add(
                    "The model contains no technical systems, which the HMS building-parts scope requires. " +
                    $"HMS averages were substituted, adding {technicalSystemsCarbon:N0} kgCO2e to A1-A3. " +
                    "Modelling the real systems will replace this estimate.");
            }

            // Measured is EPD-backed plus generic carbon, both before surcharge, so the generic
            // share is a share of raw model carbon. For example, 300 kg EPD-backed and 100 kg
            // generic give 25%. Zero measured carbon gives 0% instead of dividing by zero.
            result.DataQuality.EpdBackedKgCo2e = epdBacked;
            result.DataQuality.GenericKgCo2e = generic;
            result.DataQuality.TopUpKgCo2e = topUpKg;
            double measured = epdBacked + generic;
            result.DataQuality.GenericSharePercent = measured > 0 ? generic / measured * 100.0 : 0;
            // Sources are listed largest raw carbon first.
            result.DataQuality.Sources = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(usages.Values, u => u.KgCo2e));
            result.DataQuality.BiogenicCreditKgCo2e = biogenicCredit;
            result.DataQuality.BiogenicDataCoveragePercent = measured > 0
                ? carbonInBiogenicData / measured * 100.0 : 0;

            if (unrecorded > 0)
            {
                result.Warnings.Add(
                    $"{unrecorded} mapped value(s), {unrecordedAmount:N0} kgCO2e, have no recorded database, so they " +
                    "are treated as generic data and the +25% surcharge is added. Match those rows again in " +
                    "Material Mapping to record where each value comes from; values from databases HMS exempts " +
                    "then carry no surcharge.");
            }

            if (reused > 0)
            {
                result.Warnings.Add(
                    $"{reused} element(s) are flagged as reused and are recorded at zero emissions across " +
                    "all modules, per HMS. This holds only where the previous use was in Iceland.");
            }

            // Any non-zero credit gives the applied-credit warning. A zero credit gives the
            // no-biogenic-data warning only when some measured carbon exists; with nothing
            // measured, neither warning is added.
            if (biogenicCredit != 0)
            {
                result.Warnings.Add(
                    $"A biogenic carbon credit of {biogenicCredit:N0} kgCO2e (per EN 15804+A2's -1(A) " +
                    $"convention) has been applied to A1-A3, covering {result.DataQuality.BiogenicDataCoveragePercent:N0}% " +
                    "of measured material by carbon share. HMS's own methodology also requires the matching " +
                    "+1(C) reversal at end of life: that reversal is now applied to C4, see this run's C4 " +
                    "note for the exact figure. Both sides are computed from the same elements and are " +
                    "expected to net close to zero over the full life cycle, per EN 15804+A2.");
            }
            else if (measured > 0)
            {
                result.Warnings.Add(
                    "No material in this model had a matched source carrying real biogenic-carbon data " +
                    "(BM Valla or a genuine EN 15804+A2 Ökobaudat entry), so no -1(A) biogenic credit could be " +
                    "applied, per HMS's own methodology, this understates a timber-heavy building's true " +
                    "compliance figure.");
            }

            // The note pieces are joined with ". " and end with a full stop. Blank pieces are
            // dropped first, so an absent technical note leaves no empty sentence.
            var parts = new System.Collections.Generic.List<string>
            {
                $"Model quantities, {measured:N0} kgCO2e before surcharge"
            };
            if (topUpKg > 0)
                parts.Add($"+25% HMS surcharge on generic data added {topUpKg:N0} kgCO2e ({result.DataQuality.GenericSharePercent:N0}% of carbon was generic)");
            else if (measured > 0)
                parts.Add("no generic surcharge applied: every dataset used is treated as EPD-backed or already conservative");
            if (technicalSystemsCarbon > 0)
                parts.Add(technicalNote);
            if (outOfScope > 0)
                parts.Add($"{outOfScope} element(s) outside the HMS building-parts scope were excluded");
            if (biogenicCredit != 0)
            {
                parts.Add($"-1(A) biogenic carbon credit of {biogenicCredit:N0} kgCO2e applied per EN 15804+A2 " +
                    $"({result.DataQuality.BiogenicDataCoveragePercent:N0}% of measured material had real " +
                    "biogenic data available; most integrated databases cannot currently report a real split, " +
                    "so this likely understates the true credit). The matching +1(C) reversal is applied to C4");
            }

            return new StageAmount
            {
                CarbonKg = total,
                Basis = HmsStageBasis.Measured,
                Note = string.Join(". ", System.Linq.Enumerable.Where(parts, p => !string.IsNullOrWhiteSpace(p))) + "."
            };
        }

        /// <summary>
        /// Adds an area-scaled category rate, per-unit and per-storey amounts for lifts and
        /// escalators, and a per-panel solar amount. For example, 2 lifts over 5 storeys add 2 ×
        /// LiftPerUnit + 10 × LiftPerStorey. The note is null when nothing contributed.
        /// </summary>
        private double CalculateTechnicalSystemDefaults(HmsComplianceConfig cfg, HmsReferenceData.BuildingCategoryEntry category, double gfa, out string note)
        {
            var ts = _data.TechnicalSystems;
            var parts = new System.Collections.Generic.List<string>();

            // Negative counts from the configuration are clamped to zero, so no contribution can
            // go below zero.
            int lifts = System.Math.Max(0, cfg.LiftCount);
            int escalators = System.Math.Max(0, cfg.EscalatorCount);
            // With a storey count of zero, lifts and escalators still receive their per-unit
            // amounts but no per-storey part.
            int storeys = System.Math.Max(0, cfg.StoreyCount);
            int solarPanels = System.Math.Max(0, cfg.SolarPanelCount);

            double ventilation = category.TechnicalSystemsKgCo2ePerM2 * gfa;
            if (ventilation > 0)
                parts.Add($"{category.TechnicalSystemsKgCo2ePerM2:N0} kgCO2e/m2 for ventilation, electrical, water and drainage");

            double liftCarbon = 0;
            if (lifts > 0)
            {
                liftCarbon = lifts * ts.LiftPerUnit + lifts * storeys * ts.LiftPerStorey;
                parts.Add($"{lifts} lift(s) over {storeys} storey(s)");
            }

            double escalatorCarbon = 0;
            if (escalators > 0)
            {
                escalatorCarbon = escalators * ts.EscalatorPerUnit + escalators * storeys * ts.EscalatorPerStorey;
                parts.Add($"{escalators} escalator(s) over {storeys} storey(s)");
            }

            double solarCarbon = solarPanels * ts.SolarPanelPerUnit;
            if (solarCarbon > 0)
                parts.Add($"{solarPanels} solar panel(s)");

            note = parts.Count > 0 ? "HMS technical-system averages applied for " + string.Join(", ", parts) : null;
            return ventilation + liftCarbon + escalatorCarbon + solarCarbon;
        }

        /// <summary>
        /// Resolves the database an HMS biogenic/generic/topup decision should be made against.
        /// A value tagged "User Mapping" that carries its own recorded database in
        /// <paramref name="recordDatabase"/> is attributed to that database; otherwise the
        /// data source stands as it is.
        /// </summary>
        internal static string HmsSourceOf(string recordDatabase, string dataSource)
        {
            // Both conditions are needed. A recorded database on any other source is ignored. A
            // mapping value without a recorded database keeps the "User Mapping" tag, so A1-A3 can
            // count it as unrecorded.
            return BrasaVan.Sustainability.Services.RecordDatabaseResolver.IsRecordedSource(recordDatabase)
                   && string.Equals(dataSource, UserMappingSource, System.StringComparison.Ordinal)
                ? recordDatabase.Trim()
                : dataSource;
        }

        /// <summary>
        /// Splits an element into its compound-structure layers so each one is classified
        /// by its own material rather than the host element. Falls back to the element as
        /// a single unit where no layer carries carbon.
        /// </summary>
        private static System.Collections.Generic.List<CarbonPart> BuildCarbonParts(ElementData elem)
        {
            var parts = new System.Collections.Generic.List<CarbonPart>();

            if (elem.Layers != null)
            {
                foreach (var layer in elem.Layers)
                {
                    // Layers with zero or negative carbon are dropped and take no part in
                    // classification, surcharge or service life.
                    if (layer == null || layer.TotalCarbon <= 0)
                        continue;

                    parts.Add(new CarbonPart
                    {
                        Carbon = layer.TotalCarbon,
                        DataSource = HmsSourceOf(layer.DatabaseSourceOverride, layer.DataSource),
                        MaterialClass = layer.MaterialClass,
                        BiogenicCarbonKg = layer.BiogenicCarbonKg
                    });
                }
            }

            // The element's own total is used only when no layer produced a part. A host is
            // therefore counted once, either as its layers or as a whole, and never both.
            if (parts.Count == 0 && elem.TotalCarbon > 0)
            {
                parts.Add(new CarbonPart
                {
                    Carbon = elem.TotalCarbon,
                    DataSource = HmsSourceOf(elem.CarbonDatabaseSourceOverride, elem.DataSource),
                    MaterialClass = elem.MaterialClass,
                    BiogenicCarbonKg = elem.BiogenicCarbonKg
                });
            }

            return parts;
        }

        /// <summary>
        /// One carbon-bearing unit, either a layer or a whole element, as seen by A1-A3 and B4.
        /// DataSource has already been resolved through HmsSourceOf.
        /// </summary>
        private class CarbonPart
        {
            public double Carbon;
            public string DataSource;
            public string MaterialClass;

            // NaN when no real biogenic split is known.
            public double BiogenicCarbonKg = double.NaN;
        }

        /// <summary>
        /// For each in-scope part, counts the replacements needed to reach the study period and
        /// adds the replaced carbon, surcharged as in A1-A3. Replacements = ceil(period / life) -
        /// 1. Over 50 years, a 30-year life gives 1, a 20-year life gives 2, and a life of 50 years
        /// or more gives 0 and is skipped.
        /// </summary>
        private StageAmount CalculateB4(System.Collections.Generic.List<ElementData> elements, HmsComplianceConfig cfg, int period, HmsComplianceResult result)
        {
            double topUp = _data.Databases.TopUpFactor > 0 ? _data.Databases.TopUpFactor : 1.25;
            var required = RequiredCategorySet();
            double total = 0;
            var countByClass = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var elem in elements)
            {
                // Elements without positive total carbon are skipped before their layers are
                // examined, as are reused elements and null entries.
                if (elem == null || elem.IsReused || elem.TotalCarbon <= 0)
                    continue;
                if (required.Count > 0 && !required.Contains(elem.Category ?? string.Empty))
                    continue;

                // Classified and serviced per compound layer: a short-lived fit-out inside
                // a long-lived wall is replaced on its own service life.
                foreach (var part in BuildCarbonParts(elem))
                {
                    // A service life of zero or less means none is known for that class and
                    // source, so the part adds no replacement.
                    double serviceLife = _data.GetServiceLifeYears(part.MaterialClass, part.DataSource);
                    if (serviceLife <= 0)
                        continue;

                    int replacements = (int)System.Math.Ceiling((double)period / serviceLife) - 1;
                    if (replacements <= 0)
                        continue;

                    var db = _data.ResolveDatabase(part.DataSource);
                    double carbon = db.ApplyTopUp ? part.Carbon * topUp : part.Carbon;
                    double extra = carbon * replacements;
                    total += extra;

                    // A null material class is tallied as "Unassigned". The tally counts parts,
                    // not elements, so a wall with three replaced layers adds three.
                    string cls = part.MaterialClass ?? "Unassigned";
                    countByClass.TryGetValue(cls, out var seen);
                    countByClass[cls] = seen + 1;

                    // Each replaced part is logged with its life, replacement count and
                    // contribution, so a B4 figure can be traced part by part in the run log.
                    string line = $"B4: element {elem.ElementId} class='{cls}' " +
                                  $"serviceLife={serviceLife:N0}yr over {period}yr -> {replacements} replacement(s), " +
                                  $"{extra:N1} kgCO2e contribution (base {part.Carbon:N1} kgCO2e" +
                                  (db.ApplyTopUp ? $" x{topUp:N2} surcharge" : "") + " per replacement)";
                    DalmeZa.DortaRex.Instance.Info("[HmsComplianceCalculator] " + line);
                    _logger.LogInfo(line);
                }
            }

            if (total > 0)
            {
                // The class summary lists every class by descending part count; the stage note
                // below keeps only the top four.
                var summaryParts = System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.OrderByDescending(countByClass, kv => kv.Value),
                    kv => $"{kv.Key} ({kv.Value} part(s))");
                string summary = $"B4 total: {total:N1} kgCO2e, by class: {string.Join(", ", summaryParts)}";
                DalmeZa.DortaRex.Instance.Info("[HmsComplianceCalculator] " + summary);
                _logger.LogInfo(summary);
            }

            string note;
            // An empty tally means no part needed replacing, so the note explains why B4 is zero.
            if (countByClass.Count == 0)
            {
                note = $"No material in the model has a service life shorter than the {period}-year study period, " +
                       "so nothing is replaced. Service lives are Nordic BUILD proxies; HMS has not yet published " +
                       "Icelandic figures and accepts the builder's estimate.";
            }
            else
            {
                var classSummary = System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(countByClass, kv => kv.Value), 4),
                    kv => $"{kv.Key} ({kv.Value})");
                note = $"Replacement over {period} years for materials whose service life is shorter, led by " +
                       string.Join(", ", classSummary) +
                       ". Service lives are Nordic BUILD proxies pending Icelandic data.";
            }

            // This warning appears when no element carries any layer at all, so A1-A3 and B4 have
            // worked on whole elements only.
            if (!System.Linq.Enumerable.Any(elements, e => e?.Layers != null && e.Layers.Count > 0))
            {
                result.Warnings.Add("No compound-layer data was supplied, so each wall, floor and roof is assessed" +
                    " as a single host material. Short-lived finishes inside a long-lived assembly are therefore" +
                    " under-counted in B4, and the product stage uses one database per element rather than one" +
                    " per layer.");
            }

            return new StageAmount { CarbonKg = total, Basis = HmsStageBasis.Derived, Note = note };
        }

        /// <summary>
        /// Uses HMS average intensities per m2, or the project's heating demand plus average
        /// electricity. Either way, annual carbon is multiplied by the study period. Missing data
        /// yields a zero NotAvailable stage with a warning.
        /// </summary>
        private StageAmount CalculateB6(SSDResult ssd, HmsComplianceConfig cfg, HmsReferenceData.BuildingCategoryEntry category, double gfa, int period, HmsComplianceResult result)
        {
            var factors = _data.B6.Factors;
            var profile = _data.GetB6Profile(cfg.HeatingSource, category.EnergyClass);

            // With no profile, B6 is zero and NotAvailable. It still counts in the total via
            // AddStage, so the run cannot be submission-ready.
            if (profile == null)
            {
                result.Warnings.Add("No HMS average energy row exists for this building category and heating source, so B6 is zero.");
                return new StageAmount { CarbonKg = 0, Basis = HmsStageBasis.NotAvailable, Note = "No HMS energy profile available." };
            }

            // The heat factor follows the profile's heating carrier, not the configured source: a
            // carrier of "electricity", in any case, uses the electricity factor.
            bool electricHeating = string.Equals(profile.HeatingCarrier, "electricity", System.StringComparison.OrdinalIgnoreCase);
            double heatFactor = electricHeating ? factors.Electricity : factors.Heat;

            // On the averages basis, for example, 100 kWh/m2 heat at 0.01 plus 30 kWh/m2
            // electricity at 0.02 gives 1.6 kg/m2/yr. Over 1000 m2 and 50 years, that is 80000 kg.
            if (cfg.B6Basis == HmsB6Basis.HmsAverages)
            {
                double carbonPerM2 = profile.HeatingKwhPerM2 * heatFactor + profile.ElectricityKwhPerM2 * factors.Electricity;
                double carbon = carbonPerM2 * gfa * period;
                string note = $"HMS average annual energy for {category.LabelEn} on " +
                              (cfg.HeatingSource == HmsHeatingSource.DistrictHeating ? "hitaveita (district heat)" : "rafhitun (electric heat)") + ": " +
                              $"{profile.HeatingKwhPerM2:N1} kWh/m2 heat and {profile.ElectricityKwhPerM2:N1} kWh/m2 electricity, " +
                              $"giving {carbonPerM2:N3} kgCO2e/m2/yr. Cooling is excluded, per HMS.";
                return new StageAmount { CarbonKg = carbon, Basis = HmsStageBasis.HmsDefault, Note = note };
            }

            // The project basis needs a positive heating demand from the SSD run; otherwise B6
            // falls back to zero with a warning, not to the averages.
            if (ssd.HeatingEnergy <= 0)
            {
                result.Warnings.Add("B6 was set to use the project's computed energy, but the run produced no heating demand. Enable operational energy on the analysis, or switch B6 back to the HMS averages.");
                return new StageAmount { CarbonKg = 0, Basis = HmsStageBasis.NotAvailable, Note = "No computed heating energy available." };
            }

            // Project energy model. HMS accepts the project's own assumptions, so the
            // local heat-loss model stands in for the HMS empirical average.
            double heatingKwh = cfg.HeatingSource == HmsHeatingSource.DistrictHeating
                ? ssd.HeatingEnergy * ssd.HeatingDivisor
                : ssd.HeatingEnergy;

            // Only heat comes from the project model; electricity is still the HMS average
            // intensity times area. For district heating, heat is multiplied by HeatingDivisor, so
            // 20000 kWh with a divisor of 3 becomes 60000 kWh.
            double electricityKwh = profile.ElectricityKwhPerM2 * gfa;
            double annualCarbon = heatingKwh * heatFactor + electricityKwh * factors.Electricity;

            // Cooling only triggers a warning; it never enters annualCarbon.
            if (ssd.CoolingEnergy > 0)
            {
                result.Warnings.Add($"The energy model produced {ssd.CoolingEnergy:N0} kWh/yr of cooling. HMS excludes cooling " +
                                    "from B6, so it is not in the figure below. It remains visible in the SSD energy view.");
            }

            string projectNote = $"Project heat-loss model: {heatingKwh:N0} kWh/yr " +
                                 (cfg.HeatingSource == HmsHeatingSource.DistrictHeating ? (ssd.HeatingDivisor > 1 ? "delivered heat (heat-pump COP removed)" : "delivered heat") : "electric heating") + " " +
                                 $"plus {electricityKwh:N0} kWh/yr electricity from the HMS average, " +
                                 $"giving {annualCarbon / gfa:N3} kgCO2e/m2/yr. Cooling is excluded, per HMS.";

            // Annual carbon times the study period, marked Measured because the heat comes from
            // the project's own model.
            return new StageAmount { CarbonKg = annualCarbon * period, Basis = HmsStageBasis.Measured, Note = projectNote };
        }

        /// <summary>
        /// Groups element counts and element carbon by category, then sums them into each reference
        /// building-part row. Status is chosen in order of priority: Present if any element
        /// matched, NotRequired below the storey minimum, Defaulted for technical systems when
        /// defaults are on, Missing if required, otherwise NotRequired.
        /// </summary>
        private System.Collections.Generic.List<HmsCoverageRow> BuildCoverage(System.Collections.Generic.List<ElementData> elements, HmsComplianceConfig cfg, HmsComplianceResult result)
        {
            // Elements with a null or blank category are left out. Categories are grouped ignoring
            // case, so "Walls" and "walls" form one group.
            var counts = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(elements, e => e != null && !string.IsNullOrWhiteSpace(e.Category)), e => e.Category, System.StringComparer.OrdinalIgnoreCase),
                g => g.Key,
                g => (count: System.Linq.Enumerable.Count(g), carbon: System.Linq.Enumerable.Sum(g, e => e.TotalCarbon)),
                System.StringComparer.OrdinalIgnoreCase);

            var rows = new System.Collections.Generic.List<HmsCoverageRow>();
            var missing = new System.Collections.Generic.List<string>();

            foreach (var part in _data.BuildingParts.Rows)
            {
                var row = new HmsCoverageRow
                {
                    Group = part.Group,
                    BuildingPart = part.Part,
                    Label = part.LabelEn
                };

                // A category listed under two part rows is counted in both. A part with no
                // category list gets no elements.
                foreach (var category in part.Categories ?? new System.Collections.Generic.List<string>())
                {
                    if (counts.TryGetValue(category, out var found))
                    {
                        row.ElementCount += found.count;
                        row.KgCo2e += found.carbon;
                    }
                }

                // A declared storey count below a part's minimum marks the part as not
                // applicable rather than missing.
                bool outOfRange = part.MinStoreys > 0 && cfg.StoreyCount > 0 && cfg.StoreyCount < part.MinStoreys;

                // A storey minimum only applies when both the minimum and the declared count are
                // positive. For example, a minimum of 2 with 1 storey gives NotRequired, but an
                // undeclared count of 0 leaves the part open to Missing.
                if (row.ElementCount > 0)
                {
                    row.Status = HmsCoverageStatus.Present;
                }
                else if (outOfRange)
                {
                    row.Status = HmsCoverageStatus.NotRequired;
                }
                else if (part.TechnicalSystem && cfg.IncludeTechnicalSystemDefaults)
                {
                    row.Status = HmsCoverageStatus.Defaulted;
                }
                else if (part.Required)
                {
                    // Required but absent: named together with the categories that would cover it.
                    row.Status = HmsCoverageStatus.Missing;
                    string known = part.Categories != null && part.Categories.Count > 0
                        ? string.Join(" or ", part.Categories)
                        : null;
                    missing.Add(known != null
                        ? $"{part.LabelEn} (model a {known} element for it)"
                        : part.LabelEn);
                }
                else
                {
                    row.Status = HmsCoverageStatus.NotRequired;
                }

                rows.Add(row);
            }

            // All missing parts are named in one combined warning. IsSubmissionReady is false
            // whenever this list is non-empty.
            if (missing.Count > 0)
            {
                result.Warnings.Add("Building parts the HMS scope requires are absent from the model: " +
                    string.Join("; ", missing) +
                    ". Their embodied carbon is missing from A1-A3, so the submission figure is understated. " +
                    "If a part is genuinely absent from this design rather than simply unmodeled (e.g. a " +
                    "single-storey building has no stairs), declare the storey count so the engine can tell " +
                    "the two cases apart, HMS does not currently offer a documented-exclusion path for the " +
                    "others.");
            }

            return rows;
        }

        /// <summary>
        /// Union of the categories from Required rows, compared ignoring case, with blanks
        /// excluded. It is rebuilt on each call, once for A1-A3 and once for B4.
        /// </summary>
        private System.Collections.Generic.HashSet<string> RequiredCategorySet()
        {
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var part in _data.BuildingParts.Rows)
            {
                if (!part.Required || part.Categories == null)
                    continue;
                foreach (var category in part.Categories)
                    if (!string.IsNullOrWhiteSpace(category))
                        set.Add(category);
            }
            return set;
        }

        /// <summary>
        /// True when any non-null element belongs to a category listed under a technical-system
        /// building part; comparison ignores case.
        /// </summary>
        private bool HasTechnicalSystemElements(System.Collections.Generic.List<ElementData> elements)
        {
            var technical = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var part in _data.BuildingParts.Rows)
            {
                if (!part.TechnicalSystem || part.Categories == null)
                    continue;
                foreach (var category in part.Categories)
                    if (!string.IsNullOrWhiteSpace(category))
                        technical.Add(category);
            }

            return System.Linq.Enumerable.Any(elements, e => e != null && e.Category != null && technical.Contains(e.Category));
        }

        /// <summary>
        /// Only the element's own MaterialClass is checked, so timber that appears only in layers
        /// does not count.
        /// </summary>
        private static bool IsTimber(ElementData elem)
        {
            return elem != null &&
                   string.Equals(elem.MaterialClass, "Wood", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Divides by area, then by period. For example, 50000 kg over 1000 m2 and 50 years gives
        /// 50 kg/m2 and 1 kg/m2/yr. Area is positive by the time Calculate reaches any stage, and
        /// every row added here counts in the total.
        /// </summary>
        private static void AddStage(HmsComplianceResult result, HmsStage stage, string code, double carbonKg, double gfa, int period, HmsStageBasis basis, string note)
        {
            result.Stages.Add(new HmsStageResult
            {
                Stage = stage,
                Code = code,
                KgCo2e = carbonKg,
                KgCo2ePerM2 = carbonKg / gfa,
                AnnualKgCo2ePerM2 = carbonKg / gfa / period,
                Basis = basis,
                IsIncludedInTotal = true,
                Note = note
            });
        }

        /// <summary>
        /// A missing default yields a NotAvailable row with no carbon, plus a warning. Otherwise
        /// the per-m2 default times area is passed to AddStage as HmsDefault. The rate in the note
        /// is formatted with the invariant culture.
        /// </summary>
        private void AddDefaultStage(HmsComplianceResult result, HmsStage stage, string code, HmsReferenceData.StageDefault stageDefault, double gfa, int period)
        {
            if (stageDefault == null)
            {
                result.Stages.Add(new HmsStageResult { Stage = stage, Code = code, Basis = HmsStageBasis.NotAvailable, Note = $"No HMS default is configured for {code}." });
                result.Warnings.Add($"HMS reference values carry no default for module {code}; it is reported as zero.");
                return;
            }

            double carbonKg = stageDefault.KgCo2ePerM2 * gfa;
            string note = $"HMS Icelandic average, {stageDefault.KgCo2ePerM2.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} kgCO2e/m2 ({stageDefault.LabelEn}). " +
                          $"Already includes the +25% generic surcharge, so no further top-up is applied.";
            AddStage(result, stage, code, carbonKg, gfa, period, HmsStageBasis.HmsDefault, note);
        }

        /// <summary>
        /// Starts from the C4 area default and adds the reversal passed in. When the reversal is
        /// non-trivial, the basis changes from HmsDefault to Derived and the note explains the
        /// addition.
        /// </summary>
        private void AddC4WithBiogenicReversal(HmsComplianceResult result, double biogenicReversalKgCo2e, double gfa, int period)
        {
            var stageDefault = _data.StageDefaults.C4;
            // Without a C4 default, the stage is reported as not available. The reversal then sits
            // in no stage and remains only in DataQuality.
            if (stageDefault == null)
            {
                AddDefaultStage(result, HmsStage.C4, "C4", stageDefault, gfa, period);
                return;
            }

            double baseCarbonKg = stageDefault.KgCo2ePerM2 * gfa;
            double carbonKg = baseCarbonKg + biogenicReversalKgCo2e;
            string note = $"HMS Icelandic average, {stageDefault.KgCo2ePerM2.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} kgCO2e/m2 ({stageDefault.LabelEn}). " +
                          $"Already includes the +25% generic surcharge, so no further top-up is applied.";
            var basis = HmsStageBasis.HmsDefault;
            // Uses the same 0.001 kg threshold as Calculate's module D check, so both notes agree
            // on whether a reversal happened.
            if (Math.Abs(biogenicReversalKgCo2e) > 0.001)
            {
                basis = HmsStageBasis.Derived;
                note += $" Plus a +1(C) biogenic carbon reversal of {biogenicReversalKgCo2e:N0} kgCO2e " +
                    "(EN 15804+A2), the end-of-life mirror of the -1(A) credit applied to A1-A3, " +
                    $"covering {result.DataQuality.BiogenicDataCoveragePercent:N0}% of measured material by carbon share. " +
                    "The flat HMS average above is a national building-mix figure and may already reflect " +
                    "some average biogenic re-release; this reversal is a project-specific addition on top " +
                    "of it, not a component HMS has confirmed is separable from the average, flagged here " +
                    "rather than assumed correct.";
            }
            AddStage(result, HmsStage.C4, "C4", carbonKg, gfa, period, basis, note);
        }

        /// <summary>
        /// Writes the stage results, warnings and submission status to the run log.
        /// </summary>
        private void LogSummary(HmsComplianceResult result)
        {
            // A blank line separates this table from the earlier step output in the run log.
            _logger.LogInfo(string.Empty);
            _logger.LogInfo("HMS life-cycle result (kgCO2e/m2/yr):");
            foreach (var stage in result.Stages)
            {
                string tag = stage.IsIncludedInTotal ? string.Empty : "   [excluded from total]";
                // The stage code is left-padded to six characters and the annual value
                // right-aligned in ten with three decimals, so rows line up in the log.
                _logger.LogInfo($"  {stage.Code,-6} {stage.AnnualKgCo2ePerM2,10:N3}   {stage.Basis}{tag}");
            }
            _logger.LogInfo($"  {"TOTAL",-6} {result.TotalAnnualKgCo2ePerM2,10:N3}   kgCO2e/m2/yr over {result.CalculationPeriodYears} years");
            _logger.LogInfo($"Generic data share of A1-A3: {result.DataQuality.GenericSharePercent:N1}% " +
                            $"(+25% surcharge added {result.DataQuality.TopUpKgCo2e:N0} kgCO2e)");

            foreach (var warning in result.Warnings)
                _logger.LogWarning("[HMS] " + warning);

            _logger.LogInfo("Submission ready: " + (result.IsSubmissionReady ? "yes" : "no"));

            // Labels of Missing coverage rows, appended to the final completion line only when
            // there are any.
            var missing = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(result.Coverage, c => c.Status == HmsCoverageStatus.Missing),
                    c => c.Label));

            DalmeZa.DortaRex.Instance.Info(
                "[HmsComplianceCalculator] HMS compliance run complete: " +
                $"{result.TotalAnnualKgCo2ePerM2:N2} kgCO2e/m2/yr over {result.CalculationPeriodYears}yr, " +
                $"generic data {result.DataQuality.GenericSharePercent:N0}% of A1-A3, " +
                $"submission ready: {(result.IsSubmissionReady ? "yes" : "no")}" +
                (missing.Count > 0 ? ", missing from model: " + string.Join(", ", missing) : string.Empty));
        }
    }
}
