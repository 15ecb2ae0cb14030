namespace BrasaVan.StructuralAnalysis.Integrations
{
    /// <summary>
    /// Decides the millimetre factor for a nominal section size. The factor is 1 when the
    /// measured size matches the nominal size as millimetres, and 25.4 when it matches as
    /// inches. Otherwise the fallback factor is used.
    /// </summary>
    internal static class DesignationUnits
    {
        private const double MatchFactor = 2.0;

        public static double ToMm(double nominalSize, double measuredMaxMm, double fallbackUnitToMm)
        {
            if (nominalSize > 0.0 && measuredMaxMm > 0.0)
            {
                bool real = Within(measuredMaxMm / nominalSize);
                bool onInchScale = Within(measuredMaxMm / (nominalSize * 25.4));
                // Both scales fitting, or neither, falls through to the fallback. E.g. nominal 10,
                // measured 254: the millimetre ratio 25.4 fails, the inch ratio 1.0 fits, giving
                // 25.4.
                if (real != onInchScale) return real ? 1.0 : 25.4;
            }
            return fallbackUnitToMm;
        }

        private static bool Within(double ratio) => ratio >= 0.5 && ratio <= MatchFactor;
    }
}
