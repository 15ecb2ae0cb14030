using System.Linq;
using Autodesk.Revit.DB;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// One document RevitReader pools together, paired with the project→link transform (identity for the host
/// model). Existing structure lives across linked files, and a point read in a link's own (model) coordinates must
/// be moved into the host model's coordinates before anyone trusts its position.
internal readonly record struct ModelDocument(Document Doc, Transform Transform);

/// RevitReader's project file and every loaded link, each through its own transform — the single place that
/// decides which documents are read and how their coordinates are mapped, so every collector and the project
/// bounds agree.
internal static class ModelDocuments
{
    /// Host first so the project's own elements head each list. A host whose links can't be enumerated (a
    /// partial-save failure) contributes no links rather than failing the read.
    internal static List<ModelDocument> HostAndLinks(Document doc)
    {
        // The host entry is added before the try, so the list is never empty even when link
        // enumeration throws.
        var all = new List<ModelDocument> { new(doc, Transform.Identity) };
        try
        {
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // GetLinkDocument returns null for a link that is not loaded. Such a link is
                // skipped, not read without its geometry.
                var d = link.GetLinkDocument();
                var xf = link.GetTotalTransform();
                if (d is not null && xf is not null) all.Add(new ModelDocument(d, xf));
            }
        }
        catch { /* keep the host model */ }
        // A throw partway through keeps the links already added.
        return all;
    }
}
