/*
 * Translates lowercase material tokens from Icelandic, German, Nordic and abbreviated descriptions
 * into English catalogue words, and tags token sets with product forms. A token is looked up first
 * in alternatives learned at runtime, then in the fixed Map, and otherwise through Resolve.
 * Resolve folds accents and splits long compounds into known roots with Segment, LookUp and
 * Candidates. GroupsOf shapes the result as groups of word-array alternatives, which ToEnglish and
 * Alternatives flatten in different ways. Static fields initialize in textual order, so Map and
 * Parts must stay above AllStems and FoldedMap, which are built from them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Every table compares keys ordinally, so callers must pass tokens already lowercased; Fold
    /// does not touch uppercase accented letters either.
    /// </summary>
    public static class MaterialTermLexicon
    {
        /// <summary>
        /// Yields each English word that any Map entry lists, once; Parts roots and learned
        /// alternatives are not included.
        /// </summary>
        public static IEnumerable<string> EnglishTerms => Map.Values.SelectMany(v => v).Distinct();

        /// <summary>
        /// Flattens the word lists of all forms in FormTokens order, without removing duplicates.
        /// </summary>
        public static IEnumerable<string> FormWords =>
            FormTokens.SelectMany(f => f.Item2);

        /// <summary>
        /// Flattens GroupsOf into single words, with the token itself first. Example: "staðsteypt"
        /// gives staðsteypt, concrete, castinplace. A learned multi-word alternative is split into
        /// its separate words, so which words belonged together is lost here.
        /// </summary>
        public static IEnumerable<string> ToEnglish(string lowerToken) =>
            GroupsOf(lowerToken).SelectMany(group => group).SelectMany(alternative => alternative).Distinct();

        /// <summary>
        /// Each yielded group is an array of alternatives, and each alternative is an array of
        /// words that belong together. Learn refuses Map keys, so a learned token is never also
        /// listed and yields a single group.
        /// </summary>
        public static IEnumerable<string[][]> GroupsOf(string lowerToken)
        {
            if (Learned.TryGetValue(lowerToken, out string[][] learned) && !Map.ContainsKey(lowerToken))
            {
                // The token itself stays the first alternative, ahead of the learned ones.
                yield return new[] { new[] { lowerToken } }.Concat(learned).ToArray();
                yield break;
            }

            // Example: "steypa" yields [[steypa]] and then [[concrete]], each English word as its
            // own one-word group. When Resolve finds nothing, only the token's own group is
            // yielded.
            yield return new[] { new[] { lowerToken } };

            // Map is matched here with accents as written; a spelling without accents reaches the
            // same words through the folded lookup in Resolve.
            string[] english = Map.TryGetValue(lowerToken, out string[] listed) ? listed : Resolve(lowerToken);
            if (english != null)
                foreach (string word in english)
                    yield return new[] { new[] { word } };
        }

        public static IEnumerable<string> Alternatives(string lowerToken)
        {
            // Unlike GroupsOf, the token itself is not among the results, and Map is checked
            // before learned entries.
            if (Map.TryGetValue(lowerToken, out string[] listed))
                return listed;
            if (Learned.TryGetValue(lowerToken, out string[][] learned))
                return learned.Select(p => string.Join(" ", p));
            // Resolve returns null when nothing is found, so the empty array keeps the result
            // non-null.
            return Resolve(lowerToken) ?? System.Array.Empty<string>();
        }

        // A product is traded under native names; the record is its English catalogue title.
        public static void LearnName(string name, string english)
        {
            // Both strings must be non-blank and must differ when case and surrounding spaces are
            // ignored. The title is stored trimmed, but the key is the name exactly as given, so a
            // lookup must match its spacing and case. A repeated name overwrites the earlier
            // title.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(english) && !string.Equals(name.Trim(), english.Trim(), System.StringComparison.OrdinalIgnoreCase))
                NameTranslations[name] = english.Trim();
        }

        /// <summary>
        /// Returns null for a null name and for a name never learned.
        /// </summary>
        public static string NameTranslation(string name) => name != null && NameTranslations.TryGetValue(name, out string english) ? english : null;

        /// <summary>
        /// Only the fixed Map counts; learned tokens and compounds resolved from parts do not.
        /// </summary>
        public static bool IsListed(string lowerToken) => Map.ContainsKey(lowerToken);

        /// <summary>
        /// Returns true only when the token had no learned entry before this call. A replacement is
        /// still stored but returns false. A Map key, or input that leaves no usable alternative,
        /// returns false and leaves any earlier entry unchanged.
        /// </summary>
        public static bool Learn(string lowerToken, IEnumerable<string> alternatives)
        {
            if (Map.ContainsKey(lowerToken))
                return false;

            // MaterialAttributeParser.Words splits each alternative into words. Results that are
            // empty or just the bare token are dropped, and duplicates (compared as space-joined
            // text) keep their first occurrence. At most MaxAlternatives survive. Example: for
            // token "tok", word arrays [ab, cd], [tok], [ab, cd], [ef] keep [ab, cd] and [ef].
            string[][] learned = alternatives
                .Select(p => MaterialAttributeParser.Words(p).ToArray())
                .Where(p => p.Length != 0 && (p.Length != 1 || p[0] != lowerToken))
                .GroupBy(p => string.Join(" ", p))
                .Select(g => g.First())
                .Take(MaxAlternatives)
                .ToArray();
            if (learned.Length == 0)
                return false;

            // Checked before the write, because the indexer below both adds and replaces.
            bool first = !Learned.ContainsKey(lowerToken);
            Learned[lowerToken] = learned;
            return first;
        }

        /// <summary>
        /// Bound to three alternatives, so a pathological or erroneous entry cannot multiply the search.
        /// </summary>
        public const int MaxAlternatives = 3;

        /// <summary>
        /// Maps the listed lowercase accented letters to plain letters and expands þ, æ and ß to
        /// two letters, so the result can be longer than the input. Every other character is copied
        /// unchanged. Example: "klæðning" becomes "klaedning" and "límtré" becomes "limtre".
        /// </summary>
        internal static string Fold(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case 'à': case 'á': case 'â': case 'ä': b.Append('a'); break;
                    case 'è': case 'é': case 'ê': b.Append('e'); break;
                    case 'ì': case 'í': case 'î': b.Append('i'); break;
                    case 'ò': case 'ó': case 'ô': case 'ö': b.Append('o'); break;
                    case 'ù': case 'ú': case 'û': case 'ü': b.Append('u'); break;
                    case 'ý': b.Append('y'); break;
                    case 'ð': b.Append('d'); break;
                    case 'þ': b.Append("th"); break;
                    case 'æ': b.Append("ae"); break;
                    case 'ß': b.Append("ss"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Keys are exact lowercase tokens, accents included. Values are the English words returned
        /// for them, and through AllStems they also serve as roots for compound splitting. The
        /// values castinplace and readymix are single tokens matching the CastInPlace words in
        /// FormTokens; short keys such as cast, situ, ready and mix lead to them.
        /// </summary>
        private static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            ["steypa"] = new[] { "concrete" }, ["staðsteypt"] = new[] { "concrete", "castinplace" }, ["steinsteypa"] = new[] { "concrete" }, ["steypt"] = new[] { "concrete" }, // Icelandic
            ["límtré"] = new[] { "glulam", "glued", "laminated", "timber" }, ["timbur"] = new[] { "timber", "sawn" }, ["timburgrind"] = new[] { "timber", "sawn", "stud" }, ["timbuklæðning"] = new[] { "timber", "cladding" }, ["timburklæðning"] = new[] { "timber", "cladding" }, ["viður"] = new[] { "wood", "timber" }, ["krossviður"] = new[] { "plywood" },
            ["bárujárn"] = new[] { "corrugated", "steel", "sheet" }, ["klæðning"] = new[] { "cladding" }, ["flísar"] = new[] { "ceramic", "tile" }, ["flísalögn"] = new[] { "ceramic", "tile" }, ["rakasperra"] = new[] { "vapour", "barrier" }, ["einangrun"] = new[] { "insulation" }, ["einangrunarfyllt"] = new[] { "insulation" }, ["steinull"] = new[] { "stone", "wool", "mineral" }, ["þéttull"] = new[] { "mineral", "wool" }, ["blikkprófílagrind"] = new[] { "steel", "profile", "stud" }, ["gler"] = new[] { "glass" }, ["stál"] = new[] { "steel" }, ["kambstál"] = new[] { "steel", "rebar" }, ["steypustyrktarstál"] = new[] { "steel", "rebar" }, ["málmur"] = new[] { "metal" }, ["múrsteinn"] = new[] { "brick" }, ["hellur"] = new[] { "paving" }, ["þak"] = new[] { "roof" }, ["þaka"] = new[] { "roof" }, ["lektur"] = new[] { "timber", "sawn", "batten" }, ["lekta"] = new[] { "timber", "sawn", "batten" }, ["lagnagrind"] = new[] { "timber", "sawn", "batten" }, ["borðaklæðning"] = new[] { "timber", "sawn", "boarding" }, ["gipsplata"] = new[] { "gypsum", "plasterboard", "board" }, ["gipsplötur"] = new[] { "gypsum", "plasterboard", "board" }, ["gólfílögn"] = new[] { "screed" }, ["ílögn"] = new[] { "screed" }, ["flotun"] = new[] { "screed" }, ["þakpappi"] = new[] { "bitumen", "sheet", "felt", "waterproofing" }, ["málun"] = new[] { "paint" }, ["málning"] = new[] { "paint" }, ["spörtlun"] = new[] { "filler" }, ["loftbil"] = new[] { "air", "gap" }, ["ryðfrítt"] = new[] { "stainless" },
            ["beton"] = new[] { "concrete" }, ["ortbeton"] = new[] { "concrete", "castinplace" }, ["transportbeton"] = new[] { "concrete", "readymix" }, ["stahl"] = new[] { "steel" }, ["baustahl"] = new[] { "structural", "steel" }, ["holz"] = new[] { "timber", "wood" }, ["brettschichtholz"] = new[] { "glulam", "glued", "laminated", "timber" }, ["brettsperrholz"] = new[] { "clt", "cross", "laminated", "timber" }, ["schnittholz"] = new[] { "sawn", "timber" }, ["sperrholz"] = new[] { "plywood" }, ["mineralwolle"] = new[] { "mineral", "wool" }, ["steinwolle"] = new[] { "stone", "wool", "mineral" }, ["glaswolle"] = new[] { "glass", "wool", "mineral" }, ["ziegel"] = new[] { "brick" }, ["mauerstein"] = new[] { "brick", "block" }, ["fliese"] = new[] { "ceramic", "tile" }, ["dampfbremse"] = new[] { "vapour", "barrier" }, // German
            ["betoni"] = new[] { "concrete" }, ["betong"] = new[] { "concrete" }, ["puu"] = new[] { "timber", "wood" }, ["liimapuu"] = new[] { "glulam", "timber" }, ["limträ"] = new[] { "glulam", "timber" }, ["teräs"] = new[] { "steel" }, ["stål"] = new[] { "steel" }, ["rustfritt"] = new[] { "stainless" }, ["rustfri"] = new[] { "stainless" }, ["rostfritt"] = new[] { "stainless" }, ["villa"] = new[] { "wool", "mineral" }, ["mineralull"] = new[] { "mineral", "wool" }, //  Nordic
            ["cast"] = new[] { "castinplace" }, ["situ"] = new[] { "castinplace" }, ["ready"] = new[] { "readymix" }, ["mix"] = new[] { "readymix" }, //  descriptions
            ["glt"] = new[] { "glulam", "glued", "laminated", "timber" }, ["glulam"] = new[] { "glulam", "glued", "laminated", "timber" }, ["bsh"] = new[] { "glulam", "glued", "laminated", "timber" }, ["clt"] = new[] { "clt", "cross", "laminated", "timber" }, ["cmu"] = new[] { "concrete", "block" }, ["rockwool"] = new[] { "stone", "wool", "mineral" }, ["vapor"] = new[] { "vapour" }, ["aluminium"] = new[] { "aluminum" }, ["deck"] = new[] { "deck", "sheet", "profile" }, ["decking"] = new[] { "deck", "sheet", "profile" }, ["corrugated"] = new[] { "corrugated", "sheet" }, ["trapezoidal"] = new[] { "sheet", "profile" }, ["lumber"] = new[] { "timber", "sawn" }, ["wood"] = new[] { "wood", "timber" }, ["osb"] = new[] { "osb", "oriented", "strand", "board" }, ["plasterboard"] = new[] { "plasterboard", "gypsum", "board" }, ["plastic"] = new[] { "plastic", "pvc" }, ["plast"] = new[] { "plastic", "pvc" }, ["kunststoff"] = new[] { "plastic", "pvc" },
            ["drywall"] = new[] { "plasterboard", "gypsum", "board" }, ["gips"] = new[] { "gypsum" }, ["gipskartonplatte"] = new[] { "gypsum", "plasterboard", "board" }, ["gipsplade"] = new[] { "gypsum", "plasterboard", "board" }, ["fermacell"] = new[] { "gypsum", "fibre", "board" }, ["gifs"] = new[] { "gypsum" }, ["gipsveggur"] = new[] { "gypsum", "plasterboard" }, //  finishes
        };

        /// <summary>
        /// Resolve returns null for any of these, whether raw or folded, so they neither translate
        /// nor split. Some, such as roof, are also Map values, so a translated token can still
        /// produce one.
        /// </summary>
        public static readonly HashSet<string> StopWords = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "and", "or", "with", "for", "of", "the", "in", "on", "to", "from", "by", "per", "without",
            "gray", "grey", "generic", "default", "new", "type",
            "mm", "cm", "kg", "gwp", "ref",
            "og", "á", "með", "und", "mit", "für", "der", "die", "das", "von", // conjunctions and prepositions, Icelandic / German
            "cc", "place", "rezept", "nummer", "ver", "version", "standard", "product", "products", "epd", // catalogue-title boilerplate
            "wall", "walls", "floor", "floors", "roof", "roofs", "slab", "slabs", "beam", "beams", "column", "columns", "layer", "layers", "structure", "finishes", "finish", "interior", "exterior", "site", "basic", // structural context
            "undir", "botnplötu", "botnplata", "útveggja", "veggja", "gipsklæddra", "timbursúlna", "meðhöndlun", // Icelandic wall/floor/finish words
        };

        /// <summary>
        /// Order does not affect FormsOf, which ORs together every form that matches, so one token
        /// set can carry several forms.
        /// </summary>
        private static readonly (ProductForm Form, string[] Words)[] FormTokens =
        {
            (ProductForm.Pipe, new[] { "pipe", "tube", "rohr", "rohre" }),
            (ProductForm.Pile, new[] { "pile", "piling", "pfahl" }),
            (ProductForm.Paving, new[] { "paving", "pavement", "pflaster", "pflasterstein", "betonpflaster" }),
            (ProductForm.RoofTile, new[] { "roofing", "dachstein", "dachziegel" }),
            (ProductForm.Door, new[] { "door", "tür", "hurð" }),
            (ProductForm.Window, new[] { "window", "fenster", "gluggi" }),
            (ProductForm.Balcony, new[] { "balcony", "balkon" }),
            (ProductForm.PrecastElement, new[] { "precast", "element", "fertigteil", "hollowcore", "filigran", "utveggur", "innveggur" }),
            (ProductForm.Block, new[] { "block", "brick", "masonry", "mauerstein" }),
            (ProductForm.Sheet, new[] { "sheet", "corrugated", "deck", "decking", "blech" }),
            (ProductForm.Facade, new[] { "mullion", "transom", "curtain", "glazing", "glazed", "facade", "fassade" }),
            (ProductForm.Sandwich, new[] { "sandwich" }),
            (ProductForm.LooseFill, new[] { "blowing", "blown", "loose", "granulate" }),
            (ProductForm.Board, new[] { "board", "panel", "plasterboard", "platte" }),
            (ProductForm.Rebar, new[] { "rebar", "reinforcement", "strand", "bewehrung" }),
            (ProductForm.Membrane, new[] { "membrane", "foil", "barrier", "folie", "bahn" }),
            (ProductForm.Mortar, new[] { "mortar", "grout", "screed", "estrich", "steypublanda" }),
            (ProductForm.Aggregate, new[] { "crushed", "aggregate", "gravel", "sand" }),
            (ProductForm.CastInPlace, new[] { "castinplace", "readymix" }),
            (ProductForm.Stainless, new[] { "stainless", "edelstahl", "inox", "ryðfrítt" }),
        };

        /// <summary>
        /// Stored in the stemmed shape that MaterialAttributeParser.Stem produces, so lookups must
        /// use stemmed tokens as well.
        /// </summary>
        internal static readonly HashSet<string> PlacementWords = new HashSet<string>(
            new[] { "stud", "batten", "boarding", "cladding" }.Select(MaterialAttributeParser.Stem), System.StringComparer.Ordinal);

        /// <summary>
        /// Maps a token to at most MaxAlternatives word arrays. Only Learn writes to it, and never
        /// for a Map key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string[][]> Learned = new ConcurrentDictionary<string, string[][]>(System.StringComparer.Ordinal);

        /// <summary>
        /// Maps a native product name to its trimmed English title; only LearnName writes to it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> NameTranslations = new ConcurrentDictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Shorthand for the Parts table: the generic flag comes first, then the English words.
        /// </summary>
        private static Stem S(bool generic, params string[] english) => new Stem { English = english, Generic = generic };

        /// <summary>
        /// A root's English words, plus a flag saying whether it names a position such as wall or
        /// floor rather than a material.
        /// </summary>
        private struct Stem
        {
            public string[] English;
            public bool Generic;
        }

        /// <summary>
        /// Keys are already folded (klaedd, hurd, dammung) because Resolve looks them up after
        /// Fold. A key of four letters or more also resolves as a whole word; three-letter keys
        /// such as sul, lim and tre match only inside a compound.
        /// </summary>
        private static readonly Dictionary<string, Stem> Parts = new Dictionary<string, Stem>(System.StringComparer.Ordinal)
        {
            // Icelandic compound parts. Generic parts name where a material sits (wall, floor,
            // column...) rather than the material itself, and are dropped from a compound that
            // has other parts.
            ["vegg"] = S(true, "wall"), ["golf"] = S(true, "floor"),
            ["sul"] = S(true, "column"), ["sla"] = S(true, "beam"),
            ["botn"] = S(true, "bottom"), ["hurd"] = S(true, "door"),
            ["glugg"] = S(true, "window"),
            ["plat"] = S(false, "board", "plate"), ["klaedd"] = S(false, "clad"),
            ["grind"] = S(false, "frame"), ["ull"] = S(false, "wool"), ["stein"] = S(false, "stone"),
            ["lim"] = S(false, "glued"), ["tre"] = S(false, "timber", "wood"), ["steyp"] = S(false, "concrete"), ["bord"] = S(false, "board"),
            // German: Wand, Boden, Dach... and -platte
            ["wand"] = S(true, "wall"), ["boden"] = S(true, "floor"), ["dach"] = S(true, "roof"), ["decke"] = S(true, "ceiling"),
            ["platte"] = S(false, "board", "plate"),
            // German materials
            ["dammung"] = S(false, "insulation"), ["damm"] = S(false, "insulation"), ["wolle"] = S(false, "wool"), ["glas"] = S(false, "glass"), ["putz"] = S(false, "plaster", "render"),
            ["folie"] = S(false, "membrane", "foil"), ["bahn"] = S(false, "sheet", "membrane"),
        };

        /// <summary>
        /// Must stay below Map and Parts, because static initializers run top to bottom and
        /// BuildAllStems reads both.
        /// </summary>
        private static readonly Dictionary<string, Stem> AllStems = BuildAllStems();

        private static Dictionary<string, Stem> BuildAllStems()
        {
            // Parts are copied first, so a Parts root wins over any Map key that folds to the same
            // text.
            var all = new Dictionary<string, Stem>(Parts, System.StringComparer.Ordinal);
            foreach (var pair in Map)
            {
                string folded = Fold(pair.Key);
                // Stems taken from Map are never generic. When two Map keys fold alike, the first
                // one enumerated is kept.
                if (!all.ContainsKey(folded)) all[folded] = new Stem { English = pair.Value, Generic = false };
            }
            return all;
        }

        private static Dictionary<string, string[]> BuildFoldedMap()
        {
            // Folded, so a word written without its accents still resolves to the listed English words.
            var folded = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
            foreach (var pair in Map)
            {
                string f = Fold(pair.Key);
                // As in AllStems, the first Map key met keeps a folded form that several keys
                // share.
                if (!folded.ContainsKey(f)) folded[f] = pair.Value;
            }
            return folded;
        }

        /// <summary>
        /// Inflection endings stripped from the last piece of a word, tried in this order. The
        /// first stripped form that names a stem wins, so each longer ending comes before the
        /// shorter ones it ends with, as unum before um and a.
        /// </summary>
        private static readonly string[] Endings = { "unum", "inum", "anna", "unnar", "inni", "ana", "inu", "ina", "inn", "ins", "ids", "id", "um", "ar", "ir", "ur", "un", "na", "ra", "ja", "an", "as", "is", "us", "in", "en", "er", "es", "ung", "i", "a", "u", "s", "r", "n", "e" };

        // Compound-linking elements: a noun compound often carries one of these between its parts, so a piece bearing one is retried without it before a part is called unknown.
        private static readonly string[] Links = { "s", "a", "u", "e", "n", "en", "es", "ar", "na" };

        // English words that merely contain a part ("plat") and must not be split into one.
        private static readonly HashSet<string> EnglishLookalikes = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "plate", "plates", "plated", "plating", "platform", "platforms", "platter",
        };

        /// <summary>
        /// Built from Map as well, so it too must stay below it.
        /// </summary>
        private static readonly Dictionary<string, string[]> FoldedMap = BuildFoldedMap();

        /// <summary>
        /// Returns English words for a token, or null, trying in turn: stop words, the folded Map,
        /// the lookalike guard, a whole Parts root, then compound splitting. Arrays from FoldedMap
        /// and Parts are returned as the tables hold them.
        /// </summary>
        internal static string[] Resolve(string lowerToken)
        {
            if (StopWords.Contains(lowerToken))
                return null; // a stop word must not be read as a part once folded
            string t = Fold(lowerToken);
            if (StopWords.Contains(t))
                return null;
            if (FoldedMap.TryGetValue(t, out string[] stock))
                return stock;
            // An English word is not a part of something it happens to contain.
            if (EnglishLookalikes.Contains(t))
                return null;
            // Example: "golf" returns floor even though the root is generic, because a part
            // standing alone is never dropped.
            if (t.Length >= 4 && Parts.TryGetValue(t, out Stem part))
                return part.English; // shorter roots stand alone only inside a compound
            // Words under five letters that missed every table stop here, so only words of five
            // letters or more are split.
            if (t.Length < 5 || StopWords.Contains(t))
                return null;
            // A compound at least five letters long is split into known parts.
            List<Stem> segmented = Segment(t, 0, 0);
            if (segmented == null)
                return null;
            var words = new List<string>();
            // A generic part is dropped only when the compound has other parts, and words keep
            // first-seen order without repeats. Example: "veggplata" splits into vegg and plat
            // (plata less its a ending); vegg is dropped as generic, giving board, plate. If every
            // part is generic, the list stays empty and null is returned.
            foreach (Stem p in segmented)
                if (segmented.Count <= 1 || !p.Generic)
                    foreach (string w in p.English)
                        if (!words.Contains(w)) words.Add(w);
            return words.Count > 0 ? words.ToArray() : null;
        }

        // Splits a word into the fewest known parts, each at least three letters long, at most
        // four levels deep. The last part may carry an inflection ending, the others a linking element.
        private static List<Stem> Segment(string s, int start, int depth)
        {
            // Depth counts the parts already taken, so a word splits into at most four parts.
            if (depth >= 4)
                return null;
            List<Stem> best = null;
            // The first pass takes the whole remainder as the last part; if that names a stem, it
            // is returned at once as the shortest possible split.
            for (int end = s.Length; end >= start + 3; end--)
            {
                bool last = end == s.Length;
                Stem? part = LookUp(s.Substring(start, end - start), last);
                if (part == null)
                    continue;
                if (last)
                    return new List<Stem> { part.Value };
                // The remainder is split recursively. If it cannot be split, this piece is
                // discarded and a shorter one is tried.
                List<Stem> rest = Segment(s, end, depth + 1);
                if (rest == null)
                    continue;
                rest.Insert(0, part.Value);
                // The strict comparison keeps the earlier split, whose first piece is longer, when
                // two splits have the same count.
                if (best == null || rest.Count < best.Count)
                    best = rest;
            }
            return best;
        }

        /// <summary>
        /// Returns the stem named by the first matching candidate form of the piece, or null;
        /// candidates shorter than three letters are skipped.
        /// </summary>
        private static Stem? LookUp(string piece, bool last)
        {
            foreach (string candidate in Candidates(piece, last))
            {
                if (candidate.Length < 3)
                    continue;
                if (AllStems.TryGetValue(candidate, out Stem part))
                    return part;
                // An inflected form may change its vowel (plötur, folded to plotur, for plata):
                // a piece with a single o is retried with an a in its place.
                int dot = candidate.IndexOf('o');
                // The swap is tried on each candidate in turn. For "plotur", the bare form misses,
                // ur is stripped to give "plot", and swapping its o gives "plat".
                if (dot >= 0 && candidate.IndexOf('o', dot + 1) < 0 && AllStems.TryGetValue(candidate.Substring(0, dot) + "a" + candidate.Substring(dot + 1), out part))
                    return part;
            }
            return null;
        }

        /// <summary>
        /// Yields the piece itself first, then each form with a matching ending (last piece) or
        /// linking element (inner piece) removed, always keeping at least three letters. Example:
        /// the inner piece "steins" also yields "stein".
        /// </summary>
        private static IEnumerable<string> Candidates(string piece, bool last)
        {
            yield return piece;
            foreach (string ending in last ? Endings : Links)
                if (piece.Length - ending.Length >= 3 && piece.EndsWith(ending, System.StringComparison.Ordinal))
                    yield return piece.Substring(0, piece.Length - ending.Length);
        }

        /// <summary>
        /// Tests each form's words against the tokens, both as written and as stemmed by
        /// MaterialAttributeParser.Stem, and ORs every matching form into the result, which stays
        /// None when nothing matches. Example: tokens holding corrugated and stainless give Sheet |
        /// Stainless.
        /// </summary>
        public static ProductForm FormsOf(ICollection<string> tokens)
        {
            ProductForm forms = ProductForm.None;
            foreach ((ProductForm form, string[] words) in FormTokens)
                if (words.Any(w => tokens.Contains(w) || tokens.Contains(MaterialAttributeParser.Stem(w))))
                    forms |= form;
            return forms;
        }
    }
}
