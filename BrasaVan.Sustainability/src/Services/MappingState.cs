namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Status of one dimension (carbon or cost) of a mapping row, see MappingStatus.
    /// </summary>
    public enum MappingState
    {
        /// <summary>A saved value whose provenance is missing.</summary>
        Unknown,
        /// <summary>Nothing saved (empty value).</summary>
        NoMatch,
        /// <summary>A class average stands in.</summary>
        ClassEstimate,
        /// <summary>A known database record drives the value.</summary>
        DatabaseMatch,
        /// <summary>Set by the user.</summary>
        Override
    }
}
