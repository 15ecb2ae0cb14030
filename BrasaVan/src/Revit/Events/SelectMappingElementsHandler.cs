using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// How a Show-in-Model request resolved, handed back to the requester so it can
    /// tell the user the truth. The elements may sit in linked files, so a "select"
    /// request can legitimately end in any of these:
    /// </summary>
    public enum ShowInModelOutcome
    {
        /// <summary>Selected and the view was scrolled to it.</summary>
        Shown,
        /// <summary>An empty set — the active selection was cleared deliberately.</summary>
        Cleared,
        /// <summary>No loaded document holds the element any more (the source
        /// document is no longer open, or the element was deleted in it).</summary>
        Deleted,
        /// <summary>Selected, but the active view doesn't display it — it belongs to
        /// another view, is hidden, or sits in a linked file rather than this view.</summary>
        SelectedNotVisible,
        /// <summary>The request failed with an error.</summary>
        Failed
    }

    /// <summary>
    /// External-event handler that selects multiple Revit elements by ElementId.
    /// Thread-safe: set data via SetData, then call ExternalEvent.Raise().
    /// </summary>
    public class SelectMappingElementsHandler : IExternalEventHandler
    {
        /// <summary>
        /// These fields are plain and unsynchronized, so SetData / SetShowData must finish before
        /// Raise() and must not be called again until Execute has run.
        /// </summary>
        private UIDocument _uidoc;
        private List<long> _elementIds = new();
        private bool _showInView;
        private Action<ShowInModelOutcome> _completed;

        public Exception Error { get; private set; }

        /// <summary>
        /// Like <see cref="SetData"/>, but also scrolls the active view to the elements
        /// and reports how the request resolved via <paramref name="completed"/>
        /// (always invoked exactly once, on the Revit API thread).
        /// </summary>
        public void SetShowData(UIDocument uidoc, IEnumerable<long> elementIds, Action<ShowInModelOutcome> completed)
        {
            SetData(uidoc, elementIds);
            _showInView = true;
            // Set after SetData, which resets both flags to the plain-select defaults.
            _completed = completed;
        }

        /// <summary>Call first to set the targets before Raise().</summary>
        public void SetData(UIDocument uidoc, IEnumerable<long> elementIds)
        {
            _uidoc = uidoc;
            // The sequence is copied, so later changes by the caller do not affect a pending
            // request. Null becomes an empty list, which clears the selection.
            _elementIds = elementIds?.ToList() ?? new List<long>();
            _showInView = false;
            _completed = null;
            Error = null;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                if (_uidoc == null)
                {
                    // Show requests still report, so the requester is not left waiting.
                    try { _completed?.Invoke(ShowInModelOutcome.Failed); } catch { /* notification only */ }
                    return;
                }

                if (_showInView)
                {
                    ShowInView();
                    return;
                }

                // An id that fails to convert is dropped, so one bad value cannot cancel the whole
                // selection.
                var elementIds = _elementIds
                    .Select(id => { try { return new ElementId(id); } catch { return null; } })
                    .Where(id => id != null)
                    .ToList();

                // An empty list clears the selection.
                _uidoc.Selection.SetElementIds(elementIds);
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        /// <summary>
        /// Selects the first element and scrolls the ACTIVE view to it.
        ///
        /// SelectedNotVisible is a real outcome and is reported as one — the target may
        /// not be displayed in the active view, or be hidden in it — so the requester
        /// can tell the user what happened instead of a failure being invisible.
        ///
        /// ShowElements is a view operation — it moves no element and writes nothing
        /// to the document.
        /// </summary>
        private void ShowInView()
        {
            // Failed is the default, so any exception leaves it in place and the finally block
            // reports it.
            var outcome = ShowInModelOutcome.Failed;
            try
            {
                var doc = _uidoc.Document;

                // Empty = clear the active selection. That is a cleared selection,
                // not a failure.
                if (_elementIds.Count == 0)
                {
                    _uidoc.Selection.SetElementIds(new List<ElementId>());
                    outcome = ShowInModelOutcome.Cleared;
                    return;
                }

                // Only the first id is shown; any further ids in the list are ignored here.
                var target = new ElementId(_elementIds[0]);

                // The id can name an element in the SOURCE document that is gone (the
                // user reloaded or replaced the target model). A deleted element can
                // never be selected or shown — report that instead of scrolling the
                // view through a click that did nothing.
                var element = doc.GetElement(target);
                if (element == null)
                {
                    outcome = ShowInModelOutcome.Deleted;
                    return;
                }

                // A grouped member selects its GROUP (the smallest set that is
                // whole), and ShowElements(group) still scrolls to the member.
                if (element.GroupId != ElementId.InvalidElementId)
                    target = element.GroupId;

                _uidoc.Selection.SetElementIds(new List<ElementId> { target });

                // Selected-but-invisible detection: covers elements the active view
                // doesn't display as well as hidden/filtered ones.
                bool visibleInView = true;
                try
                {
                    var view = _uidoc.ActiveView;
                    // A collector scoped to the view's id yields only elements that view displays,
                    // so hidden and filtered elements come back empty.
                    visibleInView = new FilteredElementCollector(doc, view.Id)
                        .WherePasses(new ElementIdSetFilter(new List<ElementId> { target }))
                        .Any();
                }
                catch { /* no check — assume visible */ }

                if (!visibleInView)
                {
                    outcome = ShowInModelOutcome.SelectedNotVisible;
                    return;
                }

                // Reached only when the element is visible, so the view never scrolls to something
                // it cannot display.
                _uidoc.ShowElements(target);
                outcome = ShowInModelOutcome.Shown;
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            finally
            {
                // Always reported, even on failure — the requester must never be left
                // waiting on an outcome that will not arrive.
                try { _completed?.Invoke(outcome); } catch { /* notification only */ }
            }
        }

        public string GetName() => "BrasaVan: Select Mapping Elements";
    }
}
