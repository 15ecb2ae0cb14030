namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// An unset value is 0, which reads as Default.
    /// </summary>
    public enum MappingSource
    {
        Default,
        Database,
        UserOverride,
        /// <summary>No saved provenance: shown as Unknown, never as a database match.</summary>
        Unknown
    }
}
