using System;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Represents a structural node on the grid line network.
    /// Used by GridLineIterationEngine and the monotonic consolidators.
    /// </summary>
    public class GridNode
    {
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public GridNode(int id, double x, double y, double z)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
        }

        public double DistanceTo(GridNode other)
        {
            double dx = X - other.X;
            double dy = Y - other.Y;
            double dz = Z - other.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
