/*
 * Captures Revit 3D views as PNG data URIs for a caller on another thread. The caller stores
 * elements and toggles with SetElementsForCapture, raises the external event, and awaits
 * WaitAsync. Revit then runs Execute on its UI thread. Execute either applies each enabled heatmap
 * to the active 3D view and exports it, or falls back to exporting existing 3D views chosen by
 * name. Both paths go through ExportViewToBase64, and Execute completes the shared
 * TaskCompletionSource with whatever images were gathered, even after failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Revit.Services;
using BrasaVan.Reporting;
using BrasaVan.Sustainability.Contracts.Domain;
using DalmeZa;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// IExternalEventHandler that captures a View3D screenshot on the Revit UI thread
    /// and returns the result asynchronously via a TaskCompletionSource.
    /// </summary>
    public class CaptureViewHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each SetElementsForCapture creates a new source and Execute swaps it back to null, so
        /// one source serves one capture. It is volatile because WaitAsync may read it off the UI
        /// thread.
        /// </summary>
        private volatile TaskCompletionSource<IReadOnlyList<ModelViewImage>>? _capture;
        private List<ElementData>? _elements;
        private List<ModelViewImage> _results = new();
        private bool _includeCarbonCost;
        private bool _includeEnergy;
        private bool _includeStructural;
        private const int MaxCaptures = 4;

        public string GetName() => "BrasaVan: Capture Heatmap Screenshots";

        /// <summary>
        /// Sets the element data and heatmap category toggles needed for screenshot capture.
        /// </summary>
        public void SetElementsForCapture(List<ElementData> elements, bool includeCarbonCost,
            bool includeEnergy, bool includeStructural)
        {
            _elements = elements;
            _includeCarbonCost = includeCarbonCost;
            _includeEnergy = includeEnergy;
            _includeStructural = includeStructural;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult on the Revit UI thread.
            _capture = new TaskCompletionSource<IReadOnlyList<ModelViewImage>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Call this after SetElementsForCapture and before Execute runs. Once Execute has swapped
        /// the source to null, or if none was ever set, it returns an empty list at once. A
        /// cancelled token also yields an empty list instead of throwing.
        /// </summary>
        public async Task<IReadOnlyList<ModelViewImage>> WaitAsync(CancellationToken ct = default)
        {
            var tcs = _capture;
            if (tcs is null) return Array.Empty<ModelViewImage>();

            // Cancelling completes the source as cancelled, so a later TrySetResult in Execute has
            // no effect. The registration is disposed when the method returns.
            using var _ = ct.Register(() => tcs.TrySetCanceled(ct));
            try { return await tcs.Task.ConfigureAwait(false); }
            catch (OperationCanceledException) { return Array.Empty<ModelViewImage>(); }
        }

        public void Execute(UIApplication uiapp)
        {
            // Taking the source atomically means only this run completes it. A repeated Execute
            // without a new SetElementsForCapture finds null and completes nothing.
            var tcs = Interlocked.Exchange(ref _capture, null);
            var results = new List<ModelViewImage>();
            try
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                var activeView = doc?.ActiveView;
                bool is3D = activeView is View3D || activeView?.ViewType == ViewType.ThreeD;

                DortaRex.Instance.Info(
                    $"[CaptureView] start: hasDoc={doc != null}, activeView='{activeView?.Name ?? "<null>"}', " +
                    $"viewType={activeView?.ViewType.ToString() ?? "<null>"}, is3D={is3D}, " +
                    $"elements={_elements?.Count ?? 0}");

                // The heatmap path needs a non-empty element list, a document and an active 3D
                // view. Otherwise, if a document exists, the fallback exports 3D views that
                // already exist in it.
                if (_elements != null && _elements.Count > 0 && doc != null && activeView != null && is3D)
                {
                    CaptureByApplyingHeatmaps(uiapp, doc, activeView, results);
                }
                else
                {
                    if (doc != null)
                    {
                        DortaRex.Instance.Info("[CaptureView] using named-view fallback (active view is not 3D or no elements supplied)");
                        CaptureNamedViews(doc, results);
                    }
                    else
                    {
                        DortaRex.Instance.Warn("[CaptureView] no active document, skipping capture");
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[CaptureView] unexpected failure", ex);
            }
            finally
            {
                // This runs on success and on any exception, so the waiter always receives the
                // images collected so far, possibly none. The element list is dropped after every
                // run.
                DortaRex.Instance.Info($"[CaptureView] done: captured {results.Count} screenshot(s)");
                _results = results;
                _elements = null;
                tcs?.TrySetResult(results);
            }
        }

        // ----------------------------------------------------------------
        // Private helpers
        // ----------------------------------------------------------------

        private static readonly (HeatmapType type, string label, string[] keywords)[] _heatmapDefs =
        [
            (HeatmapType.MaterialCost,          "Material Cost",                                    new[] { "cost", "material" }),
            (HeatmapType.Carbon,                "Embodied Carbon",                                  new[] { "carbon", "co2", "embodied" }),
            (HeatmapType.EnergyConsumption,     "Thermal Envelope (Energy Drivers)",                new[] { "energy", "operational" }),
            (HeatmapType.CapacityUtilization,   "Structural Efficiency",                            new[] { "capacity", "cr ", "structural", "heatmap" }),
        ];

        /// <summary>
        /// Applies each enabled heatmap in the order of _heatmapDefs and exports the view right
        /// after each one, then clears the heatmap once. Example: with energy off and structural
        /// on, the images are labelled Material Cost, Embodied Carbon and Structural Efficiency.
        /// </summary>
        private void CaptureByApplyingHeatmaps(UIApplication uiapp, Document doc, View activeView, List<ModelViewImage> images)
        {
            var service = new HeatmapService(doc, activeView);

            if (!service.IsViewCompatible())
            {
                DortaRex.Instance.Warn($"[CaptureView] view '{activeView.Name}' is not heatmap-compatible, skipping");
                return;
            }

            var uiDoc = uiapp.ActiveUIDocument;
            // This is null when there is no active UI document or the view is not open. In that
            // case the export skips zoom-to-fit and exports the view by id instead of its visible
            // region.
            var uiView = uiDoc?.GetOpenUIViews().FirstOrDefault(v => v.ViewId == activeView.Id);

            foreach (var (type, label, _) in _heatmapDefs)
            {
                if (!IsEnabled(type))
                {
                    DortaRex.Instance.Info($"[CaptureView] {label} ({type}) disabled by user, skipping");
                    continue;
                }

                try
                {
                    // A failure for one heatmap is logged and the loop moves on to the next;
                    // _includeCarbonCost goes to the service unchanged.
                    int applied = service.ApplyHeatmap(_elements!, type, _includeCarbonCost);
                    DortaRex.Instance.Info($"[CaptureView] {label}: applied to {applied} element(s), exporting…");

                    var dataUri = ExportViewToBase64(doc, activeView, uiView);
                    if (dataUri != null)
                    {
                        images.Add(new ModelViewImage { Label = label, DataUri = dataUri });
                        DortaRex.Instance.Info($"[CaptureView] {label}: captured ({dataUri.Length:N0} chars)");
                    }
                    else
                    {
                        DortaRex.Instance.Warn($"[CaptureView] {label}: ExportImage returned null");
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error($"[CaptureView] {label}: capture failed", ex);
                }
            }

            // Clearing runs once after the loop, even if every capture failed, and its own failure
            // is only logged.
            try { service.ClearHeatmap(_elements!); }
            catch (Exception ex) { DortaRex.Instance.Error("[CaptureView] ClearHeatmap failed", ex); }
        }

        /// <summary>
        /// Material cost and carbon are always captured; energy and structural follow the toggles,
        /// and any other type is skipped.
        /// </summary>
        private bool IsEnabled(HeatmapType type) => type switch
        {
            HeatmapType.MaterialCost       => true,
            HeatmapType.Carbon             => true,
            HeatmapType.EnergyConsumption  => _includeEnergy,
            HeatmapType.CapacityUtilization => _includeStructural,
            _                              => false,
        };

        /// <summary>
        /// Picks up to MaxCaptures non-template 3D views. The active 3D view comes first under its
        /// own name. Then, for each heatmap entry, it takes the first view whose lowercased name
        /// contains one of that entry's keywords, labelled with the entry's label. Example: an
        /// active 3D view plus views "Carbon Study" and "Energy Model" yields the active view,
        /// "Embodied Carbon" and "Thermal Envelope (Energy Drivers)".
        /// </summary>
        private static void CaptureNamedViews(Document doc, List<ModelViewImage> images)
        {
            // seen stops a view from being added twice. If an entry's first matching view was
            // already chosen, that entry adds nothing.
            var seen = new HashSet<ElementId>();
            var selected = new List<(View view, string label)>();

            var activeView = doc.ActiveView;
            if (activeView != null && (activeView is View3D || activeView.ViewType == ViewType.ThreeD))
            {
                selected.Add((activeView, activeView.Name));
                seen.Add(activeView.Id);
            }

            var allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate && !seen.Contains(v.Id))
                .ToList();

            DortaRex.Instance.Info($"[CaptureView] named-view fallback: {allViews.Count} non-template 3D view(s) available");

            foreach (var (_, label, keywords) in _heatmapDefs)
            {
                // The cap is checked before each entry, so the list never grows past four,
                // counting the active view.
                if (selected.Count >= MaxCaptures) break;
                var match = allViews.FirstOrDefault(v =>
                {
                    var lower = v.Name.ToLowerInvariant();
                    return keywords.Any(kw => lower.Contains(kw));
                });
                if (match != null && !seen.Contains(match.Id))
                {
                    selected.Add((match, label));
                    seen.Add(match.Id);
                }
            }

            // With no keyword match and no active 3D view, the first non-template 3D view is used
            // under its own name.
            if (selected.Count == 0)
            {
                var first = allViews.FirstOrDefault();
                if (first != null) selected.Add((first, first.Name));
            }

            if (selected.Count == 0)
            {
                DortaRex.Instance.Warn("[CaptureView] no 3D views in the document, no screenshots will be embedded");
                return;
            }

            // No UI view is passed, so there is no zoom-to-fit and each view is exported by id. A
            // failure for one view is logged and skipped.
            foreach (var (view, label) in selected)
            {
                try
                {
                    var dataUri = ExportViewToBase64(doc, view);
                    if (dataUri != null)
                    {
                        images.Add(new ModelViewImage { Label = label, DataUri = dataUri });
                        DortaRex.Instance.Info($"[CaptureView] named-view '{view.Name}': captured ({dataUri.Length:N0} chars)");
                    }
                    else
                    {
                        DortaRex.Instance.Warn($"[CaptureView] named-view '{view.Name}': ExportImage returned null");
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error($"[CaptureView] named-view '{view.Name}': capture failed", ex);
                }
            }
        }

        /// <summary>
        /// Exports <paramref name="view"/> to a PNG whose path is built from a unique prefix so
        /// even if Revit appends stray suffixes to the file name we can match the file.
        /// Optionally fits the view's bounds to the current geometry first so the camera zooms
        /// into the actual model rather than rendering an empty off-screen region.
        /// </summary>
        private static string? ExportViewToBase64(Document doc, View view, UIView? uiView = null)
        {
            // Any exception here makes the method return null instead of propagating.
            try
            {
                // Frame the full building before exporting — Revit's ExportImage uses
                // CurrentViewCropRegion, which remains a stale/empty rect when a freshly-imported
                // model app is promoted to active, producing a near-blank white PNG.
                if (view is View3D && uiView != null)
                {
                    try { uiView.ZoomToFit(); }
                    catch (Exception ex) { DortaRex.Instance.Warn("[CaptureView] ZoomToFit failed: " + ex.Message); }
                }

                // The GUID in "N" format has no hyphens and makes each call's file name unique, so
                // the search below finds only this export's file.
                var tempDir = Path.GetTempPath();
                var prefix = $"brasavan_{Guid.NewGuid():N}";
                var basePath = Path.Combine(tempDir, prefix);

                // With an open UI view, the export takes its visible region, which follows the
                // zoom above. Without one, the view is exported by id as a set of one.
                bool useViewRange = uiView != null;
                var options = new ImageExportOptions
                {
                    FilePath              = basePath,
                    FitDirection          = FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType   = ImageFileType.PNG,
                    ImageResolution       = ImageResolution.DPI_150,
                    PixelSize             = 1200,
                    ExportRange           = useViewRange ? ExportRange.VisibleRegionOfCurrentView : ExportRange.SetOfViews
                };
                if (!useViewRange)
                    options.SetViewsAndSheets(new List<ElementId> { view.Id });

                doc.ExportImage(options);

                // The wildcard after the prefix matches whatever Revit appends to the base path;
                // only the first match is used.
                var candidate = Directory.GetFiles(tempDir, prefix + "*.png").FirstOrDefault();
                if (candidate == null)
                {
                    DortaRex.Instance.Warn($"[CaptureView] ExportImage produced no file at {basePath}*.png");
                    return null;
                }

                // The file is deleted as soon as it has been read, so the temp folder keeps no
                // copy.
                var rawBytes = File.ReadAllBytes(candidate);
                File.Delete(candidate);

                // Strip the empty margins so the model occupies most of the frame
                // instead of a tiny dot in a huge white rectangle.
                var bytes = ModelImageCropper.CropToContent(rawBytes, 1.26);

                return $"data:image/png;base64,{Convert.ToBase64String(bytes)}";
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error($"[CaptureView] ExportViewToBase64 failed for view '{view?.Name}'", ex);
                return null;
            }
        }
    }
}
