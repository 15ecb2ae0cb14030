namespace BrasaVan.StructuralAnalysis.Core.Geometry {
/// <summary>Per-pass tolerances for the member-endpoint healing stages (docs/geometric-tolerances.md). All values metres;
/// horizontal = X/Y plan, vertical = Z. HealEndpoints runs the three passes in order; WorldOrdinateResolver is an independent
/// final absorber run by the caller.</summary>
public sealed record HealingTolerances(
 double Stage1Horiz,  double Stage1Vert,   // recognised grid/node match (national stock resolution)
 double Stage2Horiz,  double Stage2Vert,   // exact-on-axis ordinate match (truncation / stale-grid absorption)
 double Stage3Horiz,  double Stage3Vert) {  // new top-level grid line for the remainder (adaptive, no caller input)
 /// <summary>
 /// Kept out of the positional parameters, so six-argument construction still gets these defaults.
 /// </summary>
 public double Stage4Horiz { get; init; } = 0.150;  // independent world-ordinate run-to-ground clamp (primitive, no node table)
 public double Stage4Vert { get; init; } = 0.400;
 /// <summary>
 /// Horizontal tolerances widen stage by stage (25, 50, 100, 150 mm), and so do vertical ones (5,
 /// 10, 25, 400 mm).
 /// </summary>
 public static HealingTolerances Default { get; } = new(
  Stage1Horiz:  0.025, Stage1Vert:  0.005,
  Stage2Horiz:  0.050, Stage2Vert:  0.010,
  Stage3Horiz:  0.100, Stage3Vert:  0.025) {
  Stage4Horiz = 0.150, Stage4Vert = 0.400 };
}
}
