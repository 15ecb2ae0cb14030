using System;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    // --- beams common (split from BeamRulesBeams) ---
    internal static class BeamRulesCommon
    {
        public const double Tol = 0.05;          // geometry snap, matches the placement tolerance
        public const double LevelTol = 0.05;
        public const double MaxEndReachM = 6.0;  // defensive bound on end + end offset
        /// <summary>
        /// Rounds metre values to 3 places, whole millimetres; Math.Round sends exact midpoints to
        /// the even digit.
        /// </summary>
        public static double R(double value) => Math.Round(value, 3);
    }
}
