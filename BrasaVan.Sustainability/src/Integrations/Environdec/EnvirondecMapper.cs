namespace BrasaVan.Sustainability.Integrations.Environdec;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

/// <summary>
/// Converts the EPD portal's own ILCD records into BrasaVan materials, carbon values and detail.
/// No conversion factors are taken from anywhere else: impact categories are already absolute, and
/// the per-unit factors divide by the process's own declared unit amount.
/// </summary>
public static class EnvirondecMapper
{
    public const string SourceName = "Environdec";

    /// <summary>A registered company EPD is the material's own declared data, not an estimate.</summary>
    public const double DefaultConfidence = 0.9;

    /// <summary>Bounds on a declared gross density that is believable for a building product, in kg/m³.</summary>
    internal const double MinPlausibleDensity = 10;
    internal const double MaxPlausibleDensity = 22_590;

    public static EnvirondecMapResult Map(IlcdEpdRecord record, EnvirondecEpdDetails details,
        IEnumerable<string> categoryNames, DateTime today, string suffix = null)
    {
        if (record == null)
            return Skip("no EPD process in the bundle");

        // Strict comparison on the date only: an EPD valid until today is still mapped.
        if (details?.ValidUntil is { } validUntilDate && validUntilDate.Date < today.Date)
            return Skip($"expired on {validUntilDate:yyyy-MM-dd}");
        // The year fallback applies only when the details carry no exact date; a record valid
        // until the current year is kept until that year ends.
        if ((details == null || details.ValidUntil == null) && record.ValidUntilYear is { } validUntilYear && validUntilYear < today.Year)
            return Skip($"expired in {validUntilYear}");

        // The EPD standard fixes product declarations to a stage the record must declare on its face.
        if (record.EpdStage == "Unknown")
            return Skip("no EN 15804 edition declared");
        if (!UsableUnits.Contains(record.DeclaredUnit))
            return Skip($"declared unit \"{record.DeclaredUnit}\" cannot be used per m3, m2, m or kg");
        var amount = record.DeclaredUnitAmount;
        // NaN fails every comparison, so without the IsNaN check a NaN amount would pass the <= 0
        // test and turn every per-unit factor into NaN.
        if (double.IsNaN(amount) || amount <= 0)
            return Skip("declared unit amount is missing");

        // GWP-total values are kg CO2 eq. of the whole declared quantity; per-unit factors divide their own.
        // EN 15804+A2 splits fossil, biogenic and land-use-change emissions; an A1 report has no
        // luluc split, so it goes in as fossil and the parts still add up to GWP-total.
        double fossil, luluc, biogenic;
        if (record.EpdStage == "EN15804+A2")
        {
            // Only an explicit false skips the record; a null (consistency unknown) is let
            // through.
            if (record.GwpPartsConsistent == false)
                return Skip("GWP-fossil, -biogenic and -luluc do not add up to GWP-total");
            if (double.IsNaN(record.GwpFossilA1A3) || double.IsNaN(record.GwpLulucA1A3))
                return Skip("A1-A3 GWP-fossil or GWP-luluc not declared");
            fossil = record.GwpFossilA1A3;
            luluc = record.GwpLulucA1A3;
            biogenic = record.GwpBiogenicA1A3;
        }
        else
        {
            if (double.IsNaN(record.GwpA1StyleA1A3))
                return Skip("A1-A3 GWP not declared");
            fossil = record.GwpA1StyleA1A3;
            biogenic = 0;
            luluc = 0;
        }
        // Per-unit factor = declared total / declared amount, e.g. 250 kg CO2 eq. for 1000 kg
        // gives 0.25 kgCO2e/kg.
        fossil /= amount;
        luluc /= amount;
        // Biogenic may stay NaN on an A2 record when it is not declared; it is not part of
        // EmbodiedCarbon, so it is carried through rather than treated as a skip.
        if (!double.IsNaN(biogenic))
            biogenic /= amount;

        // registration numbers repeat across an operator's range, so the version suffix keeps two
        // versions of one product from colliding with each other or with a static dataset row.
        var recordId = RegistrationId(record, details) + suffix;
        var name = FirstText(record.Name, details?.Title, record.ProductFlowName) ?? recordId;

        var categoryAssignments = (categoryNames ?? Enumerable.Empty<string>()).ToList();
        var category = EnvirondecCategoryMap.Classify(record.ProductFlowName, details?.CpcrFullName, name);
        var material = new MaterialData
        {
            RecordIdentifier = recordId,
            Name = name,
            NormalizedName = name.ToLowerInvariant().Replace(" ", ""),
            Category = category,
            EmbodiedCarbon = fossil + luluc,
            GwpFossil = fossil,
            GwpBiogenic = biogenic,
            GwpLuluc = luluc,
            CarbonUnit = "kgCO2e/" + record.DeclaredUnit,
            EpdStage = record.EpdStage,
            Density = Density(record),
            Confidence = DefaultConfidence,
            Source = SourceName,
            SourceDate = record.PublicationDate ?? details?.PublicationDate ?? DateTime.MinValue,
            Description = RecordContextText.Clip(FirstText(record.TechnologyDescription, Plain(details?.Text), Plain(details?.Description)), 400),
            Applicability = RecordContextText.Clip(record.Applicability, 400),
            ClassificationPath = RecordContextText.Path((categoryAssignments.Count > 0 ? categoryAssignments : new List<string> { record.ClassificationPath })
                .Concat(new[] { category == "Unknown" ? null : category })),
            DatasetKind = DatasetKind(record, details),
            Notes = Notes(recordId, record, details, amount),
        };
        return new EnvirondecMapResult { Material = material };
    }

