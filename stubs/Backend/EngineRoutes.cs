// Stand-in for the maker's sustainability engine (SustainabilityEngine:BaseUrl) that the add-in
// calls: the unified analysis (POST /api/v2/analyze, run by part 010's SSDCalculator,
// OperationalEnergyCalculator, HmsComplianceCalculator and RightSizingCalculator on the
// request's elements), the HMS submission workbook, the material match (010's MatchScorer), the
// EC3 and Environdec proxy searches, the regional cost feeds (from 010's cost tables), material
// events and shared costs (kept in memory and counted back), the survey status and the update
// channel (manifest, payload zip with its SHA-256 and release notes, built from the folder set by
// --UpdateFolder, default Data/update). The records it matches against are its own: the EC3 file
// and the EPDs of the Environdec file, read through 010's ILCD reader and mapper.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Calculators;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Integrations.Environdec;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Backend;

/// <summary>
/// Serves HTTP routes that imitate the sustainability engine. Map puts the analysis, matching,
/// search, cost and data-posting routes in one group whose filter only checks that an X-API-Key
/// header is present and not empty. It serves the survey and update routes outside that group.
/// Analysis and workbook bodies go through ReadRequest, which answers in the casing the request
/// used. Stock files one matched or user-given record per material name, and Analyze runs
/// SSDCalculator on them, adding operational energy and HMS compliance only when the request asks
/// for them. Material events, shared costs and survey completions are kept in static in-memory
/// dictionaries for the life of the process. The update routes rebuild the payload zip from the
/// update folder on each request, with sorted entries and a fixed timestamp, so that while the
/// files are unchanged the manifest's hash matches the zip that is later downloaded.
/// </summary>
public static class EngineRoutes
{
    static readonly JsonSerializerSettings Snake = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore,
    };
    static readonly JsonSerializerSettings Pascal = new() { NullValueHandling = NullValueHandling.Ignore };
    const int MaxBatchTerms = 25;

    static readonly ConcurrentDictionary<string, List<JObject>> MaterialEvents = new();
    static readonly ConcurrentDictionary<string, List<JObject>> SharedCosts = new();
    static readonly ConcurrentDictionary<string, DateTime> SurveysCompleted = new(StringComparer.OrdinalIgnoreCase);

    static readonly Dictionary<string, string> CostTables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IS"] = "Iceland", ["DE"] = "Germany", ["FI"] = "Finland", ["SE"] = "Sweden", ["NO"] = "Norway",
    };

    public static void Map(WebApplication app)
    {
        var engine = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["X-API-Key"])
                ? Results.Json(new { detail = "Missing X-API-Key header." }, statusCode: 401)
                : await next(context));

        engine.MapGet("/api/v2/materials/ec3/search", (string? name, int? maxResults) =>
            SnakeJson(Records.Ec3().Where(r => Data.Like(r.Name, name)).Take(maxResults ?? 30).ToList()));
        engine.MapPost("/api/v2/materials/ec3/search-batch", async (HttpContext ctx) =>
        {
            var body = await ReadJObject(ctx);
            var terms = (body?["Terms"] ?? body?["terms"]) as JArray;
            if (terms == null) return Results.BadRequest(new { detail = "Terms is required." });
            var max = (int?)(body!["MaxResults"] ?? body["maxResults"]) ?? 30;
            var distinct = terms.Select(t => ((string?)t ?? "").Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var results = new JObject();
            foreach (var term in distinct.Take(MaxBatchTerms))
                results[term] = JArray.FromObject(Records.Ec3().Where(r => Data.Like(r.Name, term)).Take(max).ToList(), JsonSerializer.Create(Snake));
            return Results.Text(new JObject { ["results"] = results, ["skipped"] = new JArray(distinct.Skip(MaxBatchTerms)) }.ToString(Formatting.None), "application/json");
        });
        engine.MapGet("/api/v2/materials/environdec/search", (string? name, string? category, int? maxResults) =>
            SnakeJson(Records.Environdec()
                .Where(r => Data.Like(r.Name, name) && Data.Like(r.Category + " " + r.ClassificationPath, category))
                .Take(maxResults ?? 30).ToList()));

        // Cost feeds: the region's 010 cost table, per material class.
        engine.MapGet("/api/v1/costs/regional", (string? region, string? source) =>
        {
            if (CostTable(region) is not { } table) return Results.NotFound(new { detail = "No price snapshot for " + region });
            var materials = ByClass(table).Select(g => new JObject
            {
                ["material_class"] = g.Key, ["median"] = Median(g.Prices), ["unit_cost_eur_m3"] = Median(g.Prices), ["sample_size"] = g.Prices.Count,
            });
            return JsonText(new JObject { ["region"] = region!.ToUpperInvariant(), ["source"] = source, ["as_of"] = (string?)table["LastUpdated"], ["materials"] = new JArray(materials) });
        });
        engine.MapGet("/api/v1/costs/regional/composite", (string? region) =>
        {
            if (CostTable(region) is not { } table) return Results.NotFound(new { detail = "No composite snapshot for " + region });
            var source = "cost-table-" + (string?)table["Version"];
            var materials = ByClass(table).Select(g => new JObject
            {
                ["materialClass"] = g.Key, ["unitCostEurM3"] = Math.Round(g.Prices.Average(), 2), ["source"] = source, ["sampleSize"] = g.Prices.Count,
            });
            return JsonText(new JObject
            {
                ["region"] = region!.ToUpperInvariant(), ["materials"] = new JArray(materials),
                ["sourceFreshness"] = new JObject { [source] = (string?)table["LastUpdated"] + "T00:00:00Z" },
            });
        });
        engine.MapGet("/api/v2/costs/products", (string? region) =>
        {
            if (CostTable(region) is not { } table) return Results.NotFound(new { detail = "No products for " + region });
            var source = "cost-table-" + (string?)table["Version"];
            var products = (table["Materials"] as JArray ?? new JArray()).OfType<JObject>().Select((m, i) => new JObject
            {
                ["sku"] = region!.ToUpperInvariant() + "-" + (i + 1).ToString("D3", CultureInfo.InvariantCulture),
                ["name"] = (string?)m["MaterialName"], ["material_class"] = (string?)m["MaterialClass"],
                ["price_eur_m3"] = (double?)m["UnitCost"] ?? 0, ["source"] = source, ["source_url"] = "",
            });
            // The cost table is a static seed, not a scrape.
            return JsonText(new JObject
            {
                ["region"] = region!.ToUpperInvariant(), ["products"] = new JArray(products), ["seeded"] = true,
                ["source_freshness"] = new JObject { [source] = (string?)table["LastUpdated"] + "T00:00:00Z" },
            });
        });

        engine.MapPost("/api/v2/material-events", async (HttpContext ctx) =>
        {
            var body = await ReadJObject(ctx);
            var client = (string?)body?["client_id"];
            var events = body?["events"] as JArray;
            if (string.IsNullOrWhiteSpace(client) || events == null || events.Count == 0)
                return Results.UnprocessableEntity(new { detail = "client_id and at least one event are required." });
            var bad = events.OfType<JObject>().Count(e => string.IsNullOrWhiteSpace((string?)e["mapping_key"]) || string.IsNullOrWhiteSpace((string?)e["event_type"]));
            if (bad > 0 || events.Count(e => e is JObject) != events.Count)
                return Results.UnprocessableEntity(new { detail = bad + " event(s) lack mapping_key or event_type." });
            var stored = Store(MaterialEvents, client!, events.OfType<JObject>());
            return Results.Json(new { accepted = events.Count, stored });
        });
        engine.MapPost("/api/v2/shared-costs", async (HttpContext ctx) =>
        {
            var body = await ReadJObject(ctx);
            var market = (string?)body?["market"];
            if (body?["rows"] is not JArray rows || string.IsNullOrWhiteSpace(market))
                return Results.UnprocessableEntity(new { detail = "market and rows are required." });
            var usable = rows.OfType<JObject>()
                .Where(r => ((double?)r["unit_cost"] ?? 0) > 0 && !string.IsNullOrWhiteSpace((string?)r["material_class"]))
                .Select(r => { var c = (JObject)r.DeepClone(); c["client_id"] = body["client_id"]; c["app_version"] = body["app_version"]; return c; })
                .ToList();
            var pool = Store(SharedCosts, market!, usable);
            return Results.Json(new { accepted = usable.Count, rejected = rows.Count - usable.Count, pool });
        });

        engine.MapPost("/api/v2/analyze", async (HttpContext ctx) =>
        {
            var (request, settings) = await ReadRequest(ctx);
            if (request == null) return Results.BadRequest(new { detail = "The body is not an analysis request." });
            if (request.Elements.Count == 0) return Results.UnprocessableEntity(new { code = "NO_ELEMENTS", detail = "The request has no elements." });
            var response = await Analyze(request);
            return Results.Text(JsonConvert.SerializeObject(response, settings), "application/json");
        });

        engine.MapPost("/api/v2/hms/workbook", async (HttpContext ctx) =>
        {
            var (request, _) = await ReadRequest(ctx);
            if (request == null) return Results.BadRequest(new { detail = "The body is not an analysis request." });
            request.HmsCompliance ??= new HmsComplianceConfig();
            request.HmsCompliance.Enabled = true;
            var response = await Analyze(request);
            return Results.File(HmsWorkbook(request, response.Sustainability!.HmsCompliance!),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "hms-submission.xlsx");
        });

        engine.MapPost("/api/v2/materials/match", async (HttpContext ctx) =>
        {
            var body = await ReadJObject(ctx);
            if (body?["materials"] is not JArray materials) return Results.BadRequest(new { detail = "materials is required." });
            var region = (string?)body["region"] ?? "IS";
            var pool = Records.All();
            var answer = materials.OfType<JObject>().Select(m =>
            {
                var query = new MatchQuery
                {
                    MaterialClass = (string?)m["material_class"], MaterialName = (string?)m["material_name"] ?? (string?)m["type_name"],
                    Category = (string?)m["category"], Market = region,
                };
                var (best, scored) = Match(query, pool);
                var shortlist = scored.Where(s => !s.Excluded).OrderByDescending(s => s.Score).Take(10).Select(s => s.Candidate).ToList();
                var review = best == null ? null : MatchReview.Evaluate(query, best.Candidate, shortlist);
                var alternatives = best == null ? null : MappingAlternatives.Build(query, best.Candidate, shortlist);
                return new
                {
                    Key = (string?)m["key"], Match = best?.Candidate, Score = best?.Score ?? 0, CandidatesRetrieved = scored.Count(s => !s.Excluded),
                    NeedsReview = best == null || review!.NeedsReview, ReviewReason = best == null ? "No record fits the material." : review!.Reason,
                    Alternatives = alternatives?.Items ?? new List<MappingAlternative>(), ScoreBasis = review?.Basis,
                    DataQuality = alternatives?.ChosenDataQuality, PlausibilityWarning = alternatives?.PlausibilityWarning,
                };
            }).ToList();
            return SnakeJson(answer);
        });

        // The survey form the add-in opens (Survey:Url), and whether an address has sent it.
        app.MapGet("/survey", () => Results.Content(
            "<!DOCTYPE html><html><body><h1>BrasaVan survey</h1><form method=\"post\">" +
            "<label>E-mail <input name=\"email\" type=\"email\" required></label>" +
            "<label>How useful is BrasaVan? <input name=\"rating\" type=\"number\" min=\"1\" max=\"5\"></label>" +
            "<textarea name=\"comment\"></textarea><button>Send</button></form></body></html>", "text/html"));
        app.MapPost("/survey", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var email = form["email"].ToString().Trim();
            if (email.Length == 0) return Results.BadRequest("An e-mail address is required.");
            SurveysCompleted[email] = DateTime.UtcNow;
            return Results.Content("<!DOCTYPE html><html><body>Thank you.</body></html>", "text/html");
        });
        app.MapGet("/api/survey/status", (string? email) =>
            string.IsNullOrWhiteSpace(email) ? Results.BadRequest(new { detail = "email is required." })
            : Results.Json(new { email, completed = SurveysCompleted.TryGetValue(email.Trim(), out var at), completed_at = SurveysCompleted.TryGetValue(email.Trim(), out at) ? at : (DateTime?)null }));

        UpdateRoutes(app);
    }

    // ---- the analysis

    static async Task<UnifiedAnalysisResponse> Analyze(UnifiedAnalysisRequest request)
    {
        var logger = new CalculationLogger();
        var project = request.Project ?? new ProjectSettingsDto();
        var region = string.IsNullOrWhiteSpace(project.Region) ? "IS" : project.Region!;
        var cacheDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brasavan-backend")).FullName;
        var context = new CalculationContext
        {
            Region = region, ClimateCity = project.ClimateCity, ProjectName = project.Name, ModelLanguage = project.ModelLanguage,
            CarbonTaxEurPerTco2 = request.CarbonPricing?.CustomPricePerTco2 ?? CarbonPriceReference.DefaultEurPerTco2,
            BuildingLifetimeYears = project.BuildingLifetimeYears, GrossFloorAreaM2 = project.GrossFloorAreaM2,
            DiscountRate = project.DiscountRate ?? 0.03, EscalationRate = project.EscalationRate ?? 0.02,
            ElectricityPriceEurPerKwh = project.ElectricityPrice ?? 0.15, IncludeHmsProxyStages = project.IncludeHmsProxyStages,
            StructuralEfficiencyConfig = request.StructuralEfficiency ?? new StructuralEfficiencyConfig(),
            // The stand-in's own records are matched here; the calculator adds no lookups of its own.
            UseAutoMode = false, IncludeOperationalEnergy = false, HmsCompliance = new HmsComplianceConfig { Enabled = false },
        };
        var elements = request.Elements.Select((e, i) => ToElementData(e, i)).ToList();
        var db = Stock(request, region, Records.All());

        var costs = new CostDataService(cacheDirectory);
        costs.SwitchRegion(region);
        var ssd = await new SSDCalculator(db, logger, costs, cacheDirectory: cacheDirectory).CalculateAsync(elements, context);

        if (project.IncludeOperationalEnergy)
        {
            // The built-in climate of the project's city; no weather service is asked from here.
            var climate = new ClimateService(logger, cacheDirectory).GetBuiltInReference(project.ClimateCity ?? "");
            if (climate != null)
            {
                var energy = new OperationalEnergyCalculator(logger).Calculate(elements, climate, context);
                ssd.TotalOperationalEnergy = energy.TotalAnnualEnergy;
                ssd.TotalOperationalCost = energy.TotalLifetimeCost;
                ssd.HeatingEnergy = energy.TotalHeatingEnergy;
                ssd.CoolingEnergy = energy.TotalCoolingEnergy;
                ssd.VentilationEnergy = energy.TotalVentilationEnergy;
                ssd.DhwEnergy = energy.TotalDhwEnergy;
                ssd.AssumedUValueElementCount = energy.AssumedUValueElementCount;
                ssd.TotalLifecycleCost = ssd.TotalCost + ssd.TotalOperationalCost;
                if (ssd.GrossFloorArea > 0)
                {
                    ssd.R_SSD = ssd.TotalLifecycleCost / ssd.GrossFloorArea;
                    ssd.EnergyCostPerM2 = ssd.TotalOperationalCost / ssd.GrossFloorArea;
                }
            }
            else logger.LogWarning("No built-in climate for '" + project.ClimateCity + "'; operational energy left out.");
        }
        if (request.HmsCompliance?.Enabled == true)
        {
            context.HmsCompliance = request.HmsCompliance;
            ssd.HmsCompliance = new HmsComplianceCalculator(logger).Calculate(elements, ssd, context);
        }

        return new UnifiedAnalysisResponse
        {
            CalculationDate = DateTime.UtcNow,
            Project = new ProjectEchoDto
            {
                Name = project.Name, Region = region, BuildingLifetimeYears = project.BuildingLifetimeYears,
                CarbonPriceEurPerTco2 = context.CarbonTaxEurPerTco2, ElectricityPrice = context.ElectricityPriceEurPerKwh,
                LiveLoadKnPerM2 = request.LiveLoadKnPerM2,
            },
            Sustainability = new SustainabilitySectionDto
            {
                Summary = new SummaryDto
                {
                    TotalCostEur = ssd.TotalLifecycleCost, TotalCarbonKgCo2eq = ssd.TotalCarbon, TotalMaterialCostEur = ssd.MaterialCost,
                    TotalCarbonCostEur = ssd.TotalCarbonCost, TotalEnergyCostEur = ssd.TotalOperationalCost,
                    TotalEnergyConsumptionKwh = ssd.TotalOperationalEnergy, HeatingEnergyKwhYr = ssd.HeatingEnergy, CoolingEnergyKwhYr = ssd.CoolingEnergy,
                    DhwEnergyKwhYr = ssd.DhwEnergy, VentilationEnergyKwhYr = ssd.VentilationEnergy, AssumedUValueElementCount = ssd.AssumedUValueElementCount,
                    ReinforcementKg = ssd.ReinforcementKg, ReinforcementCarbonKgCo2eq = ssd.ReinforcementCarbonKg, ReinforcementRebarSource = ssd.ReinforcementRebarSource,
                    ReinforcementCostEur = ssd.ReinforcementCost, ReinforcementCostSource = ssd.ReinforcementCostSource,
                },
                RSsdEurPerM2 = ssd.R_SSD, Rating = ssd.GrossFloorArea > 0 ? ssd.GetRating() : null, GrossFloorAreaM2 = ssd.GrossFloorArea,
                CategoryBreakdown = ssd.CategoryBreakdown.Where(c => c.Category != null).GroupBy(c => c.Category).ToDictionary(g => g.Key, g => new CategoryBreakdownDto
                {
                    MaterialCostEur = g.Sum(c => c.MaterialCost), CarbonKgCo2eq = g.Sum(c => c.TotalCarbon), CarbonCostEur = g.Sum(c => c.TotalCarbonCost), OperationalEnergyCostEur = g.Sum(c => c.OperationalEnergyCost),
                    MaterialCarbonBreakdown = g.SelectMany(c => c.MaterialCarbonBreakdown).GroupBy(kv => kv.Key).ToDictionary(k => k.Key, k => k.Sum(kv => kv.Value)),
                }),
                AverageCapacityRatio = ssd.AverageCapacityRatio, StructuralEfficiencyPenaltyEur = ssd.StructuralEfficiencyPenalty,
                StructuralEfficiencyPenaltyPercent = ssd.StructuralEfficiencyPenaltyPercent, RightSizing = ssd.RightSizing,
                HmsProxyStages = ssd.HmsProxyStages, MappingReview = ssd.MappingReview, HmsCompliance = ssd.HmsCompliance,
            },
            Elements = elements.Select(e => new UnifiedElementDto
            {
                ElementId = e.UniqueId, ElementName = e.ElementName, Category = e.Category, MaterialClass = e.MaterialClass, MaterialName = e.MaterialName,
                // A layered element is answered from its layers, as its carbon is: carbon over their volume, their records and sources.
                CarbonFactor = e.Layers is { Count: > 0 } ls ? (ls.Sum(l => l.VolumeM3) > 0 ? ls.Sum(l => l.TotalCarbon) / ls.Sum(l => l.VolumeM3) : 0) : e.EmbodiedCarbon,
                CarbonUnit = e.Layers is { Count: > 0 } ? "kgCO2e/m3" : e.CarbonUnit,
                MatchedRecordName = e.Layers is { Count: > 0 } ? MatchedRecordSummary.FromLayers(e.Layers.Select(l => (l.MatchedRecordName, l.TotalCarbon))) : e.MatchedRecordName,
                MatchedRecordId = e.MatchedRecordId,
                SourceIsForeign = e.SourceIsForeign, EpdStage = e.EpdStage, FamilyName = e.FamilyName, FamilyTypeName = e.FamilyTypeName,
                VolumeM3 = e.Volume, RightSizing = e.RightSizing, Confidence = e.Confidence, MatchBasis = e.MatchBasis,
                DensityUsedKgM3 = e.DensityUsedKgM3 > 0 ? e.DensityUsedKgM3 : null, DensityBasis = e.DensityBasis, DensityWarning = e.DensityWarning,
                DataSource = e.Layers is { Count: > 0 } ? MatchedRecordSummary.FromLayers(e.Layers.Select(l => (l.DataSource, l.TotalCarbon))) : e.DataSource,
                CostBasis = e.CostBasis, CostSource = e.CostSource,
                // The element's cost, as the category totals sum it: its €/m³ rate times its volume, plus its reinforcement.
                Sustainability = new ElementMetricsDto { MaterialCostEur = e.Volume * e.MaterialCost * e.StructuralEfficiencyMultiplier + e.ReinforcementCost, CarbonKgCo2eq = e.TotalCarbon, CarbonCostEur = e.CarbonCost },
                Layers = e.Layers?.Select(l => new UnifiedMaterialLayerDto
                {
                    MaterialName = l.MaterialName, MaterialClass = l.MaterialClass, ThicknessM = l.ThicknessM, VolumeM3 = l.VolumeM3,
                    DensityKgM3 = l.DensityKgM3, IsStructural = l.IsStructural, CarbonFactor = l.EmbodiedCarbonFactor, CarbonUnit = l.CarbonUnit,
                    CarbonKgCo2eq = l.TotalCarbon, DataSource = l.DataSource, MatchedRecordName = l.MatchedRecordName,
                }).ToList(),
            }).ToList(),
            CalculationLog = logger.GetLogs().Select(l => l.Type + ": " + l.Message).ToList(),
        };
    }

    static ElementData ToElementData(ElementDto d, int index)
    {
        var e = new ElementData
        {
            ElementId = long.TryParse(d.ElementId, out var id) ? id : index + 1, UniqueId = d.ElementId, ElementName = d.ElementName,
            Category = d.Category, MaterialClass = d.MaterialClass, MaterialName = d.MaterialName, Volume = d.VolumeM3,
            BoundingBoxVolumeM3 = d.BoundingBoxVolumeM3, VolumeSource = d.VolumeSource, CapacityRatio = d.CapacityRatio, CapacitySizing = d.CapacitySizing,
            LengthM = d.LengthM, MaterialDensity = d.MaterialDensityKgM3 ?? 0, StatedStrengthMpa = d.StatedStrengthMpa, DensitySource = d.DensitySource,
            EciRecordDensity = d.EciRecordDensityKgM3 ?? 0, EciChosenBy = d.EciChosenBy, CostEurM3Override = d.CostEurM3Override,
            AreaM2 = d.AreaM2, ThicknessM = d.ThicknessM, SurfaceType = d.SurfaceType, Orientation = d.Orientation, UValueOverride = d.UValueOverride,
            EnvelopeAreaM2 = d.EnvelopeAreaM2, WallFunction = d.WallFunction, WallOnFootprintBoundary = d.WallOnFootprintBoundary,
            WallIsAccessory = d.WallIsAccessory, Level = d.WallLevel, IsReused = d.IsReused,
            Layers = d.Layers?.Select(l => new MaterialLayer
            {
                MaterialName = l.MaterialName, MaterialClass = l.MaterialClass, ThicknessM = l.ThicknessM, VolumeM3 = l.VolumeM3,
                DensityKgM3 = l.DensityKgM3, StatedStrengthMpa = l.StatedStrengthMpa, DensitySource = l.DensitySource,
                EciRecordDensity = l.EciRecordDensityKgM3 ?? 0, EciChosenBy = l.EciChosenBy, IsStructural = l.IsStructural,
                MaterialId = l.MaterialId, LayerIndex = l.LayerIndex, EmbodiedCarbonKgCo2eM3Override = l.EciKgCo2eM3Override,
                CarbonUnitOverride = l.EciCarbonUnit, RecordNameOverride = l.EciRecordName, DatabaseSourceOverride = l.EciDatabaseSource,
                CostEurM3Override = l.CostEurM3Override,
            }).ToList(),
        };
        return e;
    }

    // The mapping table the calculator reads: for each material name of the request, the value the
    // element brought (a user's choice) or else the best-scoring record, filed under that name.
    static MaterialDatabase Stock(UnifiedAnalysisRequest request, string region, List<MaterialData> pool)
    {
        var db = new MaterialDatabase();
        void File(string? cls, string? name, string? category, ElementDto? own)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            MaterialData? record = own?.EciKgCo2eM3Override is double eci
                ? new MaterialData
                {
                    Name = own.EciRecordName ?? name, EmbodiedCarbon = eci, CarbonUnit = own.EciCarbonUnit ?? "kgCO2e/m3",
                    Density = own.EciRecordDensityKgM3 ?? 0, Source = own.EciDatabaseSource ?? "User", Confidence = 1, EpdStage = "Unknown",
                }
                : Match(new MatchQuery { MaterialClass = cls, MaterialName = name, Category = category, Market = region }, pool).Best?.Candidate;
            if (record == null) return;
            var filed = JObject.FromObject(record).ToObject<MaterialData>()!;
            filed.NormalizedName = MaterialDatabase.NormalizeName(name);
            db.UpsertMaterial(filed);
        }
        foreach (var e in request.Elements)
        {
            if (e.Layers is { Count: > 0 })
                foreach (var l in e.Layers.Where(l => l.EciKgCo2eM3Override == null)) File(l.MaterialClass, l.MaterialName, e.Category, null);
            else File(e.MaterialClass, e.MaterialName, e.Category, e);
        }
        return db;
    }

    static (ScoredCandidate? Best, List<ScoredCandidate> Scored) Match(MatchQuery query, List<MaterialData> pool)
    {
        var scored = MatchScorer.ScoreAll(query, pool);
        var best = MatchScorer.Best(scored);
        return (best is { Score: > 0 } ? best : null, scored);
    }

    static async Task<(UnifiedAnalysisRequest? Request, JsonSerializerSettings Casing)> ReadRequest(HttpContext ctx)
    {
        var body = await ReadJObject(ctx);
        if (body == null) return (null, Snake);
        // Answered in the casing the request came in.
        var settings = body.Properties().Any(p => p.Name.Contains('_') || p.Name == "elements") ? Snake : Pascal;
        try { return (body.ToObject<UnifiedAnalysisRequest>(JsonSerializer.Create(settings)), settings); }
        catch (JsonException) { return (null, settings); }
    }

    // ---- the HMS workbook: a summary sheet, the stages and the building-part coverage.

    static byte[] HmsWorkbook(UnifiedAnalysisRequest request, HmsComplianceResult hms)
    {
        using var ms = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            var book = doc.AddWorkbookPart();
            book.Workbook = new Workbook(new Sheets());
            void Sheet(string name, IEnumerable<object?[]> rows)
            {
                var part = book.AddNewPart<WorksheetPart>();
                var data = new SheetData(rows.Select((r, i) => new Row(r.Select(v => v switch
                {
                    double or int => new Cell { DataType = CellValues.Number, CellValue = new CellValue(Convert.ToDouble(v, CultureInfo.InvariantCulture)) },
                    _ => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v?.ToString() ?? "")) },
                })) { RowIndex = (uint)(i + 1) }));
                part.Worksheet = new Worksheet(data);
                var sheets = book.Workbook.Sheets!;
                sheets.Append(new Sheet { Id = book.GetIdOfPart(part), SheetId = (uint)(sheets.Count() + 1), Name = name });
            }
            Sheet("Summary", new[]
            {
                new object?[] { "Project", request.Project?.Name },
                new object?[] { "Gross floor area (m2)", hms.GrossFloorAreaM2 },
                new object?[] { "Calculation period (years)", hms.CalculationPeriodYears },
                new object?[] { "Total (kgCO2e)", hms.TotalKgCo2e },
                new object?[] { "Total (kgCO2e/m2)", hms.TotalKgCo2ePerM2 },
                new object?[] { "Annual (kgCO2e/m2/yr)", hms.TotalAnnualKgCo2ePerM2 },
                new object?[] { "Module D (kgCO2e/m2/yr)", hms.ModuleDAnnualKgCo2ePerM2 },
                new object?[] { "Submission mandatory", hms.IsSubmissionMandatory ? "yes" : "no" },
                new object?[] { "Submission ready", hms.IsSubmissionReady ? "yes" : "no" },
                new object?[] { "Reference data", hms.ReferenceDataVersion + " (" + hms.ReferenceDataRetrieved + ")" },
            }.Concat(hms.Warnings.Select(w => new object?[] { "Warning", w })));
            Sheet("Stages", new[] { new object?[] { "Stage", "Code", "kgCO2e", "kgCO2e/m2", "kgCO2e/m2/yr", "Basis", "In total", "Note" } }
                .Concat(hms.Stages.Select(s => new object?[] { s.Stage.ToString(), s.Code, s.KgCo2e, s.KgCo2ePerM2, s.AnnualKgCo2ePerM2, s.Basis.ToString(), s.IsIncludedInTotal ? "yes" : "no", s.Note })));
            Sheet("Coverage", new[] { new object?[] { "Group", "Building part", "Label", "Status", "Elements", "kgCO2e" } }
                .Concat(hms.Coverage.Select(c => new object?[] { c.Group, c.BuildingPart, c.Label, c.Status.ToString(), c.ElementCount, c.KgCo2e })));
        }
        return ms.ToArray();
    }

    // ---- the update channel: manifest, payload and release notes from the update folder.

    static void UpdateRoutes(WebApplication app)
    {
        string Folder() => app.Configuration["UpdateFolder"] ?? Path.Combine(Data.Folder, "update");
        List<JsonObject> Releases() => JsonNode.Parse(File.ReadAllText(Path.Combine(Folder(), "releases.json")))!.AsArray().OfType<JsonObject>()
            .OrderByDescending(r => Version.Parse(Data.Str(r["version"])!.Split('-')[0])).ToList();
        byte[] Payload()
        {
            using var ms = new MemoryStream();
            var root = Path.Combine(Folder(), "payload");
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var entry = zip.CreateEntry(Path.GetRelativePath(root, file).Replace('\\', '/'));
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var s = entry.Open();
                    s.Write(File.ReadAllBytes(file));
                }
            return ms.ToArray();
        }

        // The beta channel's manifest is latest-beta.json (the add-in reads "latest-beta" in Updates:ManifestUrl as beta).
        app.MapGet("/updates/{manifest:regex(^latest(-beta)?\\.json$)}", (HttpContext ctx, string manifest) =>
        {
            var release = Releases().FirstOrDefault(r => manifest == "latest-beta.json" || Data.Str(r["channel"]) != "beta");
            if (release == null) return Results.NotFound();
            var baseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host + "/updates";
            var version = Data.Str(release["version"])!;
            return Results.Json(new JsonObject
            {
                ["latestVersion"] = version, ["releaseDate"] = Data.Str(release["date"]), ["channel"] = Data.Str(release["channel"]) ?? "stable",
                ["minSupportedVersion"] = Data.Str(release["minSupportedVersion"]),
                ["downloadUrl"] = baseUrl + "/payload/" + version + "/net8.zip",
                ["sha256"] = Convert.ToHexString(SHA256.HashData(Payload())).ToLowerInvariant(),
                ["releaseNotesUrl"] = baseUrl + "/release-notes/" + version + ".html",
                ["releaseNotesPlainUrl"] = baseUrl + "/release-notes/" + version + ".md",
                ["payloads"] = new JsonObject
                {
                    ["net8"] = new JsonObject { ["url"] = baseUrl + "/payload/" + version + "/net8.zip", ["sha256"] = Convert.ToHexString(SHA256.HashData(Payload())).ToLowerInvariant() },
                },
            });
        });
        app.MapGet("/updates/payload/{version}/net8.zip", (string version) =>
            Releases().Any(r => Data.Str(r["version"]) == version) ? Results.File(Payload(), "application/zip", "net8.zip") : Results.NotFound());
        app.MapGet("/updates/release-notes/{file}", (string file) =>
        {
            var releases = Releases();
            if (file is "index.json" or "index-beta.json")
            {
                var beta = file == "index-beta.json";
                var chosen = releases.Where(r => (Data.Str(r["channel"]) == "beta") == beta).ToList();
                if (chosen.Count == 0) return Results.NotFound();
                return Results.Json(new JsonObject
                {
                    ["channel"] = beta ? "beta" : "stable", ["latest"] = Data.Str(chosen[0]["version"]),
                    ["releases"] = new JsonArray(chosen.Select(r => (JsonNode)new JsonObject
                    {
                        ["version"] = Data.Str(r["version"]), ["date"] = Data.Str(r["date"]),
                        ["new"] = r["new"]?.DeepClone() ?? new JsonArray(), ["fixed"] = r["fixed"]?.DeepClone() ?? new JsonArray(),
                    }).ToArray()),
                });
            }
            var m = Regex.Match(file, @"^(?<v>.+)\.(?<ext>md|html)$");
            var release = m.Success ? releases.FirstOrDefault(r => Data.Str(r["version"]) == m.Groups["v"].Value) : null;
            if (release == null) return Results.NotFound();
            var items = (string title, string key) => (release[key] as JsonArray ?? new JsonArray()).Select(i => Data.Str(i)).ToList() is { Count: > 0 } list ? (title, list) : (title, (List<string?>?)null);
            var sections = new[] { items("New", "new"), items("Fixed", "fixed") }.Where(s => s.Item2 != null).ToList();
            var heading = "BrasaVan " + Data.Str(release["version"]) + " (" + Data.Str(release["date"]) + ")";
            return m.Groups["ext"].Value == "md"
                ? Results.Text("# " + heading + "\n" + string.Concat(sections.Select(s => "\n## " + s.title + "\n" + string.Concat(s.Item2!.Select(i => "- " + i + "\n")))), "text/markdown")
                : Results.Content("<!DOCTYPE html><html><body><h1>" + System.Net.WebUtility.HtmlEncode(heading) + "</h1>" + string.Concat(sections.Select(s =>
                    "<h2>" + s.title + "</h2><ul>" + string.Concat(s.Item2!.Select(i => "<li>" + System.Net.WebUtility.HtmlEncode(i) + "</li>")) + "</ul>")) + "</body></html>", "text/html");
        });
    }

    // ---- helpers

    static JObject? CostTable(string? region)
    {
        if (string.IsNullOrWhiteSpace(region) || !CostTables.TryGetValue(region, out var country)) return null;
        using var stream = typeof(CostDataService).Assembly.GetManifestResourceStream($"BrasaVan.Sustainability.Resources.MaterialData.costs_v1.0_2026-02_{country}.json");
        return stream == null ? null : JObject.Parse(new StreamReader(stream).ReadToEnd());
    }

    static IEnumerable<(string Key, List<double> Prices)> ByClass(JObject table) =>
        (table["Materials"] as JArray ?? new JArray()).OfType<JObject>()
            .Where(m => !string.IsNullOrEmpty((string?)m["MaterialClass"]) && (double?)m["UnitCost"] > 0)
            .GroupBy(m => (string)m["MaterialClass"]!, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Select(m => (double)m["UnitCost"]!).OrderBy(p => p).ToList()));

    static double Median(List<double> sorted) =>
        sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;

    static int Store(ConcurrentDictionary<string, List<JObject>> store, string key, IEnumerable<JObject> items)
    {
        var list = store.GetOrAdd(key, _ => new List<JObject>());
        lock (list) { list.AddRange(items); return list.Count; }
    }

    static async Task<JObject?> ReadJObject(HttpContext ctx)
    {
        try { return JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
        catch (JsonException) { return null; }
    }

    static IResult SnakeJson(object value) => Results.Text(JsonConvert.SerializeObject(value, Snake), "application/json");

    static IResult JsonText(JObject value) => Results.Text(value.ToString(Formatting.None), "application/json");
}

