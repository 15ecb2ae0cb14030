using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Plausibility clamp for wrongly-authored material-layer thickness. A
    /// layer thicker than its material class's single-layer ceiling is taken
    /// as an authoring error in the source family and is sized to the
    /// ceiling instead. Classes without a ceiling are never clamped.
    /// </summary>
    public static class LayerThicknessSanitizer
    {
        /// <summary>
        /// The layer volume with an implausible thickness capped to the class
        /// ceiling (volume scaled by ceiling / thickness). Mutates nothing.
        /// </summary>
        public static double CappedVolumeM3(string materialClass, double thicknessM, double volumeM3)
        {
            // A null or empty class maps to "Unassigned", which has no entry in the table, so such
            // layers are never capped.
            string implausibleClass = string.IsNullOrEmpty(materialClass) ? "Unassigned" : materialClass;
            if (!ImplausibleLayerThicknessMmByClass.TryGetValue(implausibleClass, out double boundMm))
            {
                return volumeM3;
            }
            double boundM = boundMm / 1000.0;
            // A thickness at or under the ceiling, or a non-positive volume, is returned
            // unchanged. Example: a 60 mm glass layer of 1.2 m³ against the 30 mm ceiling gives
            // 1.2 × 0.03 / 0.06 = 0.6 m³.
            return thicknessM > boundM && volumeM3 > 0
                ? volumeM3 * (boundM / thicknessM)
                : volumeM3;
        }

        /// <summary>ONE-SHOT correction of implausible layer thicknesses. Mutates
        /// the layers in place (thickness set to the class ceiling, volume scaled
        /// to match, original thickness kept, layer marked auto-corrected), logs
        /// one warning per corrected layer and returns the number corrected.</summary>
        public static int Sanitize(IEnumerable<ElementData> elements, CalculationLogger logger = null)
        {
            if (elements == null) return 0;
            int corrected = 0;
            foreach (var element in elements)
            {
                if (element?.Layers == null) continue;
                foreach (var layer in element.Layers)
                {
                    if (layer == null) continue;
                    if (layer.ThicknessAutoCorrected)
                    {
                        // already clamped once; re-clamping would scale VolumeM3 again
                        continue;
                    }
                    // The same "Unassigned" fallback as CappedVolumeM3, so both paths agree on
                    // which layers have a ceiling.
                    string implausibleClass = string.IsNullOrEmpty(layer.MaterialClass) ? "Unassigned" : layer.MaterialClass;
                    if (!ImplausibleLayerThicknessMmByClass.TryGetValue(implausibleClass, out double boundMm))
                    {
                        continue; // class has no single-layer ceiling
                    }
                    double layerMm = layer.ThicknessM * 1000.0;
                    if (layerMm <= boundMm)
                    {
                        continue;
                    }
                    double boundM = boundMm / 1000.0;
                    // With no positive volume or thickness, the volume is left alone, but the
                    // thickness is still clamped and the layer marked.
                    if (layer.VolumeM3 > 0 && layer.ThicknessM > 0)
                    {
                        layer.VolumeM3 *= boundM / layer.ThicknessM; // width removed, span kept
                    }
                    // This is recorded before ThicknessM is overwritten. Example: a 12 mm steel
                    // layer keeps 12 here, becomes 3 mm, and its volume is quartered.
                    layer.OriginalThicknessMm = layerMm; // preserve the authored thickness before clamp
                    layer.ThicknessAutoCorrected = true;
                    layer.ThicknessM = boundM;
                    corrected++;
                    if (logger != null)
                    {
                        logger.LogWarning(
                            $"Layer '{layer.MaterialName}' (class '{implausibleClass}') on element " +
                            $"{element.ElementId} was {layerMm:N0} mm, implausible for that material " +
                            $"(over {boundMm:N0} mm), which usually means the layer's real material or " +
                            $"thickness was authored wrong in the source family. Auto-corrected to " +
                            $"{boundMm:N0} mm (the class's plausibility ceiling, not a measured value) " +
                            $"before cost/carbon enrichment; treat this element's figures as a " +
                            $"conservative estimate, not exact, until the family is checked.");
                    }
                }
            }
            return corrected;
        }

        /// <summary>Single-layer thickness ceiling in mm per material class (English and Icelandic names).</summary>
        private static readonly Dictionary<string, double> ImplausibleLayerThicknessMmByClass =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["metal"] = 3,
                ["steel"] = 3,
                ["málmur"] = 3,
                ["stál"] = 3,
                ["plastic"] = 15,
                ["plast"] = 15,
                ["glass"] = 30,
                ["gler"] = 30,
            };
    }
}
