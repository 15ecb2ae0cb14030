// Stand-in for the public EPD databases that part 010's clients download or search: EC3
// (buildingtransparency.org, GET /api/epds), EPD International's developer API
// (apim.prod.environdec.com: the EPD list, one EPD's details, its ILCD+EPD bundle), Ökobaudat
// (www.oekobaudat.de: the process list, one process, one flow), CO2data.fi and Boverket's climate
// database. Each route sits under the real service's host name (the clients' "ServiceUrls" setting
// sends them here), searches its own small file under Data/ by the request's terms and answers in
// the shape the client parses; the ILCD bundles and the Ökobaudat datasets are built from the
// file's figures on each request.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Backend;

public static class DataServiceRoutes
{
    public static void Map(WebApplication app)
    {
        // EC3: name__like is a substring of the name, pages of page_size.
        app.MapGet("/buildingtransparency.org/api/epds", (HttpContext ctx, string? name__like, int? page_number, int? page_size) =>
        {
            // Any Authorization value that starts with "Bearer " passes here, because the token
            // itself is never checked, whereas the real service rejects tokens it does not know.
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return Results.Json(new { detail = "Authentication credentials were not provided." }, statusCode: 401);
            int size = Math.Clamp(page_size ?? 100, 1, 250), page = Math.Max(1, page_number ?? 1);
            var hits = Data.Array("ec3_epds.json").Where(e => Data.Like(Data.Str(e["name"]), name__like)).ToList();
            ctx.Response.Headers["X-Total-Count"] = hits.Count.ToString(CultureInfo.InvariantCulture);
            return Results.Text(new JsonArray(hits.Skip((page - 1) * size).Take(size).Select(e => e.DeepClone()).ToArray()).ToJsonString(), "application/json");
        });

        // EPD International: one row per EPD and category, details, and the ILCD+EPD zip.
        var environdec = app.MapGroup("/apim.prod.environdec.com/api/v1/EPDs").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["Ocp-Apim-Subscription-Key"])
                ? Results.Json(new { statusCode = 401, message = "Access denied due to missing subscription key." }, statusCode: 401)
                : await next(context));
        environdec.MapGet("", (int? Skip, int? Take, string? SearchString, DateTime? UpdatedFrom) =>
        {
            int take = Take ?? 100;
            if (take < 1 || take > 5000) return Results.BadRequest("Page size must be between 1 and 5000");
            var rows = Data.Array("environdec_epds.json")
                .Where(e => Data.Like(Data.Str(e["title"]), SearchString))
                .Where(e => UpdatedFrom == null || DateTime.Parse(Data.Str(e["updatedAt"])!, CultureInfo.InvariantCulture) >= UpdatedFrom)
                .SelectMany(e => (e["categories"] as JsonArray ?? new JsonArray()).Select(c => new JsonObject
                {
                    ["registrationNumber"] = e["registrationNumber"]!.DeepClone(), ["title"] = Data.Str(e["title"]),
                    ["companyName"] = Data.Str(e["companyName"]), ["productCategoryName"] = Data.Str(c),
                    ["updatedAt"] = Data.Str(e["updatedAt"]), ["status"] = Data.Str(e["status"]),
                }))
                .Skip(Skip ?? 0).Take(take);
            return Results.Text(new JsonArray(rows.ToArray<JsonNode>()).ToJsonString(), "application/json");
        });
        environdec.MapGet("/{number:int}", (int number) => Environdec(number) is { } e
            ? Results.Json(EnvirondecDetails(e))
            : Results.NotFound());
        environdec.MapGet("/{number:int}/ilcdepd", (int number) => Environdec(number) switch
        {
            null => Results.NotFound(),
            var e when e["digital"]?.GetValue<bool>() == false => Results.BadRequest("The EPD has no digital data."),
            var e => Results.File(IlcdBundle(e), "application/zip", number + ".zip"),
        });

        // Ökobaudat (soda4LCA): the process list, a process and its reference flow as ILCD JSON.
        const string oekobaudat = "/www.oekobaudat.de/OEKOBAU.DAT/resource";
        app.MapGet(oekobaudat + "/processes", (int? pageSize, string? search) =>
        {
            var items = Data.Array("oekobaudat_processes.json")
                .Where(p => Data.Like(Data.Str(p["name"]) + " " + Data.Str(p["nameEn"]), search))
                .Take(pageSize ?? 500)
                .Select(p => (JsonNode)new JsonObject
                {
                    ["uuid"] = Data.Str(p["uuid"]), ["name"] = Data.Str(p["name"]),
                    ["classificId"] = Data.Str(p["classificId"]), ["classific"] = Data.Str(p["classific"]),
                    ["compliance"] = new JsonArray(new JsonObject { ["name"] = Data.Str(p["compliance"]) }),
                }).ToArray();
            return Results.Json(new JsonObject { ["startIndex"] = 0, ["totalCount"] = items.Length, ["data"] = new JsonArray(items) });
        });
        app.MapGet(oekobaudat + "/processes/{uuid}", (string uuid) =>
            Oekobaudat(uuid) is { } p ? Results.Json(OekobaudatProcess(p)) : Results.NotFound());
        app.MapGet(oekobaudat + "/flows/{id}", (string id) =>
            Data.Array("oekobaudat_processes.json").FirstOrDefault(p => FlowId(Data.Str(p["uuid"])!) == id) is { } p
                ? Results.Json(OekobaudatFlow(p)) : Results.NotFound());

        // CO2data.fi and Boverket hand out their whole database in one answer.
        app.MapGet("/co2data.fi/api/co2data_construction.json", () => Results.Text(Data.Text("co2data_construction.json"), "application/json"));
        app.MapGet("/api.boverket.se/klimatdatabas/api/Klimat/v2/GetAllResources/{version}/{language}/json", (string version, string language) =>
        {
            var db = JsonNode.Parse(Data.Text("boverket_resources.json"))!.AsObject();
            if (version != "latest" && version != Data.Str(db["Version"])) return Results.NotFound();
            if (!string.Equals(language, Data.Str(db["Culture"]), StringComparison.OrdinalIgnoreCase)) return Results.NotFound();
            return Results.Text(db.ToJsonString(), "application/json");
        });
    }

    internal static JsonObject? Environdec(int number) =>
        Data.Array("environdec_epds.json").FirstOrDefault(e => e["registrationNumber"]!.GetValue<int>() == number);

    static JsonObject? Oekobaudat(string uuid) =>
        Data.Array("oekobaudat_processes.json").FirstOrDefault(p => string.Equals(Data.Str(p["uuid"]), uuid, StringComparison.OrdinalIgnoreCase));

    internal static JsonObject EnvirondecDetails(JsonObject e) => new()
    {
        ["registrationNumber"] = e["registrationNumber"]!.DeepClone(), ["name"] = Data.Str(e["name"]) + " " + Data.Str(e["title"]),
        ["title"] = Data.Str(e["title"]), ["description"] = Data.Str(e["description"]),
        ["publicationDate"] = Data.Str(e["publicationDate"]), ["validUntil"] = Data.Str(e["validUntil"]),
        ["isSectorEPD"] = e["sectorEpd"]?.GetValue<bool>() ?? false,
        ["isEn15804Compliant"] = (Data.Str(e["standard"]) ?? "").Contains("15804"),
        ["pcrFullName"] = Data.Str(e["pcr"]),
        ["geographicalScopes"] = new JsonArray(Data.Str(e["country"])),
        ["epdOwner"] = new JsonObject { ["companyName"] = Data.Str(e["companyName"]), ["address"] = new JsonObject { ["country"] = Data.Str(e["country"]) } },
    };

    // ---- ILCD+EPD bundle: one process dataset and its product flow, as the register exports them.

    static readonly XNamespace Proc = "http://lca.jrc.it/ILCD/Process", Common = "http://lca.jrc.it/ILCD/Common",
        FlowNs = "http://lca.jrc.it/ILCD/Flow", Epd = "http://www.iai.kit.edu/EPD/2013", XmlNs = XNamespace.Xml;

    static readonly Dictionary<string, (string Uuid, string Name)> FlowProperties = new()
    {
        ["kg"] = ("93a60a56-a3c8-10da-a746-0800200b9a66", "Mass"),
        ["m2"] = ("93a60a56-a3c8-19da-a746-0800200c9a66", "Area"),
        ["m3"] = ("93a60a56-a3c8-22da-a746-0800200c9a66", "Volume"),
    };

    internal static byte[] IlcdBundle(JsonObject e)
    {
        var number = e["registrationNumber"]!.GetValue<int>();
        var processUuid = new Guid(number, 0x1cd, 0, new byte[8]).ToString();
        var flowUuid = new Guid(number, 0xf10, 0, new byte[8]).ToString();
        var unit = Data.Str(e["unit"])!;
        var massPerUnit = e["massPerUnit"]?.GetValue<double>() ?? double.NaN;
        var gwp = e["gwp"]!.AsObject();
        var a2 = Data.Str(e["standard"])!.Contains("A2");
        var en = new XAttribute(XmlNs + "lang", "en");
        string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        XElement Result(string indicator, double value) => new(Proc + "LCIAResult",
            new XElement(Proc + "referenceToLCIAMethodDataSet", new XElement(Common + "shortDescription", en, indicator)),
            new XElement(Common + "other", new XElement(Epd + "amount", new XAttribute(Epd + "module", "A1-A3"), Num(value))));
        var results = a2
            ? new[] { ("Climate change - total (GWP-total)", "total"), ("Climate change - fossil (GWP-fossil)", "fossil"),
                      ("Climate change - biogenic (GWP-biogenic)", "biogenic"), ("Climate change - land use and land use change (GWP-luluc)", "luluc") }
                .Where(r => gwp[r.Item2] != null).Select(r => Result(r.Item1, gwp[r.Item2]!.GetValue<double>()))
            : new[] { Result("Global warming potential (GWP)", gwp["total"]!.GetValue<double>()) };

        var process = new XDocument(new XElement(Proc + "processDataSet",
            new XAttribute(XNamespace.Xmlns + "common", Common), new XAttribute(XNamespace.Xmlns + "epd", Epd),
            new XElement(Proc + "processInformation",
                new XElement(Proc + "dataSetInformation",
                    new XElement(Common + "UUID", processUuid),
                    new XElement(Proc + "name", new XElement(Proc + "baseName", en, Data.Str(e["title"]))),
                    new XElement(Proc + "classificationInformation", new XElement(Common + "classification",
                        (e["categories"] as JsonArray ?? new JsonArray()).Select((c, i) => new XElement(Common + "class", new XAttribute("level", i), Data.Str(c))))),
                    new XElement(Common + "generalComment", en, Data.Str(e["description"]))),
                new XElement(Proc + "quantitativeReference", new XElement(Proc + "referenceToReferenceFlow", "0")),
                new XElement(Proc + "time",
                    new XElement(Common + "referenceYear", Data.Str(e["publicationDate"])![..4]),
                    new XElement(Common + "dataSetValidUntil", Data.Str(e["validUntil"])![..4]),
                    new XElement(Common + "other", new XElement(Epd + "publicationDateOfEPD", Data.Str(e["publicationDate"])))),
                new XElement(Proc + "geography", new XElement(Proc + "locationOfOperationSupplyOrProduction", new XAttribute("location", Data.Str(e["country"])!))),
                new XElement(Proc + "technology",
                    new XElement(Proc + "technologyDescriptionAndIncludedProcesses", en, Data.Str(e["description"])),
                    new XElement(Proc + "technologicalApplicability", en, Data.Str(e["applicability"])))),
            new XElement(Proc + "modellingAndValidation",
                new XElement(Proc + "LCIMethodAndAllocation", new XElement(Common + "other",
                    new XElement(Epd + "subType", e["sectorEpd"]?.GetValue<bool>() == true ? "representative dataset" : "specific dataset"))),
                new XElement(Proc + "complianceDeclarations", new XElement(Proc + "compliance",
                    new XElement(Common + "referenceToComplianceSystem", new XElement(Common + "shortDescription", en, Data.Str(e["standard"])))))),
            new XElement(Proc + "administrativeInformation", new XElement(Proc + "publicationAndOwnership",
                new XElement(Common + "registrationNumber", Data.Str(e["name"])))),
            new XElement(Proc + "exchanges", new XElement(Proc + "exchange", new XAttribute("dataSetInternalID", "0"),
                new XElement(Proc + "referenceToFlowDataSet", new XAttribute("refObjectId", flowUuid)),
                new XElement(Proc + "meanAmount", Num(e["amount"]!.GetValue<double>())))),
            new XElement(Proc + "LCIAResults", results)));

        // The declared unit is the reference property; a mass property gives the kilograms per unit.
        var properties = new List<XElement>();
        XElement Property(string u, double value) => new(FlowNs + "flowProperty", new XAttribute("dataSetInternalID", properties.Count),
            new XElement(FlowNs + "referenceToFlowPropertyDataSet", new XAttribute("refObjectId", FlowProperties[u].Uuid),
                new XElement(Common + "shortDescription", en, FlowProperties[u].Name)),
            new XElement(FlowNs + "meanValue", Num(value)));
        properties.Add(Property(unit, 1));
        if (unit != "kg" && !double.IsNaN(massPerUnit)) properties.Add(Property("kg", massPerUnit));
        var flow = new XDocument(new XElement(FlowNs + "flowDataSet", new XAttribute(XNamespace.Xmlns + "common", Common),
            new XElement(FlowNs + "flowInformation",
                new XElement(FlowNs + "dataSetInformation",
                    new XElement(Common + "UUID", flowUuid),
                    new XElement(FlowNs + "name", new XElement(FlowNs + "baseName", en, Data.Str(e["title"])))),
                new XElement(FlowNs + "quantitativeReference", new XElement(FlowNs + "referenceToReferenceFlowProperty", "0"))),
            new XElement(FlowNs + "flowProperties", properties)));

        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, doc) in new[] { ("ILCD/processes/" + processUuid + ".xml", process), ("ILCD/flows/" + flowUuid + ".xml", flow) })
                using (var s = zip.CreateEntry(path).Open()) doc.Save(s);
        }
        return ms.ToArray();
    }

    // ---- Ökobaudat's ILCD JSON for one process and its reference flow.

    static string FlowId(string processUuid) => "f" + processUuid[1..];

    static JsonArray Texts(params (string Lang, string? Value)[] texts) =>
        new(texts.Where(t => t.Value != null).Select(t => (JsonNode)new JsonObject { ["lang"] = t.Lang, ["value"] = t.Value }).ToArray());

    static JsonObject OekobaudatProcess(JsonObject p)
    {
        var gwp = p["gwp"]!.AsObject();
        var labels = new[]
        {
            ("total", "Global Warming Potential total (GWP-total)"), ("fossil", "Global Warming Potential fossil fuels (GWP-fossil)"),
            ("biogenic", "Global Warming Potential biogenic (GWP-biogenic)"), ("luluc", "Global Warming Potential land use and land use change (GWP-luluc)"),
        };
        return new JsonObject
        {
            ["processInformation"] = new JsonObject
            {
                ["dataSetInformation"] = new JsonObject
                {
                    ["UUID"] = Data.Str(p["uuid"]),
                    ["name"] = new JsonObject { ["baseName"] = Texts(("de", Data.Str(p["name"])), ("en", Data.Str(p["nameEn"]))) },
                    ["generalComment"] = Texts(("de", Data.Str(p["description"])), ("en", Data.Str(p["descriptionEn"]))),
                },
                ["quantitativeReference"] = new JsonObject { ["referenceToReferenceFlow"] = new JsonArray(0) },
                ["technology"] = new JsonObject { ["technologyDescriptionAndIncludedProcesses"] = Texts(("en", Data.Str(p["descriptionEn"]))) },
            },
            ["modellingAndValidation"] = new JsonObject
            {
                ["LCIMethodAndAllocation"] = new JsonObject
                {
                    ["other"] = new JsonObject { ["anies"] = new JsonArray(new JsonObject { ["name"] = "subType", ["value"] = Data.Str(p["subType"]) }) },
                },
            },
            ["exchanges"] = new JsonObject
            {
                ["exchange"] = new JsonArray(new JsonObject
                {
                    ["dataSetInternalID"] = 0, ["meanAmount"] = p["amount"]!.DeepClone(),
                    ["referenceToFlowDataSet"] = new JsonObject { ["refObjectId"] = FlowId(Data.Str(p["uuid"])!) },
                }),
            },
            ["LCIAResults"] = new JsonObject
            {
                ["LCIAResult"] = new JsonArray(labels.Where(l => gwp[l.Item1] != null).Select(l => (JsonNode)new JsonObject
                {
                    ["referenceToLCIAMethodDataSet"] = new JsonObject { ["shortDescription"] = Texts(("en", l.Item2)) },
                    ["other"] = new JsonObject
                    {
                        ["anies"] = new JsonArray(new JsonObject { ["module"] = "A1-A3", ["value"] = gwp[l.Item1]!.GetValue<double>().ToString(CultureInfo.InvariantCulture) }),
                    },
                }).ToArray()),
            },
        };
    }

    static JsonObject OekobaudatFlow(JsonObject p)
    {
        JsonObject Property(int id, string name, double value) => new()
        {
            ["dataSetInternalID"] = id, ["meanValue"] = value,
            ["referenceToFlowPropertyDataSet"] = new JsonObject { ["shortDescription"] = Texts(("de", name)) },
        };
        var properties = new JsonArray(Property(0, Data.Str(p["unit"])!, 1));
        if (p["massPerUnit"] is { } mass) properties.Add(Property(1, "Masse", mass.GetValue<double>()));
        return new JsonObject
        {
            ["flowInformation"] = new JsonObject
            {
                ["dataSetInformation"] = new JsonObject { ["UUID"] = FlowId(Data.Str(p["uuid"])!) },
                ["quantitativeReference"] = new JsonObject { ["referenceToReferenceFlowProperty"] = 0 },
            },
            ["flowProperties"] = new JsonObject { ["flowProperty"] = properties },
        };
    }
}

/// <summary>The stand-in's data files under Data/ beside the program.</summary>
static class Data
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Data");

    public static string Text(string file) => File.ReadAllText(Path.Combine(Folder, file));

    public static List<JsonObject> Array(string file) => JsonNode.Parse(Text(file))!.AsArray().OfType<JsonObject>().ToList();

    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();

    /// <summary>Every word of the terms is in the text, case ignored; no terms match everything.</summary>
    public static bool Like(string? text, string? terms) =>
        string.IsNullOrWhiteSpace(terms) || terms.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(w => (text ?? "").Contains(w, StringComparison.OrdinalIgnoreCase));
}
