using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>One pass's tally, so the log line shows what the run did.</summary>
    public sealed class EnvirondecSyncReport
    {
        /// <summary>
        /// True for a run that read the full EPD list; the log line calls other runs incremental.
        /// </summary>
        public bool FullList { get; set; }
        /// <summary>True when the pass completed; false when it stopped early.</summary>
        public bool Completed { get; set; }
        public int ListedEpds { get; set; }
        public int Unchanged { get; set; }
        public int Fetched { get; set; }
        public int Removed { get; set; }
        public int MaterialsInCatalog { get; set; }
        /// <summary>Outcome tally for the records fetched this pass (<see cref="EnvirondecOutcome"/> keys).</summary>
        public Dictionary<string, int> Outcomes { get; } = new Dictionary<string, int>();
        /// <summary>Skip tally by cause.</summary>
        public Dictionary<string, int> SkipReasons { get; } = new Dictionary<string, int>();
        public string Error { get; set; }

        /// <summary>
        /// Outcomes print in insertion order. SkipReasons are not part of this line, and the error
        /// is added only when it is set.
        /// </summary>
        public override string ToString() =>
            (FullList ? "full" : "incremental") + " run, " + (Completed ? "completed" : "stopped early") + ": " +
            $"{ListedEpds} EPDs listed, {Fetched} fetched, {Unchanged} unchanged, {Removed} removed, " +
            $"{MaterialsInCatalog} materials in catalogue; outcomes " +
            string.Join(", ", Outcomes.Select(kv => $"{kv.Key} {kv.Value}")) + (Error != null ? "; error: " + Error : "");
    }
}
