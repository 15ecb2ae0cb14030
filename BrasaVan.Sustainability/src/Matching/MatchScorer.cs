/*
 * Ranks candidate carbon records against a material described by a query, and checks an AI-chosen
 * record against that ranking. ScoreAll parses the material name, widens its tokens with concept
 * words, and scores each candidate in ScoreOne as a weighted blend of attribute agreement, word
 * overlap and source tier. It then runs a fixed sequence of passes: some multiply scores, and
 * others mark records excluded with a reason. Best picks the winner from the records left, Referee
 * weighs that winner against the AI's pick and writes a note when it overrides, and Shortlist
 * interleaves per-query rankings into a bounded pool. Every pass changes the same ScoredCandidate
 * objects in place, so the order of passes decides which records are still live when a later rule
 * asks whether a better record competes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Integrations.Environdec;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Matching
{
    // The named criteria for matching a material to a record, in ONE place.
    //
    // A candidate the AI named is used only if it passes these named criteria.
    // Otherwise the best candidate that passes is used instead, and the layer
    // says why.
    public static class MatchScorer
    {
        /// <summary>
        /// A public label for this ranking scheme; nothing in this class reads it.
        /// </summary>
        public const string Version = "rank-v2";

        // The weights of the blended score:
        //   Attribute 0.4 — grade, class, lambda and density a phrase states must agree
        //   Lexical   0.4 — word overlap still separates products within one grade
        //   Tier      0.2 — primary data and source quality
        private const double WAttribute = 0.4;
        private const double WLexical = 0.4;
        /// <summary>
        /// The weights sum to 1 and each part lies between 0 and 1, so a base score also lies
        /// between 0 and 1. Only the 1.5 lifts below can push a score above 1, which is why
        /// ScoreAll clamps Fit.
        /// </summary>
        private const double WTier = 0.2;

        // A record that names no steel form, while one naming the asked form
        // competes: behind, not ruled out.
        internal const double UnknownSteelFormFactor = 0.8;
        // A hollow section of the other production route than the one named.
        internal const double OtherHollowRouteFactor = 0.6;
        // A record read as hollow that does not name a hollow section, while
        // one that does competes.
        internal const double StripOnlyHollowFactor = 0.6;
        // A record that does not cover the product the material names.
        internal const double MissesStatedProductFactor = 0.5;
        // A record not in the unit the material calls for.
        internal const double UnitMismatchFactor = 0.6;
        // A profiled metal sheet is counted by its own area: the generic
        // dataset's per-m² records are lifted when other per-m² sources compete.
        internal const double ProfiledSheetSourceFactor = 1.5;
        // A chosen reference record, for the product words it is named for.
        internal const double ReferenceRecordFactor = 1.5;
        // A per-m3 record agrees with a stated density when it is within
        // this fraction of it. A record stating no density does not agree.
        internal const double StatedDensityTolerance = 0.25;
        // The nearest per-m3 row is kept only over rows that are further from
        // the stated density by more than this.
        internal const double DensityStepMargin = 0.05;
        // The unit preference applies only when a record in that unit fits the
        // name within this margin of the best fit.
        internal const double UnitPreferenceNameFitMargin = 0.3;

        /// <summary>
        /// A property, so it reads the current default each time; Best and MedianOfTiedVariants
        /// compare record grades to it case-insensitively.
        /// </summary>
        internal static string DefaultConcreteGrade => MatchingDefaults.Default.ConcreteGrade.Grade;

        /// <summary>
        /// True only when the trimmed class is Steel or Metal (any case) and the category contains
        /// a framing word. For example, ("metal", "Structural Framing") gives true, while ("Steel",
        /// "Floors") gives false.
        /// </summary>
        public static bool IsSteelSection(string materialClass, string category)
        {
            // A null class becomes empty and fails both comparisons, so the result is false.
            string cls = (materialClass ?? "").Trim();
            if (!cls.Equals("Steel", StringComparison.OrdinalIgnoreCase) && !cls.Equals("Metal", StringComparison.OrdinalIgnoreCase)) return false;
            string cat = (category ?? "").ToLowerInvariant();
            return cat.Contains("framing") || cat.Contains("column") || cat.Contains("beam") || cat.Contains("joist")
                || cat.Contains("brace") || cat.Contains("truss");
        }

        /// <summary>
        /// Returns one ScoredCandidate per input candidate in input order, with excluded ones kept
        /// and carrying a reason; callers filter on Excluded. Most exclusion passes here act only
        /// when at least one record would still survive, so no single rule of that kind empties the
        /// list.
        /// </summary>
        public static List<ScoredCandidate> ScoreAll(MatchQuery query, IEnumerable<MaterialData> candidates)
        {
            // Builds a fresh query carrying the inferred class, so every later step and every
            // QualityLadder call sees the same effective class and the caller's object is left
            // unchanged.
            query = new MatchQuery
            {
                MaterialClass = MaterialClassInference.Effective(query.MaterialClass, query.MaterialName, query.Category),
                MaterialName = query.MaterialName,
                Category = query.Category,
                Market = query.Market,
            };
            // Materialised once because the candidates are enumerated many times below, both in
            // the grade lookup and in each pass.
            IReadOnlyList<MaterialData> list = candidates as IReadOnlyList<MaterialData> ?? candidates.ToList();
            MaterialAttributes q = MaterialAttributeParser.Parse(query.MaterialName);

            // A cylinder strength that is not a Eurocode class is read as the
            // class a candidate names for it.
            if (q.StatedCylinderMPa.HasValue && !MaterialAttributeParser.IsEurocodeCylinderStrength(q.StatedCylinderMPa.Value))
            {
                // Takes the first candidate in list order whose concrete class has a cylinder
                // strength within 0.5 MPa of the stated one. For example, a stated 28 MPa would
                // adopt a class a candidate names with a 28 MPa cylinder. If no candidate
                // qualifies, the parsed grade stays as it was.
                string grade = list
                    .Select(c => MaterialAttributeParser.ConcreteClassIn(c.Name))
                    .FirstOrDefault(g => g != null && Math.Abs(MaterialAttributeParser.CylinderOf(g) - q.StatedCylinderMPa.Value) < 0.5);
                if (grade != null) q.ConcreteGrade = grade;
            }

            var qTokens = new HashSet<string>(q.Tokens, StringComparer.Ordinal);
            SteelForm steelForm = SteelFormOf(query, q);
            // Only one concept source applies, checked in this priority: a named steel form, then
            // a steel section category, then the class default.
            if (steelForm != SteelForm.None)
            {
                foreach (string token in SteelFormConcept[steelForm]) qTokens.Add(token);
            }
            else if (IsSteelSection(query.MaterialClass, query.Category))
            {
                foreach (string token in SteelSectionConcept) qTokens.Add(token);
            }
            else if (!string.IsNullOrWhiteSpace(query.MaterialClass) && DefaultConceptTokens.TryGetValue(query.MaterialClass, out string[] concept))
            {
                foreach (string token in concept) qTokens.Add(token);
            }

            // The product forms that the name, category or class allow. ScoreOne gates records
            // whose forms fall outside these forms, ignoring Profile. A hollow steel form also
            // allows Pipe, so tube and pipe records are not gated.
            ProductForm licensed = q.Forms | FormsImpliedBy(query.Category, query.MaterialClass);
            if (steelForm == SteelForm.Hollow) licensed |= ProductForm.Pipe;

            var qGroups = new List<string[][]>(q.Groups);
            // Each added concept word becomes its own one-row group, so lexical recall counts it
            // as a separate group to cover. For example, 2 parsed groups plus 3 concept words
            // means recall divides by 5.
            foreach (string token in qTokens.Where(t => !q.Tokens.Contains(t))) qGroups.Add(new[] { new[] { token } });

            List<ScoredCandidate> scored = list.Select(c => ScoreOne(query, q, qTokens, qGroups, licensed, steelForm, c)).ToList();

            // For glass in a window or door category, the window words are dropped, so glazing
            // records are not scaled down for lacking them.
            HashSet<string> stated = StatedProductTokens(q, query.MaterialClass);
            if (IsOpeningCategory(query.Category) && string.Equals(query.MaterialClass, "Glass", StringComparison.OrdinalIgnoreCase))
                stated.ExceptWith(new[] { "window", "windows", "gluggi", "gluggar", "fenster" });

            // Runs before the stated-product preference, so that any record readmitted here gets
            // CoversStatedProduct set and is scored with the others.
            ReadmitFormGatedCoveringStatedProduct(stated, scored);
            ApplyStatedProductPreference(stated, scored);
            // Sets InPreferredUnit, which Referee reads later. For openings it excludes records
            // instead of scaling them.
            ApplyUnitPreference(PreferredUnits(query), scored, IsOpeningCategory(query.Category));
            ApplyProfiledSheetSourceOrder(query, scored);
            ApplyReferenceRecordPreference(query, scored);
            ApplySteelFormPreference(steelForm, scored);
            ApplyHollowRoutePreference(query.MaterialName, steelForm, scored);
            ApplyDoorProductPreference(query.Category, scored);

            // The plausibility and declared-unit checks come after the score passes and look only
            // at records still live; they apply even if no record survives.
            foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
            {
                string violation = PlausibilityBands.Violation(s.Candidate);
                if (violation == null) continue;
                s.Excluded = true;
                s.ExclusionReason = violation;
            }

            foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
            {
                string conflict = QualityLadder.DeclaredUnitConflict(s.Candidate);
                if (conflict == null) continue;
                s.Excluded = true;
                s.ExclusionReason = conflict;
            }

            if (IsOpeningCategory(query.Category))
            {
                var openingConflicts = scored
                    .Where(s => !s.Excluded)
                    .Select(s => (Candidate: s, Reason: QualityLadder.OpeningConflict(query, s.Candidate)))
                    .ToList();
                // Opening conflicts are applied only when at least one live record has none; if
                // every record conflicts, all of them are kept.
                if (openingConflicts.Any(c => c.Reason == null))
                {
                    foreach (var conflict in openingConflicts.Where(c => c.Reason != null))
                    {
                        conflict.Candidate.Excluded = true;
                        conflict.Candidate.ExclusionReason = conflict.Reason;
                    }
                }
            }

            // The membrane and density passes see the list after the exclusions above, so their "a
            // per-m2 record competes" checks count only survivors.
            ApplyMembraneByArea(query, scored);
            ApplyStatedDensity(query, scored);

            // Variant mixes are excluded only when a non-variant record is still live.
            if (scored.Any(s => !s.Excluded && !QualityLadder.UnaskedVariant(query, s.Candidate)))
            {
                foreach (ScoredCandidate s in scored.Where(s => !s.Excluded && QualityLadder.UnaskedVariant(query, s.Candidate)))
                {
                    s.Excluded = true;
                    s.ExclusionReason = "a variant (low-carbon or exposure-class mix) the material does not name";
                }
            }

            Func<ScoredCandidate, bool> unnamedProducer = s => EnvirondecProducer.IsUnnamedSingleProducer(query.MaterialName, s.Candidate);
            // True for a window or door category when no live record from a producer the name
            // allows names an opening. In that case the single-producer opening products are
            // spared below, so that some opening product remains.
            bool keepOpeningProducts = IsOpeningCategory(query.Category)
                && !scored.Any(s => !s.Excluded && !unnamedProducer(s) && QualityLadder.NamesOpening(s.Candidate));
            if (scored.Any(s => !s.Excluded && !unnamedProducer(s)))
            {
                foreach (ScoredCandidate s in scored.Where(s => !s.Excluded && unnamedProducer(s)))
                {
                    if (keepOpeningProducts && EnvirondecMapper.IsOpeningProduct(s.Candidate)) continue;
                    s.Excluded = true;
                    s.ExclusionReason = "a single producer's EPD the material does not name";
                }
            }

            // For example, a score of 0.8 lifted by 1.5 gives 1.2, which Fit clamps to 1. This is
            // set on every result, excluded ones included, before QualityLadder.Apply sees the
            // full list.
            foreach (ScoredCandidate s in scored) s.Fit = Math.Min(1d, s.Score);
            QualityLadder.Apply(query, scored);
            return scored;
        }

        /// <summary>
        /// Returns null only when there is no AI pick; otherwise it returns either the pick or the
        /// best-scored record. The note stays null when the pick is kept and explains the reason
        /// when it is overridden.
        /// </summary>
        public static MaterialData Referee(MatchQuery query, MaterialData aiPick, IEnumerable<MaterialData> pool, out string note)
        {
            note = null;
            if (aiPick == null) return null;

            List<MaterialData> candidates = (pool ?? Enumerable.Empty<MaterialData>()).Where(c => c != null).ToList();
            // The pick is added by reference when the pool lacks it, so that it is judged
            // alongside the pool.
            if (!candidates.Any(c => ReferenceEquals(c, aiPick))) candidates.Add(aiPick);

            List<MaterialData> view = MaterialEnrichmentService.AnalysisView(candidates, query);
            // If nothing survives scoring, the AI's pick stands, with no note.
            ScoredCandidate best = Best(ScoreAll(query, view));
            if (best == null) return aiPick;
            // A different object with the same name and source (both compared case-insensitively,
            // with null sources equal) counts as the same record and keeps the pick.
            if (ReferenceEquals(best.Candidate, aiPick) || SameRecord(best.Candidate, aiPick)) return aiPick;

            if (!MaterialEnrichmentService.RelevantFor(candidates, query).Any(c => ReferenceEquals(c, aiPick)))
            {
                note = "Chosen by the matching checks: the AI's pick \"" + aiPick.Name + "\" fails them (not a plausible record for this material)";
                return best.Candidate;
            }

            // The analysis view may omit the pick, so it is appended before rescoring to obtain
            // its own exclusion reason; First below therefore always finds it.
            IEnumerable<MaterialData> withPick = view.Any(c => ReferenceEquals(c, aiPick)) ? view : view.Append(aiPick);
            ScoredCandidate pick = ScoreAll(query, withPick).First(s => ReferenceEquals(s.Candidate, aiPick));
            if (pick.Excluded)
            {
                note = "Chosen by the matching checks: the AI's pick \"" + aiPick.Name + "\" fails them (" + pick.ExclusionReason + ")";
                return best.Candidate;
            }

            // InPreferredUnit is null when no unit is preferred or when the record was excluded
            // before the unit pass. Only an explicit false against an explicit true overrides the
            // pick here.
            if (pick.InPreferredUnit == false && best.InPreferredUnit == true)
            {
                note = "Chosen by the matching checks: the AI's pick \"" + aiPick.Name + "\" is not in the unit this material calls for";
                return best.Candidate;
            }

            string effectiveClass = MaterialClassInference.Effective(query.MaterialClass, query.MaterialName, query.Category);
            MaterialAttributes parsed = MaterialAttributeParser.Parse(query.MaterialName);
            bool namesSteelForm = SteelFormOf(new MatchQuery { MaterialClass = effectiveClass, MaterialName = query.MaterialName, Category = query.Category }, parsed) != SteelForm.None;
            bool isConcrete = string.Equals(effectiveClass, "Concrete", StringComparison.OrdinalIgnoreCase);
            // A pick that passes every check is kept unless the material names a steel form or is
            // concrete; for those, the scored best wins even over a passing pick.
            if (!namesSteelForm && !isConcrete) return aiPick;

            note = "Chosen by the matching checks over the AI's pick \"" + aiPick.Name + "\"";
            return best.Candidate;
        }

        /// <summary>
        /// Null sources compare as empty strings, so two records without a source match on name
        /// alone.
        /// </summary>
        private static bool SameRecord(MaterialData a, MaterialData b) =>
            string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Source ?? "", b.Source ?? "", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A blank material name falls back to the family and type joined by a space; otherwise the
        /// name is returned, plus a possible hollow-section hint.
        /// </summary>
        public static string QueryName(string materialName, string familyName, string typeName)
        {
            if (string.IsNullOrWhiteSpace(materialName)) return (familyName + " " + typeName).Trim();
            return materialName + SteelProductHint(materialName, familyName, typeName);
        }

        /// <summary>
        /// Appends " hollow section" only when the name contains a steel word, the name itself
        /// names no steel form, and the family and type parse as hollow. The hint lets the name
        /// carry a form that is stated only on the family.
        /// </summary>
        private static string SteelProductHint(string materialName, string familyName, string typeName)
        {
            if (!SteelWordRx.IsMatch(materialName)) return string.Empty;
            if (MaterialAttributeParser.Parse(materialName).SteelForm != SteelForm.None) return string.Empty;
            return MaterialAttributeParser.Parse(familyName + " " + typeName).SteelForm == SteelForm.Hollow ? " hollow section" : string.Empty;
        }

        /// <summary>
        /// None unless the class is Steel or Metal. In a steel-section category it returns whatever
        /// form the name states, which may be None. Outside sections, only a hollow form in a
        /// category containing "foundation" survives; for example, ("Steel", "Walls", "hollow ...")
        /// gives None.
        /// </summary>
        public static SteelForm SteelFormOf(MatchQuery query, MaterialAttributes parsedName = null)
        {
            string cls = query?.MaterialClass ?? "";
            bool isSteel = cls.Equals("Steel", StringComparison.OrdinalIgnoreCase) || cls.Equals("Metal", StringComparison.OrdinalIgnoreCase);
            if (!isSteel) return SteelForm.None;
            // A caller that has already parsed the name passes it in to avoid parsing it again.
            SteelForm form = (parsedName ?? MaterialAttributeParser.Parse(query.MaterialName)).SteelForm;
            if (IsSteelSection(cls, query.Category)) return form;
            bool foundation = (query.Category ?? "").IndexOf("foundation", StringComparison.OrdinalIgnoreCase) >= 0;
            return foundation && form == SteelForm.Hollow ? form : SteelForm.None;
        }

        /// <summary>
        /// Acts only when some live record's form equals the asked one. ScoreOne has already
        /// excluded records that name another form, so live records either match or name none.
        /// Those naming none are scaled by 0.8; for example, 0.7 becomes 0.56.
        /// </summary>
        private static void ApplySteelFormPreference(SteelForm asked, List<ScoredCandidate> scored)
        {
            if (asked == SteelForm.None) return;
            Dictionary<ScoredCandidate, SteelForm> forms = scored
                .Where(s => !s.Excluded)
                .ToDictionary(s => s, s => MaterialAttributeParser.ParseRecord(s.Candidate.Name).SteelForm);
            if (!forms.Values.Contains(asked)) return;

            foreach (KeyValuePair<ScoredCandidate, SteelForm> entry in forms.Where(kv => kv.Value == SteelForm.None))
                entry.Key.Score *= UnknownSteelFormFactor;

            // For hollow, a record the parser reads as hollow but whose name lacks an explicit
            // hollow word (tube, pipe, RHS and so on) drops by a further 0.6, but only while an
            // explicit one competes.
            if (asked == SteelForm.Hollow && forms.Keys.Any(s => ExplicitHollowRx.IsMatch(s.Candidate.Name ?? "")))
            {
                foreach (ScoredCandidate s in forms.Keys.Where(s => !ExplicitHollowRx.IsMatch(s.Candidate.Name ?? "") && forms[s] == SteelForm.Hollow))
                    s.Score *= StripOnlyHollowFactor;
            }
        }

        /// <summary>
        /// Applies only to a hollow ask whose name states exactly one route, and only when a live
        /// explicit-hollow record names that same route. Records naming the other route are then
        /// scaled by 0.6; records naming neither route or both are untouched.
        /// </summary>
        private static void ApplyHollowRoutePreference(string materialName, SteelForm asked, List<ScoredCandidate> scored)
        {
            if (asked != SteelForm.Hollow) return;
            HollowRoute route = HollowRouteOf(materialName);
            if (route == HollowRoute.None) return;
            List<ScoredCandidate> hollow = scored
                .Where(s => !s.Excluded && ExplicitHollowRx.IsMatch(s.Candidate.Name ?? ""))
                .ToList();
            if (!hollow.Any(s => HollowRouteOf(s.Candidate.Name) == route)) return;
            foreach (ScoredCandidate s in hollow.Where(s =>
            {
                HollowRoute own = HollowRouteOf(s.Candidate.Name);
                return own != HollowRoute.None && own != route;
            }))
                s.Score *= OtherHollowRouteFactor;
        }

        private static void ApplyDoorProductPreference(string category, List<ScoredCandidate> scored)
        {
            // Matches "door" anywhere in the category, case-insensitively. Once any live record
            // names a door or window, every live record that does not is excluded.
            if (!IsDoorCategory(category)) return;
            List<ScoredCandidate> live = scored.Where(s => !s.Excluded).ToList();
            if (!live.Any(s => QualityLadder.NamesOpening(s.Candidate))) return;
            foreach (ScoredCandidate s in live.Where(s => !QualityLadder.NamesOpening(s.Candidate)))
            {
                s.Excluded = true;
                s.ExclusionReason = "not a door or window, while door records compete";
            }
        }

        // The production route a hollow-section record names: None when it
        // names neither route or both.
        public enum HollowRoute { None, ColdFormed, HotFinished }

        /// <summary>
        /// When both patterns match, or neither does, the route is None. For example, a name with
        /// both "welded" and "seamless" gives None.
        /// </summary>
        public static HollowRoute HollowRouteOf(string name)
        {
            bool cold = ColdFormedRx.IsMatch(name ?? "");
            bool hot = HotFinishedRx.IsMatch(name ?? "");
            return cold == hot ? HollowRoute.None : cold ? HollowRoute.ColdFormed : HollowRoute.HotFinished;
        }

        /// <summary>
        /// Builds the stems of lexicon terms plus fixed board and insulation words, then removes
        /// plain material words, so that naming "concrete" or "steel" alone never counts as stating
        /// a product.
        /// </summary>
        private static HashSet<string> BuildProductWords()
        {
            IEnumerable<string> words = MaterialTermLexicon.EnglishTerms
                .Concat(MaterialTermLexicon.FormWords)
                .Concat(new[] { "plywood", "glulam", "clt", "lvl", "osb", "mdf", "block", "brick", "wool", "board", "panel", "sheet", "profile" })
                .Concat(new[] { "eps", "xps", "pir", "pur", "polystyrene", "bitumen" });
            var stems = new HashSet<string>(words.Select(w => MaterialAttributeParser.Stem(w)), StringComparer.Ordinal);
            stems.ExceptWith(GenericMaterialWords);
            return stems;
        }

        /// <summary>
        /// When the name's tokens include no product word, the record's kind tokens from
        /// RecordContext are merged in, so a record named only by material can still cover a
        /// product. The merge goes into a new set, leaving the parsed tokens unchanged.
        /// </summary>
        internal static HashSet<string> RecordWords(MaterialData record)
        {
            HashSet<string> tokens = MaterialAttributeParser.ParseRecord(record?.Name).Tokens;
            if (tokens.Overlaps(ProductWords)) return tokens;
            HashSet<string> kind = RecordContext.KindTokens(record);
            if (kind.Count == 0) return tokens;
            var words = new HashSet<string>(tokens, StringComparer.Ordinal);
            words.UnionWith(kind);
            return words;
        }

        /// <summary>
        /// The material's product words minus its class's default concept words. For example, for
        /// class Insulation, "wool" is dropped, since the concept expansion already adds it.
        /// </summary>
        internal static HashSet<string> StatedProductTokens(MaterialAttributes q, string materialClass)
        {
            var stated = new HashSet<string>(q.Tokens.Where(ProductWords.Contains), StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(materialClass) && DefaultConceptTokens.TryGetValue(materialClass, out string[] concept))
                stated.ExceptWith(concept);
            return stated;
        }

        /// <summary>
        /// Acts only when no live record covers a stated product word. It then brings back
        /// form-gated records that do cover one, at half their score before gating; for example,
        /// 0.62 becomes 0.31. Records excluded for any other reason stay excluded.
        /// </summary>
        private static void ReadmitFormGatedCoveringStatedProduct(HashSet<string> stated, List<ScoredCandidate> scored)
        {
            if (stated.Count == 0) return;
            Func<ScoredCandidate, bool> covers = s => RecordWords(s.Candidate).Overlaps(stated);
            if (scored.Any(s => !s.Excluded && covers(s))) return;
            foreach (ScoredCandidate s in scored.Where(s => s.Excluded && s.FormGated && covers(s)))
            {
                s.Excluded = false;
                s.ExclusionReason = null;
                s.Score = s.FormGatedScore * 0.5;
            }
        }

        /// <summary>
        /// Sets CoversStatedProduct on live records only, so excluded ones keep null and are
        /// skipped by the == false test below. Records that miss the product are halved only when
        /// some record covers it.
        /// </summary>
        private static void ApplyStatedProductPreference(HashSet<string> stated, List<ScoredCandidate> scored)
        {
            if (stated.Count == 0) return;
            foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
                s.CoversStatedProduct = RecordWords(s.Candidate).Overlaps(stated);
            if (!scored.Any(s => s.CoversStatedProduct == true)) return;
            foreach (ScoredCandidate s in scored.Where(s => s.CoversStatedProduct == false))
                s.Score *= MissesStatedProductFactor;
        }

        internal static bool IsOpeningCategory(string category)
        {
            string cat = (category ?? "").ToLowerInvariant();
            return cat.Contains("window") || cat.Contains("door");
        }

        internal static bool IsDoorCategory(string category) =>
            (category ?? "").IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The first matching rule wins, so the order matters, and null means no preference.
        /// Because &amp;&amp; binds tighter than ||, a surface class gets per-m2 even when a bulk
        /// word appears, while a surface word needs the absence of one. For example, "concrete roof
        /// tile" skips the surface rule and gets m3 then kg.
        /// </summary>
        internal static string[] PreferredUnits(MatchQuery query)
        {
            string text = NameAndTranslation(query);
            string cls = query.MaterialClass ?? "";
            bool bulk = BulkWords.Any(text.Contains);
            if (cls == "Window" || cls == "Door" || IsOpeningCategory(query.Category)) return new[] { "kgCO2e/m2" };
            if (IsProfiledSheet(text)) return new[] { "kgCO2e/m2" };
            // Checked before the linear words, so "steel pipe" in a framing category prefers
            // per-kg rather than per-metre.
            if (IsSteelSection(cls, query.Category)) return new[] { "kgCO2e/kg", "kgCO2e/m3" };
            if (LinearWords.Any(text.Contains)) return new[] { "kgCO2e/m" };
            if (BoardWords.Any(text.Contains) && !bulk) return new[] { "kgCO2e/kg", "kgCO2e/m3" };
            if (SurfaceClasses.Contains(cls) || SurfaceWords.Any(text.Contains) && !bulk) return new[] { "kgCO2e/m2" };
            if (BulkClasses.Contains(cls) || bulk) return new[] { "kgCO2e/m3", "kgCO2e/kg" };
            return null;
        }

        /// <summary>
        /// Lowercases the raw name together with the parser's tokens, so the substring lists match
        /// either the phrase as written or its parsed words.
        /// </summary>
        private static string NameAndTranslation(MatchQuery query) =>
            (query.MaterialName + " " + string.Join(" ", MaterialAttributeParser.Parse(query.MaterialName).Tokens)).ToLowerInvariant();

        /// <summary>
        /// A bulk word cancels the match; for example, "concrete on profiled deck" is not a
        /// profiled sheet.
        /// </summary>
        private static bool IsProfiledSheet(string nameAndTranslation) =>
            ProfiledWords.Any(nameAndTranslation.Contains) && !BulkWords.Any(nameAndTranslation.Contains);

        private static bool IsGenericDatasetSource(string source) =>
            (source ?? "").IndexOf("kobaudat", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Among live per-m2 records, the generic dataset's records are lifted by 1.5, but only
        /// when a per-m2 record from another source also competes. If only generic per-m2 records
        /// exist, no record is lifted.
        /// </summary>
        private static void ApplyProfiledSheetSourceOrder(MatchQuery query, List<ScoredCandidate> scored)
        {
            if (!IsProfiledSheet(NameAndTranslation(query))) return;
            List<ScoredCandidate> perArea = scored
                .Where(s => !s.Excluded && string.Equals(CarbonUnits.Normalize(s.Candidate.CarbonUnit), "kgCO2e/m2", StringComparison.Ordinal))
                .ToList();
            if (!perArea.Any(s => !IsGenericDatasetSource(s.Candidate.Source))) return;
            foreach (ScoredCandidate s in perArea.Where(s => IsGenericDatasetSource(s.Candidate.Source)))
                s.Score *= ProfiledSheetSourceFactor;
        }

        /// <summary>
        /// For each reference whose product word appears in the name or tokens, the live record
        /// with exactly that name, from a source containing its database, is lifted by 1.5. For
        /// example, "gypsum board" lifts it, while "fire gypsum board" does not, because "fire" is
        /// a special-board word.
        /// </summary>
        private static void ApplyReferenceRecordPreference(MatchQuery query, List<ScoredCandidate> scored)
        {
            string name = (query.MaterialName ?? "").ToLowerInvariant();
            string translation = string.Join(" ", MaterialAttributeParser.Parse(query.MaterialName).Tokens).ToLowerInvariant();
            string text = name + " " + translation;
            foreach (ReferenceRecord reference in ReferenceRecords)
            {
                if (!reference.ProductWords.Any(text.Contains)) continue;
                if (SpecialBoardWords.Any(text.Contains)) continue;
                foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
                {
                    if (string.Equals(s.Candidate.Name, reference.RecordName, StringComparison.OrdinalIgnoreCase)
                        && (s.Candidate.Source ?? "").IndexOf(reference.Database, StringComparison.OrdinalIgnoreCase) >= 0)
                        s.Score *= ReferenceRecordFactor;
                }
            }
        }

        // A membrane is counted by area, unless the phrase names a faced
        // product or a bulk material.
        internal static bool IsMembrane(MatchQuery query)
        {
            string text = NameAndTranslation(query);
            // The membrane and faced-product words are matched as whole letter runs, while the
            // bulk words are matched as substrings of the whole text.
            var words = new HashSet<string>(WordsRx.Matches(text).Cast<Match>().Select(m => m.Value), StringComparer.Ordinal);
            return words.Overlaps(MembraneWords) && !words.Overlaps(FacedProductWords) && !BulkWords.Any(text.Contains);
        }

        /// <summary>
        /// Acts only when a live per-m2 record names a membrane word. It then excludes every live
        /// record not per m2; per-m2 records without a membrane word are kept.
        /// </summary>
        private static void ApplyMembraneByArea(MatchQuery query, List<ScoredCandidate> scored)
        {
            if (!IsMembrane(query)) return;
            List<ScoredCandidate> live = scored.Where(s => !s.Excluded).ToList();
            if (live.Count == 0) return;
            if (!live.Any(s => IsPerSquareMetre(s) && NamesMembrane(s))) return;
            foreach (ScoredCandidate s in live.Where(s => !IsPerSquareMetre(s)))
            {
                s.Excluded = true;
                s.ExclusionReason = "a film or membrane is counted by area; this record is not per m2";
            }
        }

        /// <summary>
        /// Works in two stages. First, among live per-m3 records with a density, it keeps those
        /// whose relative distance from the stated density is within 0.05 of the closest. Second,
        /// if a per-kg record fits the name nearly as well as the best, it excludes per-m3 records
        /// beyond 25% of the stated density or stating none.
        /// </summary>
        private static void ApplyStatedDensity(MatchQuery query, List<ScoredCandidate> scored)
        {
            double? stated = MaterialEnrichmentService.DensityStatedInLayerName(query.MaterialName);
            if (!stated.HasValue) return;
            List<ScoredCandidate> live = scored.Where(s => !s.Excluded).ToList();
            if (live.Count == 0) return;
            // Taken over the live set on entry, before the first stage removes anything.
            double bestLexical = live.Max(s => s.Lexical);
            Func<ScoredCandidate, double> deviation = s => Math.Abs(s.Candidate.Density - stated.Value) / stated.Value;

            List<ScoredCandidate> perVolume = live.Where(s => UnitOf(s) == "kgCO2e/m3" && s.Candidate.Density > 0d).ToList();
            if (perVolume.Count > 1)
            {
                double closest = perVolume.Min(deviation);
                // Stated 700: records at 710 (0.014 off), 670 (0.043) and 900 (0.286). The closest
                // plus the margin is 0.064, so 670 stays and 900 is excluded. This stage needs at
                // least two per-m3 records with a density.
                foreach (ScoredCandidate s in perVolume.Where(s => deviation(s) > closest + DensityStepMargin))
                {
                    s.Excluded = true;
                    s.ExclusionReason = string.Format("the material states {0:0} kg/m3; a record closer to it is listed ({1:0} kg/m3 here)", stated.Value, s.Candidate.Density);
                }
                live = scored.Where(s => !s.Excluded).ToList();
            }

            // Stage two runs only when some per-kg record has a lexical score within 0.3 of the
            // best, so a per-kg record the name does not fit never triggers it.
            if (!live.Any(s => UnitOf(s) == "kgCO2e/kg" && s.Lexical >= bestLexical - UnitPreferenceNameFitMargin)) return;
            foreach (ScoredCandidate s in live.Where(s => UnitOf(s) == "kgCO2e/m3"))
            {
                double density = s.Candidate.Density;
                // For example, with 700 stated, a record at 860 is 0.229 off and is kept, while
                // one at 900 is 0.286 off and is excluded.
                if (density > 0d && Math.Abs(density - stated.Value) / stated.Value <= StatedDensityTolerance) continue;
                s.Excluded = true;
                s.ExclusionReason = density > 0d
                    ? string.Format("the material states {0:0} kg/m3; this per-m3 record is at {1:0} kg/m3", stated.Value, density)
                    : string.Format("the material states {0:0} kg/m3; this per-m3 record states no density", stated.Value);
            }
        }

        /// <summary>
        /// Marks live records for whether their normalised unit is preferred. Outside openings,
        /// records in another unit are scaled by 0.6 only if some preferred-unit record has a
        /// lexical score within 0.3 of the best. For example, with a best of 0.9, a preferred-unit
        /// record at 0.65 triggers it and one at 0.55 does not.
        /// </summary>
        private static void ApplyUnitPreference(string[] preferred, List<ScoredCandidate> scored, bool opening = false)
        {
            if (preferred == null) return;
            foreach (ScoredCandidate s in scored.Where(s => !s.Excluded))
                s.InPreferredUnit = preferred.Contains(CarbonUnits.Normalize(s.Candidate.CarbonUnit));
            List<ScoredCandidate> live = scored.Where(s => !s.Excluded).ToList();
            if (live.Count == 0) return;
            double bestLexical = live.Max(s => s.Lexical);
            if (!opening && !live.Any(s => s.InPreferredUnit == true && s.Lexical >= bestLexical - UnitPreferenceNameFitMargin)) return;

            if (opening)
            {
                // Openings skip the name-fit margin: once any per-m2 record is live, every live
                // record in another unit is excluded.
                if (!live.Any(s => s.InPreferredUnit == true)) return;
                foreach (ScoredCandidate s in live.Where(s => s.InPreferredUnit == false))
                {
                    s.Excluded = true;
                    s.ExclusionReason = "an opening is counted by area; this record is not per m2";
                }
            }
            else
            {
                // Only records marked false just above are hit, since InPreferredUnit stays null
                // on records that were already excluded.
                foreach (ScoredCandidate s in scored.Where(s => s.InPreferredUnit == false))
                    s.Score *= UnitMismatchFactor;
            }
        }

        /// <summary>
        /// Takes each query's top record, then each query's second record, and so on, skipping
        /// names already picked (case-insensitive), until maxTotal is reached or every list runs
        /// out. For example, lists [A,B] and [A,C] with a maximum of 3 give A, B, C.
        /// </summary>
        public static List<MaterialData> Shortlist(IEnumerable<MatchQuery> queries, IReadOnlyList<MaterialData> pool, int maxTotal)
        {
            var picked = new List<MaterialData>();
            if (pool == null || pool.Count == 0 || maxTotal <= 0) return picked;

            // Each query's list holds only its non-excluded records, by score descending, with
            // shorter names first on ties.
            List<List<MaterialData>> ranked = (queries ?? Enumerable.Empty<MatchQuery>())
                .Select(q => ScoreAll(q, pool)
                    .Where(s => !s.Excluded)
                    .OrderByDescending(s => s.Score)
                    .ThenBy(s => (s.Candidate.Name ?? "").Length)
                    .Select(s => s.Candidate)
                    .ToList())
                .ToList();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int rank = 0; picked.Count < maxTotal; rank++)
            {
                bool any = false;
                foreach (List<MaterialData> list in ranked)
                {
                    if (rank >= list.Count) continue;
                    any = true;
                    if (seen.Add(list[rank].Name ?? "")) picked.Add(list[rank]);
                    if (picked.Count >= maxTotal) break;
                }
                if (!any) break;
            }
            return picked;
        }

        /// <summary>
        /// Among live records, orders by score, then default concrete grade first, then shorter
        /// name. The median-of-ties rule may replace the top record, and the result is null when
        /// nothing is live.
        /// </summary>
        public static ScoredCandidate Best(IEnumerable<ScoredCandidate> scored)
        {
            List<ScoredCandidate> ordered = scored
                .Where(s => !s.Excluded)
                .OrderByDescending(s => s.Score)
                .ThenByDescending(s => IsDefaultConcreteGrade(s.Candidate.Name))
                .ThenBy(s => (s.Candidate.Name ?? "").Length)
                .ToList();
            return MedianOfTiedVariants(ordered) ?? ordered.FirstOrDefault();
        }

        // Three or more records tied at the top in one unit: the median carbon
        // figure stands for them, unless the top one is the default grade.
        private static ScoredCandidate MedianOfTiedVariants(List<ScoredCandidate> ordered)
        {
            // Needs at least three records whose scores equal the top score within 1e-9, all with
            // the same raw carbon unit (case-insensitive). They are sorted by carbon, and the
            // index (n-1)/2 takes the lower middle. For example, with four tied records at 10, 12,
            // 15 and 20, it returns 12.
            if (ordered.Count < 3) return null;
            ScoredCandidate first = ordered[0];
            // The sort already puts a default-grade record first among ties, so it wins directly
            // rather than being replaced by a median.
            if (IsDefaultConcreteGrade(first.Candidate.Name)) return null;
            List<ScoredCandidate> tied = ordered.TakeWhile(s => Math.Abs(s.Score - first.Score) < 1e-9).ToList();
            if (tied.Count < 3 || tied.Any(s => !string.Equals(s.Candidate.CarbonUnit, first.Candidate.CarbonUnit, StringComparison.OrdinalIgnoreCase))) return null;
            List<ScoredCandidate> byCarbon = tied
                .OrderBy(s => s.Candidate.EmbodiedCarbon)
                .ThenBy(s => (s.Candidate.Name ?? "").Length)
                .ToList();
            return byCarbon[(byCarbon.Count - 1) / 2];
        }

        private static bool IsDefaultConcreteGrade(string name) =>
            string.Equals(MaterialAttributeParser.ParseRecord(name).ConcreteGrade, DefaultConcreteGrade, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the exclusion checks in order, and the first one that fails returns with its reason
        /// while Score is still unset. A record that passes them all gets a weighted score; a
        /// form-gated record keeps that score in FormGatedScore for possible readmission, with
        /// Score set to 0.
        /// </summary>
        private static ScoredCandidate ScoreOne(MatchQuery query, MaterialAttributes q, HashSet<string> qTokens, List<string[][]> qGroups, ProductForm licensed, SteelForm steelForm, MaterialData c)
        {
            var result = new ScoredCandidate { Candidate = c };
            MaterialAttributes record = MaterialAttributeParser.ParseRecord(c.Name);

            if (QualityLadder.IsProjectSpecific(c)) return Exclude(result, "project-specific EPD, valid only for its own project");

            // In a door category, a record naming a door or window skips the class check, so
            // opening products of another material class can still compete.
            string classConflict = IsDoorCategory(query.Category) && QualityLadder.NamesOpening(c)
                ? null
                : QualityLadder.ClassConflict(MaterialClassInference.Effective(query.MaterialClass, query.MaterialName, query.Category), c);
            if (classConflict != null) return Exclude(result, classConflict);

            string effectiveClass = MaterialClassInference.Effective(query.MaterialClass, query.MaterialName, query.Category);
            string familyConflict = QualityLadder.FamilyConflict(effectiveClass, c);
            if (familyConflict != null) return Exclude(result, familyConflict);

            string unnamedVariant = QualityLadder.UnnamedVariant(query.MaterialName, c);
            if (unnamedVariant != null) return Exclude(result, unnamedVariant);

            string attributeConflict = AttributeConflict(q, record);
            if (attributeConflict != null) return Exclude(result, attributeConflict);

            // A record is excluded only when both sides name a steel form and the forms differ; a
            // record naming no form passes on to the preference pass.
            if (steelForm != SteelForm.None && record.SteelForm != SteelForm.None && record.SteelForm != steelForm)
                return Exclude(result, string.Format("steel product {0} vs asked {1}", record.SteelForm, steelForm));

            // In steel-section categories, a record with a thin-gauge word the query tokens lack
            // is excluded. For example, "galvanised steel sheet" against "steel beam" is excluded,
            // but passes against "galvanised steel". Explicit hollow records under a hollow ask
            // are exempt.
            bool explicitHollow = steelForm == SteelForm.Hollow && ExplicitHollowRx.IsMatch(c.Name ?? "");
            if (!explicitHollow && IsSteelSection(query.MaterialClass, query.Category)
                && record.Tokens.Any(t => ThinGaugeWords.Contains(t) && !qTokens.Contains(t)))
                return Exclude(result, "thin-gauge steel product for a hot-rolled section");

            // The record's forms that are not licensed, never counting Profile.
            ProductForm unasked = record.Forms & ~licensed & ~ProductForm.Profile;
            // A facade that appears only as the use ("for facades") is not counted as an unasked
            // form.
            if ((unasked & ProductForm.Facade) != 0 && FacadeIsOnlyTheUse(c.Name)) unasked &= ~ProductForm.Facade;

            result.Attribute = AttributeAgreement(q, record);
            result.Lexical = Lexical(qGroups, qTokens, record.Groups, RecordWords(c));
            // A record sharing no word is excluded; the reason names an unasked form when one
            // exists, so the cause is visible either way.
            if (result.Lexical <= 0d)
                return Exclude(result, unasked != ProductForm.None
                    ? string.Format("product form not asked for: {0}", unasked)
                    : "shares no word with the material");

            result.Tier = Tier(query.Market, c);
            result.Score = WAttribute * result.Attribute + WLexical * result.Lexical + WTier * result.Tier;
            // A form-gated record is excluded with a score of 0, but keeps its pre-gate score for
            // ReadmitFormGatedCoveringStatedProduct.
            if (unasked != ProductForm.None)
            {
                result.FormGated = true;
                result.FormGatedScore = result.Score;
                result.Score = 0d;
                return Exclude(result, string.Format("product form not asked for: {0}", unasked));
            }
            return result;
        }

        // A record that names a facade only as its use ("for facades") is not
        // a facade product.
        internal static bool FacadeIsOnlyTheUse(string recordName)
        {
            // Removes every "for facade(s)" phrase (English or German) and reparses. The result is
            // true only when the rest of the name still names no facade form; for example, "fibre
            // cement board for facades" with no other facade word gives true.
            if (string.IsNullOrEmpty(recordName) || !FacadeUseRx.IsMatch(recordName)) return false;
            MaterialAttributes rest = MaterialAttributeParser.ParseRecord(FacadeUseRx.Replace(recordName, " "));
            return (rest.Forms & ProductForm.Facade) == 0;
        }

        private static ScoredCandidate Exclude(ScoredCandidate r, string reason)
        {
            r.Excluded = true;
            r.ExclusionReason = reason;
            return r;
        }

        /// <summary>
        /// Substring tests on the lowercased category. Every category without a floor, wall, roof,
        /// ceiling or slab word licenses Beam. For example, "Structural Columns" gives Beam, while
        /// "Roofs" gives RoofTile, Sheet and Membrane but not Beam.
        /// </summary>
        internal static ProductForm FormsImpliedBy(string category, string materialClass)
        {
            ProductForm forms = ProductForm.None;
            string cat = (category ?? "").ToLowerInvariant();
            if (cat.Contains("door")) forms |= ProductForm.Door;
            if (cat.Contains("window") || cat.Contains("curtain")) forms |= ProductForm.Window | ProductForm.Facade;
            if (cat.Contains("roof")) forms |= ProductForm.RoofTile | ProductForm.Sheet | ProductForm.Membrane;
            if (cat.Contains("floor")) forms |= ProductForm.Board;
            if (cat.Contains("ceiling")) forms |= ProductForm.Board;
            if (cat.Contains("wall")) forms |= ProductForm.Board;
            bool surface = cat.Contains("floor") || cat.Contains("wall") || cat.Contains("roof") || cat.Contains("ceiling") || cat.Contains("slab");
            if (!surface) forms |= ProductForm.Beam;
            string cls = (materialClass ?? "").ToLowerInvariant();
            if (cls == "masonry") forms |= ProductForm.Block;
            if (cls == "insulation") forms |= ProductForm.Board;
            if (cls == "plastic") forms |= ProductForm.Membrane;
            return forms;
        }

        /// <summary>
        /// A conflict needs both sides to state the attribute and to differ. The checks run in the
        /// order concrete, steel, timber, and the first one found is returned.
        /// </summary>
        private static string AttributeConflict(MaterialAttributes q, MaterialAttributes a)
        {
            if (q.ConcreteGrade != null && a.ConcreteGrade != null && !string.Equals(q.ConcreteGrade, a.ConcreteGrade, StringComparison.OrdinalIgnoreCase))
                return "strength class " + a.ConcreteGrade + " vs asked " + q.ConcreteGrade;
            if (q.SteelGrade != null && a.SteelGrade != null && !string.Equals(q.SteelGrade, a.SteelGrade, StringComparison.OrdinalIgnoreCase))
                return "steel grade " + a.SteelGrade + " vs asked " + q.SteelGrade;
            if (q.TimberClass != null && a.TimberClass != null && !string.Equals(q.TimberClass, a.TimberClass, StringComparison.OrdinalIgnoreCase))
                return "timber class " + a.TimberClass + " vs asked " + q.TimberClass;
            return null;
        }

        /// <summary>
        /// Averages one score per comparable attribute, or gives 0.5 when none is comparable. For
        /// example, a C30/37 ask against a record with no grade scores 0.3; no ask against C25/30
        /// scores 0.7 and against a less common grade 0.35. Lambdas 0.035 and 0.037 score 0.8, and
        /// densities 700 and 630 score 0.9.
        /// </summary>
        internal static double AttributeAgreement(MaterialAttributes q, MaterialAttributes a)
        {
            var agreements = new List<double>();
            // Differing grades were already excluded by AttributeConflict, so a record that states
            // a grade when one was asked scores 1.
            if (q.ConcreteGrade != null) agreements.Add(a.ConcreteGrade != null ? 1d : 0.3);
            else if (a.ConcreteGrade != null) agreements.Add(CommonConcreteGrades.Contains(a.ConcreteGrade) ? 0.7 : 0.35);
            if (q.SteelGrade != null) agreements.Add(a.SteelGrade != null ? 1d : 0.4);
            if (q.TimberClass != null) agreements.Add(a.TimberClass != null ? 1d : 0.4);
            if (q.LambdaWmK.HasValue && a.LambdaWmK.HasValue)
                agreements.Add(Math.Max(0d, 1d - Math.Abs(q.LambdaWmK.Value - a.LambdaWmK.Value) / 0.01));
            if (q.DensityKgM3.HasValue && a.DensityKgM3.HasValue && q.DensityKgM3.Value > 0d)
                agreements.Add(Math.Max(0d, 1d - Math.Abs(q.DensityKgM3.Value - a.DensityKgM3.Value) / q.DensityKgM3.Value));
            return agreements.Count == 0 ? 0.5 : agreements.Average();
        }

        /// <summary>
        /// A group is a set of alternative word rows, and its coverage is the best row's share of
        /// words found on the other side. Recall runs over query groups and precision over
        /// candidate groups, weighted 0.7 and 0.3. For example, recall 0.75 and precision 0.5 give
        /// 0.675.
        /// </summary>
        internal static double Lexical(List<string[][]> qGroups, HashSet<string> qTokens, List<string[][]> cGroups, HashSet<string> cTokens)
        {
            if (qGroups.Count == 0 || cGroups.Count == 0) return 0d;
            double recall = qGroups.Sum(g => GroupCoverage(g, cTokens)) / qGroups.Count;
            double precision = cGroups.Sum(g => GroupCoverage(g, qTokens)) / cGroups.Count;
            return 0.7 * recall + 0.3 * precision;
        }

        /// <summary>
        /// The same 0.7 and 0.3 blend over flat token sets; either set empty gives 0.
        /// </summary>
        internal static double Lexical(HashSet<string> qTokens, HashSet<string> cTokens)
        {
            if (qTokens.Count == 0 || cTokens.Count == 0) return 0d;
            int shared = qTokens.Count(cTokens.Contains);
            double recall = (double)shared / qTokens.Count;
            double precision = (double)shared / cTokens.Count;
            return 0.7 * recall + 0.3 * precision;
        }

        /// <summary>
        /// True when the source names the primary-data supplier or is a manufacturer source.
        /// </summary>
        public static bool IsPrimaryData(string source) =>
            !string.IsNullOrEmpty(source)
            && (source.IndexOf("BM Valla", StringComparison.OrdinalIgnoreCase) >= 0 || ManufacturerEpdClient.IsManufacturerSource(source));

        /// <summary>
        /// Primary data scores 1. Otherwise it uses SourceQuality, or Confidence when that is null;
        /// a non-positive value becomes 0.7, and the result is clamped to 0 to 1. For example, 0
        /// gives 0.7 and 1.3 gives 1.
        /// </summary>
        internal static double Tier(string market, MaterialData c)
        {
            if (IsPrimaryData(c.Source)) return 1d;
            double quality = c.SourceQuality ?? c.Confidence;
            return Math.Max(0d, Math.Min(1d, quality > 0d ? quality : 0.7));
        }

        // Rules rendered for an AI layer: the legacy version.
        public static readonly string AiPromptRules = ConsultantRules.Render("legacy");

        /// <summary>
        /// Looked up by class case-insensitively; it serves both the concept expansion in ScoreAll
        /// and the removal of words in StatedProductTokens.
        /// </summary>
        private static readonly Dictionary<string, string[]> DefaultConceptTokens = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Concrete"] = new[] { "concrete", "readymix" },
            ["Wood"] = new[] { "timber", "sawn" },
            ["Steel"] = new[] { "structural", "steel" },
            ["Metal"] = new[] { "steel" },
            ["Insulation"] = new[] { "insulation", "mineral", "wool" },
            ["Glass"] = new[] { "glass", "glazing" },
            ["Masonry"] = new[] { "brick", "masonry" },
            ["Ceramic"] = new[] { "ceramic", "tile" },
            ["Aluminum"] = new[] { "aluminum" },
            ["Plastic"] = new[] { "plastic" },
            ["Stone"] = new[] { "stone" },
            ["Gypsum"] = new[] { "gypsum", "plasterboard" },
            ["Window"] = new[] { "window" },
            ["Door"] = new[] { "door" },
        };

        /// <summary>
        /// Matched against record tokens by exact ordinal equality.
        /// </summary>
        private static readonly HashSet<string> ThinGaugeWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "light", "lightweight", "gauge", "cold", "coated", "galvanised", "galvanized", "grill", "thin", "zinc",
        };

        private static readonly string[] SteelSectionConcept = { "steel", "profile", "section" };

        /// <summary>
        /// Concept words per named steel form, added to the query tokens; it has no entry for None,
        /// and ScoreAll reads it only when a form is set.
        /// </summary>
        private static readonly Dictionary<SteelForm, string[]> SteelFormConcept = new Dictionary<SteelForm, string[]>
        {
            [SteelForm.Section] = new[] { "steel", "structural", "section", "profile" },
            [SteelForm.Hollow] = new[] { "steel", "hollow", "strip", "hot", "rolled" },
            [SteelForm.Plate] = new[] { "steel", "structural", "plate" },
        };

        /// <summary>
        /// Grades that AttributeAgreement rates 0.7 when the record names a grade the material does
        /// not state.
        /// </summary>
        private static readonly HashSet<string> CommonConcreteGrades = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C20/25", "C25/30", "C30/37",
        };

        /// <summary>
        /// Steel words in several languages; SteelProductHint adds a hint only when one appears.
        /// </summary>
        private static readonly Regex SteelWordRx = new Regex(@"\b(steel|metal|stahl|stál)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Explicit hollow wording: hollow, HSS, tube, tubing, pipe, tubular, or RHS, SHS and CHS.
        /// </summary>
        private static readonly Regex ExplicitHollowRx = new Regex(@"\bhollow\b|\bhss\d*|\btubes?\b|\btubing\b|\bpipes?\b|\btubular|\b[rsc]hs\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Words and standard numbers that mark a cold-formed or welded route; HollowRouteOf weighs
        /// this against the hot-finished pattern.
        /// </summary>
        private static readonly Regex ColdFormedRx = new Regex(@"cold[- ]?formed|\bwelded\b|\berw\b|\ba\s?500\b|\ba\s?1085\b|\b10219\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex HotFinishedRx = new Regex(@"\bseamless\b|hot[- ]?finished|\b10210\b|\b10216\b|\b10297\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Plain material and cast-in-place words removed from the product-word stems.
        /// </summary>
        private static readonly HashSet<string> GenericMaterialWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "concrete", "timber", "wood", "steel", "metal", "insulation", "glass", "aluminum", "plastic", "structural",
            "castinplace", "readymix", "cast", "situ", "ready", "mix",
        };

        /// <summary>
        /// Static initialisers run in declaration order, so this must stay below
        /// GenericMaterialWords, which BuildProductWords reads.
        /// </summary>
        private static readonly HashSet<string> ProductWords = BuildProductWords();

        /// <summary>
        /// Substring-matched, so multi-word entries such as "roof sheet" match only with that
        /// spacing.
        /// </summary>
        private static readonly string[] ProfiledWords = { "deck", "profiled", "trapez", "corrugat", "roof sheet", "roofing sheet", "cladding sheet" };
        private static readonly string[] SurfaceWords = { "membrane", "coating", "paint", "tile", "carpet", "glazing", "vapour", "vapor", "waterproof", "felt", "render" };
        private static readonly string[] BoardWords = { "plasterboard", "gypsum board" };
        private static readonly string[] LinearWords = { "pipe", "duct", "cable", "gutter", "railing", "handrail", "kerb", "curb" };
        /// <summary>
        /// Substring-matched, so a bulk word anywhere in the name or tokens counts.
        /// </summary>
        private static readonly string[] BulkWords = { "concrete", "screed", "mortar", "asphalt", "aggregate", "gravel", "sand", "grout", "soil", "fill" };

        /// <summary>
        /// Classes that PreferredUnits sends to per-m2 whatever words appear.
        /// </summary>
        private static readonly HashSet<string> SurfaceClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Paint", "PaintOrCoating", "Carpet", "Textile",
        };

        /// <summary>
        /// Classes that PreferredUnits sends to per-m3 then per-kg when no earlier rule matched.
        /// </summary>
        private static readonly HashSet<string> BulkClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Concrete", "Earth", "Soil", "Liquid",
        };

        // Board words that name a special board, for which no reference record applies.
        private static readonly string[] SpecialBoardWords = { "fire", "wet", "moisture", "sheathing", "wind", "floor", "fibre", "fiber", "hard", "impregnated", "perforated", "acoustic" };

        // Reference records: a named record in a named database, lifted when
        // the material names one of its product words.
        internal sealed class ReferenceRecord
        {
            public string[] ProductWords;
            public string Database;
            public string RecordName;
            public string Reason;
        }

        /// <summary>
        /// Each entry lifts one exact record name, found in a source containing Database, when the
        /// material's text contains any of its ProductWords.
        /// </summary>
        internal static readonly ReferenceRecord[] ReferenceRecords =
        {
            new ReferenceRecord
            {
                // Shares the BoardWords array declared above, which has to be initialised before
                // this field.
                ProductWords = BoardWords,
                Database = "CO2data",
                RecordName = "Gypsum plasterboard, interiors",
                Reason = "Dana Reviewer, 2026-10-01: the regular interior board at 0.31 kgCO2e/kg and 670 kg/m3 (CO2data.fi ResourceId 7000000258), chosen over the generic Okobaudat 'PLASTERBOARD / Tool' (1.57 kgCO2e/m2, no stated thickness), which was 35 to 40% below four other sources. Boverket's standard board (0.284 kgCO2e/kg, 710 kg/m3) was the first choice but is outside Iceland's own databases and is within 3% of this one.",
            },
        };

        /// <summary>
        /// Matched as whole words, both for the query in IsMembrane and for record names in
        /// NamesMembrane.
        /// </summary>
        private static readonly HashSet<string> MembraneWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "membrane", "membranes", "vapour", "vapor", "foil", "film", "damp", "barrier", "underlay",
        };

        /// <summary>
        /// Any of these words in the query means a faced product, which IsMembrane does not count
        /// as a membrane.
        /// </summary>
        private static readonly HashSet<string> FacedProductWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "faced", "plywood", "board", "panel", "insulation", "wool", "plasterboard",
        };

        /// <summary>
        /// Runs of Unicode letters, so digits and punctuation split the words.
        /// </summary>
        private static readonly Regex WordsRx = new Regex(@"\p{L}+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "for (the) facade(s)" and the German "für/fuer (die) Fassade(n)", ignoring case.
        /// </summary>
        private static readonly Regex FacadeUseRx = new Regex(@"\b(for|f(ü|ue)r)\s+(the\s+|die\s+)?(fa(c|ç)ades?|fassaden?)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static bool IsPerSquareMetre(ScoredCandidate s) =>
            CarbonUnits.Normalize(s.Candidate.CarbonUnit) == "kgCO2e/m2";

        private static bool NamesMembrane(ScoredCandidate s) =>
            WordsRx.Matches((s.Candidate.Name ?? "").ToLowerInvariant()).Cast<Match>().Any(m => MembraneWords.Contains(m.Value));

        /// <summary>
        /// Normalised, so the exact string comparisons in ApplyStatedDensity match however the
        /// record spelled its unit.
        /// </summary>
        private static string UnitOf(ScoredCandidate s) =>
            CarbonUnits.Normalize(s.Candidate.CarbonUnit);

        /// <summary>
        /// For example, the row ["hot","rolled"] against a set containing only "hot" covers 0.5; a
        /// group takes its best row.
        /// </summary>
        private static double GroupCoverage(string[][] group, HashSet<string> other) =>
            group.Max(row => (double)row.Count(other.Contains) / row.Length);
    }
}
