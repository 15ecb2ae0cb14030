/*
 * Turns a ZIP of ILCD+EPD XML datasets into one IlcdEpdRecord per process dataset, carrying
 * identity, dates, descriptive context, compliance claims, the declared unit and global-warming
 * figures by module. Read first sorts the archive entries into process documents and flow
 * documents keyed by UUID, then hands each process, with that flow map, to ReadProcess.
 * ReadProcess fills the record through ReadContext, ReadCompliance, ReadDeclaredUnit (which also
 * reads the product flow's MatML properties through ReadFlowContext) and ReadGwp, in that order.
 * Gaps that leave a value unknown become warnings on the record, and missing numbers are carried
 * as NaN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BrasaVan.Sustainability.Integrations.Environdec;

/// <summary>Reads an ILCD+EPD 1.3 bundle: a ZIP of XML containers.</summary>
/// <remarks>
/// <para>Only the process and flow datasets of a bundle are read: the part a
/// product declaration needs, that is the declared unit, the global warming
/// indicators by module, and the descriptive context such as the use
/// advice.</para>
///
/// <para>Indicators are classified by name rather than by method UUID.</para>
///
/// <para>What is carried deliberately from here is the reported indicators,
/// with their reference-flow basis, and the context needed to judge their
/// applicability. What is not carried is substitution of one indicator for
/// another: reporting biogenic carbon where fossil carbon is asked for, or a
/// total where a split is asked for, is a different quantity, and the
/// product layer is where any such decision is made.</para>
/// </remarks>
public static class IlcdEpdBundleReader
{
    // Guard against decompression bombs.
    private const long MaxEntryBytes = 32L << 20;
    /// <summary>
    /// MaxEntryBytes above is 32 × 2^20 = 33,554,432 bytes and is checked against each matching
    /// entry's uncompressed Length; MaxEntries limits the whole archive and counts every entry,
    /// including those later skipped as neither process nor flow.
    /// </summary>
    private const int MaxEntries = 2000;

    /// <summary>
    /// Returns records in the archive order of their process entries; process files whose root is
    /// not a processDataSet yield no record.
    /// </summary>
    public static IReadOnlyList<IlcdEpdRecord> Read(Stream zipStream)
    {
        if (zipStream == null) throw new ArgumentNullException(nameof(zipStream));

        var processes = new List<XDocument>();
        // Keys are compared case-insensitively, and a later flow with the same UUID replaces an
        // earlier one.
        var flows = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);   // by flow UUID
        var warnings = new List<string>();

        // leaveOpen keeps the caller's stream alive after the archive is disposed, so the caller
        // remains responsible for closing it.
        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true))
        {
            if (archive.Entries.Count > MaxEntries)
                throw new InvalidDataException($"ILCD bundle has {archive.Entries.Count} entries; the limit is {MaxEntries}.");

            foreach (var entry in archive.Entries)
            {
                // Backslashes are normalised so that both separators match; the folder test
                // accepts the folder at the root or at any depth, e.g. "processes/a.xml" and
                // "bundle/ILCD/processes/a.xml".
                var path = entry.FullName.Replace('\\', '/');
                bool isProcess = path.Contains("/processes/") || path.StartsWith("processes/");
                bool isFlow = path.Contains("/flows/") || path.StartsWith("flows/");
                if (!isProcess && !isFlow) continue;
                if (!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;

                // An oversized entry is skipped rather than failing the bundle; its warning ends
                // up on every record returned.
                if (entry.Length > MaxEntryBytes)
                {
                    warnings.Add($"Skipped {path}: {entry.Length} bytes is over the {MaxEntryBytes} byte limit.");
                    continue;
                }

                XDocument doc;
                using (var stream = entry.Open())
                    doc = LoadSafe(stream);

                // Processes are only collected here and read after the loop, because a process may
                // refer to a flow whose entry comes later in the archive.
                if (isProcess) processes.Add(doc);
                else
                {
                    var uuid = doc.Root?.Element(Flow + "flowInformation")?
                                  .Element(Flow + "dataSetInformation")?
                                  .Element(Common + "UUID")?.Value?.Trim();
                    // A flow dataset without a UUID cannot be looked up, so it is dropped without
                    // a warning.
                    if (!string.IsNullOrEmpty(uuid)) flows[uuid] = doc;
                }
            }
        }

        var records = new List<IlcdEpdRecord>();
        foreach (var process in processes)
        {
            // ReadProcess returns null for a document that is not a process dataset, and such
            // documents are left out of the result.
            var record = ReadProcess(process, flows);
            if (record == null) continue;
            record.Warnings.AddRange(warnings);   // bundle-level warnings on every record
            records.Add(record);
        }
        return records;
    }

    /// <summary>Reads one process dataset. <paramref name="flowsByUuid"/> is optional; without it the declared unit stays unknown.</summary>
    public static IlcdEpdRecord ReadProcess(
        XDocument process,
        IReadOnlyDictionary<string, XDocument> flowsByUuid)
    {
        // Null or non-process input gives null; any processDataSet gives a record, even if almost
        // every field stays null or NaN. A null flowsByUuid only affects the declared unit.
        var root = process?.Root;
        if (root == null || root.Name != Proc + "processDataSet") return null;

        var info = root.Element(Proc + "processInformation");
        var data = info?.Element(Proc + "dataSetInformation");

        // Each identity field is null when its element is missing; the registration number and
        // subtype are the first matching descendants at any depth.
        var record = new IlcdEpdRecord
        {
            ProcessUuid        = data?.Element(Common + "UUID")?.Value?.Trim(),
            Name               = EnglishOrFirst(data?.Element(Proc + "name")?.Elements(Proc + "baseName"))?.Trim(),
            RegistrationNumber = root.Element(Proc + "administrativeInformation")?
                                     .Descendants(Common + "registrationNumber").FirstOrDefault()?.Value?.Trim(),
            DatasetKind        = root.Element(Proc + "modellingAndValidation")?
                                     .Descendants(Epd + "subType").FirstOrDefault()?.Value?.Trim(),
        };

        // Years must be plain integers; any other text, such as a value containing a dash, leaves
        // the year null.
        var time = info?.Element(Proc + "time");
        record.ReferenceYear    = ParseYear(time?.Element(Common + "referenceYear")?.Value);
        record.ValidUntilYear   = ParseYear(time?.Element(Common + "dataSetValidUntil")?.Value);

        // The publication date is matched by local name, so any namespace serves, but it must be
        // exactly yyyy-MM-dd; otherwise PublicationDate is left as it was.
        var pub = time?.Descendants().FirstOrDefault(e => e.Name.LocalName == "publicationDateOfEPD")?.Value;
        if (DateTime.TryParseExact(pub?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var date))
            record.PublicationDate = date;

        // The warnings added below appear on the record in this call order, declared-unit warnings
        // before GWP warnings.
        ReadContext(root, record);
        ReadCompliance(root, record);
        ReadDeclaredUnit(root, flowsByUuid, record);
        ReadGwp(root, record);
        return record;
    }

    /// <summary>
    /// Blank or unparseable text gives NaN instead of throwing. Invariant culture with
    /// NumberStyles.Float accepts "1.5E-3" but not "1,5", which yields NaN.
    /// </summary>
    public static double ParseNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return double.NaN;
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    }

    // ------------------------------------------------------------------

    private static XDocument LoadSafe(Stream s)
    {
        // Entity expansion is the hazard; ILCD datasets have no business with
        // inline DTDs.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
        // With DTD processing prohibited, a document containing a DOCTYPE is rejected by the
        // reader, and no external resource is ever resolved; comments are dropped while loading.
        using (var reader = XmlReader.Create(s, settings))
            return XDocument.Load(reader);
    }

    // The product-facing information an EPD carries besides its numbers: what
    // the classification places the dataset in, what it covers and by which
    // processes, where it applies, and the editorial use-advice note. Read
    // here rather than in the mapping, because they describe the document,
    // not a particular product.
    private static void ReadContext(XElement root, IlcdEpdRecord record)
    {
        var info = root.Element(Proc + "processInformation");
        var data = info?.Element(Proc + "dataSetInformation");

        // ILCD classifications list every level as a class element with a
        // level attribute. Ordered by level so the path reads root-first.
        var classes = data?.Element(Proc + "classificationInformation")?
            .Elements(Common + "classification").FirstOrDefault()?
            .Elements(Common + "class")
                .OrderBy(c => ParseYear((string)c.Attribute("level")) ?? 0)
                .Select(c => c.Value.Trim())
                .Where(t => t.Length > 0)
            .ToList();
        // Only the first classification is used. Levels are parsed as integers and a missing or
        // non-numeric level sorts as 0; e.g. level 1 "Steel" and level 0 "Construction" give
        // "Construction / Steel". No non-blank class gives null.
        record.ClassificationPath = classes == null || classes.Count == 0 ? null : string.Join(" / ", classes);

        // Text picks the English, else the unlabelled, else the first variant and turns a blank
        // result into null.
        record.GeneralComment = Text(data?.Elements(Common + "generalComment"));

        var technology = info?.Element(Proc + "technology");
        record.TechnologyDescription = Text(technology?.Elements(Proc + "technologyDescriptionAndIncludedProcesses"));
        record.Applicability         = Text(technology?.Elements(Proc + "technologicalApplicability"));

        var location = info?.Element(Proc + "geography")?.Element(Proc + "locationOfOperationSupplyOrProduction");
        // The location code is kept as written, only trimmed, with blank giving null.
        record.GeographyCode        = NullIfBlank((string)location?.Attribute("location"));
        record.GeographyDescription = Text(location?.Elements(Proc + "descriptionOfRestrictions"));

        // The use advice comes from modelling and validation, not from process information, unlike
        // the other context fields.
        record.UseAdvice = Text(root.Element(Proc + "modellingAndValidation")?
            .Element(Proc + "dataSourcesTreatmentAndRepresentativeness")?
            .Elements(Proc + "useAdviceForDataSet"));
    }

    // The product flow's own names and its declared property values.
    private static void ReadFlowContext(XElement flowRoot, IlcdEpdRecord record)
    {
        // flowRoot may be null, in which case the product flow name stays null and no properties
        // are read.
        var info = flowRoot?.Element(Flow + "flowInformation")?.Element(Flow + "dataSetInformation");

        record.ProductFlowName = Text(info?.Element(Flow + "name")?.Elements(Flow + "baseName"));

        XNamespace matml = "http://www.matml.org/";
        // Only the first MatML document anywhere under the flow's data set information is read;
        // without one, MaterialProperties is left untouched.
        var matDoc = info?.Descendants(matml + "MatML_Doc").FirstOrDefault();
        if (matDoc == null) return;

        // Property ids are scoped to the dataset, so each flow is read within
        // its own document. The first definition wins on a duplicate id.
        var definitions = matDoc.Descendants(matml + "PropertyDetails")
            .Where(d => d.Attribute("id") != null)
            .GroupBy(d => (string)d.Attribute("id"))
            .ToDictionary(g => g.Key, g => g.First());

        // Each PropertyData points to its definition through its property attribute; data with no
        // attribute or an unknown id is skipped.
        foreach (var data in matDoc.Descendants(matml + "PropertyData"))
        {
            var propertyId = (string)data.Attribute("property");
            if (propertyId == null || !definitions.TryGetValue(propertyId, out var details)) continue;

            var name = details.Element(matml + "Name")?.Value?.Trim();
            var value = ParseNumber(data.Element(matml + "Data")?.Value);
            // A property needs both a name and a numeric value; for example a Data text of "n/a"
            // parses to NaN and is skipped.
            if (string.IsNullOrEmpty(name) || double.IsNaN(value)) continue;

            // The unit is taken from the Units name attribute first, then from a nested Unit/Name
            // element; it may remain null.
            var unit = ((string)details.Element(matml + "Units")?.Attribute("name"))
                    ?? details.Element(matml + "Units")?.Element(matml + "Unit")?.Element(matml + "Name")?.Value;
            // When two data entries carry the same property name, the later one replaces the
            // earlier.
            record.MaterialProperties[name] = new MaterialProperty { Value = value, Unit = unit?.Trim() };
        }
    }

    private static string Text(IEnumerable<XElement> elements)
        => NullIfBlank(EnglishOrFirst(elements));

    private static string NullIfBlank(string s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Collects the short description of each referenced compliance system and derives the EN 15804
    /// stage from them.
    /// </summary>
    private static void ReadCompliance(XElement root, IlcdEpdRecord record)
    {
        var declarations = root.Element(Proc + "modellingAndValidation")?
                               .Element(Proc + "complianceDeclarations")?
                               .Elements(Proc + "compliance")
                           ?? Enumerable.Empty<XElement>();

        // Declarations without a usable short description are dropped; the rest are trimmed and
        // kept in document order.
        var names = declarations
            .Select(c => EnglishOrFirst(c.Element(Common + "referenceToComplianceSystem")?.Elements(Common + "shortDescription")))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .ToList();
        record.ComplianceDeclarations.AddRange(names);

        // Newest first.
        static string withoutSpaces(string t) => t.Replace(" ", "");
        // Spaces are removed before matching, so "EN 15804+A2" counts as "EN15804+A2". A bundle
        // naming both stages gets A2, and naming neither leaves EpdStage unchanged.
        if (names.Any(t => withoutSpaces(t).Contains("EN15804+A2"))) record.EpdStage = "EN15804+A2";
        else if (names.Any(t => withoutSpaces(t).Contains("EN15804+A1"))) record.EpdStage = "EN15804+A1";
    }

    private static void ReadDeclaredUnit(
        XElement root,
        IReadOnlyDictionary<string, XDocument> flows,
        IlcdEpdRecord record)
    {
        // The process's quantitative reference gives the internal ID of the exchange that is the
        // reference flow.
        var refFlowId = root.Element(Proc + "processInformation")?.Element(Proc + "quantitativeReference")?
                            .Element(Proc + "referenceToReferenceFlow")?.Value?.Trim();

        var refExchange = root.Element(Proc + "exchanges")?
                              .Elements(Proc + "exchange")
                              .FirstOrDefault(e => (string)e.Attribute("dataSetInternalID") == refFlowId);

        // Every early return below leaves DeclaredUnit, DeclaredUnitAmount and
        // MassPerDeclaredUnitKg unset and says why in a warning.
        if (refExchange == null)
        {
            record.Warnings.Add("The process names no reference flow, so the declared unit is unknown.");
            return;
        }

        var meanAmount = ParseNumber(refExchange.Element(Proc + "meanAmount")?.Value);

        var flowRef = refExchange.Element(Proc + "referenceToFlowDataSet");
        var flowUuid = (string)flowRef?.Attribute("refObjectId")?.Value;

        XDocument flowDoc;
        // A null flow map, a missing reference, or a UUID absent from the bundle all end here, so
        // flow context is not read either.
        if (flowUuid == null || flows == null || !flows.TryGetValue(flowUuid, out flowDoc))
        {
            record.Warnings.Add($"The product flow {flowUuid} is not in the bundle, so the declared unit is unknown.");
            return;
        }

        // The product flow's reference flow property gives the declared unit.
        XElement flowRoot = flowDoc.Root;
        // Flow context is read as soon as the flow is found, before the reference property is
        // checked, so names and properties are filled even when the unit stays unknown.
        ReadFlowContext(flowRoot, record);

        var refPropId = flowRoot?.Element(Flow + "flowInformation")?
                                  .Element(Flow + "quantitativeReference")?
                                  .Element(Flow + "referenceToReferenceFlowProperty")?.Value?.Trim();

        // Each flow property is reduced to its internal ID, the referenced property UUID, its name
        // and its mean value (NaN if absent).
        var properties = flowRoot?.Element(Flow + "flowProperties")?.Elements(Flow + "flowProperty")
            .Select(fp => new
            {
                InternalId = (string)fp.Attribute("dataSetInternalID"),
                RefId      = (string)fp.Element(Flow + "referenceToFlowPropertyDataSet")?.Attribute("refObjectId")?.Value,
                Name       = EnglishOrFirst(fp.Element(Flow + "referenceToFlowPropertyDataSet")?.Elements(Common + "shortDescription"))?.Trim(),
                Value      = ParseNumber(fp.Element(Flow + "meanValue")?.Value),
            }).ToList();

        var reference = properties?.FirstOrDefault(p => p.InternalId == refPropId);
        if (reference == null)
        {
            record.Warnings.Add("The product flow names no reference flow property, so the declared unit is unknown.");
            return;
        }

        // "Unknown" is the sentinel UnitOf returns for an unrecognised property, and it is tested
        // by string here.
        record.DeclaredUnit = UnitOf(reference.RefId, reference.Name);
        if (record.DeclaredUnit == "Unknown")
            record.Warnings.Add($"Declared unit property \"{reference.Name}\" ({reference.RefId}) is not one this reader knows.");

        // A missing or non-positive property value counts as 1. For example, meanAmount 1 and a
        // reference mass property of 1000 give a declared unit of 1000 kg, with a warning.
        var propertyValue = !double.IsNaN(reference.Value) && reference.Value > 0 ? reference.Value : 1.0;
        record.DeclaredUnitAmount = meanAmount * propertyValue;

        if (propertyValue != 1.0)
            record.Warnings.Add($"The declared unit is {record.DeclaredUnitAmount:G6} {record.DeclaredUnit} (reference property value {propertyValue:G6}).");

        // Mass per declared unit, when the declared unit is mass or the flow
        // has a mass property.
        if (record.DeclaredUnit == "kg")
            record.MassPerDeclaredUnitKg = record.DeclaredUnitAmount;
        else
        {
            // For a non-mass declared unit, the first property recognised as mass gives the mass.
            // For example, meanAmount 1 with a mass property of 25 gives 25 kg per declared unit.
            var mass = properties.FirstOrDefault(p => UnitOf(p.RefId, p.Name) == "kg");
            if (mass != null && !double.IsNaN(mass.Value))
                record.MassPerDeclaredUnitKg = meanAmount * mass.Value;
        }
    }

    /// <summary>
    /// The UUID table is consulted first; only then is the name matched case-insensitively, e.g.
    /// "Number of pieces" gives "piece" and "Mass" gives "kg".
    /// </summary>
    private static string UnitOf(string uuid, string name)
    {
        if (uuid != null && UnitByFlowPropertyUuid.TryGetValue(uuid, out var u)) return u;
        return (name ?? "").Trim().ToLowerInvariant() switch
        {
            "mass"   => "kg",
            "area"   => "m2",
            "volume" => "m3",
            "length" => "m",
            "number of items" or "number of pieces" or "items" => "piece",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Captures the last parenthesised text at the end of a name, with no nested parentheses, e.g.
    /// "Global warming potential - fossil (GWP-fossil)" gives "GWP-fossil".
    /// </summary>
    private static readonly Regex Abbreviation = new Regex(@"\(([^()]+)\)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// A1Single stands for a plain "GWP" indicator without a fossil, biogenic, land-use, total or
    /// GHG split.
    /// </summary>
    private enum GwpKind { None, Fossil, Biogenic, Luluc, Total, Ghg, A1Single }

    // Which indicator a name is. The (AbbreviationEnglish) in parentheses is
    // authoritative; free text is a fallback.
    private static GwpKind Classify(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return GwpKind.None;
        var m = Abbreviation.Match(name);
        if (m.Success)
        {
            // Lower-cased and with spaces removed, so "GWP - total" becomes "gwp-total"; an
            // abbreviation not listed falls through to the free-text rules.
            switch (m.Groups[1].Value.Trim().ToLowerInvariant().Replace(" ", ""))
            {
                case "gwp-fossil":  return GwpKind.Fossil;
                case "gwp-biogenic":return GwpKind.Biogenic;
                case "gwp-luluc":   return GwpKind.Luluc;
                case "gwp-total":   return GwpKind.Total;
                case "gwp-ghg":     return GwpKind.Ghg;
                case "gwp":         return GwpKind.A1Single;
            }
        }
        // Free-text tests run in a fixed order, so a name mentioning both "total" and "fossil" is
        // Fossil. A climate name with none of the keywords becomes A1Single.
        var t = name.ToLowerInvariant();
        if (!t.Contains("global warming") && !t.Contains("climate change")) return GwpKind.None;
        if (t.Contains("fossil")) return GwpKind.Fossil;
        if (t.Contains("biogenic")) return GwpKind.Biogenic;
        if (t.Contains("land use")) return GwpKind.Luluc;
        if (t.Contains("total")) return GwpKind.Total;
        if (t.Contains("ghg")) return GwpKind.Ghg;
        return GwpKind.A1Single;
    }

    private static void ReadGwp(XElement root, IlcdEpdRecord record)
    {
        // Each LCIA result is classified by its method's short description; non-GWP results are
        // skipped.
        var results = root.Element(Proc + "LCIAResults")?.Elements(Proc + "LCIAResult") ?? Enumerable.Empty<XElement>();

        foreach (var result in results)
        {
            var name = EnglishOrFirst(result.Element(Proc + "referenceToLCIAMethodDataSet")?.Elements(Common + "shortDescription"));
            var kind = Classify(name);
            if (kind == GwpKind.None) continue;

            // Both helpers may add warnings labelled with the indicator name.
            var modules = ModuleValues(result, name, record);
            var a1a3 = A1A3(modules, name, record);
            // If two results classify as the same kind, the later one overwrites the earlier.
            switch (kind)
            {
                case GwpKind.Fossil:  record.GwpFossilA1A3 = a1a3; break;
                case GwpKind.Biogenic:record.GwpBiogenicA1A3 = a1a3; break;
                case GwpKind.Luluc:   record.GwpLulucA1A3 = a1a3; break;
                case GwpKind.Ghg:     record.GwpGhgA1A3 = a1a3; break;
                case GwpKind.A1Single:record.GwpA1StyleA1A3 = a1a3; break;
                case GwpKind.Total:
                    record.GwpTotalA1A3 = a1a3;
                    // Only GWP-total keeps modules beyond A1-A3; A4 and D are NaN when not
                    // declared.
                    record.GwpTotalA4 = Get(modules, "A4");
                    record.GwpTotalD  = Get(modules, "D");
                    var c = new[] { "C1", "C2", "C3", "C4" }.Select(k => Get(modules, k)).ToList();
                    // Missing C modules are left out of the sum: C1 missing, C2 0.5, C3 missing,
                    // C4 1.0 gives 1.5; all four missing gives NaN.
                    record.GwpTotalC1C4 = c.All(double.IsNaN) ? double.NaN : c.Where(v => !double.IsNaN(v)).Sum();
                    break;
            }
        }

        // The story has to add up, or say it does not.
        var fossil = record.GwpFossilA1A3; var bio = record.GwpBiogenicA1A3;
        var luluc = record.GwpLulucA1A3;   var total = record.GwpTotalA1A3;
        // With any of the four values unknown, GwpPartsConsistent is left as it was and no warning
        // is added.
        if (new[] { fossil, bio, luluc, total }.Any(double.IsNaN)) return;
        // Tolerance is 2% of the parts' absolute sum, at least 0.001. For example, fossil 10,
        // biogenic -2 and luluc 0.1 give a tolerance of 0.242; the parts sum to 8.1, so a total of
        // 8.3 passes.
        var tol = Math.Max(0.02 * (Math.Abs(fossil) + Math.Abs(bio) + Math.Abs(luluc)), 1e-3);
        record.GwpPartsConsistent = Math.Abs(fossil + bio + luluc - total) <= tol;
        if (record.GwpPartsConsistent == false)
            record.Warnings.Add($"GWP parts do not add up: fossil {fossil:G6} + biogenic {bio:G6} + luluc {luluc:G6} = {fossil + bio + luluc:G6}, but GWP-total is {total:G6}.");
    }

    /// <summary>Every module value declared without a scenario; modules declared only per scenario are left out.</summary>
    /// <remarks>
    /// An ILCD module amount may carry a scenario attribute. Such values are
    /// alternative scenarios, not components of the result, so they are not
    /// read. Where a module also occurs without a scenario, that value is the
    /// single-scenario figure; where an A1, A2 or A3 module occurs only per
    /// scenario, a warning says so and A1-A3 may stay unknown.
    /// </remarks>
    private static Dictionary<string, double> ModuleValues(XElement result, string indicator, IlcdEpdRecord record)
    {
        // Module keys are compared case-insensitively, so a declared "a1-a3" is found by the
        // lookups for "A1-A3".
        var global = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var scenarioModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Amounts and their module and scenario attributes are matched by local name at any depth,
        // whatever their namespace.
        foreach (var amount in result.Descendants().Where(e => e.Name.LocalName == "amount"))
        {
            var module = amount.Attributes().FirstOrDefault(a => a.Name.LocalName == "module")?.Value?.Trim();
            // Amounts without a module are ignored.
            if (string.IsNullOrEmpty(module)) continue;
            var scenario = amount.Attributes().Any(a => a.Name.LocalName == "scenario");
            // A repeated unscenarioed module keeps the last value, and unparseable text is stored
            // as NaN.
            if (scenario) scenarioModules.Add(module);
            else global[module] = ParseNumber(amount.Value);
        }
        // Only scenario-only modules starting with A1, A2 or A3, including "A1-A3", get a warning;
        // others are dropped silently.
        foreach (var module in scenarioModules.Where(m => !global.ContainsKey(m)))
        {
            if (module.StartsWith("A1", StringComparison.OrdinalIgnoreCase)
                || module.StartsWith("A2", StringComparison.OrdinalIgnoreCase)
                || module.StartsWith("A3", StringComparison.OrdinalIgnoreCase))
                record.Warnings.Add(indicator + ": module " + module + " is declared only per scenario; not read.");
        }
        return global;
    }

    private static double A1A3(Dictionary<string, double> modules, string indicator, IlcdEpdRecord record)
    {
        // A stored A1-A3 value is returned as it stands, even when it is NaN.
        if (modules.TryGetValue("A1-A3", out var combined)) return combined;
        var a1 = Get(modules, "A1"); var a2 = Get(modules, "A2"); var a3 = Get(modules, "A3");
        // For example, A1 5, A2 0.3 and A3 1.2 give 6.5.
        if (!double.IsNaN(a1) && !double.IsNaN(a2) && !double.IsNaN(a3)) return a1 + a2 + a3;
        // An indicator with no modules at all yields NaN without a warning.
        if (modules.Count > 0)
            record.Warnings.Add(indicator + ": no A1-A3 value, and A1, A2, A3 are not all declared.");
        return double.NaN;
    }

    private static double Get(Dictionary<string, double> modules, string key)
        => modules.TryGetValue(key, out var v) ? v : double.NaN;

    /// <summary>
    /// Also used to parse classification levels as integers.
    /// </summary>
    private static int? ParseYear(string text)
        => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ? y : (int?)null;

    /// <summary>
    /// Returns null for a null or empty sequence; otherwise the chosen element's full text,
    /// untrimmed, which callers trim themselves.
    /// </summary>
    private static string EnglishOrFirst(IEnumerable<XElement> elements)
    {
        var list = elements?.ToList();
        if (list == null || list.Count == 0) return null;
        var english = list.FirstOrDefault(e => (string)e.Attribute(Xml + "lang") == "en")
                   ?? list.FirstOrDefault(e => e.Attribute(Xml + "lang") == null)
                   ?? list[0];
        return english.Value;
    }

    /// <summary>
    /// Elements are matched by these namespace URIs, so a dataset using other URIs finds none of
    /// the named elements.
    /// </summary>
    private static readonly XNamespace Proc = "http://lca.jrc.it/ILCD/Process";
    private static readonly XNamespace Common = "http://lca.jrc.it/ILCD/Common";
    private static readonly XNamespace Flow = "http://lca.jrc.it/ILCD/Flow";
    private static readonly XNamespace Epd = "http://www.iai.kit.edu/EPD/2013";
    private static readonly XNamespace Xml = "http://www.w3.org/XML/1998/namespace";

    // ILCD reference flow property UUIDs.
    private static readonly Dictionary<string, string> UnitByFlowPropertyUuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["93a60a56-a3c8-10da-a746-0800200b9a66"] = "kg",
        ["93a60a56-a3c8-19da-a746-0800200c9a66"] = "m2",
        ["93a60a56-a3c8-22da-a746-0800200c9a66"] = "m3",
    };
}
