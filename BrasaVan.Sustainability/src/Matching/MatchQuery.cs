namespace BrasaVan.Sustainability.Matching
{
    /// <summary>The material a record is matched for.</summary>
    public sealed class MatchQuery
    {
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Checked against a record's source to flag records from outside this market.
        /// </summary>
        public string Market { get; set; }
    }
}
