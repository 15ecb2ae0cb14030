using BrasaVan.StructuralAnalysis.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>An axis-aligned plan rectangle.</summary>
    internal readonly record struct PlanBox(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// Throws on an empty list, since LINQ Min and Max have no value to return.
        /// </summary>
        public static PlanBox Of(IReadOnlyList<Vec3> points) =>
            new PlanBox(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

        /// <summary>This box made smaller by <paramref name="margin"/> on every side — for clamping a centre at least that far in.</summary>
        public PlanBox Shrunk(double margin) => new PlanBox(MinX + margin, MinY + margin, MaxX - margin, MaxY - margin);

        /// <summary>
        /// A margin above half a side leaves Min past Max: 0..4 shrunk by 2.5 gives 2.5..1.5, which
        /// counts as empty.
        /// </summary>
        public bool IsEmpty => MaxX <= MinX || MaxY <= MinY;
        /// <summary>
        /// Never negative, because an empty or inverted box gives 0.
        /// </summary>
        public double Area => IsEmpty ? 0 : (MaxX - MinX) * (MaxY - MinY);

        /// <summary>A point strictly inside the box — a point on an edge or corner does not count.</summary>
        public bool Contains(double x, double y) => x > MinX && x < MaxX && y > MinY && y < MaxY;

        /// <summary>A point lies outside the box.</summary>
        public bool Excludes(Vec3 p) => p.X < MinX || p.X > MaxX || p.Y < MinY || p.Y > MaxY;

        public string Describe() =>
            "x " + StructuralLayoutValidator.F(MinX) + ".." + StructuralLayoutValidator.F(MaxX) +
            ", y " + StructuralLayoutValidator.F(MinY) + ".." + StructuralLayoutValidator.F(MaxY);
    }
}
