using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalmeZa;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Captures, for every tracked element, the full list of Material ids actually assigned
    /// to that INSTANCE and each material's per-instance volume/area, since
    /// <see cref="ElementData"/> reduces an element to a SINGLE dominant material name.
    /// The rows are kept in the collector's own list (<see cref="Snapshot"/>/<see cref="Begin"/>)
    /// rather than on ElementData.
    /// </summary>
    internal static class MaterialBreakdownCollector
    {
        /// <summary>
        /// Gate guards every read and write of _rows, since Record may be called from more than one
        /// thread while Snapshot is being taken.
        /// </summary>
        private static readonly object Gate = new object();
        private static List<MaterialBreakdownRow> _rows = new List<MaterialBreakdownRow>();

        /// <summary>Point the collector's own static rows at a fresh list. Call once per
        /// extraction pass, before that pass's first <see cref="Record"/> call.</summary>
        internal static void Begin()
        {
            lock (Gate)
            {
                // Begin swaps in a new list rather than clearing the old one, so a Snapshot copy
                // taken earlier keeps its rows.
                _rows = new List<MaterialBreakdownRow>();
            }
        }

        internal static IReadOnlyCollection<MaterialBreakdownRow> Snapshot()
        {
            lock (Gate)
            {
                // Snapshot hands back a copy, so a caller can enumerate it while Record keeps
                // appending.
                return _rows.ToList();
            }
        }

        /// <summary>
        /// Reads <paramref name="element"/>'s assigned materials (<see cref="Element.GetMaterialIds"/>
        /// is Revit's own per-instance answer) and appends one
        /// <see cref="MaterialBreakdownRow"/> for it. <paramref name="data"/>, already built
        /// from the same element, supplies the element-level fields
        /// (<see cref="ElementData.MaterialName"/>/<see cref="ElementData.MaterialClass"/>,
        /// volume, family/uniqueId) this row reports alongside the per-material breakdown.
        /// </summary>
        internal static void Record(Element element, ElementData data)
        {
            // Untracked categories and null input are skipped without a row or a log line.
            if (element == null || data == null || !MaterialBreakdownReport.IsTracked(data.Category))
            {
                return;
            }

            try
            {
                var row = new MaterialBreakdownRow
                {
                    ElementId = data.UniqueId,
                    RevitElementId = data.ElementId,
                    Category = data.Category,
                    FamilyName = data.FamilyName,
                    FamilyTypeName = data.FamilyTypeName,
                    InstanceVolumeM3 = data.Volume,
                    PrimaryMaterialName = data.MaterialName,
                    PrimaryMaterialClass = data.MaterialClass,
                };

                Document doc = element.Document;
                // The false argument leaves paint materials out. A null result is treated as an
                // element with no materials, which still gets a row.
                foreach (ElementId matId in element.GetMaterialIds(false) ?? new List<ElementId>())
                {
                    if (matId == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    // A missing or non-Material element still gets a row named "Unknown" rather
                    // than being dropped.
                    var material = doc.GetElement(matId) as Material;
                    row.Materials.Add(new MaterialBreakdownMaterial
                    {
                        MaterialName = material?.Name ?? "Unknown",
                        MaterialClass = string.IsNullOrEmpty(material?.MaterialClass) ? "Unassigned" : material.MaterialClass,
                        VolumeM3 = UnitUtils.ConvertFromInternalUnits(element.GetMaterialVolume(matId), UnitTypeId.CubicMeters),
                        AreaM2 = UnitUtils.ConvertFromInternalUnits(element.GetMaterialArea(matId, false), UnitTypeId.SquareMeters),
                    });
                }

                // The row is appended only after every material has been read, so a failure
                // part-way through adds no partial row.
                lock (Gate)
                {
                    _rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // A failing element is logged and skipped, and the rest of the pass goes on.
                DortaRex.Instance.Warn($"[MaterialBreakdown] Could not read the materials of element {data.ElementId}: {ex.Message}");
            }
        }
    }
}
