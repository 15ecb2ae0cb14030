using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.Export
{
    /// <summary>The four groups a mapping row lands in, on the page and in the export.</summary>
    public enum MappingStatusKind
    {
        Verified,
        Override,
        ClassAverage,
        Unmapped
    }

    /// <summary>
    /// Groups a row by its carbon step's state, the state its status icon shows, so each row
    /// lands in exactly one group.
    /// </summary>
    public static class MappingStatusGroup
    {
        public static MappingStatusKind Of(IMappingRow row) => Of(row.CarbonState);

        /// <summary>No match and Unknown (a value without a saved source) both count as unmapped.</summary>
        public static MappingStatusKind Of(MappingState state)
        {
            switch (state)
            {
                case MappingState.DatabaseMatch: return MappingStatusKind.Verified;
                case MappingState.Override: return MappingStatusKind.Override;
                case MappingState.ClassEstimate: return MappingStatusKind.ClassAverage;
                default: return MappingStatusKind.Unmapped;
            }
        }
    }
}
