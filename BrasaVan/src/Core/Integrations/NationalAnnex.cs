using System;
using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Integrations
{
    /// <summary>
    /// Eurocode nationally determined design values per National Annex choice (the dashboard's annex list):
    /// steel γM0, concrete αcc and γc, reinforcement γs. "EN" is the EN recommended set (αcc 1.0); "DEFAULT"
    /// and "IS" (no Icelandic annex values available) use αcc 0.85 with the EN values otherwise.
    /// </summary>
    public static class NationalAnnex
    {
        public static IReadOnlyDictionary<string, double?> All(string annex)
        {
            double alphaCc = string.Equals(annex, "EN", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.85;
            return new Dictionary<string, double?>
            {
                ["SteelGammaM0"] = 1.00,
                ["ConcreteAlphaCc"] = alphaCc,
                ["ConcreteGammaC"] = 1.50,
                ["ConcreteGammaS"] = 1.15,
            };
        }
    }
}
