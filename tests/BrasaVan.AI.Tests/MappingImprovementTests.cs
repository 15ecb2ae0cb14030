/*
 * Drives MappingImprovementPlanner.BuildAsync against an in-memory Host. The Host supplies fixed
 * row facts, one best candidate per row, lists of alternatives, and save and restore calls that do
 * nothing. The planner's result is read through its groups, its row counts and its coverage
 * figures. The first test uses the default request and checks that gaps get proposals. The second
 * test uses the LowerCarbon goal and checks that a lowered strength class is held back.
 */
using BrasaVan.AI.Mapping;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.AI.Tests
{
    public class MappingImprovementTests
    {
        const string Db = "CO2data.fi";
        const string PerM3 = "kgCO2e/m3";

        [Fact]
        public async Task Rows_with_gaps_get_proposals_grouped_by_reason()
        {
            // Five rows, one per case. r1 is NoMatch with a candidate, r2 is a ClassEstimate, and
            // r3 is an Override set by hand. r4 is a database match at confidence 0.6, and r5 is
            // NoMatch with no candidate.
            var host = new Host
            {
                Table =
                {
                    Row("r1", "Concrete C30/37", MappingState.NoMatch, null),
                    Row("r2", "Steel beam", MappingState.ClassEstimate, null),
                    Row("r3", "Brick", MappingState.Override, "Clay brick"),
                    Row("r4", "Timber GL30c", MappingState.DatabaseMatch, "Glulam GL30c", confidence: 0.6),
                    Row("r5", "Mystery", MappingState.NoMatch, null),
                },
                Candidates =
                {
                    ["r1"] = new MappingCandidate { Record = "Concrete C30/37 ready-mix", Database = Db, Unit = PerM3, Score = 0.9 },
                    ["r2"] = new MappingCandidate { Record = "Steel section S355", Database = Db, Unit = PerM3, Score = 0.8 },
                    ["r3"] = new MappingCandidate { Record = "Brick", Database = Db, Unit = PerM3, Score = 0.9 },
                    // Not above the row's own confidence, so not offered.
                    ["r4"] = new MappingCandidate { Record = "Glulam GL30c generic", Database = Db, Unit = PerM3, Score = 0.6 },
                },
            };

            var set = await MappingImprovementPlanner.BuildAsync(host, new MappingProposalRequest(), default);

            // Only these two groups appear, in this order. r3 gets no group even though a 0.9
            // candidate exists for it.
            Assert.Equal(new[] { "no_match", "class_estimate" }, set.Groups.Select(g => g.Id));
            // Every row is counted as checked. Only r3 counts as set by hand, and one row ends
            // without a proposal.
            Assert.Equal(5, set.RowsChecked);
            Assert.Equal(1, set.RowsSetByHand);
            Assert.Equal(1, set.RowsWithoutProposal);
            // The no_match group holds only r1, because r5 has no candidate.
            var row = Assert.Single(set.Groups[0].Rows);
            Assert.Equal("r1", row.RowKey);
            // The score is shown to two decimals, so 0.9 becomes 0.90, and the database appears in
            // parentheses.
            Assert.Equal("Now: no record. Proposed: Concrete C30/37 ready-mix (CO2data.fi), match score 0.90.", row.Reasoning);
            Assert.Equal(MappingGoal.FixGaps, row.Proposed.Goal);
        }

        [Fact]
        public async Task Lower_carbon_keeps_the_grade_where_it_can_and_holds_a_lowered_grade_back_as_a_design_decision()
        {
            // Row a's current carbon is 1000 kg and row b's is 2000 kg.
            var host = new Host
            {
                Table =
                {
                    Row("a", "Concrete C35/45", MappingState.DatabaseMatch, "Concrete C35/45", carbonKg: 1000),
                    Row("b", "Concrete C40/50", MappingState.DatabaseMatch, "Concrete C40/50", carbonKg: 2000),
                },
                Alternatives =
                {
                    ["a"] = new List<MappingCandidate>
                    {
                        new() { Record = "Concrete C25/30 low carbon", Database = Db, Unit = PerM3, Score = 0.9, CarbonChangeKg = -300 },
                        new() { Record = "Concrete C35/45 green", Database = Db, Unit = PerM3, Score = 0.7, CarbonChangeKg = -100 },
                    },
                    ["b"] = new List<MappingCandidate>
                    {
                        new() { Record = "Concrete C25/30 low carbon", Database = Db, Unit = PerM3, Score = 0.9, CarbonChangeKg = -500 },
                    },
                },
            };

            var set = await MappingImprovementPlanner.BuildAsync(host, new MappingProposalRequest { Goal = MappingGoal.LowerCarbon }, default);

            // Row a gets the C35/45 alternative, which keeps its grade, even though the C25/30 one
            // scores higher and saves 300 kg. Row b's only alternative lowers the grade, so b goes
            // to design_decision.
            Assert.Equal(new[] { "lower_carbon", "design_decision" }, set.Groups.Select(g => g.Id));
            Assert.Equal("Concrete C35/45 green", set.Groups[0].Rows.Single().Proposed.Record);
            Assert.StartsWith("lower strength class", set.Groups[1].Rows.Single().Warning);
            // Coverage counts only the proposed row a: 1000 kg before, and 1000 − 100 = 900 kg
            // after. Row b's 2000 kg is left out.
            Assert.Equal(1000, set.Coverage.ProposedBefore);
            Assert.Equal(900, set.Coverage.ProposedAfter);
            Assert.Contains("1 further row(s) would lower the strength class", set.Coverage.Text);
        }

        /// <summary>
        /// Database is filled only when a record is given. Every row uses the per-m³ unit and an
        /// element count of 1.
        /// </summary>
        static MappingRowFacts Row(string key, string material, MappingState state, string record, double confidence = 0, double carbonKg = 0) => new()
        {
            RowKey = key, Material = material, Carbon = state, Record = record,
            Database = record == null ? null : Db, Unit = PerM3, Confidence = confidence, NowCarbonKg = carbonKg, ElementCount = 1,
        };

        /// <summary>
        /// Capture, Save, Restore and Commit do nothing here.
        /// </summary>
        private sealed class Host : IMappingImprovementHost
        {
            public List<MappingRowFacts> Table { get; } = new();
            public Dictionary<string, MappingCandidate> Candidates { get; } = new();
            public Dictionary<string, IReadOnlyList<MappingCandidate>> Alternatives { get; } = new();

            public IReadOnlyList<MappingRowFacts> Rows() => Table;
            /// <summary>
            /// Returns candidates only for the requested rows that have one.
            /// </summary>
            public Task<IReadOnlyDictionary<string, MappingCandidate>> FindCandidatesAsync(IReadOnlyList<MappingRowFacts> rows, CancellationToken ct) =>
                Task.FromResult<IReadOnlyDictionary<string, MappingCandidate>>(
                    rows.Where(r => Candidates.ContainsKey(r.RowKey)).ToDictionary(r => r.RowKey, r => Candidates[r.RowKey]));
            /// <summary>
            /// Returns every alternative, whatever the rows or goal.
            /// </summary>
            public Task<IReadOnlyDictionary<string, IReadOnlyList<MappingCandidate>>> FindAlternativesAsync(IReadOnlyList<MappingRowFacts> rows, MappingGoal goal, CancellationToken ct) =>
                Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<MappingCandidate>>>(Alternatives);
            public object Capture(string rowKey) => null;
            public Task Save(string rowKey, MappingCandidate candidate) => Task.CompletedTask;
            public Task Restore(string rowKey, object captured) => Task.CompletedTask;
            public Task Commit() => Task.CompletedTask;
        }
    }
}
