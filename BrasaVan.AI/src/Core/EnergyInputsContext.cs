/*
 * Builds an anonymous energy and climate block from the energy disclosure in a finished analysis
 * response, returning null when the response, its project or its disclosure is missing. Most
 * disclosure fields are copied directly, with rounded numbers and free text shortened by Cap. A
 * few fields combine disclosure values with project-level fallbacks. Assumptions are copied up to
 * a fixed limit, while the unsourced list and the dropped count are both derived from the full
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// Builds Zaki's energy and climate inputs block from a finished analysis,
    /// strictly from data the Sustainability service returned, so Zaki never
    /// invents a formula, assumption, or source.
    ///
    /// Reads <c>Project.EnergyDisclosure</c>.
    /// </summary>
    public static class EnergyInputsContext
    {
        // Past this the list is truncated and assumptionsTruncatedCount names
        // how many were dropped.
        public const int MaxAssumptions = 32;
        /// <summary>
        /// Cap truncates free text fields to this many characters.
        /// </summary>
        public const int MaxTextLength = 160;

        /// <summary>
        /// Matched as a case-insensitive prefix of an assumption's Source.
        /// </summary>
        const string UnsourcedMarker = "Unsourced";

        public static object Build(UnifiedAnalysisResponse result)
        {
            BrasaVan.Sustainability.Contracts.Domain.EnergyDisclosure d = result?.Project?.EnergyDisclosure;
            // A null at any level of result, project or disclosure yields no block at all.
            if (d == null) return null;

            // The project is non-null here because the disclosure was reached through it.
            BrasaVan.Sustainability.Contracts.Api.V1.ProjectEchoDto project = result.Project;
            // A null assumption list is treated as empty, giving empty lists and a dropped count
            // of 0.
            List<BrasaVan.Sustainability.Contracts.Domain.EnergyAssumption> all = d.Assumptions ?? new List<BrasaVan.Sustainability.Contracts.Domain.EnergyAssumption>();

            // Keeps the first MaxAssumptions entries in their original order.
            var assumptions = all
                .Take(MaxAssumptions)
                .Select(a => new
                {
                    name = Cap(a.Name),
                    value = Cap(a.Value),
                    source = Cap(a.Source)
                })
                .ToList();

            // Scans every assumption, not just the kept ones, so this list can name assumptions
            // that were cut from the assumptions list. A null source is read as "" and never
            // counts as unsourced.
            List<string> unsourced = all
                .Where(a => (a.Source ?? "").StartsWith(UnsourcedMarker, System.StringComparison.OrdinalIgnoreCase))
                .Select(a => Cap(a.Name))
                .ToList();

            // isSubstituted is true if either the disclosure or the project flags a substitution,
            // and requestedCity falls back to the project's value when the disclosure has none. A
            // null end-use list becomes empty. assumptionsTruncatedCount is 8 for 40 assumptions
            // and 0 for 32 or fewer.
            return new
            {
                region = project.Region,
                city = d.ClimateCity,
                climateLabel = d.ClimateLabel,
                climateSource = Cap(d.ClimateSource),
                isOfflineEstimate = d.ClimateIsOfflineEstimate,
                isSubstituted = d.ClimateIsSubstituted || project.ClimateSubstituted,
                requestedCity = d.ClimateRequestedCity ?? project.ClimateRequestedCity,
                annualHdd = System.Math.Round(d.AnnualHdd, 0),
                hddBaseC = d.HddBaseC,
                heatingCOP = d.HeatingCop,
                coolingCOP = d.CoolingCop,
                occupancyType = d.OccupancyType,
                ventilationStrategy = d.VentilationStrategy,
                floorAreaM2 = System.Math.Round(d.FloorAreaM2, 1),
                electricityPriceEurPerKwh = project.ElectricityPrice,
                studyPeriodYears = d.StudyPeriodYears,
                discountRate = d.DiscountRate,
                escalationRate = d.EscalationRate,
                envelopeElementCount = d.EnvelopeElementCount,
                assumedUValueElementCount = d.AssumedUValueElementCount,
                assumedUValueAreaSharePercent = System.Math.Round(d.AssumedUValueAreaSharePercent, 0),
                modelUValueElementCount = d.ModelUValueElementCount,
                modelUValueAboveDefaultCount = d.ModelUValueAboveDefaultCount,
                modelUValueNote = Cap(d.ModelUValueNote),
                heatingFormula = Cap(d.HeatingFormula),
                coolingFormula = Cap(d.CoolingFormula),
                endUses = (d.EndUses ?? new List<BrasaVan.Sustainability.Contracts.Domain.EnergyEndUse>()).Select(u => new
                {
                    name = u.Name,
                    kwhPerYear = System.Math.Round(u.KwhPerYear, 0),
                    sharePercent = System.Math.Round(u.SharePercent, 1),
                    carrier = u.Carrier,
                    eurPerKwh = u.PriceEurPerKwh,
                    note = Cap(u.Note)
                }).ToList(),
                endUsesNote = Cap(d.EndUsesNote),
                unsourcedAssumptions = unsourced,
                assumptions,
                assumptionsTruncatedCount = all.Count > MaxAssumptions ? (all.Count - MaxAssumptions) : 0
            };
        }

        /// <summary>
        /// Same truncation as the cost block: null passes through, and longer text keeps its first
        /// 160 characters.
        /// </summary>
        static string Cap(string s) => s == null || s.Length <= MaxTextLength ? s : s.Substring(0, MaxTextLength);
    }
}
