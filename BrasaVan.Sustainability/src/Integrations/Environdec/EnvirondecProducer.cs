namespace BrasaVan.Sustainability.Integrations.Environdec;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Domain;

/// <summary>
/// What an EPD says about whose product it is. An EPD is a lifecycle declaration, not a statement
/// of origin; the producer is the declaring company, and only where its name is part of the
/// product's own name is calling it a brand product justified.
/// </summary>
public static class EnvirondecProducer
{
    /// <summary>
    /// Whether the material is a single company's product its own name does not name, so saying
    /// who makes it would be an inference about origin that the record does not support.
    /// Industry averages and named products return false.
    /// </summary>
    public static bool IsUnnamedSingleProducer(string materialName, MaterialData c)
    {
        if (c == null || !string.Equals(c.Source, "Environdec", StringComparison.OrdinalIgnoreCase))
            return false;
        // The declaration itself calls these averages, or more than one producer's worth of data.
        var kind = (c.DatasetKind ?? string.Empty).Trim().ToLowerInvariant();
        // Matches the "average dataset" kind the mapper writes, after lowercasing.
        if (kind.StartsWith("average") || kind.StartsWith("representative"))
            return false;

        var name = Words(materialName);
        // A name with no qualifying word cannot name a brand, so it counts as unnamed.
        if (name.Count == 0)
            return true;

        var brand = BrandWords(c);
        return !brand.Any(name.Contains);
    }

    /// <summary>
    /// The words that identify this one producer's own brand: the declaring company's name and the
    /// words of the material's name that no other EPD's name uses, so a family name shared by many
    /// products (and common words like "product") cannot count as a brand.
    /// </summary>
    internal static HashSet<string> BrandWords(MaterialData c)
    {
        var owner = OwnerOf(c);
        var brand = new HashSet<string>(Words(owner), StringComparer.OrdinalIgnoreCase);
        var owners = WordOwners();
        foreach (var word in Words(c.Name))
            if (owners is null || !owners.TryGetValue(word, out var names) || names.Count <= 1)
                brand.Add(word);
        // Removal happens after the owner's words are added, so generic legal words in the company
        // name are dropped too.
        brand.ExceptWith(NotABrand);
        // A category word the mapper uses (a corrugated sheet, a floating/tinted glass) is not a maker.
        brand.ExceptWith(EnvirondecCategoryMap.ProductWords);
        return brand;
    }

    /// <summary>The declaring company recorded on a material by the mapper, or empty.</summary>
    internal static string OwnerOf(MaterialData c)
    {
        var m = OwnerRx.Match(c?.Notes ?? string.Empty);
        return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>For every name word in the Environdec portfolio, the distinct declaring companies
    /// whose products' own names contain it. Built once per portfolio reference, not per call.</summary>
    static Dictionary<string, HashSet<string>> WordOwners()
    {
        var refs = Factories.MaterialDatabaseFactory.ServerEnvirondecMaterials;
        if (refs is null || refs.Count == 0)
            return null;
        // The lock makes concurrent first callers build the map once and share it.
        lock (StatsLock)
        {
            // The cache is keyed on the list reference: a new list rebuilds the map, while the
            // same list instance returns the stored one.
            if (ReferenceEquals(refs, _statsFor))
                return _stats;
            var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in refs)
            {
                // Owners are lowercased and a product with no recorded owner counts as the empty
                // owner, so case variants of one company count once.
                var owner = OwnerOf(p).ToLowerInvariant();
                foreach (var word in Words(p.Name))
                {
                    if (!map.TryGetValue(word, out var owners))
                        map[word] = owners = new HashSet<string>(StringComparer.Ordinal);
                    owners.Add(owner);
                }
            }
            _statsFor = refs;
            return _stats = map;
        }
    }

    static HashSet<string> Words(string text)
        => new(WordRx.Matches(text ?? string.Empty).Cast<Match>().Select(m => m.Value.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

    static readonly Regex OwnerRx = new(@"(?:^|\|)\s*Owner:\s*([^|(]+)", RegexOptions.Compiled);
    /// <summary>
    /// A word starts with a letter and has at least four characters, so short tokens like legal
    /// forms or initials never count.
    /// </summary>
    static readonly Regex WordRx = new(@"[\p{L}][\p{L}\p{N}]{3,}", RegexOptions.Compiled);

    // Words that appear in product names but are never a maker's brand.
    static readonly HashSet<string> NotABrand = new(StringComparer.OrdinalIgnoreCase) {
        "group", "nordic", "international", "industries", "industry", "company", "corporation", "limited", "gmbh", "holding",
        "products", "product", "system", "systems", "solutions", "from", "with", "based", "plant", "factory", "series", "type",
        "standard", "construction", "building", "materials", "material", "europe", "global", "north", "south", "east", "west",
        "sweden", "finland", "norway", "denmark", "iceland", "germany",
    };

    static IReadOnlyList<MaterialData> _statsFor;
    static Dictionary<string, HashSet<string>> _stats;
    static readonly object StatsLock = new();
}
