// Stand-in for the other public services the clients call: NASA POWER (climatology and hourly
// point data), OpenStreetMap Nominatim geocoding, the currency rates of Frankfurter and
// open.er-api.com, Azure AI Translator (translate, dictionary lookup), Anthropic's Messages API
// (answered by the AI stand-in of AiRoutes) and timeapi.io. Each route sits under the real host
// name; the clients' "ServiceUrls" setting sends them here. Places, rates and words come from the
// small files under Data/: NASA's figures are computed from the nearest place's monthly mean
// temperatures and sky clearness, the translations from the glossary.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Routing;

namespace Backend;

public static class PublicServiceRoutes
{
    public static void Map(WebApplication app)
    {
        // Matching here is whole-word only, against the folded display name, and every hit is
        // tagged class "place" and type "city" whatever it is. The real Nominatim returns each
        // result's own class and type, plus fields such as place_id, boundingbox and importance,
        // which this stub leaves out.
        app.MapGet("/nominatim.openstreetmap.org/search", (string? q, int? limit) =>
        {
            var words = (q ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var hits = Data.Array("places.json")
                .Where(p => words.Length > 0 && words.Any(w => Fold(Data.Str(p["display_name"])!).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(Fold(w))))
                .OrderByDescending(p => words.Count(w => Fold(Data.Str(p["display_name"])!).Contains(Fold(w))))
                .Take(limit ?? 10)
                .Select(p => (JsonNode)new JsonObject
                {
                    ["lat"] = p["lat"]!.GetValue<double>().ToString(CultureInfo.InvariantCulture),
                    ["lon"] = p["lon"]!.GetValue<double>().ToString(CultureInfo.InvariantCulture),
                    ["display_name"] = Data.Str(p["display_name"]), ["class"] = "place", ["type"] = "city",
                }).ToArray();
            return Results.Text(new JsonArray(hits).ToJsonString(), "application/json");
        });

        // Heating degree-days (base 18.3 °C) from the nearest place's monthly means.
        app.MapGet("/power.larc.nasa.gov/api/temporal/climatology/point", (string? parameters, double latitude, double longitude) =>
        {
            // The parameters argument is ignored, and only HDD18_3 is answered, built from monthly
            // means times month length with a 28-day February. NASA POWER answers the parameters
            // that were asked for.
            var place = Nearest(latitude, longitude);
            var months = place["monthlyMeanC"]!.AsArray().Select(t => t!.GetValue<double>()).ToArray();
            int[] days = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            var monthly = months.Select((t, m) => Math.Round(Math.Max(0, 18.3 - t) * days[m], 2)).ToArray();
            var hdd = new JsonObject();
            foreach (var (name, m) in new[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" }.Select((n, i) => (n, i)))
                hdd[name] = monthly[m];
            hdd["ANN"] = Math.Round(monthly.Sum(), 2);
            return Results.Json(PowerAnswer(latitude, longitude, new JsonObject { ["HDD18_3"] = hdd }));
        });

        // Hourly temperature and irradiance, UTC, from start to end (yyyyMMdd) inclusive.
        app.MapGet("/power.larc.nasa.gov/api/temporal/hourly/point", (string? parameters, double latitude, double longitude, string start, string end) =>
        {
            // The values are made up from the place's monthly means and one fixed clearness, so
            // every day of a month repeats the same temperature curve, unlike POWER's data series.
            var place = Nearest(latitude, longitude);
            var months = place["monthlyMeanC"]!.AsArray().Select(t => t!.GetValue<double>()).ToArray();
            var range = place["dailyRangeC"]!.GetValue<double>();
            var kt = place["clearness"]!.GetValue<double>();
            var from = DateTime.ParseExact(start, "yyyyMMdd", CultureInfo.InvariantCulture);
            var to = DateTime.ParseExact(end, "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1);
            var wanted = (parameters ?? "T2M").Split(',');
            var series = wanted.ToDictionary(p => p, _ => new JsonObject());
            // Erbs' diffuse fraction for the place's clearness index.
            var diffuseShare = kt <= 0.22 ? 1 - 0.09 * kt : kt <= 0.8 ? 0.9511 - 0.1604 * kt + 4.388 * kt * kt - 16.638 * Math.Pow(kt, 3) + 12.336 * Math.Pow(kt, 4) : 0.165;
            for (var t = from; t < to; t = t.AddHours(1))
            {
                var key = t.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
                var solarHour = (t.Hour + 0.5 + longitude / 15 + 24) % 24;
                var temperature = months[t.Month - 1] + range / 2 * Math.Cos(2 * Math.PI * (solarHour - 15) / 24);
                var declination = 23.45 * Math.Sin(2 * Math.PI * (284 + t.DayOfYear) / 365.0) * Math.PI / 180;
                var lat = latitude * Math.PI / 180;
                var sinElevation = Math.Sin(lat) * Math.Sin(declination) + Math.Cos(lat) * Math.Cos(declination) * Math.Cos((solarHour - 12) * 15 * Math.PI / 180);
                var global = sinElevation > 0 ? 1361 * kt * sinElevation : 0;
                var diffuse = global * diffuseShare;
                var beam = sinElevation > 0.05 ? (global - diffuse) / sinElevation : 0;
                foreach (var (p, value) in new[] { ("T2M", temperature), ("ALLSKY_SFC_SW_DWN", global), ("ALLSKY_SFC_SW_DNI", beam), ("ALLSKY_SFC_SW_DIFF", diffuse) })
                    if (series.TryGetValue(p, out var s)) s[key] = Math.Round(value, 2);
            }
            var parameter = new JsonObject();
            foreach (var (p, s) in series) parameter[p] = s;
            return Results.Json(PowerAnswer(latitude, longitude, parameter));
        });

        // Currency rates against a base, from the file's EUR rates.
        app.MapGet("/api.frankfurter.dev/v1/latest", (string? @base, string? symbols) =>
            Rates(@base ?? "EUR", symbols) is { } r
                ? Results.Json(new JsonObject { ["amount"] = 1.0, ["base"] = r.Base, ["date"] = r.Date, ["rates"] = r.Rates })
                : Results.NotFound(new { message = "not found" }));
        app.MapGet("/open.er-api.com/v6/latest/{code}", (string code) =>
        {
            var r = Rates(code, null);
            if (r == null) return Results.Json(new { result = "error", error_type = "unsupported-code" });
            r.Value.Rates[r.Value.Base] = 1.0;
            return Results.Json(new JsonObject
            {
                ["result"] = "success", ["base_code"] = r.Value.Base, ["time_last_update_utc"] = r.Value.Date, ["rates"] = r.Value.Rates,
            });
        });

        // Azure AI Translator: word by word through the glossary; the language is the one whose
        // glossary knows most of the words.
        var translator = app.MapGroup("/api.cognitive.microsofttranslator.com").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["Ocp-Apim-Subscription-Key"])
                ? Results.Json(new { error = new { code = 401000, message = "The request is not authorized because credentials are missing or invalid." } }, statusCode: 401)
                : await next(context));
        // Here the "to" language only labels the answer: each known word becomes the glossary's
        // first English sense, and other words stay as they are. The real Translator renders the
        // text into the "to" language and requires the api-version query, which is not checked
        // here.
        translator.MapPost("/translate", async (HttpContext ctx, string? from, string to) =>
        {
            var texts = await Texts(ctx);
            if (texts == null) return Results.Json(new { error = new { code = 400000, message = "One of the request inputs is not valid." } }, statusCode: 400);
            var answer = new JsonArray();
            foreach (var text in texts)
            {
                var (language, score) = from != null ? (from, 1.0) : Glossary.Detect(text);
                var item = new JsonObject { ["translations"] = new JsonArray(new JsonObject { ["text"] = Glossary.Translate(text, language), ["to"] = to }) };
                if (from == null) item["detectedLanguage"] = new JsonObject { ["language"] = language, ["score"] = score };
                answer.Add(item);
            }
            return Results.Text(answer.ToJsonString(), "application/json");
        });
        translator.MapPost("/dictionary/lookup", async (HttpContext ctx, string from, string to) =>
        {
            var texts = await Texts(ctx);
            if (texts == null) return Results.Json(new { error = new { code = 400000, message = "One of the request inputs is not valid." } }, statusCode: 400);
            var answer = new JsonArray();
            foreach (var text in texts)
            {
                var senses = Glossary.Senses(text, from);
                answer.Add(new JsonObject
                {
                    ["normalizedSource"] = text.ToLowerInvariant(), ["displaySource"] = text,
                    ["translations"] = new JsonArray(senses.Select((s, i) => (JsonNode)new JsonObject
                    {
                        // Every sense is tagged NOUN, and its confidence is a share by rank,
                        // 1/(i+1) over the sum of those shares (two senses give 0.6667 and
                        // 0.3333). The real lookup returns its own tags and confidences, and also
                        // backTranslations.
                        ["normalizedTarget"] = s.ToLowerInvariant(), ["displayTarget"] = s, ["posTag"] = "NOUN",
                        ["confidence"] = Math.Round(1.0 / (i + 1) / senses.Sum(k => 1.0 / (senses.IndexOf(k) + 1)), 4),
                    }).ToArray()),
                });
            }
            return Results.Text(answer.ToJsonString(), "application/json");
        });

        // Anthropic's Messages API has the same shape as the engine's AI proxy: the same stand-in answers.
        app.MapPost("/api.anthropic.com/v1/messages", (HttpContext ctx) =>
            ctx.RequestServices.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
                .First(e => e.RoutePattern.RawText == "/api/v2/ai/messages").RequestDelegate!(ctx));

        app.MapGet("/timeapi.io/api/Time/current/zone", (string timeZone) =>
        {
            TimeZoneInfo zone;
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone); }
            catch (TimeZoneNotFoundException) { return Results.BadRequest("Invalid Timezone"); }
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
            return Results.Json(new
            {
                year = now.Year, month = now.Month, day = now.Day, hour = now.Hour, minute = now.Minute, seconds = now.Second,
                milliSeconds = now.Millisecond, dateTime = now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                date = now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), time = now.ToString("HH:mm", CultureInfo.InvariantCulture),
                timeZone, dayOfWeek = now.DayOfWeek.ToString(), dstActive = zone.IsDaylightSavingTime(now),
            });
        });
    }

    static string Fold(string s) => s.ToLowerInvariant().Replace("í", "i").Replace("á", "a").Replace("ö", "o").Replace("ä", "a").Trim();

    static JsonObject Nearest(double lat, double lon) => Data.Array("places.json")
        .OrderBy(p => Math.Pow(p["lat"]!.GetValue<double>() - lat, 2) + Math.Pow((p["lon"]!.GetValue<double>() - lon) * Math.Cos(lat * Math.PI / 180), 2))
        .First();

    static JsonObject PowerAnswer(double lat, double lon, JsonObject parameter) => new()
    {
        ["type"] = "Feature",
        ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(lon, lat) },
        ["properties"] = new JsonObject { ["parameter"] = parameter },
        ["header"] = new JsonObject { ["fill_value"] = -999.0 },
    };

    static (string Base, string Date, JsonObject Rates)? Rates(string code, string? symbols)
    {
        var file = JsonNode.Parse(Data.Text("exchange_rates.json"))!.AsObject();
        var eur = file["rates"]!.AsObject().ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<double>(), StringComparer.OrdinalIgnoreCase);
        eur["EUR"] = 1.0;
        code = code.ToUpperInvariant();
        if (!eur.TryGetValue(code, out var baseRate)) return null;
        var only = symbols?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rates = new JsonObject();
        foreach (var (c, r) in eur.Where(kv => kv.Key != code && (only == null || only.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))).OrderBy(kv => kv.Key))
            rates[c] = Math.Round(r / baseRate, 6);
        return (code, Data.Str(file["date"])!, rates);
    }

    static async Task<List<string>?> Texts(HttpContext ctx)
    {
        try
        {
            return (await JsonNode.ParseAsync(ctx.Request.Body) as JsonArray)?
                .Select(t => Data.Str(t?["Text"] ?? t?["text"]) ?? "").ToList();
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>The stand-in's glossary (Data/glossary.json): language → word → English senses.</summary>
static class Glossary
{
    static Dictionary<string, Dictionary<string, List<string>>> Load() =>
        JsonNode.Parse(Data.Text("glossary.json"))!.AsObject().ToDictionary(
            l => l.Key,
            l => l.Value!.AsObject().ToDictionary(w => w.Key, w => w.Value!.AsArray().Select(s => s!.GetValue<string>()).ToList(), StringComparer.OrdinalIgnoreCase));

    public static IEnumerable<string> Words(string text) => Regex.Matches(text, @"[\p{L}]+").Select(m => m.Value);

    /// <summary>The language whose glossary holds most of the words, and the share it holds; English when none.</summary>
    public static (string Language, double Score) Detect(string text)
    {
        var words = Words(text).ToList();
        var best = Load().Select(l => (l.Key, Known: words.Count(w => l.Value.ContainsKey(w))))
            .OrderByDescending(x => x.Known).FirstOrDefault();
        return best.Known == 0 || words.Count == 0 ? ("en", 1.0) : (best.Key, Math.Round((double)best.Known / words.Count, 2));
    }

    /// <summary>The text with each known word replaced by its first sense.</summary>
    public static string Translate(string text, string? language)
    {
        var words = language != null && Load().TryGetValue(language, out var w) ? w : new();
        return Regex.Replace(text, @"[\p{L}]+", m => words.TryGetValue(m.Value, out var s) ? s[0] : m.Value);
    }

    public static List<string> Senses(string word, string? language) =>
        language != null && Load().TryGetValue(language, out var w) && w.TryGetValue(word.Trim(), out var s) ? s : new List<string>();
}
