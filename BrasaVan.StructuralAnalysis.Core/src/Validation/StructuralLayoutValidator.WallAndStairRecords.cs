/*
 * Holds the wall and stair records the layout validator passes around, plus a wall solid that
 * tests whether a plan point falls inside a rectangle running from A along U for Len, HalfT to
 * each side.
 */
namespace BrasaVan.StructuralAnalysis.Core.Validation;

using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

public static partial class StructuralLayoutValidator
{
    private sealed class FrameCache
    {
        public bool UsedFallback;
        public WallLine[] Walls = Array.Empty<WallLine>();
        public double[] Corners = Array.Empty<double>();
        public List<WallFrame> Frames = new();
    }

    internal readonly record struct WallFrame(WallLine Wall, double NX, double NY, bool IsPerimeter);

    /// <summary>
    /// BaseZM and TopZM default to NaN, so any ordered comparison against an unset height is false.
    /// </summary>
    public readonly record struct WallLine(
        Vec3 A, Vec3 B, double ThicknessM, bool IsStructural = false,
        double BaseZM = double.NaN, double TopZM = double.NaN)
    {
        /// <summary>
        /// Left out of Newtonsoft JSON output, so this list does not round-trip through
        /// serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IReadOnlyList<Vec3>? CarriedBeamEnds { get; init; }
    }

    private readonly struct WallSolid
    {
        public readonly double AX;
        public readonly double AY;
        public readonly double UX;
        public readonly double UY;
        public readonly double Len;
        public readonly double HalfT;

        public WallSolid(double ax, double ay, double ux, double uy, double len, double halfT)
        {
            AX = ax;
            AY = ay;
            UX = ux;
            UY = uy;
            Len = len;
            HalfT = halfT;
        }

        /// <summary>
        /// Projects the point onto the wall direction (alpha) and its perpendicular (beta), each
        /// with 1e-9 slack; e.g. A=(0,0), U=(1,0), Len 4, HalfT 0.1: point (2,0.05) gives alpha 2,
        /// beta 0.05, so inside.
        /// </summary>
        public bool Contains(double x, double y)
        {
            double dx = x - AX, dy = y - AY;
            double alpha = dx * UX + dy * UY;
            if (alpha < -1e-9 || alpha > Len + 1e-9) return false;
            double beta = Math.Abs(dx * -UY + dy * UX);
            return beta <= HalfT + 1e-9;
        }
    }

    public sealed record StairLanding(List<Vec3> Outline, double TopZ);

    public sealed record StairRun(
        List<Vec3> Outline,
        double BaseZ, double TopZ,
        List<Vec3> Path);

    public sealed record StairInfo(
        double BaseZ, double TopZ, List<StairLanding> Landings, List<StairRun>? Runs = null);
}
