using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// The contract's match_quality — counted from each handed element's own data source
    /// and confidence. Default/unknown-material/class-estimate/not-counted elements are not
    /// counted as matched. Needs-check = matched elements below the confidence threshold;
    /// unrated = matched but no confidence stated.
    /// </summary>
    public static class MatchQuality
    {
        public static MatchQualityDto Count(IEnumerable<UnifiedElementDto> elements)
        {
            var m = new MatchQualityDto();
            // A null sequence gives all-zero counts.
            foreach (var e in elements ?? System.Linq.Enumerable.Empty<UnifiedElementDto>())
            {
                // Unmatched elements still count toward TotalElements.
                m.TotalElements++;
                if (!IsMatched(e.DataSource)) continue;
                // Every matched element then lands in exactly one of Confirmed, Unrated,
                // NeedsCheck or HighConfidence.
                m.Matched++;
                // A hand-filed mapping is an explicit choice — counted as confirmed.
                if (e.DataSource.Contains("User Mapping")) { m.Confirmed++; }
                else
                {
                    var effective = EffectiveConfidence(e);
                    if (effective <= 0) { m.Unrated++; continue; }
                    // 0.79 counts as needs-check and 0.80 as high confidence.
                    if (effective < 0.80) m.NeedsCheck++; else m.HighConfidence++;
                }
            }
            return m;
        }

        private static bool IsMatched(string source)
        {
            if (string.IsNullOrEmpty(source)) return false;
            // "Default" must match exactly, while the other markers match anywhere in the text.
            // All the checks are case-sensitive.
            return source != "Default"
                && !source.Contains("Class estimate")
                && !source.Contains("Not counted")
                && !source.Contains("Unknown material");
        }

        // Composites may carry their confidence on the layers only, with no
        // element-level value. A composite's reliability is then its weakest layer.
        private static double EffectiveConfidence(UnifiedElementDto e)
        {
            // A positive element value wins even if a layer is lower.
            if (e.Confidence > 0) return e.Confidence;
            // Null layer lists, null layers and non-positive layer values are skipped. For layers
            // 0.9, 0 and 0.7 the result is 0.7, and with none left it is 0, which counts as
            // unrated.
            var layered = (e.Layers ?? new List<UnifiedMaterialLayerDto>()).Where(l => l != null && l.Confidence > 0).Select(l => l.Confidence).ToList();
            return layered.Count > 0 ? layered.Min() : 0;
        }
    }
}
