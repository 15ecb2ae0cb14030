using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Systems;

namespace BrasaVan.StructuralAnalysis.Revit.Preview
{
    /// <summary>
    /// Solids pile up in the three per-kind lists for the life of the instance, and Build writes
    /// out everything they hold as one DirectShape per kind.
    /// </summary>
    public class SolidPreviewBuilder
    {
        private readonly Document _doc;

        private readonly List<Solid> _slabs = new List<Solid>();
        private readonly List<Solid> _beams = new List<Solid>();
        private readonly List<Solid> _columns = new List<Solid>();

        // limit preview storeys - a lot of Solids (one volume boolean each) get heavy fast for tall buildings
        private const int MaxLevels = 12;
        /// <summary>
        /// Metres. A structural level only takes the floor plates of an extracted floor level less
        /// than 1.5 m from it.
        /// </summary>
        private const double LevelMatchToleranceM = 1.5;

        public SolidPreviewBuilder(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Returns the ids of up to three DirectShapes (slab, beams, columns), leaving out kinds
        /// with no solids or whose creation failed. It creates elements, so it must run inside an
        /// open Revit transaction.
        /// </summary>
        public List<long> Build(StructuralGrid grid, StructuralSystemType system, double estDepthM, bool addColumns)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));

            bool hasSlab = system is StructuralSystemType.FlatSlab or StructuralSystemType.TwoWayBeamAndSlab
                or StructuralSystemType.WaffleSlab or StructuralSystemType.CompositeSteelDeck;
            bool hasBeams = system is StructuralSystemType.TwoWayBeamAndSlab or StructuralSystemType.WaffleSlab;
            bool hasColumns = grid.HasColumns || addColumns;

            // depth aligned to the structural system: flat = slab thickness (~150-200),
            // grid/waffle = beam depth (thinner slab + dropped beams below it)
            double slabThk = hasSlab ? Math.Min(0.20, Math.Max(0.12, estDepthM)) : Math.Max(0.15, estDepthM);
            // Beams are always at least 0.15 m deeper than the slab. For example, with estDepthM
            // 0.25 and a slab, slabThk is 0.20 and beamDepth is max(0.35, 0.25) = 0.35.
            double beamDepth = Math.Max(slabThk + 0.15, estDepthM);
            double beamWidth = 0.30;
            // A column is span/20 square with a 0.3 m minimum, so an 8 m span gives 0.4 m.
            double colSize = Math.Max(0.3, grid.MaxSpan / 20.0);
            double storeyHeight = grid.TypicalStoreyHeight > 1.0 ? grid.TypicalStoreyHeight : 3.5;

            var levels = new List<double>(grid.LevelElevations);
            // With this fallback there is one level, so one slab at storeyHeight and columns from
            // 0 up to it.
            if (levels.Count == 0) levels.Add(storeyHeight); // single storey, no z data
            // Must be ascending: columns use levels[idx - 1] as the floor below, and their height
            // has to come out positive.
            levels.Sort();

            // planned 'posts' each storey (after the tributary post cap) & the slab
            // trim extent - floor can't be bigger than its columns
            var plan = ColumnGridPlanner.Plan(grid, addColumns);
            // AddBeams reads the first and last entry of each list, and TrimmedExtent takes
            // differences of neighbours, so both lists are expected non-empty and ascending.
            List<double> colX = plan.A, colY = plan.B;
            var slabX = TrimmedExtent(colX);
            var slabY = TrimmedExtent(colY);
            double slabMinX = slabX.Min, slabMaxX = slabX.Max, slabMinY = slabY.Min, slabMaxY = slabY.Max;

            SolidOptions slabOpt = StructuralPreviewPalette.SlabOptions(_doc);
            SolidOptions beamOpt = StructuralPreviewPalette.BeamOptions(_doc);
            SolidOptions colOpt = StructuralPreviewPalette.ColumnOptions(_doc);

