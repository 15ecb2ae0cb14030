/*
 * Applies or clears a heatmap on the Revit UI thread for a caller that set it up beforehand. The
 * caller picks a mode with SetDataForApply or SetDataForClear, raises the external event, and
 * after Execute reads ColoredCount, Error and Legend. Both setup methods reset these outputs, so a
 * previous run's results do not carry over into the next.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Revit.Services;
using DalmeZa;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// External event handler for safely applying and clearing Revit heatmaps.
    /// Revit API operations must execute on the main UI thread.
    /// </summary>
    public class HeatmapHandler : IExternalEventHandler
    {
        private Document _doc;
        private View _activeView;
        private List<ElementData> _elements;
        private HeatmapType _heatmapType;
        private bool _includeCarbonCost;
        private bool _clearHeatmap;
        
        /// <summary>
        /// Execute writes these outputs. Legend stays null after a clear, and after any failure in
        /// the apply path.
        /// </summary>
        private int _coloredCount;
        private Exception _error;
        private List<HeatmapLegendItem> _legend;

        public int ColoredCount => _coloredCount;
        public Exception Error => _error;
        public List<HeatmapLegendItem> Legend => _legend;

        public void SetDataForApply(Document doc, View activeView, List<ElementData> elements, HeatmapType heatmapType, bool includeCarbonCost)
        {
            _doc = doc;
            _activeView = activeView;
            _elements = elements;
            _heatmapType = heatmapType;
            _includeCarbonCost = includeCarbonCost;
            _clearHeatmap = false;
            _coloredCount = 0;
            _error = null;
            _legend = null;
        }

        /// <summary>
        /// The heatmap type and carbon-cost flag from an earlier apply stay in place, but the clear
        /// path does not read them.
        /// </summary>
        public void SetDataForClear(Document doc, View activeView, List<ElementData> elements)
        {
            _doc = doc;
            _activeView = activeView;
            _elements = elements;
            _clearHeatmap = true;
            _coloredCount = 0;
            _error = null;
            _legend = null;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                // An empty element list passes this check; only null fields stop the run.
                if (_doc == null || _activeView == null || _elements == null)
                {
                    _error = new InvalidOperationException("Data not set. Call SetDataForApply or SetDataForClear first.");
                    return;
                }

                var heatmapService = new HeatmapService(_doc, _activeView);

                // This failure and the one above are reported through Error, not thrown, so the
                // caller must check Error after each run.
                if (!heatmapService.IsViewCompatible())
                {
                    _error = new InvalidOperationException("Current view does not support color overrides. Please use a 3D view or floor plan.");
                    return;
                }

                if (_clearHeatmap)
                {
                    // In clear mode, ColoredCount holds whatever ClearHeatmap returns, and Legend
                    // stays null.
                    _coloredCount = heatmapService.ClearHeatmap(_elements);
                }
                else
                {
                    _coloredCount = heatmapService.ApplyHeatmap(_elements, _heatmapType, _includeCarbonCost);
                    // The legend is built from the same elements, type and flag as the colouring,
                    // and only after the colouring succeeds.
                    _legend = heatmapService.GetLegend(_elements, _heatmapType, _includeCarbonCost);
                }
            }
            catch (Exception ex)
            {
                _error = ex;
                DortaRex.Instance.Error("[HeatmapHandler] Failed to apply heatmap", ex);
            }
        }

        public string GetName()
        {
            return "BrasaVan Heatmap Handler";
        }
    }
}
