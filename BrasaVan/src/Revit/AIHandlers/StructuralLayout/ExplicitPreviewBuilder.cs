using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Draws placed members as preview solids: one DirectShape per member kind (slabs, beams, columns,
    /// foundations), with the annex members in shapes of their own so the two can be told apart. Creates
    /// elements, so it must run inside an open transaction. Members whose geometry does not build are left
    /// out.
    /// </summary>
    public class ExplicitPreviewBuilder
    {
        private readonly Document _doc;

        public ExplicitPreviewBuilder(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>The ids of the shapes created, main kinds first, then the annex kinds.</summary>
        public List<long> Build(IReadOnlyList<PlacedMember> members, Func<PlacedMember, bool> isAnnex)
        {
            var ids = new List<long>();
            foreach (var annex in new[] { false, true })
            foreach (PlacedMemberType kind in Enum.GetValues(typeof(PlacedMemberType)))
            {
                var solids = members
                    .Where(m => m.Type == kind && (isAnnex?.Invoke(m) ?? false) == annex)
                    .Select(SolidOf).Where(s => s != null && s.Volume > 0).Cast<GeometryObject>().ToList();
                if (solids.Count == 0) continue;
                var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "BrasaVan.StructuralPreview";
                ds.ApplicationDataId = $"preview-{kind.ToString().ToLowerInvariant()}{(annex ? "-annex" : "")}";
                ds.SetShape(solids);
                try { ds.SetName($"BrasaVan Preview – {kind}{(annex ? " (annex)" : "")}"); } catch { /* optional */ }
                ids.Add(ds.Id.Value);
            }
            return ids;
        }

        private static Solid? SolidOf(PlacedMember m)
        {
            try
            {
                switch (m.Type)
                {
                    case PlacedMemberType.Column when m.Start != null && m.End != null:
                        return Box(m.Start.X, m.Start.Y, m.WidthM, m.DepthM, Math.Min(m.Start.Z, m.End.Z), Math.Abs(m.End.Z - m.Start.Z));
                    case PlacedMemberType.Foundation when m.Start != null:
                        return Box(m.Start.X, m.Start.Y, m.SizeM, m.SizeM, m.ElevationZ - m.ThicknessM, m.ThicknessM);
                    case PlacedMemberType.Beam when m.Start != null && m.End != null:
                    {
                        // The section hangs below the beam's centreline top.
                        double dx = m.End.X - m.Start.X, dy = m.End.Y - m.Start.Y, len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < 1e-4) return null;
                        double w = Math.Max(m.WidthM, 0.2) / 2, nx = -dy / len * w, ny = dx / len * w;
                        var pts = new[] { (m.Start.X + nx, m.Start.Y + ny), (m.End.X + nx, m.End.Y + ny), (m.End.X - nx, m.End.Y - ny), (m.Start.X - nx, m.Start.Y - ny) };
                        return Extrude(pts, Math.Min(m.Start.Z, m.End.Z) - m.DepthM, m.DepthM);
                    }
                    case PlacedMemberType.Slab when m.Outline?.Count >= 3:
                        return Extrude(m.Outline.Select(p => (p.X, p.Y)).ToArray(), m.ElevationZ - m.ThicknessM, m.ThicknessM);
                }
            }
            catch { /* degenerate geometry is skipped */ }
            return null;
        }

        private static Solid? Box(double cx, double cy, double sx, double sy, double baseZ, double height) =>
            Extrude(new[] { (cx - sx / 2, cy - sy / 2), (cx + sx / 2, cy - sy / 2), (cx + sx / 2, cy + sy / 2), (cx - sx / 2, cy + sy / 2) }, baseZ, height);

        /// <summary>A prism from plan points (metres) between baseZ and baseZ + height.</summary>
        private static Solid? Extrude((double X, double Y)[] plan, double baseZ, double height)
        {
            if (height < 1e-4) return null;
            double Ft(double m) => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
            var pts = plan.Select(p => new XYZ(Ft(p.X), Ft(p.Y), Ft(baseZ))).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, Ft(height));
        }
    }
}
