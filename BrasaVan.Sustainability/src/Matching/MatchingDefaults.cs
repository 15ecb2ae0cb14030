using System;
using System.IO;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The values used when a material does not name its own, loaded from the embedded resource
    /// <c>Resources/matching_defaults.json</c> (a single JSON object).
    /// </summary>
    public sealed class MatchingDefaults
    {
        /// <summary>
        /// This must equal the manifest name the build gives the embedded file, so renaming the
        /// file, its folder or the root namespace changes it.
        /// </summary>
        private const string ResourceName = "BrasaVan.Sustainability.Resources.matching_defaults.json";
        /// <summary>
        /// Loaded once on first use of Default. With a factory, Lazy also caches a load exception,
        /// so a missing resource fails the same way on every access.
        /// </summary>
        private static readonly Lazy<MatchingDefaults> _default = new Lazy<MatchingDefaults>(LoadEmbedded);

        /// <summary>The concrete grade a material enters with when it names neither a grade nor a strength; see <see cref="MatchingDefaults.SourcedValue"/>.</summary>
        [JsonProperty("concrete_grade")]
        public SourcedValue ConcreteGrade { get; set; } = new SourcedValue();

        /// <summary>
        /// A document without "concrete_grade" keeps an empty SourcedValue whose grade and source
        /// are null.
        /// </summary>
        public static MatchingDefaults Default => _default.Value;

        private static MatchingDefaults LoadEmbedded()
        {
            using (Stream s = typeof(MatchingDefaults).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (s == null) throw new InvalidOperationException("Embedded resource " + ResourceName + " is missing.");
                using (var reader = new StreamReader(s))
                {
                    return JsonConvert.DeserializeObject<MatchingDefaults>(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// A default carried in the document together with the source it is taken from, so a user who questions the value can look it up.
        /// </summary>
        public sealed class SourcedValue
        {
            [JsonProperty("grade")]
            public string Grade { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }
        }
    }
}
