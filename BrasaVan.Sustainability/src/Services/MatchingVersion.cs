namespace BrasaVan.Sustainability.Services
{
    /// <summary>Which matching backend enrichment uses: the v1 name lookup, the v2 scorer, or the scorer plus an AI pick.</summary>
    public enum MatchingVersion
    {
        V1,
        V2,
        Ai
    }

    /// <summary>One matching decision, kept for the run's F-log.</summary>
    public class MatchTrace
    {
        /// <summary>What was matched: "class", "layer" or "element".</summary>
        public string Scope { get; set; }
        public string Subject { get; set; }
        public string MaterialClass { get; set; }
        public string Query { get; set; }
        public int Candidates { get; set; }
        public string ChosenRecord { get; set; }
        public string ChosenSource { get; set; }
        public double Score { get; set; }
        public string Basis { get; set; }
        public string Note { get; set; }
    }
}