/// <summary>The records the engine stand-in searches and matches: its EC3 file and its Environdec EPDs.</summary>
static class Records
{
    public static List<MaterialData> All() => Ec3().Concat(Environdec()).ToList();

    public static List<MaterialData> Ec3() => Data.Array("ec3_epds.json").Select(FromEc3).OfType<MaterialData>().ToList();

    /// <summary>Registered, valid EPDs with digital data, read from their ILCD bundle by 010's reader and mapper.</summary>
    public static List<MaterialData> Environdec()
    {
        var today = DateTime.UtcNow;
        var rows = new List<MaterialData>();
        foreach (var e in Data.Array("environdec_epds.json").Where(e => Data.Str(e["status"]) == "Registered" && e["digital"]?.GetValue<bool>() != false))
        {
            var details = JObject.Parse(DataServiceRoutes.EnvirondecDetails(e).ToJsonString()).ToObject<EnvirondecEpdDetails>()!;
            using var bundle = new MemoryStream(DataServiceRoutes.IlcdBundle(e));
            var categories = (e["categories"] as JsonArray ?? new JsonArray()).Select(c => Data.Str(c)!).ToList();
            foreach (var record in IlcdEpdBundleReader.Read(bundle))
                if (EnvirondecMapper.Map(record, details, categories, today) is { Mapped: true } mapped)
                    rows.Add(mapped.Material);
        }
        return rows;
    }

