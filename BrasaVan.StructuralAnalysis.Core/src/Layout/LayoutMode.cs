/*
 * Declares the two layout modes, Frame and WallBearing, as a plain enum.
 */
namespace BrasaVan.StructuralAnalysis.Core.Layout;

public enum LayoutMode { Frame, WallBearing }
