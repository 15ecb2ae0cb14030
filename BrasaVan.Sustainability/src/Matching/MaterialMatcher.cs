using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// One input handed to the AI in the matching request, together with the
    /// candidates it may choose from.
    /// </summary>
    public sealed class AiPickItem
    {
        /// <summary>
        /// Each item goes in the one matching request with its own Shortlist. An empty Shortlist
        /// leaves the model no code it may name for this Query.
        /// </summary>
        public MatchQuery Query { get; set; }
        /// The materials this input could possibly be. The model names one by its
        /// code; it does not get to invent one, because a recommendation the caller
        /// cannot apply is worse than no recommendation at all.
        public IReadOnlyList<MaterialData> Shortlist { get; set; }
    }

    /// <summary>
    /// What the model decided about one input, distilled to what the caller needs:
    /// which candidates it would accept, and how much it would accept each one.
    /// </summary>
    public sealed class AiJudgement
    {
        /// candidateId → fit in [0,1].
        public Dictionary<int, double> Fits { get; set; } = new Dictionary<int, double>();

        /// Why the model discarded the candidates it did, in one line.
        public string Reason { get; set; }

        /// The model's name for the rule it applied, verbatim and unnormalized.
        /// Interpreting it is the caller's call.
        public string Rule { get; set; }

        /// One line fit for the UI: the rule first, then why.
        public string Described =>
            string.IsNullOrEmpty(Rule) ? Reason
            : string.IsNullOrEmpty(Reason) ? Rule
            : Rule + ": " + Reason;
    }
}
