using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
///     A wall's concrete cover per face, read from its rebar cover settings (exterior, interior, other
///     faces): the cover in millimetres and, for the two main faces, the plan azimuth of the face's
///     outward normal in host coordinates. A face with no cover setting is left out.
/// </summary>
internal static class RevitCoverSetting
{
    internal static List<object> ForWall(Document doc, Wall wall, Transform xf)
    {
        var faces = new List<object>();
        XYZ? exterior = null;
        if (wall.Location is LocationCurve { Curve: { } c })
        {
            // Walls drawn clockwise face outward, so the exterior lies left of the location line.
            var dir = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            exterior = xf.OfVector(new XYZ(-dir.Y, dir.X, 0));
        }
        void Add(string face, BuiltInParameter bip, XYZ? normal)
        {
            if (wall.get_Parameter(bip)?.AsElementId() is not { } id || doc.GetElement(id) is not RebarCoverType cover) return;
            double? azimuth = normal == null ? null : Math.Round((Math.Atan2(normal.X, normal.Y) * 180.0 / Math.PI + 360.0) % 360.0, 1);
            faces.Add(new { face, cover_mm = Math.Round(cover.CoverDistance * 304.8, 1), normal_azimuth_deg = azimuth, cover_type = cover.Name });
        }
        Add("exterior", BuiltInParameter.CLEAR_COVER_EXTERIOR, exterior);
        Add("interior", BuiltInParameter.CLEAR_COVER_INTERIOR, exterior?.Negate());
        Add("other", BuiltInParameter.CLEAR_COVER_OTHER, null);
        return faces;
    }
}
