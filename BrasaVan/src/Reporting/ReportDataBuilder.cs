/*
 * Turns a UnifiedAnalysisResponse into ReportData in one pass. Build first derives the base
 * figures: floor area, lifetime, the four cost parts and their monetised sum. It then fills the
 * sections in order, because later ones read strings already stored in earlier ones. The narrative
 * quotes Totals, Carbon, Score, Energy, Structural and Composition, and the recommendations read
 * the material-class list and the structural section. BuildStructural classifies capacity ratios
 * and uses CleanFamilyLabel for critical-element names. Eur and Pct give every money figure and
 * share the same invariant-culture format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Reporting;

/// <summary>
/// Builds <see cref="ReportData"/> from an analysis response: every figure the template shows, formatted
/// once here so the tables and the AI narrative quote the same strings. Narrative and recommendations are
/// plain rule-based text that the AI step may replace.
/// </summary>
public static class ReportDataBuilder
{
    /// <summary>
    /// Invariant culture keeps comma thousands separators and dot decimals regardless of the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static ReportData Build(
        UnifiedAnalysisResponse unified,
        string projectName,
        double grossFloorAreaM2,
        IReadOnlyList<SnapshotSummary>? snapshots = null,
        string? buildingType = null,
        IReadOnlyList<ModelViewImage>? modelViewImages = null,
        IReadOnlyList<ElementData>? elements = null,
        GfaExclusionSummary? gfaExclusions = null)
    {
        // Only unified is required; every nested part below falls back to zero or a default.
        if (unified == null) throw new ArgumentNullException(nameof(unified));
        var s = unified.Sustainability;
        var sum = s?.Summary;
        // A positive argument wins over the engine's own floor area. With neither, gfa is 0, and
        // every per-m² figure below becomes 0 rather than dividing by zero.
        double gfa = grossFloorAreaM2 > 0 ? grossFloorAreaM2 : s?.GrossFloorAreaM2 ?? 0;
        // A missing project or a lifetime of zero or less gives 50 years.
        int years = unified.Project?.BuildingLifetimeYears > 0 ? unified.Project.BuildingLifetimeYears : 50;
        double carbonKg = sum?.TotalCarbonKgCo2eq ?? 0;
        double material = sum?.TotalMaterialCostEur ?? 0;
        double carbonCost = sum?.TotalCarbonCostEur ?? 0;
        double energyCost = sum?.TotalEnergyCostEur ?? 0;
        double penalty = s?.StructuralEfficiencyPenaltyEur ?? 0;
        // Composition percentages are shares of this sum. The energy fractions, by contrast, are
        // shares of energyCost alone.
        double monetised = material + carbonCost + energyCost + penalty;

        // Location and Engine.ClimateCity both prefer the requested climate city over the region.
        // When both are missing they fall back to empty text and "Unknown" respectively.
        // ElementCount prefers the elements argument over the response's own list.
        var data = new ReportData
        {
            Report = new ReportMeta
            {
                ReportId = "BV-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", Inv),
                GeneratedAt = DateTime.Now,
                PreparedBy = Environment.UserName,
            },
            Project = new ProjectSection
            {
                Name = string.IsNullOrWhiteSpace(projectName) ? unified.Project?.Name ?? "Project" : projectName,
                BuildingType = buildingType ?? "Building",
                Location = unified.Project?.ClimateRequestedCity ?? unified.Project?.Region ?? string.Empty,
                GrossFloorAreaM2 = gfa,
                ElementCount = elements?.Count ?? unified.Elements.Count,
                GfaExclusionNote = gfaExclusions == null ? string.Empty
                    : gfaExclusions.GeometryBased ? GfaExclusionSummary.EnclosedAreaLine : GfaExclusionSummary.UsableAreaLine,
            },
            Totals = new TotalsSection { MonetisedEur = monetised, MonetisedFormatted = Eur(monetised) },
            Carbon = new CarbonSection
            {
                TotalTonnesFormatted = (carbonKg / 1000.0).ToString("N1", Inv),
                IntensityFormatted = (gfa > 0 ? carbonKg / gfa : 0).ToString("N0", Inv),
                At100EurFormatted = Eur(carbonKg / 1000.0 * 100.0),
            },
            Engine = new EngineSection
            {
                ClimateCity = unified.Project?.ClimateRequestedCity ?? unified.Project?.Region ?? "Unknown",
                OptimalCapacityRatio = unified.Project?.OptimalCapacityRatio ?? 0.85,
                LifetimeYears = years,
                CarbonPriceEurPerT = unified.Project?.CarbonPriceEurPerTco2 ?? 0,
            },
            Snapshots = snapshots?.ToList() ?? new List<SnapshotSummary>(),
            ModelViews = modelViewImages ?? Array.Empty<ModelViewImage>(),
        };

        // The rating is read as "Letter - Label". "B - Good" gives "B" and "Good", while "N/A", or
        // any text without the separator, becomes a trimmed letter with an empty label.
        var rating = s?.Rating ?? "N/A";
        int dash = rating.IndexOf(" - ", StringComparison.Ordinal);
        // PerM2 takes the engine's RSsdEurPerM2 when present; otherwise it is monetised / gfa.
        data.Score = new ScoreSection
        {
            Letter = dash > 0 ? rating.Substring(0, dash).Trim() : rating.Trim(),
            Label = dash > 0 ? rating.Substring(dash + 3).Trim() : string.Empty,
            PerM2 = (s?.RSsdEurPerM2 ?? (gfa > 0 ? monetised / gfa : 0)).ToString("N0", Inv),
        };

        // Heating and DHW fractions are shares of energyCost. Cooling gets a cost but no fraction.
        double heat = sum?.HeatingCostEur ?? 0, cool = sum?.CoolingCostEur ?? 0, dhw = sum?.DhwCostEur ?? 0;
        double annualKwh = sum?.TotalEnergyConsumptionKwh ?? 0;
        // For example, 2,500,000 kWh gives "2.50 GWh/yr" and 850,000 kWh gives "850.0 MWh/yr".
        data.Energy = new EnergySection
        {
            FiftyYearFormatted = Eur(energyCost),
            HeatingCostFormatted = Eur(heat),
            CoolingCostFormatted = Eur(cool),
            HeatingFractionFormatted = Pct(heat, energyCost),
            DhwFractionFormatted = Pct(dhw, energyCost),
            IntensityFormatted = (gfa > 0 ? annualKwh / gfa : 0).ToString("N0", Inv),
            AnnualGwhFormatted = annualKwh >= 1e6 ? $"{annualKwh / 1e6:N2} GWh/yr" : $"{annualKwh / 1e3:N1} MWh/yr",
            ClimateFacts = unified.Project?.ClimateRequestedCity is { Length: > 0 } city
                ? $"Climate data for {city}{(unified.Project.ClimateSubstituted ? " (nearest available station substituted)" : string.Empty)}."
                : string.Empty,
        };

        // Local helper so every composition part gets the same per-m² division and zero-area
        // guard.
        double Part(double v) => gfa > 0 ? v / gfa : 0;
        data.Composition = new CompositionSection
        {
            MaterialEurPerM2Formatted = Part(material).ToString("N0", Inv),
            MaterialPctFormatted = Pct(material, monetised),
            CarbonEurPerM2Formatted = Part(carbonCost).ToString("N0", Inv),
            CarbonPctFormatted = Pct(carbonCost, monetised),
            EnergyEurPerM2Formatted = Part(energyCost).ToString("N0", Inv),
            EnergyPctFormatted = Pct(energyCost, monetised),
            StructuralEurPerM2Formatted = Part(penalty).ToString("N0", Inv),
            StructuralPctFormatted = Pct(penalty, monetised),
        };

        // Passes the resolved optimal ratio, so the bands use the same value that Engine reports,
        // including the 0.85 fallback.
        data.Structural = BuildStructural(unified, penalty, material, data.Engine.OptimalCapacityRatio);

        // Blank classes pool under "Unassigned", and missing sustainability data counts as zero
        // cost and carbon. Grouping is case-sensitive on the class text.
        data.Material.ByClassList = unified.Elements
            .GroupBy(e => string.IsNullOrWhiteSpace(e.MaterialClass) ? "Unassigned" : e.MaterialClass!)
            .Select(g => new MaterialClassEntry
            {
                Name = g.Key,
                Row = new MaterialClassRow
                {
                    VolumeM3 = g.Sum(e => e.VolumeM3),
                    TotalEur = g.Sum(e => e.Sustainability?.MaterialCostEur ?? 0),
                    CarbonKg = g.Sum(e => e.Sustainability?.CarbonKgCo2eq ?? 0),
                },
            })
            .OrderByDescending(m => m.Row.TotalEur)
            .ToList();

        // The narrative reuses the stored formatted strings, so its text matches the tables
        // character for character.
        data.Narrative = new NarrativeSection
        {
            ExecHeadline = $"BrasaVan identified {data.Totals.MonetisedFormatted} of monetised impact and {data.Carbon.TotalTonnesFormatted} tCO₂e of embodied carbon.",
            ExecSubtext = $"Rated {data.Score.Letter} at {data.Score.PerM2} €/m² over a {years}-year life.",
            KeyFindings = new List<string>
            {
                $"Embodied carbon {data.Carbon.TotalTonnesFormatted} tCO₂e ({data.Carbon.IntensityFormatted} kgCO₂e/m²).",
                $"Operational energy {data.Energy.FiftyYearFormatted} over {years} years.",
                $"{data.Structural.OverstressedCount} element(s) above a capacity ratio of 1.0.",
            },
            ScoreInsight = $"Material {data.Composition.MaterialPctFormatted}%, carbon {data.Composition.CarbonPctFormatted}%, energy {data.Composition.EnergyPctFormatted}%, structural penalty {data.Composition.StructuralPctFormatted}% of the score.",
        };
        // The top three classes by material cost, each becoming one recommendation.
        data.Recommendations = data.Material.ByClassList.Take(3).Select((m, i) => new Recommendation
        {
            Rank = i + 1,
            Title = $"Review {m.Name}",
            Description = $"{m.Name} carries {Eur(m.Row.TotalEur)} of material cost and {m.Row.CarbonKg / 1000.0:N1} tCO₂e.",
            ImpactValue = Eur(m.Row.TotalEur),
            ImpactNote = "material cost",
        }).ToList();
        // When any valid ratio exceeds 1.0, an over-capacity warning is placed first, ahead of the
        // class recommendations.
        if (data.Structural.OverstressedCount > 0)
            data.Recommendations.Insert(0, new Recommendation
            {
                Rank = 0,
                Title = "Resolve over-capacity elements",
                Description = $"{data.Structural.OverstressedCount} element(s) exceed a capacity ratio of 1.0.",
                ImpactValue = data.Structural.MaxCrFormatted,
                ImpactNote = "max capacity ratio",
                Severity = "critical",
            });
        // Ranks are rewritten 1..n, replacing both the 0 above and the Select indexes. A warning
        // plus three classes gives ranks 1 to 4.
        for (int i = 0; i < data.Recommendations.Count; i++) data.Recommendations[i].Rank = i + 1;
        return data;
    }

    /// <summary>
    /// Elements with no structural data, or a ratio of zero or less, are left out entirely. Ratios
    /// of 1,000 or more count only as errors, and the rest are banded, counted and ranked.
    /// </summary>
    private static StructuralSection BuildStructural(UnifiedAnalysisResponse unified, double penalty, double material, double optimal)
    {
        // A ratio of 1,000 or more is a solver error, not a result; it is counted apart.
        var ratios = unified.Elements
            .Where(e => e.Structural != null && e.Structural.CombinedRatio > 0)
            .Select(e => (El: e, Cr: e.Structural!.CombinedRatio)).ToList();
        var valid = ratios.Where(r => r.Cr < 1000).ToList();
        var d = new CrDistribution();
        foreach (var (_, cr) in valid)
        {
            // Bands are tested in order, so each ratio lands in the first band it fits. With an
            // optimal of 0.85, a ratio of 0.72 is Optimal, because it is at least 0.70 and at most
            // 0.85, and 1.2 is Over.
            if (cr < 0.25) d.SeverelyUnder++;
            else if (cr < 0.45) d.VeryUnder++;
            else if (cr < optimal - 0.15) d.Under++;
            else if (cr <= optimal) d.Optimal++;
            else if (cr <= 1.0) d.Approaching++;
            else if (cr <= 1.5) d.Over++;
            else d.Critical++;
        }
        // PenaltyPct is the penalty as a share of material cost, not of the monetised total. MaxCr
        // and AvgCr read "0.00" when no valid ratio exists. Critical names come from the type
        // name, falling back to the element name.
        return new StructuralSection
        {
            ErrorElementCount = ratios.Count - valid.Count,
            OverstressedCount = valid.Count(r => r.Cr > 1.0),
            PenaltyFormatted = Eur(penalty),
            PenaltyPctFormatted = (material > 0 ? penalty / material * 100 : 0).ToString("N1", Inv),
            MaxCrFormatted = (valid.Count > 0 ? valid.Max(r => r.Cr) : 0).ToString("F2", Inv),
            AvgCrFormatted = (valid.Count > 0 ? valid.Average(r => r.Cr) : 0).ToString("F2", Inv),
            Distribution = d,
            CriticalElements = valid.Where(r => r.Cr > 1.0).OrderByDescending(r => r.Cr).Take(20).Select(r => new CriticalElement
            {
                ElementId = r.El.ElementId ?? string.Empty,
                Category = r.El.Category ?? string.Empty,
                Name = CleanFamilyLabel(r.El.FamilyTypeName ?? r.El.ElementName ?? string.Empty, r.El.FamilyName),
                Cr = r.Cr,
                CrFormatted = r.Cr.ToString("F2", Inv),
            }).ToList(),
        };
    }

    /// <summary>
    /// A readable family label: the family prefix ("Family: Type") and a trailing instance number or
    /// bracketed id are dropped, underscores become spaces.
    /// </summary>
    public static string CleanFamilyLabel(string label, string? familyName)
    {
        // A blank label falls back to the trimmed family name, or to empty text.
        if (string.IsNullOrWhiteSpace(label)) return familyName?.Trim() ?? string.Empty;
        var s = label.Trim();
        // The prefix is stripped only when the family name is followed directly by a colon,
        // case-insensitively. For example, "Beam: W310x60" with family "Beam" gives "W310x60".
        if (!string.IsNullOrWhiteSpace(familyName) && s.StartsWith(familyName + ":", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(familyName.Length + 1).Trim();
        // Drops a trailing bracketed or parenthesised number such as " [123]" or "(4)". The
        // brackets need not match, so "[4)" is also removed.
        s = Regex.Replace(s, @"\s*[\[(]\d+[\])]$", string.Empty);
        // Then drops a trailing space-separated number, so "Type A 2" gives "Type A". A number
        // attached without a space, as in "C30", stays.
        s = Regex.Replace(s, @"\s+\d+$", string.Empty);
        // Underscores are replaced after the number checks. "Slab__200" keeps its 200 because no
        // space preceded it, then becomes "Slab  200", which the collapse below turns into "Slab
        // 200".
        s = s.Replace('_', ' ');
        return Regex.Replace(s, @"\s{2,}", " ").Trim();
    }

    /// <summary>Euro amounts as €value, €valuek or €valueM.</summary>
    public static string Eur(double v)
    {
        // The thresholds test the absolute value, so negatives get the same suffixes. For example,
        // 1,200,000 gives "€1.2M", 4,560 gives "€4.6k", 999 gives "€999" and −2,500 gives
        // "€-2.5k".
        double a = Math.Abs(v);
        return a >= 1e6 ? $"€{(v / 1e6).ToString("N1", Inv)}M" : a >= 1e3 ? $"€{(v / 1e3).ToString("N1", Inv)}k" : $"€{v.ToString("N0", Inv)}";
    }

    /// <summary>
    /// One decimal with no % sign, so Pct(25, 200) gives "12.5". A whole of zero or less gives
    /// "0.0".
    /// </summary>
    private static string Pct(double part, double whole) => (whole > 0 ? part / whole * 100 : 0).ToString("N1", Inv);
}