            // Only the lowest MaxLevels levels after sorting are drawn. Higher storeys are
            // dropped.
            int previewCount = Math.Min(levels.Count, MaxLevels);
            for (int idx = 0; idx < previewCount; idx++)
            {
                double levelY = levels[idx];

                // every level above the lowest (or the only level) gets a slab, sized by
                // the extracted floor plates where one matches
                bool isTopStorey = idx > 0 || levels.Count == 1;
                // When there are several levels, the lowest one gets no slab and serves only as
                // the base of the first columns.
                if (isTopStorey)
                {
                    if (grid.FloorPlatesByLevel != null && grid.FloorPlatesByLevel.Count > 0)
                    {
                        // match this structural level to the nearest extracted floor level
                        double nearest = grid.FloorPlatesByLevel.Keys.OrderBy(k => Math.Abs(k - levelY)).First();

                        // Plates are used only when the nearest key is within tolerance. Otherwise
                        // the slab falls back to the trimmed column extent.
                        if (Math.Abs(nearest - levelY) < LevelMatchToleranceM
                            && grid.FloorPlatesByLevel.TryGetValue(nearest, out var plates))
                        {
                            foreach (var plate in plates)
                            {
                                double pMinX = Math.Max(plate.MinX, slabMinX);
                                double pMaxX = Math.Min(plate.MaxX, slabMaxX);
                                double pMinY = Math.Max(plate.MinY, slabMinY);
                                double pMaxY = Math.Min(plate.MaxY, slabMaxY);
                                // A plate lying wholly outside the column extent clips to nothing
                                // and is skipped.
                                if (pMaxX <= pMinX || pMaxY <= pMinY) continue;
                                // The slab top sits at the level elevation and hangs down by
                                // slabThk.
                                AddPrism(_slabs, pMinX, pMinY, pMaxX, pMaxY, levelY - slabThk, slabThk, slabOpt);
                            }
                        }
                        else if (slabMaxX > slabMinX && slabMaxY > slabMinY)
                            AddPrism(_slabs, slabMinX, slabMinY, slabMaxX, slabMaxY,
                                levelY - slabThk, slabThk, slabOpt);
                    }
                    else if (slabMaxX > slabMinX && slabMaxY > slabMinY)
                    {
                        AddPrism(_slabs, slabMinX, slabMinY, slabMaxX, slabMaxY,
                            levelY - slabThk, slabThk, slabOpt);
                    }

                    // Beams hang below the slab underside. Without hasBeams they run in one
                    // direction only, one per Y line.
                    if (hasSlab && system != StructuralSystemType.FlatSlab)
                        AddBeams(colX, colY, levelY - slabThk, beamDepth, beamWidth, hasBeams, beamOpt);
                }

                // The column base is the level below and its height is the storey difference. With
                // levels 0, 3.5 and 7, idx 1 draws columns from 0 to 3.5. Storeys of 0.5 m or less
                // get none.
                if (hasColumns && idx > 0)
                {
                    // columns connect the floors they support - this storey's floor down to the floor
                    // below, not floor-below all the way to this level (which would make every storey
                    // look identical, columns through floor, one set spanning the entire height)
                    double postTop = levels[idx - 1];
                    double postH = levelY - postTop;
                    if (postH > 0.5) AddColumns(colX, colY, postTop, postH, colSize, colOpt);
                }
                else if (hasColumns && levels.Count == 1)
                {
                    AddColumns(colX, colY, 0, levelY, colSize, colOpt);
                }
            }

