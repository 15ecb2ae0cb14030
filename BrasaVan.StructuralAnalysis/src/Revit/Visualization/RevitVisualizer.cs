/*
 * Colours elements in a Revit view by capacity: members by CombinedRatio and plates by
 * VonMisesRatio, each ratio mapped through CapacityColorScale to a hex colour and set as a
 * per-element graphic override. Both apply methods first cache a solid fill pattern in
 * _solidFillId, which surface colours need, and switch the view to shaded before overriding each
 * result whose element exists. ClearHeatmap resets member overrides to defaults. Overrides modify
 * the document, which Revit allows only inside an open transaction; none is started here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Revit.Visualization
{
    /// <summary>
    /// Applies colour-coded overrides to Revit elements based on design capacity ratios.
    /// Green = safe, Amber = caution, Red = overstressed.
    /// </summary>
    public class RevitVisualizer
    {
        /// <summary>
        /// Null means not yet looked up; InvalidElementId means the lookup failed, so only line
        /// colours are set. Once set, it is reused for any later document passed to this instance.
        /// </summary>
        private ElementId _solidFillId;

        /// <summary>
        /// Keys of capacityResults, not Revit ids, are matched against highlightIds; null
        /// highlightIds colours every member, while a set, even an empty one, greys every member
        /// whose key it lacks.
        /// </summary>
        public void ApplyHeatmap(
            Document doc,
            View activeView,
            Dictionary<int, MemberCapacityResult> capacityResults,
            HashSet<int> highlightIds = null)
        {
            if (doc == null || activeView == null || capacityResults == null || capacityResults.Count == 0)
            {
                DortaRex.Instance.Warn(
                    $"Visualization preconditions not met: doc={doc != null}, view={activeView != null}, results={capacityResults?.Count ?? 0}");
                return;
            }

            EnsureSolidFill(doc);
            SetShadedDisplayStyle(activeView);

            DortaRex.Instance.Info(
                $"Applying heatmap to {capacityResults.Count} members in view {activeView.Name} (highlight filter={highlightIds?.Count.ToString() ?? "none"})");

            foreach (var kvp in capacityResults)
            {
                var result = kvp.Value;
                // Non-positive ids have no element to colour and are skipped silently, as are ids
                // missing from doc.
                if (result.RevitElementId <= 0) continue;

                ElementId elemId = result.RevitElementId.ToElementId();
                Element elem = doc.GetElement(elemId);
                if (elem == null) continue;

                try
                {
                    if (highlightIds != null && !highlightIds.Contains(kvp.Key))
                    {
                        // Not highlighted: grey out this element.
                        ApplyColorOverride(activeView, elemId, new Color(0x64, 0x64, 0x64));
                        continue;
                    }

                    var (r, g, b) = HexToRGB(CapacityColorScale.Hex(result.CombinedRatio));
                    ApplyColorOverride(activeView, elemId, new Color(r, g, b));
                }
                catch (Exception ex)
                {
                    // One element's failure is logged and the loop moves on to the rest.
                    DortaRex.Instance.Warn($"Failed to apply override to element {result.RevitElementId}: {ex.Message}");
                }
            }

            DortaRex.Instance.Info("Member heatmap application complete");
        }

        /// <summary>
        /// Same flow as ApplyHeatmap, coloured by VonMisesRatio instead of CombinedRatio.
        /// </summary>
        public void ApplyPlateHeatmap(
            Document doc,
            View activeView,
            Dictionary<int, PlateCapacityResult> plateResults,
            HashSet<int> highlightIds = null)
        {
            if (doc == null || activeView == null || plateResults == null || plateResults.Count == 0)
            {
                DortaRex.Instance.Warn(
                    $"PlateHeatmap preconditions not met: doc={doc != null}, view={activeView != null}, results={plateResults?.Count ?? 0}");
                return;
            }

            EnsureSolidFill(doc);
            SetShadedDisplayStyle(activeView);

            DortaRex.Instance.Info($"Applying plate heatmap to {plateResults.Count} plates in view {activeView.Name}");

            foreach (var kvp in plateResults)
            {
                var result = kvp.Value;
                if (result.RevitElementId <= 0) continue;

                ElementId elemId = result.RevitElementId.ToElementId();
                Element elem = doc.GetElement(elemId);
                if (elem == null) continue;

                try
                {
                    if (highlightIds != null && !highlightIds.Contains(kvp.Key))
                    {
                        // Not highlighted: grey out this plate.
                        ApplyColorOverride(activeView, elemId, new Color(0x64, 0x64, 0x64));
                        continue;
                    }

                    var (r, g, b) = HexToRGB(CapacityColorScale.Hex(result.VonMisesRatio));
                    ApplyColorOverride(activeView, elemId, new Color(r, g, b));
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn($"Failed to apply plate override to element {result.RevitElementId}: {ex.Message}");
                }
            }

            DortaRex.Instance.Info("Plate heatmap application complete");
        }

        /// <summary>
        /// Resets each member's override to an empty OverrideGraphicSettings; plate overrides and
        /// the shaded display style are left as they are, and per-element failures are ignored.
        /// </summary>
        public void ClearHeatmap(Document doc, View activeView, Dictionary<int, MemberCapacityResult> capacityResults)
        {
            if (capacityResults == null) return;

            DortaRex.Instance.Info($"Clearing heatmap from {capacityResults.Count} members");

            foreach (var result in capacityResults.Values)
            {
                if (result.RevitElementId > 0)
                {
                    try { activeView.SetElementOverrides(result.RevitElementId.ToElementId(), new OverrideGraphicSettings()); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Looks up the solid fill first so a single-element override can colour surfaces, not just
        /// lines.
        /// </summary>
        public void ApplyColorOverride(Document doc, View view, ElementId elemId, Color color)
        {
            EnsureSolidFill(doc);
            ApplyColorOverride(view, elemId, color);
        }

        private void ApplyColorOverride(View view, ElementId elemId, Color color)
        {
            var ogs = new OverrideGraphicSettings();
            // Each setter is guarded on its own so one failure still leaves the other settings
            // applied.
            try { ogs.SetProjectionLineColor(color); } catch { }
            try { ogs.SetCutLineColor(color); } catch { }

            // Without a solid fill pattern, only projection and cut line colours are overridden.
            if (_solidFillId != null && _solidFillId != ElementId.InvalidElementId)
            {
                try
                {
                    ogs.SetSurfaceForegroundPatternColor(color);
                    ogs.SetSurfaceForegroundPatternId(_solidFillId);
                    ogs.SetCutForegroundPatternColor(color);
                    ogs.SetCutForegroundPatternId(_solidFillId);
                }
                catch { }
            }

            // Not guarded: a failure here reaches the caller, where the heatmap loops log it per
            // element.
            view.SetElementOverrides(elemId, ogs);
        }

        private static void SetShadedDisplayStyle(View view)
        {
            try
            {
                // Assigned only when different; a failure is logged and the heatmap still
                // proceeds.
                if (view.DisplayStyle != DisplayStyle.Shading)
                    view.DisplayStyle = DisplayStyle.Shading;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"Could not set display style to Shaded on view '{view.Name}': {ex.Message}");
            }
        }

        private void EnsureSolidFill(Document doc)
        {
            if (_solidFillId != null) return;
            try
            {
                // Takes the first solid fill pattern the collector returns.
                var fillPattern = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);

                _solidFillId = fillPattern?.Id ?? ElementId.InvalidElementId;
                if (_solidFillId == ElementId.InvalidElementId)
                    DortaRex.Instance.Warn("Solid fill pattern not found, surface colours will not display");
                else
                    DortaRex.Instance.Debug($"Solid fill pattern found: Id={_solidFillId.Value}");
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"Error locating solid fill pattern; surface colours disabled: {ex.Message}");
                _solidFillId = ElementId.InvalidElementId;
            }
        }

        private static (byte, byte, byte) HexToRGB(string hexColor)
        {
            // Anything but six characters after removing '#' falls back to mid grey; e.g.
            // "#FF8000" gives (255, 128, 0). Six non-hex characters make byte.Parse throw.
            string hex = hexColor.Replace("#", "");
            if (hex.Length != 6) return (128, 128, 128);
            byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            return (r, g, b);
        }
    }
}
