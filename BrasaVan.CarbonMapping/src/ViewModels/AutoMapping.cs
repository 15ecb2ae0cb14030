using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// Lifts the old single-type reasoning agent into the whole-model workflow.
    ///
    /// Everything deterministic lives here, and none of it touches the UI:
    ///   - which rows are eligible for automatic mapping,
    ///   - and the per-run summary the user reviews.
    ///
    /// Only rows whose carbon is a class estimate or a stale match are offered to the
    /// AI. Rows already tried in this run are left alone, so they never spend a second
    /// call.
    ///
    /// Rows the user chose are off the table entirely (IsUserOverride). A manual pick
    /// is authoritative and must survive every later run.
    /// </summary>
    public static class AutoMapping
    {
        /// <summary>Families per LLM request.</summary>
        public const int BatchSize = 30;

        // Captions for each review state; the same text the mapping table shows.
        public const string StateNotRun = "Not matched, AI unavailable";
        public const string StateUnmapped = "No match, class estimate";
        public const string StateCheck = "Check this match";
        public const string StateMapped = "Mapped now";

        public const string ServiceUnavailableNote = "The AI mapping service could not be reached for some materials. They are priced on class estimates, not on a matched record. Try Analyze again in a moment.";

        /// <summary>
        /// A null detail leaves the parentheses empty, because string concatenation treats null as
        /// empty.
        /// </summary>
        public static string FailedRunText(string detail)
        {
            return "The automatic AI mapping could not run (" + detail + "). The analysis uses the existing matching, and materials without a saved match are priced on class estimates.";
        }

        /// <summary>Caption for a state; the same text the mapping table shows.</summary>
        public static string StateLabel(AutoMapState s)
        {
            // Any state other than the three named ones falls through to the Mapped caption.
            switch (s)
            {
                case AutoMapState.NotRun: return StateNotRun;
                case AutoMapState.Unmapped: return StateUnmapped;
                case AutoMapState.NeedsReview: return StateCheck;
                default: return StateMapped;
            }
        }

        /// <summary>
        /// The rows the LLM actually gets to see. Excludes user overrides, layered
        /// materials, rows that already carry a current match, and rows already tried.
        /// </summary>
        public static List<FamilyMappingRow> RowsToAutoMap(IEnumerable<IMappingRow> all, ISet<string> alreadyTried)
        {
            // Nulls are dropped and a null input counts as empty. Layered keys are taken from
            // every row, not only family rows, so layering is judged across the whole model.
            var rows = (all ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            var layered = MappingRunScope.LayeredTypeKeys(rows);

            return rows.OfType<FamilyMappingRow>()
                .Where(r => !r.IsUserOverride)
                .Where(r => r.IsCarbonEstimate || r.IsStale)
                .Where(r => !layered.Contains(r.MappingKey))
                .Where(r => alreadyTried == null || !alreadyTried.Contains(r.MappingKey))
                .ToList();
        }

        /// <summary>
        /// The model-level summary shown after an Analyze run. "Found" counts rows a
        /// human might want to glance at, not every row in the model, so a large clean
        /// model produces a short list rather than a wall of green.
        /// </summary>
        public static AutoMappingReview BuildReview(IEnumerable<IMappingRow> all,
            ISet<string> mappedNowKeys, ISet<string> notRunKeys, int attempted, string skippedReason = null)
        {
            var rows = (all ?? Enumerable.Empty<IMappingRow>()).OfType<FamilyMappingRow>().ToList();
            var review = new List<AutoMapReviewRow>();
            int chosen = 0;

            foreach (var row in rows)
            {
                // Carbon and cost are judged separately; when they disagree the row is marked
                // Partial.
                bool carbonIdentified = MappingStatus.IsIdentified(row.CarbonState);
                bool costIdentified = MappingStatus.IsIdentified(row.CostState);
                bool isBilingual = !string.IsNullOrEmpty(row.CarbonReviewText);
                bool isUser = row.IsUserOverride;
                // This counts every user override, including rows that never make it into the
                // review list.
                if (isUser) chosen++;

                AutoMapState? state;
                // These branches run in order of precedence. Missing carbon always wins, even for
                // a user override or a key that is in mappedNowKeys.
                if (!carbonIdentified)
                {
                    // No match: either the AI could not be reached for it, or it found none.
                    state = notRunKeys != null && notRunKeys.Contains(row.MappingKey)
                        ? AutoMapState.NotRun : AutoMapState.Unmapped;
                }
                else if (isBilingual && !isUser)
                {
                    // A match with a review note the user has not confirmed yet.
                    state = AutoMapState.NeedsReview;
                }
                else if (mappedNowKeys != null && mappedNowKeys.Contains(row.MappingKey))
                {
                    state = AutoMapState.HighConfidence;
                }
                else
                {
                    // A match that is neither new this run nor awaiting a check is left out, which
                    // keeps a clean model's list short.
                    state = null;
                }

                if (!state.HasValue) continue;

                review.Add(new AutoMapReviewRow
                {
                    Key = row.MappingKey,
                    Label = string.IsNullOrWhiteSpace(row.FamilyTypeName)
                        ? row.FamilyName : row.FamilyName + " / " + row.FamilyTypeName,
                    MaterialClass = row.MaterialClass,
                    ElementCount = row.InstanceCount,
                    VolumeM3 = row.VolumeM3,
                    State = state.Value,
                    RecordName = carbonIdentified ? row.MaterialName : null,
                    DatabaseSource = carbonIdentified ? row.CarbonSourceName : null,
                    Confidence = carbonIdentified ? row.CarbonConfidenceValue : 0.0,
                    Reason = isBilingual ? row.CarbonReviewText : null,
                    Partial = carbonIdentified != costIdentified
                });
            }

            // Sorting is by the enum's underlying value, so panel order follows the declaration
            // order of AutoMapState. Within a state, the largest volume comes first.
            review = review.OrderBy(x => x.State).ThenByDescending(x => x.VolumeM3).ToList();

            // Unmapped is counted over the whole model, including NotRun rows, so it need not
            // equal Attempted minus MappedNow.
            var summary = new AutoMappingReview
            {
                TotalTypes = rows.Count,
                UserChosen = chosen,
                Attempted = attempted,
                MappedNow = review.Count(x => x.State == AutoMapState.HighConfidence),
                Unmapped = review.Count(x => x.State == AutoMapState.Unmapped || x.State == AutoMapState.NotRun),
                ServiceUnavailable = review.Any(x => x.State == AutoMapState.NotRun),
                SkippedReason = skippedReason,
                Rows = review
            };
            return summary;
        }
    }

    /// <summary>One line of the post-analysis review, already resolved to display text.</summary>
    public sealed class AutoMapReviewRow
    {
        public string Key;
        public string Label;
        public string MaterialClass;
        public int ElementCount;
        public double VolumeM3;
        public AutoMapState State;

        /// <summary>Matched material record name. Null when there is no match.</summary>
        public string RecordName;
        public string DatabaseSource;
        public double Confidence;
        public string Reason;
        public bool Partial;

        /// <summary>Secondary line under the label.</summary>
        public string Detail
        {
            get
            {
                string a;
                // Confidence is a 0–1 fraction. For example, 0.874 with 3 elements and 12.43 m3
                // gives "..., match score 87% · 3 elements, 12.4 m3". Math.Round rounds halves to
                // even.
                if (RecordName != null)
                    a = RecordName
                        + (string.IsNullOrEmpty(DatabaseSource) ? "" : ", " + DatabaseSource)
                        + ", match score " + Math.Round(Confidence * 100).ToString(CultureInfo.InvariantCulture) + "%";
                else
                    a = MaterialClass + ", no record";
                // Invariant culture keeps a decimal point whatever the user's locale.
                return a + string.Format(" · {0} element{1}, {2} m3",
                    ElementCount, ElementCount == 1 ? "" : "s", VolumeM3.ToString("F1", CultureInfo.InvariantCulture))
                    + (Partial ? " · price is a class default" : "");
            }
        }
    }

    /// <summary>Everything the review panel needs, in one object.</summary>
    public sealed class AutoMappingReview
    {
        /// <summary>All family types in the model.</summary>
        public int TotalTypes;
        public int UserChosen;
        /// <summary>Rows that actually reached the LLM this run.</summary>
        public int Attempted;
        public int MappedNow;
        public int Unmapped;
        public bool ServiceUnavailable;
        /// <summary>Why the whole LLM step did not happen, in plain words. Null otherwise.</summary>
        public string SkippedReason;

        public bool HasContent
        {
            // Rows starts as an empty list, so a Failed review shows content through SkippedReason
            // alone.
            get { return SkippedReason != null || Rows.Count > 0; }
        }

        public string SummaryText
        {
            get
            {
                // A SkippedReason replaces the counts sentence entirely, but the user-chosen
                // sentence is still appended. Example: 12 of 80 materials ... 9 mapped, 3 still
                // without a match.
                string head = SkippedReason
                    ?? string.Format("{0} of {1} materials had no match and were sent to the AI: {2} mapped, {3} still without a match.",
                        Attempted, TotalTypes, MappedNow, Unmapped);
                if (UserChosen > 0)
                    head += string.Format(" {0} you chose yourself {1} kept as set.", UserChosen, UserChosen == 1 ? "was" : "were");
                return head;
            }
        }

        /// <summary>Run-level failure: the LLM step did not run at all.</summary>
        public static AutoMappingReview Failed(string detail)
        {
            // All counts stay zero and Rows stays empty; only the reason and the service flag are
            // set.
            return new AutoMappingReview
            {
                ServiceUnavailable = true,
                SkippedReason = AutoMapping.FailedRunText(detail)
            };
        }

        public List<AutoMapReviewRow> Rows = new List<AutoMapReviewRow>();
    }

    /// <summary>Keys the current Analyze pass worked on, so the summary is run-scoped.</summary>
    public sealed class AutoMapRun
    {
        public ISet<string> Tried { get; set; }
        public Action<int, int> OnProgress { get; set; }
        public int Attempted { get; set; }

        /// <summary>
        /// Keys that differ only in case count as one key. Tried is supplied from outside and keeps
        /// whatever comparer it was built with.
        /// </summary>
        public HashSet<string> MappedKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Keys the AI service could not be reached for.</summary>
        public HashSet<string> NotRunKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
