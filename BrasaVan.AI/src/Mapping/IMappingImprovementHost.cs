using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.AI.Mapping
{
    /// <summary>
    /// What a mapping choice is optimised FOR. One shape matches best on size alone, another on
    /// embodied carbon and a third on cost.
    /// </summary>
    public enum MappingGoal
    {
        FixGaps,
        LowerCarbon,
        LowerCost,
    }

    /// <summary>
    /// The host that reads the mapping rows, finds candidates and alternatives for them, and
    /// saves, restores and commits the choices made.
    /// </summary>
    public interface IMappingImprovementHost
    {
        IReadOnlyList<MappingRowFacts> Rows();

        /// The candidate each row could take, for every row that has one to offer.
        Task<IReadOnlyDictionary<string, MappingCandidate>> FindCandidatesAsync(
            IReadOnlyList<MappingRowFacts> rows,
            CancellationToken ct);

        /// <summary>
        /// The object Capture returns has no shape callers rely on. Restore takes it back together
        /// with the same row key.
        /// </summary>
        object Capture(string rowKey);
        Task Save(string rowKey, MappingCandidate candidate);
        Task Restore(string rowKey, object captured);

        /// <summary>
        /// Unlike FindCandidatesAsync, this can give each row several candidates, chosen for one
        /// MappingGoal.
        /// </summary>
        Task<IReadOnlyDictionary<string, IReadOnlyList<MappingCandidate>>> FindAlternativesAsync(
            IReadOnlyList<MappingRowFacts> rows,
            MappingGoal goal,
            CancellationToken ct);

        Task Commit();
    }

    // Why a row is on the list, in the designer's own terms.
    public enum MappingImprovementReason
    {
        SteelProductForm,
        NoMatch,
        ClassEstimate,
        UnknownSource,
        NeedsReview,
        LowerCarbon,
        LowerCost,
        DesignDecision,
    }
}