            // Ids are added in the order slab, beams, columns.
            var ids = new List<long>();
            AddDirectShape(_slabs, "BrasaVan Preview – Slab", "preview-slab", ids);
            AddDirectShape(_beams, "BrasaVan Preview – Beams", "preview-beams", ids);
            AddDirectShape(_columns, "BrasaVan Preview – Columns", "preview-columns", ids);
            return ids;
        }

        private void AddBeams(List<double> aLines, List<double> bLines, double topY, double depth, double width,
            bool twoWay, SolidOptions opt)
        {
            // Beams span from the first to the last grid line, not the trimmed slab extent.
            double minA = aLines[0], maxA = aLines[aLines.Count - 1];
            double minB = bLines[0], maxB = bLines[bLines.Count - 1];
            double halfW = width * 0.5;

            foreach (double l in bLines)
                AddPrism(_beams, minA, l - halfW, maxA, l + halfW, topY - depth, depth, opt);
            if (twoWay)
            {
                foreach (double l in aLines)
                    AddPrism(_beams, l - halfW, minB, l + halfW, maxB, topY - depth, depth, opt);
            }
        }

        /// <summary>
        /// Places one column at every crossing of the two line sets, so 4 × 3 lines give 12
        /// columns.
        /// </summary>
        private void AddColumns(List<double> aLines, List<double> bLines, double baseY, double height, double size,
            SolidOptions opt)
        {
            double half = size * 0.5;
            foreach (double a in aLines)
            foreach (double b in bLines)
                AddPrism(_columns, a - half, b - half, a + half, b + half, baseY, height, opt);
        }

        /// <summary>
        /// Builds an axis-aligned box from metre inputs converted to Revit internal units. Sides or
        /// a height under 1e-4 m are skipped, and any geometry exception drops only that box.
        /// </summary>
        private void AddPrism(List<Solid> sink, double a0, double b0, double a1, double b1, double baseElevationM,
            double heightM, SolidOptions opt)
        {
            if (a1 - a0 < 1e-4 || b1 - b0 < 1e-4 || heightM < 1e-4) return;
            try
            {
                double ft = UnitUtils.ConvertToInternalUnits(baseElevationM, UnitTypeId.Meters);
                var pts = new[]
                {
                    new XYZ(UnitUtils.ConvertToInternalUnits(a0, UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(b0, UnitTypeId.Meters), ft),
                    new XYZ(UnitUtils.ConvertToInternalUnits(a1, UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(b0, UnitTypeId.Meters), ft),
                    new XYZ(UnitUtils.ConvertToInternalUnits(a1, UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(b1, UnitTypeId.Meters), ft),
                    new XYZ(UnitUtils.ConvertToInternalUnits(a0, UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(b1, UnitTypeId.Meters), ft),
                };

                var loop = new CurveLoop();
                // The modulo closes the loop back to the first point. The corner order runs
                // counter-clockwise when a0 < a1 and b0 < b1.
                for (int i = 0; i < pts.Length; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Length]));

                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop },
                    XYZ.BasisZ,
                    UnitUtils.ConvertToInternalUnits(heightM, UnitTypeId.Meters),
                    opt);

                // Solids with no volume are left out, so they never reach SetShape.
                if (solid != null && solid.Volume > 0) sink.Add(solid);
            }
            catch
            {
                // skip degenerate geometry
            }
        }


        // DirectShape is the general empty-document route: no family library, no
        // template needed
        private void AddDirectShape(List<Solid> solids, string name, string dataId, List<long> ids)
        {
            if (solids.Count == 0) return;
            try
            {
                // A generic model category lets the shape exist without any structural family
                // loaded.
                var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "BrasaVan.StructuralPreview";
                // The ApplicationId and dataId pair tags which preview kind the shape holds.
                ds.ApplicationDataId = dataId;
                ds.SetShape(new List<GeometryObject>(solids));
                // A naming failure still keeps the created shape and its id.
                try { ds.SetName(name); } catch { /* optional */ }
                ids.Add(ToLong(ds.Id));
            }
            catch
            {
                // continue with what we have
            }
        }

        // Trim one outlier endpoint (the planner's ray-caster can place a doorway far off
        // to one side, which would otherwise drag the whole slab out). "Outlier" means:
        // a first/last gap much larger than the typical interior spacing => that endpoint
        // is trimmed back to the next line. A regular grid is left untouched. The count is
        // preserved, only the ends move.
        private static (double Min, double Max) TrimmedExtent(List<double> lines, double outlierFactor = 3.0)
        {
            // One line gives a zero-width extent. An empty list gives (0, 0), which makes Build
            // place no fallback slab.
            if (lines.Count < 2) return (lines.Count == 1 ? lines[0] : 0, lines.Count == 1 ? lines[0] : 0);
            var gaps = new List<double>(lines.Count - 1);
            for (int i = 1; i < lines.Count; i++) gaps.Add(lines[i] - lines[i - 1]);
            // typical spacing = median gap (robust against a single giant gap at an end)
            var sg = new List<double>(gaps); sg.Sort();
            double typical = sg.Count % 2 == 1 ? sg[sg.Count / 2] : (sg[sg.Count / 2 - 1] + sg[sg.Count / 2]) * 0.5;
            double limit = typical * outlierFactor;
            int lo = 0;
            if (gaps[0] > limit) lo = 1;                       // trim the first endpoint
            int hi = lines.Count - 1;
            if (gaps[gaps.Count - 1] > limit) hi = lines.Count - 2; // trim the last endpoint
            // When trimming would leave no span, the full first-to-last extent is kept.
            if (lo >= hi) return (lines[0], lines[lines.Count - 1]);
            return (lines[lo], lines[hi]);
        }

        /// <summary>
        /// ElementId.Value is a 64-bit id, so it is not truncated to int.
        /// </summary>
        private static long ToLong(ElementId id) =>
#pragma warning disable CS0618 // ElementId.IntegerValue deprecated in 2024; Value is the cross-version path
            id.Value;
#pragma warning restore CS0618
    }
}
