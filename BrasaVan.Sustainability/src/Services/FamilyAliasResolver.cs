using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using DalmeZa;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Services
{
	/// <summary>
	/// Resolves a revit family, type, or raw parameters string to a material class against a list
	/// of alias rules loaded from <c>Resources/family_aliases.json</c>. Rules are ordered: the
	/// first rule whose regex matches any of the supplied tokens wins.
	/// </summary>
	/// <remarks>
	/// Both rows and triples share this resolver. For plain-text rows, pass the family/type/raw-data
	/// string. For triple rows, pass each of Category/Family/Type as separate tokens; the resolver
	/// returns a hit as soon as any token matches any rule (rule order still wins across tokens).
	/// </remarks>
	public class FamilyAliasResolver
	{
		public class Alias
		{
			public string Match { get; set; }
			public string MaterialClass { get; set; }
			public string CarbonHint { get; set; }
			public string CostHint { get; set; }
		}

		public class AliasHit
		{
			public string MaterialClass { get; }
			public string CarbonHint { get; }
			public string CostHint { get; }

			public AliasHit(string materialClass, string carbonHint, string costHint)
			{
				MaterialClass = materialClass;
				CarbonHint = carbonHint;
				CostHint = costHint;
			}
		}

		/// <summary>
		/// This keeps the order of the source list, which is the rules' priority.
		/// </summary>
		private readonly List<(Regex Pattern, Alias Rule)> _compiled;

		public static FamilyAliasResolver Default => _default.Value;

		/// <summary>
		/// ConvertAll returns a new list on each call, so callers cannot reorder the rules through
		/// it.
		/// </summary>
		public IReadOnlyList<Alias> Aliases => _compiled.ConvertAll(c => c.Rule);

		/// <summary>
		/// Compiles the supplied rules into an in-memory resolver. Malformed individual rules
		/// (invalid regex) are logged and skipped so one bad rule cannot block the whole catalog.
		/// </summary>
		public FamilyAliasResolver(IEnumerable<Alias> aliases)
		{
			_compiled = new List<(Regex, Alias)>();
			// A null list yields a resolver that always misses.
			if (aliases == null) return;

			foreach (var alias in aliases)
			{
				// Null or blank patterns are dropped without a log entry, unlike invalid regexes.
				if (alias == null || string.IsNullOrWhiteSpace(alias.Match)) continue;
				try
				{
					// CultureInvariant keeps case-insensitive matching independent of the user's
					// culture. Patterns are unanchored, so "Wall" also matches "Curtain Wall
					// Panel".
					var regex = new Regex(alias.Match,
						RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
					_compiled.Add((regex, alias));
				}
				catch (ArgumentException ex)
				{
					DortaRex.Instance.Warn($"[FamilyAliasResolver] Skipping invalid pattern '{alias.Match}': {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Scans the ordered alias list and returns the first rule whose regex matches any token.
		/// Blank tokens are skipped. Returns null on miss.
		/// </summary>
		public AliasHit Resolve(params string[] tokens)
		{
			if (tokens == null || tokens.Length == 0) return null;

			// Rules are the outer loop and tokens the inner one. An earlier rule matching the Type
			// therefore beats a later rule matching the Category.
			foreach (var entry in _compiled)
			{
				foreach (var token in tokens)
				{
					if (string.IsNullOrWhiteSpace(token)) continue;
					if (entry.Pattern.IsMatch(token))
						return new AliasHit(entry.Rule.MaterialClass, entry.Rule.CarbonHint, entry.Rule.CostHint);
				}
			}
			return null;
		}

		private static IEnumerable<Alias> LoadEmbeddedAliases()
		{
			var assembly = typeof(FamilyAliasResolver).Assembly;
			var resourceName = "BrasaVan.Sustainability.Resources.family_aliases.json";

			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			{
				// A missing or unparsable resource is logged and yields an empty resolver, rather
				// than throwing as the price tables do.
				if (stream == null)
				{
					DortaRex.Instance.Warn($"[FamilyAliasResolver] Embedded resource '{resourceName}' not found.");
					return new List<Alias>();
				}

				using (var reader = new StreamReader(stream))
				{
					var json = reader.ReadToEnd();
					try
					{
						// A JSON literal null becomes an empty list.
						return JsonConvert.DeserializeObject<List<Alias>>(json) ?? new List<Alias>();
					}
					catch (Exception ex)
					{
						DortaRex.Instance.Warn($"[FamilyAliasResolver] Failed to parse '{resourceName}': {ex.Message}");
						return new List<Alias>();
					}
				}
			}
		}
		/// <summary>
		/// Built once, on first access. A load failure leaves Default empty for the rest of the
		/// process.
		/// </summary>
		private static readonly Lazy<FamilyAliasResolver> _default =
			new Lazy<FamilyAliasResolver>(() => new FamilyAliasResolver(LoadEmbeddedAliases()));
	}
}
