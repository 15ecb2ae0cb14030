using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Selects elements in the active Revit document by their UniqueId strings.
    /// Used by the chat assistant to highlight members the user refers to.
    /// Thread safety: set targets via SetTargets on WPF thread, then call
    /// ExternalEvent.Raise() — Revit's Idling will execute Execute() on the API thread.
    /// </summary>
    public class SelectByUniqueIdHandler : IExternalEventHandler
    {
        // Volatile so the WPF thread's write is visible to the Revit API thread.
        private volatile string[] _uniqueIds = Array.Empty<string>();

        /// <summary>
        /// Null clears the targets and blank ids are dropped. The array is replaced as a whole,
        /// never mutated, so a reader sees either the old set or the new one.
        /// </summary>
        public void SetTargets(IEnumerable<string> uniqueIds) =>
            _uniqueIds = uniqueIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray() ?? Array.Empty<string>();

        public string GetName() => "BrasaVan: Select By UniqueId";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                // The reference is read once, so a SetTargets arriving mid-run cannot change the
                // set being matched.
                var targets = _uniqueIds;
                if (targets.Length == 0) return;

                var uidoc = uiapp.ActiveUIDocument;
                var doc = uidoc.Document;
                // Matching ignores case.
                var targetSet = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);

                var ids = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => targetSet.Contains(e.UniqueId))
                    .Select(e => e.Id)
                    .ToList();

                // When nothing matches, the user's current selection is left as it was rather than
                // cleared.
                if (ids.Count > 0)
                    uidoc.Selection.SetElementIds(ids);
            }
            catch { /* selection is a visual aid — never surface errors */ }
        }
    }
}