    public static bool IsEnvirondec(MaterialData c)
        => string.Equals(c?.Source, SourceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>An opening product: a window, door, storefront or glazing.</summary>
    public static bool IsOpeningProduct(MaterialData c)
        => OpeningCategories.Contains(c?.Category ?? string.Empty);

    static readonly HashSet<string> OpeningCategories = new(StringComparer.OrdinalIgnoreCase) { "Window", "Door", "Curtain wall", "Flat glass" };

    /// <summary>
    /// What kind of EPD the declaration is. The portal lists programmes and associations as owners,
    /// so the owner alone cannot tell a company product EPD from a sector average - the declaration's
    /// own flag does: a product EPD from a company owner is specific even when that owner is also a programme.
    /// </summary>
    internal static string DatasetKind(IlcdEpdRecord record, EnvirondecEpdDetails details)
        => details != null
            ? (details.IsSectorEPD && !IsCompanyName(details.EpdOwner?.CompanyName)) ? "average dataset" : "specific dataset"
            : record.DatasetKind;

    /// <summary>
    /// Whether an owner names a company (or any legal entity) rather than a programme, association
    /// or cogroup. The legal-form tokens only appear on company and group names - every word is an
    /// unambiguous corporate form – which is what proves a product EPD's owner is the manufacturer.
    /// </summary>
    public static bool IsCompanyName(string owner)
        => !string.IsNullOrWhiteSpace(owner) && CompanyForm.IsMatch(owner);

    /// <summary>
    /// The letter lookarounds keep short forms like "ab" or "sa" from matching inside longer words;
    /// digits or punctuation next to them still allow a match.
    /// </summary>
    static readonly Regex CompanyForm = new(@"(?<!\p{L})(?:co\.|ltd\.?|limited|inc\.?|llc|corp\.?|corporation|company|group|gmbh|ag|ab|a/s|asa|oyj?|b\.?v\.?|n\.?v\.?|s\.a\.u\.?|sau|s\.a\.|sa|sas|sarl|s\.p\.a\.?|spa|s\.r\.l\.?|srl|s\.l\.|sl|pjsc|ead|plc|pty|kft)(?!\p{L})",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The declaring company recorded on a material by <see cref="Notes"/>, or null.</summary>
    public static string OwnerFromNotes(string notes)
    {
        // Captures up to the next pipe, so a country written in parentheses after the name is part
        // of the result.
        var m = System.Text.RegularExpressions.Regex.Match(notes ?? string.Empty, @"(?:^|\|)\s*Owner:\s*([^|]+)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>The registration number when the product had one of its own, else the EPD programme
    /// number the page shows beside the title (records the operator never numbered refer to this one).</summary>
    static string RegistrationId(IlcdEpdRecord record, EnvirondecEpdDetails details)
    {
        if (!string.IsNullOrWhiteSpace(record.RegistrationNumber))
            return record.RegistrationNumber.Trim();
        // Only the first space-separated word of the page title is considered, and only if it
        // looks like a programme number.
        var leading = details?.Name?.Trim().Split(' ').FirstOrDefault();
        if (leading != null && (leading.StartsWith("EPD-", StringComparison.OrdinalIgnoreCase) || leading.StartsWith("S-P-", StringComparison.OrdinalIgnoreCase)))
            return leading;
        return details?.RegistrationNumber.ToString(CultureInfo.InvariantCulture) ?? SourceName;
    }

    static double Density(IlcdEpdRecord r)
    {
        // The record's own density field is taken as is; only the property-table fallback is held
        // to the plausibility bounds.
        if (!double.IsNaN(r.DensityKgPerM3) && r.DensityKgPerM3 > 0)
            return r.DensityKgPerM3;
        // The unit must read kg/m^3 once spaces are removed (case ignored); any other unit or an
        // out-of-range value falls through to 0.
        if (r.MaterialProperties.TryGetValue("gross density", out var p)
            && (p.Unit ?? "").Replace(" ", "").Equals("kg/m^3", StringComparison.OrdinalIgnoreCase)
            && p.Value >= MinPlausibleDensity && p.Value <= MaxPlausibleDensity)
            return p.Value;
        // Zero stands for no usable density.
        return 0;
    }

    static string Notes(string id, IlcdEpdRecord r, EnvirondecEpdDetails d, double amount)
    {
        var parts = new List<string> { id };
        // The flow name is added only when it says something the material name does not.
        if (!string.IsNullOrWhiteSpace(r.ProductFlowName) && r.ProductFlowName != r.Name)
            parts.Add(r.ProductFlowName);
        if (RecordContextText.Clip(Plain(d?.Products), 250) is { } products)
            parts.Add("Products: " + products);
        if (!string.IsNullOrWhiteSpace(d?.Keywords))
            parts.Add("Keywords: " + d.Keywords.Trim());
        if (!string.IsNullOrWhiteSpace(d?.PcrFullName))
            parts.Add("PCR: " + d.PcrFullName.Trim());
        if (!string.IsNullOrWhiteSpace(d?.EpdOwner?.CompanyName))
        {
            var country = d.EpdOwner.Address?.Country;
            // The country goes in parentheses, where EnvirondecProducer's owner pattern stops, so
            // it reads the company name alone.
            parts.Add("Owner: " + d.EpdOwner.CompanyName + (string.IsNullOrWhiteSpace(country) ? "" : " (" + country + ")"));
        }
        var geography = new List<string>();
        if (r.GeographyCode != null)
            geography.Add(r.GeographyCode);
        if (d?.GeographicalScopes is { Count: > 0 } scopes)
            geography.Add(string.Join(", ", scopes));
        if (geography.Count > 0)
            parts.Add("Geography: " + string.Join("; ", geography));
        if (d?.ValidUntil is { } validUntilDate)
            parts.Add($"Valid until {validUntilDate:yyyy-MM-dd}");
        else if (r.ValidUntilYear is { } validUntilYear)
            parts.Add($"Valid until {validUntilYear}");
        // units: density is exact, the rest is the operator's own unit tail. Flow quantities other
        // than mass density (surface mass, area weight, thermal resistance) are per FUNCTIONAL unit
        // per the data schema - quote the unit so the number cannot be read against the wrong basis.
        var properties = r.MaterialProperties.Select(kv => (kv.Key + " " + Num(kv.Value.Value) + " " + kv.Value.Unit).Trim()).ToList();
        if (properties.Count > 0)
            parts.Add("Declared properties: " + string.Join(", ", properties));
        var total = new List<string>();
        // Same per-declared-unit basis as the A1-A3 factors; Num keeps at most four decimals, so
        // 0.123456 prints as "0.1235".
        if (!double.IsNaN(r.GwpTotalA4)) total.Add("A4 " + Num(r.GwpTotalA4 / amount));
        if (!double.IsNaN(r.GwpTotalC1C4)) total.Add("C1-C4 " + Num(r.GwpTotalC1C4 / amount));
        if (!double.IsNaN(r.GwpTotalD)) total.Add("D " + Num(r.GwpTotalD / amount));
        if (total.Count > 0)
            parts.Add($"GWP-total per {r.DeclaredUnit}: " + string.Join(", ", total));
        if (d != null)
            parts.Add(d.IsSectorEPD ? "Sector EPD (industry average)" : "Single producer's EPD");
        if (!string.IsNullOrWhiteSpace(r.UseAdvice))
            parts.Add("Scope: " + RecordContextText.Clip(r.UseAdvice, 200));
        parts.Add("Source: The International EPD System (environdec.com)");
        return string.Join(" | ", parts);
    }

    static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    static string FirstText(params string[] texts)
        => texts.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim();

    internal static string Plain(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;
        // Line and block ends become spaces before tags are stripped, so text from adjacent
        // paragraphs does not run together.
        var text = Regex.Replace(html, @"<br\s*/?>|</p>|</li>", " ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", " ");
        text = WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"\s+", " ").Trim();
        // Markup with no visible text gives null, so FirstText moves on to the next candidate.
        return text.Length == 0 ? null : text;
    }

    static EnvirondecMapResult Skip(string reason) => new() { SkipReason = reason };

    /// <summary>
    /// Units an EPD can be declared per that BrasaVan counts. Anything else has no per-unit factor.
    /// </summary>
    static readonly HashSet<string> UsableUnits = new() { "m3", "m2", "m", "kg" };
}
