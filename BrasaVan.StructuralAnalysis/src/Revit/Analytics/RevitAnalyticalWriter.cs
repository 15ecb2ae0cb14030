using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BrasaVan.StructuralAnalysis.Core.Models;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Revit.Analytics
{
    /// <summary>
    /// Revit 2024+ analytical model writer.
    /// </summary>
    public class RevitAnalyticalWriter
    {
        /// <summary>
        /// Exact feet per metre (1 / 0.3048), so 10 m becomes 32.808 ft.
        /// </summary>
        private const double MetersToFeet = 3.280839895013123;

        private readonly Document _doc;
        /// <summary>
        /// These tallies feed the summary log. They live on the instance, so a second
        /// WriteAnalyticalModel call on the same writer adds to the earlier totals.
        /// </summary>
        private int _createdMembers = 0;
        private int _failedMembers = 0;
        private int _createdPanels = 0;
        private int _failedPanels = 0;

        public RevitAnalyticalWriter(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Write complete analytical model from SkyCiv model.
        /// Optionally uses PhysicalModel for high-quality polygon plates (AD-24).
        /// </summary>
        /// <param name="skyCivModel">SkyCiv model with members and plates</param>
        /// <param name="physicalModel">Optional: PhysicalModel built from Revit geometry (AD-16/AD-24)</param>
        public void WriteAnalyticalModel(SkyCivModel skyCivModel, PhysicalModel physicalModel = null)
        {
            // With no members, nothing is written, not even plates.
            if (skyCivModel?.Members == null || skyCivModel.Members.Count == 0)
            {
                DortaRex.Instance.Warn("No members in SkyCiv model to write");
                return;
            }

            // The plate count follows the same preference as the write below: physical plates if
            // any exist, otherwise SkyCiv plates. The two sources are never mixed.
            DortaRex.Instance.Info($"Starting analytical model write: {skyCivModel.Nodes.Count} nodes, " +
                                  $"{skyCivModel.Members.Count} members, {physicalModel?.PlateElements.Count ?? skyCivModel.Plates?.Count ?? 0} plates");

            try
            {
                // All members and panels share one transaction. If an exception escapes before
                // Commit, leaving the using block rolls back every element created in this call.
                // The error is only logged, not rethrown.
                using (var trans = new Transaction(_doc, "Create Analytical Model"))
                {
                    trans.Start();

                    // Create analytical members
                    CreateAnalyticalMembers(skyCivModel);

                    // Create analytical panels - prefer physical model (proper polygons) over SkyCiv plates
                    if (physicalModel?.PlateElements.Count > 0)
                        CreateAnalyticalPanelsFromPhysical(physicalModel);
                    else if (skyCivModel.Plates?.Count > 0)
                        CreateAnalyticalPanelsFromSkyCiv(skyCivModel);

                    trans.Commit();

                    // Totals are logged only after a successful commit.
                    DortaRex.Instance.Info(
                        $"Analytical model write complete: " +
                        $"{_createdMembers} members ({_failedMembers} failed), " +
                        $"{_createdPanels} panels ({_failedPanels} failed)");
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error($"Analytical model write failed", ex);
            }
        }

        /// <summary>
        /// Create analytical members in Revit from SkyCiv model.
        /// </summary>
        private void CreateAnalyticalMembers(SkyCivModel skyCivModel)
        {
            DortaRex.Instance.Info($"Creating {skyCivModel.Members.Count} analytical members");

            foreach (var kvp in skyCivModel.Members)
            {
                try
                {
                    var memberId = kvp.Key;
                    // A member whose key is not an integer is skipped without being counted as
                    // created or failed.
                    if (!int.TryParse(memberId, out int memberIdInt))
                        continue;

                    var skyCivMember = kvp.Value;

                    // Get nodes as SkyCivNode (keyed by string ID in SkyCivModel.Nodes)
                    if (!skyCivModel.Nodes.TryGetValue(skyCivMember.NodeA.ToString(), out var nodeA) ||
                        !skyCivModel.Nodes.TryGetValue(skyCivMember.NodeB.ToString(), out var nodeB))
                    {
                        DortaRex.Instance.Warn($"Member {memberIdInt}: node {skyCivMember.NodeA} or {skyCivMember.NodeB} not found");
                        _failedMembers++;
                        continue;
                    }

                    // Convert both endpoints to Revit internal feet + axis swap (AD-28, AD-33)
                    XYZ pStart = SkyCivToRevit(nodeA);
                    XYZ pEnd   = SkyCivToRevit(nodeB);

                    double lengthFt = pStart.DistanceTo(pEnd);
                    // Endpoints closer than 1e-6 ft cannot form a line, so they are counted as
                    // failed before calling the API.
                    if (lengthFt < 1e-6)
                    {
                        DortaRex.Instance.Warn($"Member {memberIdInt}: zero length, skipping");
                        _failedMembers++;
                        continue;
                    }

                    // AD-33: Use CreateBound for proper LocationCurve shape.
                    // LocationCurve must be Line/Arc (not HermiteSpline).
                    try
                    {
                        var curve = Line.CreateBound(pStart, pEnd);
                        var analyticalMember = AnalyticalMember.Create(_doc, curve);

                        if (analyticalMember != null)
                        {
                            _createdMembers++;
                            // Progress is logged once per 100 successful members.
                            if (_createdMembers % 100 == 0)
                                DortaRex.Instance.Debug($"Created {_createdMembers} analytical members so far…");
                        }
                        else
                        {
                            DortaRex.Instance.Warn($"Member {memberIdInt}: Create returned null");
                            _failedMembers++;
                        }
                    }
                    catch (Exception ex)
                    {
                        DortaRex.Instance.Warn($"Member {memberIdInt}: Create failed (len={lengthFt:F3}ft): {ex}");
                        _failedMembers++;
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch covers failures outside the create call. Each one still
                    // counts as one failed member.
                    DortaRex.Instance.Warn($"Failed to process member: {ex}");
                    _failedMembers++;
                }
            }
        }

        /// <summary>
        /// Create analytical panels from PhysicalModel plate elements (AD-24).
        /// Uses the full 3D polygon from the PlateProcessor, projected to best-fit plane.
        /// </summary>
        private void CreateAnalyticalPanelsFromPhysical(PhysicalModel physicalModel)
        {
            DortaRex.Instance.Info($"Creating {physicalModel.PlateElements.Count} analytical panels from physical model");

            foreach (var kvp in physicalModel.PlateElements)
            {
                var plate = kvp.Value;
                if (plate.Vertices.Count < 3)
                {
                    DortaRex.Instance.Warn($"Plate {plate.Id}: fewer than 3 vertices, skipping");
                    _failedPanels++;
                    continue;
                }

                // Deduplicate consecutive duplicate vertices (AD-25: prevents zero-length edges)
                var dedupVerts = DeduplicateVertices(plate.Vertices);
                // Deduplication runs in metres with a 0.1 mm tolerance, before unit conversion.
                if (dedupVerts.Count < 3)
                {
                    DortaRex.Instance.Warn($"Plate {plate.Id}: degenerate after deduplication");
                    _failedPanels++;
                    continue;
                }

                // AD-34: Try full polygon first; fall back to fan-triangulation on failure
                if (TryCreatePanel(dedupVerts, plate.Id))
                {
                    _createdPanels++;
                }
                else
                {
                    // A triangulated plate adds one created panel per surviving triangle, so panel
                    // totals can exceed the plate count. Only a plate that yields no triangles
                    // counts as failed.
                    int triPanels = TryFanTriangulate(dedupVerts, plate.Id);
                    if (triPanels > 0) _createdPanels += triPanels;
                    else               _failedPanels++;
                }
            }
        }

        /// <summary>
        /// Try to create one AnalyticalPanel from a full polygon (N vertices).
        /// Returns true on success.
        /// </summary>
        private bool TryCreatePanel(List<Point3D> verts, string plateId)
        {
            try
            {
                // Points are converted to feet and Z-up before projection, so the plane fit runs
                // in Revit coordinates.
                var revitPoints = verts.Select(SkyCivToRevit).ToList();
                revitPoints = ProjectToBestFitPlane(revitPoints);

                var curveLoop = BuildCurveLoop(revitPoints);
                if (curveLoop == null || !curveLoop.Any()) return false;

                var panel = AnalyticalPanel.Create(_doc, curveLoop);
                return panel != null;
            }
            catch (Exception ex)
            {
                // Logged at Debug, not Warn, because the caller falls back to triangles.
                DortaRex.Instance.Debug($"Plate {plateId}: full-polygon panel failed, will try triangulation: {ex}");
                return false;
            }
        }

        /// <summary>
        /// AD-34: Fan-triangulate an N-gon into N triangles (all sharing the centroid).
        /// The centroid of the original polygon becomes a shared midpoint vertex.
        /// </summary>
        private int TryFanTriangulate(List<Point3D> verts, string plateId)
        {
            // Compute centroid of the original polygon
            double cx = verts.Average(v => v.X);
            // The centre is the plain vertex average, not the area centroid. For a non-convex
            // outline it can fall outside the polygon. The square (0,0),(2,0),(2,2),(0,2) gives a
            // centre of (1,1) and four triangles.
            double cy = verts.Average(v => v.Y);
            double cz = verts.Average(v => v.Z);
            var centroid = new Point3D(cx, cy, cz);

            int created = 0;
            int n = verts.Count;
            // n vertices give n triangles, one per edge; the modulo supplies the closing
            // last-to-first edge.
            for (int i = 0; i < n; i++)
            {
                var v0 = verts[i];
                var v1 = verts[(i + 1) % n];

                try
                {
                    // Three points always lie in one plane, so no projection is needed. Degenerate
                    // triangles are skipped without logging or counting.
                    var revitPts = new List<XYZ>
                    {
                        SkyCivToRevit(centroid),
                        SkyCivToRevit(v0),
                        SkyCivToRevit(v1),
                    };

                    // Skip degenerate (zero-length edge) triangles
                    if (revitPts[0].DistanceTo(revitPts[1]) < 1e-6 ||
                        revitPts[1].DistanceTo(revitPts[2]) < 1e-6 ||
                        revitPts[2].DistanceTo(revitPts[0]) < 1e-6)
                        continue;

                    var loop = BuildCurveLoop(revitPts);
                    if (loop == null || !loop.Any()) continue;

                    var panel = AnalyticalPanel.Create(_doc, loop);
                    if (panel != null) created++;
                }
                catch (Exception ex)
                {
                    // A failed triangle is logged, and the remaining triangles are still
                    // attempted.
                    DortaRex.Instance.Debug($"Plate {plateId}: triangle {i} failed: {ex}");
                }
            }

            if (created > 0)
                DortaRex.Instance.Debug($"Plate {plateId}: fan-triangulated into {created} panels");
            else
                DortaRex.Instance.Warn($"Plate {plateId}: all {n} triangles failed");

            return created;
        }

        /// <summary>
        /// Create analytical panels from SkyCiv plate definitions (BG-9 / AD-16 fallback).
        /// </summary>
        private void CreateAnalyticalPanelsFromSkyCiv(SkyCivModel skyCivModel)
        {
            if (skyCivModel.Plates == null || skyCivModel.Plates.Count == 0) return;

            DortaRex.Instance.Info($"Creating {skyCivModel.Plates.Count} analytical panels from SkyCiv model");

            foreach (var kvp in skyCivModel.Plates)
            {
                try
                {
                    var plate = kvp.Value;
                    // Plates with fewer than three nodes, or with any unknown node id, are dropped
                    // without a log entry.
                    if (plate.Nodes == null || plate.Nodes.Count < 3)
                    {
                        _failedPanels++;
                        continue;
                    }

                    List<XYZ> points = new List<XYZ>();
                    bool allFound = true;

                    foreach (int nodeId in plate.Nodes)
                    {
                        if (!skyCivModel.Nodes.TryGetValue(nodeId.ToString(), out var node))
                        {
                            allFound = false;
                            break;
                        }
                        var pt = SkyCivToRevit(node);
                        points.Add(pt);
                    }

                    if (!allFound)
                    {
                        _failedPanels++;
                        continue;
                    }

                    // Deduplicate any consecutive near-duplicate nodes (from original model)
                    points = DeduplicateRevitPoints(points);
                    // The tolerance here is 1e-6 ft on converted points, far tighter than the 0.1
                    // mm used for physical plates.
                    if (points.Count < 3)
                    {
                        _failedPanels++;
                        continue;
                    }

                    // This path has no triangle fallback; a failed polygon counts as one failed
                    // panel.
                    try
                    {
                        // Project to best-fit plane so BuildCurveLoop gets a planar polygon
                        points = ProjectToBestFitPlane(points);
                        var curveLoop = BuildCurveLoop(points);
                        if (curveLoop == null || !curveLoop.Any())
                        {
                            _failedPanels++;
                            continue;
                        }

                        var analyticalPanel = AnalyticalPanel.Create(_doc, curveLoop);
                        if (analyticalPanel != null) _createdPanels++;
                        else _failedPanels++;
                    }
                    catch (Exception ex)
                    {
                        DortaRex.Instance.Warn($"Failed to process SkyCiv plate: {ex}");
                        _failedPanels++;
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn($"Failed to process SkyCiv plate: {ex}");
                    _failedPanels++;
                }
            }
        }

        /// <summary>
        /// Convert SkyCiv point (metres, Y-up) to Revit point (feet, Z-up).
        /// </summary>
        private static XYZ SkyCivToRevit(Point3D p)
        {
            // Y and Z swap as well as scale: (2, 3, 5) m becomes (6.562, 16.404, 9.843) ft, so
            // SkyCiv height Y=3 lands on Revit Z. Swapping two axes mirrors the geometry, so
            // polygon winding seen from above reverses.
            return new XYZ(
                p.X * MetersToFeet,
                p.Z * MetersToFeet,
                p.Y * MetersToFeet
            );
        }

        /// <summary>Convert SkyCiv node (metres, Y-up) to Revit XYZ (feet, Z-up).</summary>
        private static XYZ SkyCivToRevit(SkyCivNode n)
        {
            // Must match the Point3D overload so that members and plates from both sources line
            // up.
            return new XYZ(
                n.X * MetersToFeet,
                n.Z * MetersToFeet,
                n.Y * MetersToFeet
            );
        }

        /// <summary>
        /// Projects a list of XYZ points onto their Newell best-fit plane (AD-26).
        /// If the polygon normal is degenerate, the points are returned unchanged.
        /// Required for analytical panels from non-planar SkyCiv sub-triangulations.
        /// </summary>
        private static List<XYZ> ProjectToBestFitPlane(List<XYZ> pts)
        {
            if (pts.Count < 3) return pts;

            // Newell's algorithm: compute polygon normal
            double nx = 0, ny = 0, nz = 0;
            // The summed normal has a length of twice the polygon area. For example, a
            // counterclockwise unit square in XY gives (0, 0, 2).
            int vCount = pts.Count;
            for (int i = 0; i < vCount; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % vCount];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Collinear or zero-area outlines give a near-zero normal and pass through unchanged.
            if (len < 1e-12) return pts; // degenerate — return as is

            nx /= len; ny /= len; nz /= len;

            // Centroid
            double cx = pts.Average(p => p.X);
            double cy = pts.Average(p => p.Y);
            double cz = pts.Average(p => p.Z);

            // Project each vertex onto the plane: p' = p - d * n  where d = (p - centroid) · n
            return pts.Select(p =>
            {
                // d is the signed distance from the plane through the vertex average, measured
                // along the unit normal. Points already in that plane get d = 0 and stay put.
                double d = (p.X - cx) * nx + (p.Y - cy) * ny + (p.Z - cz) * nz;
                return new XYZ(p.X - d * nx, p.Y - d * ny, p.Z - d * nz);
            }).ToList();
        }

        /// <summary>
        /// Build a Revit CurveLoop from Revit XYZ points.
        /// Skips any zero-length edge; returns null if fewer than 3 edges remain.
        /// </summary>
        private static CurveLoop BuildCurveLoop(List<XYZ> pts)
        {
            // Callers such as the triangle path pass undeduplicated points, so duplicates are
            // removed here again.
            var dedupPts = DeduplicateRevitPoints(pts);
            if (dedupPts.Count < 3) return null;

            var curveLoop = new CurveLoop();
            int validEdges = 0;
            int vCount = dedupPts.Count;

            for (int i = 0; i < vCount; i++)
            {
                var p1 = dedupPts[i];
                // The modulo wraps the last point back to the first, closing the loop so each line
                // starts where the previous one ended.
                var p2 = dedupPts[(i + 1) % vCount];
                if (p1.DistanceTo(p2) < 1e-6) continue;
                curveLoop.Append(Line.CreateBound(p1, p2));
                validEdges++;
            }

            return validEdges >= 3 ? curveLoop : null;
        }

        /// <summary>
        /// Remove consecutive near-duplicate vertices plus the implicit wrap pair.
        /// AD-25: prevents zero-length Revit curve errors during AnalyticalPanel.Create().
        /// </summary>
        private static List<Point3D> DeduplicateVertices(List<Point3D> verts)
        {
            // Each vertex is compared with the last kept vertex, so a run of close points
            // collapses onto its first member.
            const double tol = 0.0001; // 0.1 mm in metres
            var result = new List<Point3D>();

            foreach (var v in verts)
            {
                if (result.Count == 0) { result.Add(v); continue; }
                var last = result[result.Count - 1];
                double dist = Math.Sqrt((v.X - last.X) * (v.X - last.X) +
                                        (v.Y - last.Y) * (v.Y - last.Y) +
                                        (v.Z - last.Z) * (v.Z - last.Z));
                if (dist > tol) result.Add(v);
            }

            // Remove wrap-around duplicate (closing edge would be zero-length)
            if (result.Count >= 2)
            {
                // At most one trailing vertex is removed, since runs were already collapsed above.
                var first = result[0];
                var lastR = result[result.Count - 1];
                double d = Math.Sqrt((first.X - lastR.X) * (first.X - lastR.X) +
                                     (first.Y - lastR.Y) * (first.Y - lastR.Y) +
                                     (first.Z - lastR.Z) * (first.Z - lastR.Z));
                if (d < tol) result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// Remove consecutive near-duplicate XYZ points (already in Revit feet).
        /// </summary>
        private static List<XYZ> DeduplicateRevitPoints(List<XYZ> pts)
        {
            const double tol = 1e-6; // feet
            var result = new List<XYZ>();

            foreach (var p in pts)
            {
                if (result.Count == 0) { result.Add(p); continue; }
                if (result[result.Count - 1].DistanceTo(p) > tol) result.Add(p);
            }

            // Remove wrap-around duplicate
            if (result.Count >= 2 && result[0].DistanceTo(result[result.Count - 1]) < tol)
                result.RemoveAt(result.Count - 1);

            return result;
        }
    }
}
