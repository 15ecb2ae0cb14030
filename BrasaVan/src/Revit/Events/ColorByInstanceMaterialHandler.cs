/*
 * Temporarily isolates, in one view, the elements that carry an instance material name, and works
 * as a toggle. If the view is already in temporary hide/isolate mode, a run turns that mode off
 * instead. Failures go to Error rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    public class ColorByInstanceMaterialHandler : IExternalEventHandler
    {
        private Document _doc;
        private View _view;
        private List<ElementData> _elements;
        public Exception Error { get; private set; }

        public void SetData(Document doc, View view, IEnumerable<ElementData> elements)
        {
            _doc = doc;
            _view = view;
            // The list is copied and null becomes empty. Error is reset so each run reports only
            // its own failure.
            _elements = elements?.ToList() ?? new List<ElementData>();
            Error = null;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                if (_doc == null || _view == null) { Error = new InvalidOperationException("Document or view not set."); return; }

                var ids = _elements.Where(e => !string.IsNullOrEmpty(e.InstanceMaterialName))
                        .Select(e => GetElementId(e.ElementId))
                        .Where(id => id != null)
                        .ToList();

                // With no usable ids, nothing changes and Error stays null.
                if (ids.Count == 0) return;

                using (var trans = new Transaction(_doc, "BrasaVan: Isolate Instance Material Elements"))
                {
                    trans.StartSilent();
                    
                    // Any existing temporary hide/isolate, whoever set it, is turned off rather
                    // than replaced, so this run isolates nothing.
                    if (_view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    {
                        _view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    }
                    else
                    {
                        _view.IsolateElementsTemporary(ids);
                    }
                    
                    trans.Commit();
                }
            }
            catch (Exception ex) { Error = ex; }
        }

        public string GetName() => "BrasaVan Isolate Instance Material Elements";

        /// <summary>
        /// Returns null when the constructor throws, and the query above drops those ids.
        /// </summary>
        private ElementId GetElementId(long id)
        {
            try { return new ElementId(id); } catch { return null; }
        }
    }
}
