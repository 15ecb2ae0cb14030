using Autodesk.Revit.DB;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

// A document to read from, with the transform that maps its coordinates into the
// host model. IsHost is true only for the host document itself.
internal readonly record struct ModelDocument(Document Doc, Transform Transform, bool IsHost);

// A Revit link is a SEPARATE document with its own Walls / RoofBase / Floors.
// Each reader iterates host + loaded links and shifts coordinates by the link
// transform. Shared so the detectors can never diverge on that.
internal static class ModelDocuments
{
    // Host first (transform IDENTITY), then each LOADED link.
    internal static IEnumerable<ModelDocument> HostAndLinks(Document doc)
    {
        // The host is always yielded first, even if it has no links.
        yield return new ModelDocument(doc, Transform.Identity, true);

        foreach (var el in new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType())
        {
            // Links that are not loaded yield no document and are skipped without counting.
            if (el is not RevitLinkInstance link) continue;
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null) continue;                               // link not loaded

            // GetTotalTransform maps link coordinates into the host; a null transform is treated
            // as identity. The collector runs lazily, so each enumeration queries the links again.
            yield return new ModelDocument(
                linkDoc, link.GetTotalTransform() ?? Transform.Identity, false);
        }
    }
}
