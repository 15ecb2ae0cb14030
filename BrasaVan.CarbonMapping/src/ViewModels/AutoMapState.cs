namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// A row's outcome in the automatic AI mapping review. The review lists rows in this order.
    /// </summary>
    public enum AutoMapState
    {
        /// <summary>No match because the AI could not be reached for it.</summary>
        NotRun,
        /// <summary>The AI found no match; a class estimate stands.</summary>
        Unmapped,
        /// <summary>A match with a review note the user has not confirmed.</summary>
        NeedsReview,
        /// <summary>Mapped in this run with nothing left to check.</summary>
        HighConfidence
    }
}
