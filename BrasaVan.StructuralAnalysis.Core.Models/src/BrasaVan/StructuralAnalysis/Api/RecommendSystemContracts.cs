using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Api
{
    // REV123 — structural-system recommendation request / response.

    public class RecommendSystemRequest
    {
        /// <summary>
        /// Initialized non-null. A JSON body that sends an explicit null still replaces it with
        /// null.
        /// </summary>
        public PhysicalModel Physical { get; set; } = new PhysicalModel();

        /// <summary>Per-element quantity + the client's own rates.</summary>
        public List<RecommendSystemElementInput> Elements { get; set; } = new List<RecommendSystemElementInput>();

        /// <summary>Knobs. null = unset (server default).</summary>
        public double? TargetSpanM { get; set; }
        public string PreferredMaterial { get; set; }   // concrete | steel | null = compare all
        public bool AllowAddColumns { get; set; }
        public double? ImposedLoadKpa { get; set; }
        public string Occupancy { get; set; }            // residential | office | assembly | parking | storage | null
    }

    public class RecommendSystemElementInput
    {
        /// <summary>
        /// Passed through as-is, so casing such as "Concrete" differs from the lowercase values
        /// StructuralMaterialClass.FromName returns.
        /// </summary>
        public string MaterialClass { get; set; }        // Type.StructuralMaterialClass as-is: "Concrete", "Steel", ...
        public double VolumeM3 { get; set; }             // SI, always (caller converts from ft3)
        /// <summary>
        /// These are totals for the element: quantity times rate or factor. The candidate figures
        /// in the response are per m2.
        /// </summary>
        public double MaterialCostEur { get; set; }      // caller's own quantity x own rate
        public double CarbonKgCo2eq { get; set; }        // caller's own factor x quantity
        public double CarbonCostEur { get; set; }
    }

    public class RecommendSystemResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public double GoverningSpanM { get; set; }
        public string SupportMode { get; set; } = "";    // edge | bearing_wall | column | capped_edge

        public bool ConcreteRatesFromModel { get; set; }
        public bool SteelRatesFromModel { get; set; }

        /// <summary>Best feasible option's system name, null if none feasible.</summary>
        public string Recommended { get; set; }

        /// <summary>
        /// Initialized empty, so a response with no candidates serializes [] rather than null.
        /// </summary>
        public List<SystemRecommendationDto> Candidates { get; set; } = new List<SystemRecommendationDto>();
    }

    public class SystemRecommendationDto
    {
        public string System { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Feasible { get; set; }
        /// <summary>
        /// Stated per m2, like the cost and carbon fields below, so candidates compare on a
        /// floor-area basis.
        /// </summary>
        public double ScoreEurPerM2 { get; set; }
        public double GoverningSpanM { get; set; }       // longest clear span actually tested
        public double EstimatedDepthM { get; set; }
        public string Material { get; set; } = "";
        public double ConcreteM3PerM2 { get; set; }
        public double SteelKgPerM2 { get; set; }
        public double CostEurPerM2 { get; set; }
        public double CarbonKgPerM2 { get; set; }
        public string Rationale { get; set; } = "";
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>"solid_slab" | "ribbed_dome" | "frame". The Revit call mode.</summary>
        public string LayoutMode { get; set; } = "frame";

        /// <summary>Slab system for the layout; null when LayoutMode is "frame".</summary>
        public string LayoutSlabSystem { get; set; }
    }
}
