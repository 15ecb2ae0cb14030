using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// The clear-span limits the column grid is designed under: the app's configured
    /// minimum and maximum, overridable on the session by the user's own
    /// requirement. Only
    /// place_structural_columns takes them as arguments, because it is the command that
    /// acts on them; the rest read the resolved pair.
    /// </summary>
    internal static class ColumnSpacingConfig
    {
        internal static (double minimum, double maximum) Read()
        {
            // Configured returns 0 when the config is missing, unreadable or not positive, so both
            // limits can come back as 0.
            double minimum = Configured(s => s.MinColumnSpacing_m);
            double maximum = Configured(s => s.MaxColumnSpacing_m);
            return (minimum, maximum);
        }

        /// <summary>The limits the model's own prompt states, if any.</summary>
        internal static (double? minimum, double? maximum) Requested(JObject input)
            => (Positive(input["min_column_spacing_m"]), Positive(input["max_column_spacing_m"]));

        /// <summary>
        /// Takes a requested limit as the one in force (it is recorded for every later
        /// command to read back), then resolves the limit in force: the requested, else
        /// the configured.
        /// </summary>
        internal static (double minimum, double maximum) Resolve(
            AnalysisSessionCache cache, (double? minimum, double? maximum) requested)
        {
            // A requested limit is stored on the session before resolving, so later commands read
            // it back. A limit not requested leaves any earlier stored value in place.
            if (requested.minimum.HasValue) cache.MinColumnSpacingM = requested.minimum;
            if (requested.maximum.HasValue) cache.MaxColumnSpacingM = requested.maximum;

            var configured = Read();
            // The session value takes precedence over the configured one.
            double minimum = cache.MinColumnSpacingM ?? configured.minimum;
            double maximum = cache.MaxColumnSpacingM ?? configured.maximum;
            return (minimum, maximum);
        }

        /// <summary>True once both limits have reached the session — the user has
        /// stated their own requirement rather than lived with shipped defaults.</summary>
        internal static bool SetByUser(AnalysisSessionCache cache)
            => cache.MinColumnSpacingM != null && cache.MaxColumnSpacingM != null;

        /// <summary>
        /// The two schema properties the spacing-constrained commands share. They are
        /// optional because the configured defaults are the norm and the session remembers
        /// a stated limit after the first command.
        /// </summary>
        internal static JObject WithSpacingProperties(JObject def)
        {
            // When the definition has no input_schema properties object, it is returned unchanged.
            var properties = def["input_schema"]?["properties"] as JObject;
            if (properties != null)
            {
                properties["min_column_spacing_m"] = SpacingProperty(
                    "The MINIMUM clear (finish-to-finish) spacing between two columns " +
                    "on the same level, in metres, exactly as the user gave it in the " +
                    "chat. The session remembers it, so send it once after the user " +
                    "answers and again only if they change it.");
                properties["max_column_spacing_m"] = SpacingProperty(
                    "The MAXIMUM clear (finish-to-finish) spacing between two columns " +
                    "joined by one beam, in metres, exactly as the user gave it in the " +
                    "chat. The session remembers it, so send it once after the user " +
                    "answers and again only if they change it.");
            }
            return def;
        }

        private static JObject SpacingProperty(string description)
            => new JObject { ["type"] = "number", ["description"] = description };

        /// <summary>
        /// Accepts JSON numbers and numeric strings parsed with the invariant culture. Zero,
        /// negatives, unparsable text and other token types give null, so they never override a
        /// limit.
        /// </summary>
        private static double? Positive(JToken token)
            => token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer
                                 || token.Type == JTokenType.String)
               && double.TryParse(((JValue)token).ToString(CultureInfo.InvariantCulture), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double value) && value > 0
               ? value
               : (double?)null;

        private static double Configured(Func<StructuralLayoutSettings, double> spacing)
        {
            try
            {
                var cfg = BrasaVan.StructuralAnalysis.Core.Config.ConfigLoader.Load()?.StructuralLayout;
                double v = cfg == null ? 0 : spacing(cfg);
                if (v > 0) return v;
            }
            catch { /* fall through to the default */ }
            return 0;
        }
    }
}
