using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>Wall bearing (LayoutMode.WallBearing): the walls carry the building. Most column and framing steps are skipped, WallBearingFraming puts beams over the openings and the transfers (Beams.cs), and footings go under the walls when foundations are generated.</summary>
public sealed partial class StructuralLayoutEngine {
}
}
