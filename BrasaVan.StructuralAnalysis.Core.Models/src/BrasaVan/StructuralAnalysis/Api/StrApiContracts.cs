using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Api
{
    /// <summary>
    /// Request payload for building a SkyCiv analysis job from a portable
    /// <see cref="PhysicalModel"/> snapshot.
    /// </summary>
    public class StrAnalysisFromPhysicalRequest
    {
        /// <summary>
        /// Defaults to an empty model, never null unless a body sends null for it.
        /// </summary>
        public PhysicalModel Physical { get; set; } = new PhysicalModel();

        /// <summary>
        /// REV105-T6 — Revit capacity-check controls carried inside the request.
        /// Same nested-object style as every other request body: a missing object
        /// leaves the server defaults in force.
        /// </summary>
        public CapacityCheckParameters Parameters { get; set; }
    }

    /// <summary>
    /// Request payload for building a complete SkyCiv analysis job from converted
    /// Revit geometry. The client is responsible for applying feasibility rules
    /// and unit conversion before calling the API.
    /// </summary>
    public class StrAnalysisRequest
    {
        /// <summary>
        /// These have no default. An absent field stays null, which tells it apart from an empty
        /// collection, so readers must null-check.
        /// </summary>
        public Dictionary<int, double> CompositeDeckPlates { get; set; }

        /// <summary>
        /// Revit ids of synthesized elements that have no source element.
        /// </summary>
        public List<long> SyntheticRevitIds { get; set; }

        public List<int> DensityAssumedMaterialIds { get; set; }
        /// <summary>
        /// Unit suffixes in the names (_kN, _m) give the units expected. Values are not converted
        /// here.
        /// </summary>
        public double? SourcePlateWeight_kN { get; set; }
        public double? TransformSeconds { get; set; }
        public List<int> FoundedSupportNodes { get; set; }
        public List<FoundationElement> Foundations { get; set; }
        public Dictionary<string, List<int>> FootingSupports { get; set; }
        public double? SourceMemberLength_m { get; set; }

        /// <summary>Capacity-check controls; null = use the flat fields below.</summary>
        public CapacityCheckParameters Parameters { get; set; }

        /// <summary>Diagnostic only; never used as a request/grid/material fallback.</summary>
        public string Source { get; set; } = "unknown";
        /// <summary>
        /// The model and the id maps below start non-null and empty. An explicit JSON null still
        /// overwrites them with null.
        /// </summary>
        public SkyCivModel Model { get; set; } = new SkyCivModel();
        /// <summary>
        /// Keys are member ids in Model. Values are Revit element ids, held as long.
        /// </summary>
        public Dictionary<int, long> MemberToRevitId { get; set; } = new Dictionary<int, long>();
        public Dictionary<int, long> PlateToRevitId { get; set; } = new Dictionary<int, long>();
        public Dictionary<int, int> MemberMaterialIds { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> PlateMaterialIds { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, string> PlateCategoryMap { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> PlateSourceGuidMap { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> MemberSourceGuidMap { get; set; } = new Dictionary<int, string>();
        public List<NotAssessedElement> NotAssessedElements { get; set; } = new List<NotAssessedElement>();

        /// <summary>
        /// These flat values, 2.0 kN/m2 and 7.0 m by default, are read only when Parameters is
        /// null.
        /// </summary>
        public double LiveLoad_kNm2 { get; set; } = 2.0;
        public double MaxBaySpan_m { get; set; } = 7.0;
    }

    /// <summary>Resolves capacity-check parameters: the nested object if present, else the request's flat fields.</summary>
    public static class StrAnalysisRequestExtensions
    {
        /// <summary>
        /// Never returns null. It either returns the caller's object or builds a new one from the
        /// two flat fields.
        /// </summary>
        public static CapacityCheckParameters ResolveParameters(this StrAnalysisRequest request)
        {
            // Throws rather than falling back to defaults, so a missing request is never mistaken
            // for default parameters.
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Parameters wins as a whole. With Parameters set, a flat LiveLoad_kNm2 of 5.0 is
            // ignored even if Parameters leaves its own live load unset. When built here, only
            // these two fields are copied, and everything else keeps CapacityCheckParameters' own
            // defaults.
            return request.Parameters
                ?? new CapacityCheckParameters
                {
                    LiveLoad_kNm2 = request.LiveLoad_kNm2,
                    MaxBaySpan_m = request.MaxBaySpan_m
                };
        }
    }

    /// <summary>
    /// Response returned after the API accepts a within-envelope SkyCiv job.
    /// </summary>
    public class StrAnalysisJobAccepted
    {
        /// <summary>
        /// Empty strings rather than null when unset.
        /// </summary>
        public string JobId { get; set; } = string.Empty;
        public string StatusUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Polling response for a queued, running, completed, or failed analysis job.
    /// Transport/API errors live in Error; calculation-level failures may also be
    /// carried inside a completed Result with Success=false.
    /// </summary>
    public class StrAnalysisJobStatus
    {
        public string JobId { get; set; } = string.Empty;
        /// <summary>
        /// A non-nullable enum, so an absent status reads as the enum's zero member.
        /// </summary>
        public StrJobStatus Status { get; set; }
        public string Error { get; set; }
        public StrAnalysisResponse Result { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
    }

    /// <summary>
    /// Result of a SkyCiv capacity analysis.
    /// </summary>
    public class StrAnalysisResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Defaults to 0 when the response does not set it.
        /// </summary>
        public int RefusedStatus { get; set; }
        /// <summary>
        /// Keyed by long Revit element id, whereas MemberResults and PlateResults below are keyed
        /// by int analysis ids.
        /// </summary>
        public Dictionary<long, CapacityTrace> Traces { get; set; }
        /// <summary>
        /// Maps one long id to another long id, so lookups into Traces may need to go through this
        /// map first.
        /// </summary>
        public Dictionary<long, long> DuplicateElementAliases { get; set; }
        public List<NotAssessedElement> NotAssessedElements { get; set; }
        public List<NotAssessedElement> DensityAssumedElements { get; set; }
        public List<NotAssessedElement> NonStructuralElements { get; set; }
        public bool ArchitecturalModel { get; set; }
        public string ArchitecturalModelReason { get; set; }
        public int? StairCount { get; set; }
        public List<string> ModelQualityNotes { get; set; }
        public List<NotAssessedElement> SupportsAboveFootingElements { get; set; }
        public StrRunTimings Diagnostics { get; set; }
        public StrStability Stability { get; set; }
        /// <summary>
        /// These start non-null and empty. The nullable fields above them have no default and stay
        /// null when unset.
        /// </summary>
        public Dictionary<int, MemberCapacityResult> MemberResults { get; set; } = new Dictionary<int, MemberCapacityResult>();
        public Dictionary<int, PlateCapacityResult> PlateResults { get; set; } = new Dictionary<int, PlateCapacityResult>();
        public string AnalysisStatus { get; set; } = string.Empty;
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