    // EC3's gwp and declared_unit are strings with a number in front ("265.0 kgCO2e", "1000.0 kg").
    static MaterialData? FromEc3(JsonObject e)
    {
        static double Lead(string? s) => double.TryParse(Regex.Match(s?.Trim() ?? "", @"^-?[\d.]+").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        var declared = Data.Str(e["declared_unit"]) ?? "";
        var quantity = Lead(declared);
        var unit = Regex.Replace(declared.Trim(), @"^-?[\d.]+\s*", "").ToLowerInvariant();
        (double Scale, string Unit)? basis = unit switch
        {
            "m3" => (1, "kgCO2e/m3"), "kg" => (1, "kgCO2e/kg"), "t" or "tonne" => (0.001, "kgCO2e/kg"), "m2" => (1, "kgCO2e/m2"), "m" => (1, "kgCO2e/m"), _ => null,
        };
        var gwp = Lead(Data.Str(e["gwp"]));
        if (basis == null || !(gwp > 0)) return null;
        var factor = gwp / (quantity > 0 ? quantity : 1) * basis.Value.Scale;
        var pcr = Data.Str(e["pcr"]?["name"]) ?? "";
        var name = Data.Str(e["name"])!;
        var density = Lead(Data.Str(e["density"]));
        return new MaterialData
        {
            RecordIdentifier = Data.Str(e["id"]), Name = name, NormalizedName = name.ToLowerInvariant().Replace(" ", ""),
            Category = Data.Str(e["category"]?["name"]), EmbodiedCarbon = Math.Round(factor, 4), CarbonUnit = basis.Value.Unit,
            EpdStage = !pcr.Contains("15804") ? "Unknown" : pcr.Contains("+A2") ? "EN15804+A2" : pcr.Contains("+A1") ? "EN15804+A1" : "EN15804 (edition unspecified)",
            GwpFossil = Math.Round(factor, 2), GwpBiogenic = 0, GwpLuluc = 0, Density = density > 0 ? density : 0,
            Confidence = 0.88, Source = "EC3 Global EPDs", SourceDate = DateTime.UtcNow, Notes = "Unit: " + declared + " | ID: " + Data.Str(e["id"]),
            ClassificationPath = Data.Str(e["category"]?["name"]),
        };
    }
}
