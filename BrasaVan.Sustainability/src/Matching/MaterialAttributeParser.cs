using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Matching
{
	/// <summary>Comparable technical attributes read off a material's reference text.</summary>
	public sealed class MaterialAttributes
	{
		/// <summary>Canonical Eurocode concrete grade token ("C30/37"), read either as a
		/// stated grade or derived from a stated cylinder strength; null when stated
		/// neither way.</summary>
		public string ConcreteGrade { get; set; }

		/// <summary>Cylinder strength (MPa) for records stating only an MPa, ksi or psi
		/// number with no grade.  Null when no such standalone number was read.</summary>
		public double? StatedCylinderMPa { get; set; }

		/// <summary>Canonical steel grade, spacing removed, upper case ("S355", "B500A").</summary>
		public string SteelGrade { get; set; }

		/// <summary>Form implied by the steel record itself.</summary>
		public SteelForm SteelForm { get; set; }

		/// <summary>Canonical timber strength class ("GL28h", "C24"); null when unstated.</summary>
		public string TimberClass { get; set; }

		/// <summary>Stated thermal conductivity in W/(m·K) for insulation records
		/// ("λD=0.036"); null when unstated.</summary>
		public double? LambdaWmK { get; set; }
		/// <summary>
		/// The first "&lt;number&gt; kg/m3" figure in the text; null when unstated.
		/// </summary>
		public double? DensityKgM3 { get; set; }
		/// <summary>Product form(s) the record names.</summary>
		public ProductForm Forms { get; set; }

		/// <summary>Stemmed tokens of every material term the record contains.</summary>
		public HashSet<string> Tokens { get; set; } = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>The record's material mentions, each a group of alternative term
		/// sequences.  A single-term group whose term is already known from an earlier
		/// group is skipped.</summary>
		public List<string[][]> Groups { get; set; } = new List<string[][]>();
	}

	/// <summary>Extracts grades, steel forms and timber classes from reference text,
	/// stating nothing when it cannot read one.</summary>
	public static class MaterialAttributeParser
	{
		/// <summary>
		/// For example, 4.5 ksi is 31.03 MPa.
		/// </summary>
		private const double MpaPerKsi = 6.894757;

		/// <summary>Eurocode grade notation "C&lt;cylinder&gt;/&lt;cube&gt;" (C30/37, C40/50 ...).
		/// Group 1 = cylinder, group 2 = cube (MPa).</summary>
		private static readonly Regex ConcreteGradeRx = new Regex(
			@"(?<![A-Za-z])C\s?(\d{2})\s?/\s?(\d{2})(?!\d)",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>MPa stated without a class ("30 MPa concrete"); group 1 = value.</summary>
		private static readonly Regex MpaRx = new Regex(
			@"(?<![\d.])(\d{2,3})\s?MPa", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>US cylinder strengths stated in ksi or psi: "4.5 ksi", "5000 psi".
		/// Group 1 = ksi value, group 2 = psi value.</summary>
		private static readonly Regex KsiRx = new Regex(
			@"(?<![\d.])(\d(?:\.\d)?)\s?ksi(?![A-Za-z])|(?<![\d.])(\d{4})\s?psi(?![A-Za-z])",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>Eurocode cylinder classes (MPa), ascending.</summary>
		private static readonly (int Cyl, string Class)[] EurocodeClasses = new[]
		{
			(12,"C12/15"),(16,"C16/20"),(20,"C20/25"),(25,"C25/30"),(30,"C30/37"),(35,"C35/45"),
			(40,"C40/50"),(45,"C45/55"),(50,"C50/60"),(55,"C55/67"),(60,"C60/75"),
		};

		// Structural and reinforcing steel grade patterns.
		private static readonly Regex SteelGradeRx = new Regex(
			@"(?<![A-Za-z])(S\s?(?:235|275|355|420|460)|B\s?500(?:\s?[ABC](?![A-Za-z]))?)(?![0-9])",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>ASTM grade names ("ASTM A572", "A992").  The bare form matches the
		/// listed grades only.  Group 1 = the "ASTM A..." form, group 2 = the bare form.</summary>
		private static readonly Regex AstmGradeRx = new Regex(
			@"ASTM\s*A\s?(\d{2,4})(?!\d)|(?<![A-Za-z0-9])A(992|572|913|500|1085)(?!\d)",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>
		/// Keys are the digits without the "A" prefix, as captured by AstmGradeRx.
		/// </summary>
		private static readonly Dictionary<string, SteelForm> AstmForms =
			new Dictionary<string, SteelForm>(StringComparer.Ordinal)
			{
				["992"] = SteelForm.Section, ["572"] = SteelForm.Section, ["913"] = SteelForm.Section,
				["500"] = SteelForm.Hollow, ["1085"] = SteelForm.Hollow, ["36"] = SteelForm.Plate,
			};
		// Form vocabulary; channels and angles resolve to Section.
		private static readonly Regex ChannelAngleWordsRx = new Regex(
			@"\bchannels?\b|\bangles?\b|\bc-channel\b|\b\d*L\d+X\d",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		private static readonly Regex PlateWordsRx = new Regex(
			@"\bplates?\b|grobblech", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		private static readonly Regex HollowWordsRx = new Regex(
			@"\bhollow\b|\bstrip\b|\bhss\d*|\btubes?\b|\bpipes?\b|\btubular|\b[rsc]hs\b",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		// Section words include beams: in US steel trade "beam" is the I-shape.
		private static readonly Regex SectionWordsRx = new Regex(
			@"\bsections?\b|\bbeams?\b|merchant bars?|\bprofiles?\b|walzprofil|wide[- ]?flange|\bw[- ]?shapes?\b|\bw\d{1,2}x\d",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		// Timber strength classes: GL glulam classes and solid timber classes C14..C30
		// (Eurocode 5).  A C-class followed by "/" or a digit is not read as timber.
		private static readonly Regex TimberClassRx = new Regex(
			@"(?<![A-Za-z])(GL\s?\d{2}\s?[hc](?![A-Za-z])|C(?:14|16|18|20|22|24|27|30)(?![/\d]))",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>Stated thermal conductivity ("λD=0.036", "λD 0.035", German
		/// "λD=0,036", bare "λ = 0.034").  Group 1 = the number.</summary>
		private static readonly Regex LambdaRx = new Regex(
			@"(?:λ|lambda|λD)\s*[=:]?\s*(0[.,]\d{2,3})",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		// Density values: "17 kg/m3".
		private static readonly Regex DensityRx = new Regex(
			@"(\d{2,4})\s?kg\s?/\s?m(?:3|³)",
			RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		/// <summary>Dotted outline numbers at a record's start ("3.1.2 - "), stripped
		/// before tokenising.</summary>
		private static readonly Regex OutlineRx = new Regex(
			@"^\s*(\d+\.)+\d*\s*-?\s*", RegexOptions.CultureInvariant);
		/// <summary>
		/// Letters only, so digits and hyphens split words: "c-channel" gives "c" and "channel".
		/// </summary>
		private static readonly Regex TokenRx = new Regex(
			@"[\p{L}]+", RegexOptions.CultureInvariant);
		/// <summary>"thermal barrier" is read as insulation.</summary>
		private static readonly Regex ThermalBarrierRx = new Regex(
			@"thermal\s+barriers?", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		/// <summary>Parses each record once per process; records are highly repetitive.</summary>
		private static readonly ConcurrentDictionary<string, MaterialAttributes> RecordParses =
			new ConcurrentDictionary<string, MaterialAttributes>(StringComparer.Ordinal);

		/// <summary>
		/// Also catches the German words, including "traeger" spelled without the umlaut.
		/// </summary>
		private static readonly Regex BeamRx = new Regex(
			@"\b(beams?|girders?|balken|tr(?:ä|ae)ger)\b",
			RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>True when the value lies within 0.5 MPa of a Eurocode cylinder class.</summary>
		public static bool IsEurocodeCylinderStrength(double mpa) =>
			EurocodeClasses.Any(c => Math.Abs(c.Cyl - mpa) < 0.5);

		/// <summary>The concrete grade token stated in a name, or null.</summary>
		public static string ConcreteClassIn(string name)
		{
			Match m = ConcreteGradeRx.Match(name ?? string.Empty);
			// Rebuilt without spacing, so "c 30 / 37" becomes "C30/37". A null name yields null.
			return m.Success ? "C" + m.Groups[1].Value + "/" + m.Groups[2].Value : null;
		}

		/// <summary>Cylinder strength (MPa) of a grade token; 0 when none is read.</summary>
		public static double CylinderOf(string grade)
		{
			Match m = ConcreteGradeRx.Match(grade ?? string.Empty);
			// For example, "C30/37" gives 30.
			return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0d;
		}

		/// <summary>Memoised record parse.</summary>
		public static MaterialAttributes ParseRecord(string name) =>
			RecordParses.GetOrAdd(name ?? string.Empty, Parse);

		/// <summary>Lower-cased letter-only words of free text, outline numbers stripped.</summary>
		public static IEnumerable<string> Words(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return Enumerable.Empty<string>();
			return TokenRx.Matches(OutlineRx.Replace(text, "")).Cast<Match>()
				.Select(m => m.Value.ToLowerInvariant());
		}

		/// <summary>Drops the per-process record parse cache.  The parse depends on
		/// <see cref="MaterialTermLexicon"/>, so a lexicon reload must clear it too.</summary>
		public static void ForgetRecordParses() => RecordParses.Clear();

		/// <summary>
		/// Only the first match of each pattern is used. Results served by ParseRecord are one
		/// shared instance per text, so callers should not modify them.
		/// </summary>
		public static MaterialAttributes Parse(string text)
		{
			var a = new MaterialAttributes();
			// Null or blank text yields an instance with no values and empty Tokens and Groups.
			if (string.IsNullOrWhiteSpace(text)) return a;

			// A stated grade ("C30/37") is taken as is; a bare strength is quoted as the
			// lowest Eurocode class not below the stated cylinder.
			Match m2 = ConcreteGradeRx.Match(text);
			// A stated grade wins over any MPa, ksi or psi figure, and StatedCylinderMPa then
			// stays null.
			if (m2.Success) a.ConcreteGrade = "C" + m2.Groups[1].Value + "/" + m2.Groups[2].Value;
			else
			{
				Match mp = MpaRx.Match(text);
				Match ksi = KsiRx.Match(text);
				double cyl = 0;
				// An MPa figure takes precedence over ksi or psi when the text states both.
				if (mp.Success) cyl = double.Parse(mp.Groups[1].Value, CultureInfo.InvariantCulture);
				else if (ksi.Success && ksi.Groups[1].Success)
					cyl = double.Parse(ksi.Groups[1].Value, CultureInfo.InvariantCulture) * MpaPerKsi;
				else if (ksi.Success) // psi: convert to ksi, then ksi → MPa
					cyl = double.Parse(ksi.Groups[2].Value, CultureInfo.InvariantCulture) / 1000.0 * MpaPerKsi;
				// Values below 12 or above 100 MPa set neither the grade nor StatedCylinderMPa.
				// For example, 1000 psi is only 6.89 MPa.
				if (cyl >= 12 && cyl <= 100)
				{
					// Picks the lowest class whose cylinder is at least the stated value minus 0.5
					// MPa. For example, 5000 psi is 34.47 MPa, so the first class at or above
					// 33.97 is 35 and the grade is C35/45. A stated 30 MPa gives C30/37. Anything
					// from 60.5 up to 100 MPa falls back to C60/75.
					a.ConcreteGrade =
						EurocodeClasses.Where(c => c.Cyl >= cyl - 0.5).Select(c => c.Class).FirstOrDefault()
						?? EurocodeClasses[EurocodeClasses.Length - 1].Class;
					// Holds the converted figure itself (34.47 for 5000 psi), not the cylinder of
					// the chosen class.
					a.StatedCylinderMPa = cyl;
				}
			}
			// Only the first steel grade in the text is used.
			Match m3 = SteelGradeRx.Match(text);
			// Spacing is removed and case is raised, so "s 355" becomes "S355" and "b500 a"
			// becomes "B500A".
			if (m3.Success)
				a.SteelGrade = Regex.Replace(m3.Groups[1].Value, @"\s", "").ToUpperInvariant();
			// Form words take precedence over a form implied by an ASTM grade.
			a.SteelForm = ParseSteelForm(text);

			Match m4 = TimberClassRx.Match(text);
			// A timber class is kept only when no concrete grade was read or derived. This is
			// because C20 to C30 are spelled the same way in both schemes.
			if (m4.Success && a.ConcreteGrade == null) a.TimberClass = NormaliseTimber(m4.Groups[1].Value);

			// Stated conductivity / density (insulation records).
			Match mL = LambdaRx.Match(text);
			// The comma is swapped so that "0,036" parses as 0.036 under the invariant culture.
			if (mL.Success && double.TryParse(mL.Groups[1].Value.Replace(',', '.'),
				NumberStyles.Float, CultureInfo.InvariantCulture, out double lam))
				a.LambdaWmK = lam;
			Match mW = DensityRx.Match(text);
			if (mW.Success && double.TryParse(mW.Groups[1].Value,
				NumberStyles.Float, CultureInfo.InvariantCulture, out double kg))
				a.DensityKgM3 = kg;

			string scan = OutlineRx.Replace(text, "");
			// This runs before tokenising, so the lexicon sees "insulation" rather than "thermal"
			// and "barrier".
			scan = ThermalBarrierRx.Replace(scan, "insulation");
			// Each letter run is looked up on its own, and groups are added in the order their
			// words appear in the text.
			foreach (Match mt in TokenRx.Matches(scan))
			{
				// Each word contributes the lexicon groups it belongs to.
				foreach (string[][] sub in MaterialTermLexicon.GroupsOf(mt.Value.ToLowerInvariant()))
				{
					// Stop words and one-letter terms are dropped; the rest are stemmed.
					var group = sub.Select(r => r.Where(t => t.Length >= 2 && !MaterialTermLexicon.StopWords.Contains(t)).Select(Stem).ToArray())
						.Where(r => r.Length > 0).ToArray();
					// A group whose every sequence was emptied by the stop-word and length filter
					// is skipped.
					if (group.Length == 0) continue;
					// A single-term group already covered by an earlier group adds nothing.
					if (group.Length == 1 && group[0].Length == 1 && a.Tokens.Contains(group[0][0])) continue;
					// Multi-term groups are added even when all their terms are already in Tokens.
					a.Groups.Add(group);
					foreach (string term in group.SelectMany(r => r))
						a.Tokens.Add(term);
				}
			}
			// Forms come from the stemmed tokens of every group, after the whole text has been
			// scanned.
			a.Forms = MaterialTermLexicon.FormsOf(a.Tokens);
			// Beam words mark the beam form even when the lexicon doesn't carry them.
			if (BeamRx.IsMatch(text)) a.Forms |= ProductForm.Beam;
			return a;
		}

		/// <summary>Canonicalises a matched timber strength class ("GL28h", "C24").</summary>
		private static string NormaliseTimber(string raw)
		{
			// For example, "GL 28 H" becomes "GL28h" and "c24" becomes "C24".
			string t = Regex.Replace(raw, @"\s", "");
			if (t.StartsWith("GL", StringComparison.OrdinalIgnoreCase))
				return "GL" + t.Substring(2, 2) + char.ToLowerInvariant(t[t.Length - 1]);
			return t.ToUpperInvariant();
		}

		/// <summary>Form words first (channel/angle, plate, hollow, section), then the
		/// form implied by a named ASTM grade.</summary>
		private static SteelForm ParseSteelForm(string text)
		{
			// The order decides mixed texts. "angles and plates" reads as Section, and "plates and
			// tubes" reads as Plate.
			if (ChannelAngleWordsRx.IsMatch(text)) return SteelForm.Section;
			if (PlateWordsRx.IsMatch(text)) return SteelForm.Plate;
			if (HollowWordsRx.IsMatch(text)) return SteelForm.Hollow;
			if (SectionWordsRx.IsMatch(text)) return SteelForm.Section;
			Match m = AstmGradeRx.Match(text);
			if (!m.Success) return SteelForm.None;
			// A36 is reachable only through the "ASTM A36" spelling, because the bare pattern
			// lists other grades. A number with no AstmForms entry yields None.
			string grade = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
			return AstmForms.TryGetValue(grade, out SteelForm form) ? form : SteelForm.None;
		}

		/// <summary>Conservative English plural stemming applied to both dictionary terms
		/// and record tokens: words longer than four letters ending in "ches", "shes" or
		/// "sses" lose "es"; other words longer than three letters ending in a single "s"
		/// lose it.</summary>
		internal static string Stem(string t)
		{
			if (t.Length > 4 && t.EndsWith("es", StringComparison.Ordinal) &&
				(t.EndsWith("ches", StringComparison.Ordinal) ||
				 t.EndsWith("shes", StringComparison.Ordinal) ||
				 t.EndsWith("sses", StringComparison.Ordinal)))
				return t.Substring(0, t.Length - 2);
			// The "ss" guard keeps "glass" and "cross" whole. "beams" becomes "beam", while "gas"
			// is too short to change.
			if (t.Length > 3 && t.EndsWith("s", StringComparison.Ordinal)
				&& !t.EndsWith("ss", StringComparison.Ordinal))
				return t.Substring(0, t.Length - 1);
			return t;
		}
	}
}
