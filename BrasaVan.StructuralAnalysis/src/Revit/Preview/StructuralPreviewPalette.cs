/*
 * Supplies the preview and created-element materials for a Revit document, each identified by a
 * fixed name with a fixed colour and transparency, and wraps them in SolidOptions for extrusion
 * geometry. Every accessor goes through GetOrCreate, which scans the document's materials for a
 * name match. A match has its colour, transparency and surface pattern colour brought back to the
 * palette through Refresh; otherwise a new material is created. Creating or editing materials
 * changes the document, so callers need an open transaction. Each call repeats the full scan, so
 * SolidPreviewBuilder fetches its options once per build.
 */
using System;
using Autodesk.Revit.DB;

namespace BrasaVan.StructuralAnalysis.Revit.Preview
{
    /// <summary>
    /// Structural-purpose colors for design preview - slab / beam / column read differently
    /// from the (gray) extracted structure so you see what was derived. Materials are
    /// created once per document and reused (safe on re-extract).
    /// </summary>
    public static class StructuralPreviewPalette
    {
        private const string ColumnMaterialName = "BrasaVan Preview – Columns";
        private const string BeamMaterialName = "BrasaVan Preview – Beams";
        private const string SlabMaterialName = "BrasaVan Preview – Slab";
        private const string FoundationMaterialName = "BrasaVan Preview – Foundations";
        private const string SlabOnGradeMaterialName = "BrasaVan Preview – Slab on Grade";
        /// <summary>
        /// The last argument is transparency: preview materials are partly see-through, while the
        /// created-element materials below use 0, which is fully opaque.
        /// </summary>
        public static ElementId ColumnMaterial(Document doc) => GetOrCreate(doc, ColumnMaterialName, new Color(183, 28, 28), 15);
        public static ElementId BeamMaterial(Document doc) => GetOrCreate(doc, BeamMaterialName, new Color(30, 90, 168), 20);
        public static ElementId SlabMaterial(Document doc) => GetOrCreate(doc, SlabMaterialName, new Color(51, 65, 85), 10);
        public static ElementId SlabOnGradeMaterial(Document doc) => GetOrCreate(doc, SlabOnGradeMaterialName, new Color(141, 110, 99), 40);
        public static ElementId FoundationMaterial(Document doc) => GetOrCreate(doc, FoundationMaterialName, new Color(75, 85, 99), 20);

        /// <summary>colours for the created / inferred elements, not the preview</summary>
        public static ElementId CreatedFoundationMaterial(Document doc) => GetOrCreate(doc, "BrasaVan Structural Foundation", new Color(107, 114, 128), 0);
        public static ElementId CreatedSlabMaterial(Document doc) => GetOrCreate(doc, "BrasaVan Structural Slab", new Color(158, 163, 168), 0);
        public static ElementId CreatedSlabOnGradeMaterial(Document doc) => GetOrCreate(doc, "BrasaVan Slab on Grade", new Color(176, 155, 122), 0);
        public static SolidOptions CreatedSlabOptions(Document doc) => Opts(CreatedSlabMaterial(doc));
        public static SolidOptions ColumnOptions(Document doc) => Opts(ColumnMaterial(doc));
        public static SolidOptions BeamOptions(Document doc) => Opts(BeamMaterial(doc));
        public static SolidOptions SlabOptions(Document doc) => Opts(SlabMaterial(doc));
        public static SolidOptions SlabOnGradeOptions(Document doc) => Opts(SlabOnGradeMaterial(doc));
        public static SolidOptions FoundationOptions(Document doc) => Opts(FoundationMaterial(doc));

        /// <summary>
        /// InvalidElementId is passed as the graphics style, so only the material sets the solid's
        /// look.
        /// </summary>
        private static SolidOptions Opts(ElementId matId) => new SolidOptions(matId, ElementId.InvalidElementId);

        private static ElementId GetOrCreate(Document doc, string name, Color color, int transparency)
        {
            // reuse an existing material with this name (case-insensitive), bringing its
            // colours back in line with the palette
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            {
                // Names are compared ignoring case, so a material whose name differs only in
                // letter case is reused rather than duplicated; the first match wins.
                if (e is Material m && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Refresh(m, color, transparency);
                    return m.Id;
                }
            }

            // Reached only when no existing material matched the name.
            ElementId id = Material.Create(doc, name);
            var mat = (Material)doc.GetElement(id);

            mat.Color = color;
            mat.Transparency = transparency;
            mat.SurfaceForegroundPatternColor = color;
            return id;
        }

        private static void Refresh(Material mat, Color color, int transparency)
        {
            try
            {
                // Each setter runs only when the value actually differs, so a material that
                // already matches is left unmodified.
                if (!Same(mat.Color, color))
                    mat.Color = color;
                if (mat.Transparency != transparency)
                    mat.Transparency = transparency;
                if (!Same(mat.SurfaceForegroundPatternColor, color))
                    mat.SurfaceForegroundPatternColor = color;
            }
            catch
            {
                // best-effort: an uneditable material must not fail the preview build
            }
        }

        /// <summary>
        /// A null or invalid current colour counts as different, so Refresh overwrites it; b is
        /// always a palette colour built in this class.
        /// </summary>
        private static bool Same(Color a, Color b) =>
            a != null && a.IsValid && a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
    }
}
