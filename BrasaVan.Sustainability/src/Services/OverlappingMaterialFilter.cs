using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Stacking sandwich panels report their layer volumes cumulatively, so a closed stack
    /// of identical (or nested) layers carries one volume per declared layer at the same
    /// material. Costing every one would multiply the embodied carbon and cost by the layer
    /// count. Of each equal-volume run only one layer is kept: the structural one when the
    /// edited layers declare one, otherwise the first in-sequence declaration.
    /// </summary>
    public static class OverlappingMaterialFilter
    {
        /// <summary>Relative volume tolerance for "identical" layers (1%).</summary>
        private const double RelativeTolerance = 0.01;

        /// <summary>
        /// Returns a new list, never null, and input order decides which layer stands for a run.
        /// LayerIndex is rewritten on the kept layer objects themselves. A structuralMaterialId of
        /// 0 means no layer is preferred.
        /// </summary>
        public static List<MaterialLayer> Collapse(IList<MaterialLayer> layers, long structuralMaterialId = 0)
        {
            var kept = new List<MaterialLayer>();
            if (layers == null) return kept;

            foreach (var layer in layers)
            {
                // Compared with every kept layer, not only the previous one, so equal volumes need
                // not be adjacent.
                var duplicateOf = kept.FindIndex(k => SameVolume(k.VolumeM3, layer.VolumeM3));
                if (duplicateOf < 0)
                {
                    kept.Add(layer);
                    continue;
                }

                // The declared volumes vary by a fraction of a per cent between stacked
                // layers, so tolerance cannot distinguish them: here the structural layer
                // wins, anywhere else the first one in the stack sequence does.
                if (structuralMaterialId != 0 && layer.MaterialId == structuralMaterialId)
                    kept[duplicateOf] = layer;
            }

            // Renumbered 0..n-1 so the collapsed list has no index gaps.
            for (int i = 0; i < kept.Count; i++)
                kept[i].LayerIndex = i;

            return kept;
        }

        private static bool SameVolume(double a, double b)
        {
            // Zero or negative volumes never match, so such layers are always kept. For example,
            // 1.000 and 1.009 m3 match, while 1.00 and 1.02 do not.
            if (a <= 0 || b <= 0) return false;
            return Math.Abs(a - b) <= RelativeTolerance * Math.Max(a, b);
        }
    }
}
