using System.Collections.Generic;
using Autodesk.Revit.DB;
using BrasaVan.Revit.AIHandlers.ModelReaders;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Entry point for a structural layout run. The Revit document is read
    /// once into a host-agnostic <see cref="ModelSnapshot"/> through
    /// <see cref="ModelSnapshotReader.Read"/>, and the snapshot is then
    /// handed to <see cref="StructuralLayoutEngine"/>.
    /// </summary>
    internal static class StructuralLayoutPipeline
    {
        /// <summary>
        /// Overload for callers holding a live Document. The model is read into a fresh snapshot,
        /// and no layout memory is passed.
        /// </summary>
        internal static StructuralLayoutEngine Run(
            Document doc,
            List<PlacedMember> scope,
            HashSet<PlacedMember> drawnAlready,
            (double x, double y) spacing,
            string slabSystem,
            bool generateFoundations = false)
            => Run(ModelSnapshotReader.Read(doc), scope, drawnAlready, spacing, slabSystem,
                   generateFoundations, memory: null);

        /// <summary>
        /// The snapshot is saved only after StructuralLayoutEngine.Run returns. A run that throws
        /// therefore saves nothing and sets no SnapshotId.
        /// </summary>
        internal static StructuralLayoutEngine Run(
            ModelSnapshot model,
            List<PlacedMember> scope,
            HashSet<PlacedMember> drawnAlready,
            (double x, double y) spacing,
            string slabSystem,
            bool generateFoundations = false,
            LayoutMemory memory = null)
        {
            // The slab system is resolved into layout options here, so the
            // engine receives ready-made options rather than a name.
            var engine = StructuralLayoutEngine.Run(
                model, scope, drawnAlready, spacing,
                StructuralLayoutOptions.Resolve(slabSystem), generateFoundations,
                memory);
            // Save the snapshot and keep its id on the engine.
            engine.SnapshotId = ModelSnapshotReader.Save(model);
            return engine;
        }
    }
}
