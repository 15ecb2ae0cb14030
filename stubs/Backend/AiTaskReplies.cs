// Stand-in for the language model's answers to part 010's two fixed tasks, sent through the
// Messages API of AiRoutes: AiShortlistPicker ("MATERIALS" and a JSON array of materials with
// their numbered candidate records → [{"m", "fits": [{"r", "fit"}], "rule", "reason"}]) and
// AiTranslator ("WORDS" → [{"w", "lang", "en"}], "NAMES" → ["english", ...]). The picker rates a
// record by the share of its words the material's name and class share; the translator looks the
// words up in the glossary of Data/glossary.json.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend;

public static class AiTaskReplies
{
    /// <summary>The answer to a picker or translator request, or null for any other request.</summary>
    public static string? Reply(string user)
    {
        var m = Regex.Match(user, @"^(?:Market language: (?<lang>[^.\n]*)\.\n)?(?<task>MATERIALS|WORDS|NAMES)\n(?<json>\[.*\])\s*$", RegexOptions.Singleline);
        if (!m.Success) return null;
        JsonArray input;
        try { input = JsonNode.Parse(m.Groups["json"].Value)!.AsArray(); }
        catch (JsonException) { return null; }
        var market = m.Groups["lang"].Success && m.Groups["lang"].Value != "unknown" ? m.Groups["lang"].Value : null;
        var answer = m.Groups["task"].Value switch
        {
            "MATERIALS" => Pick(input),
            "WORDS" => new JsonArray(input.OfType<JsonObject>().Select(o => (JsonNode)Word(Data.Str(o["w"]) ?? "", market)).ToArray()),
            _ => new JsonArray(input.Select(n => (JsonNode)Name(Data.Str(n) ?? "", market)).ToArray()),
        };
        return answer.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    static JsonArray Pick(JsonArray materials)
    {
        var answer = new JsonArray();
        foreach (var material in materials.OfType<JsonObject>())
        {
            var own = Words(Data.Str(material["name"]) + " " + Data.Str(material["materialClass"]));
            var rated = (material["records"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(r => (Number: r["r"]!.GetValue<int>(), Words: Words(Data.Str(r["dataset"]) + " " + Data.Str(r["code"]) + " " + Data.Str(r["kind"]))))
                .Select(r => (r.Number, Shared: r.Words.Intersect(own).ToList(), r.Words.Count))
                .Where(r => r.Shared.Count > 0)
                .OrderByDescending(r => r.Shared.Count / (double)r.Count).ThenBy(r => r.Number)
                .Take(5).ToList();
            answer.Add(new JsonObject
            {
                ["m"] = material["m"]!.DeepClone(),
                ["fits"] = new JsonArray(rated.Select(r => (JsonNode)new JsonObject
                {
                    ["r"] = r.Number, ["fit"] = Math.Round(Math.Min(1.0, r.Shared.Count / (double)Math.Max(1, Math.Min(r.Count, own.Count))), 2),
                }).ToArray()),
                ["rule"] = "",
                ["reason"] = rated.Count == 0 ? "No record shares a word with the material." : "Record " + rated[0].Number + " shares " + string.Join(", ", rated[0].Shared) + " with the material.",
            });
        }
        return answer;
    }

    static JsonObject Word(string word, string? market)
    {
        var (language, _) = market != null && Glossary.Senses(word, market).Count > 0 ? (market, 1.0) : Glossary.Detect(word);
        return new JsonObject
        {
            ["w"] = word, ["lang"] = language,
            ["en"] = new JsonArray(Glossary.Senses(word, language).Take(3).Select(s => (JsonNode)s).ToArray()),
        };
    }

    static string Name(string name, string? market)
    {
        var (detected, _) = Glossary.Detect(name);
        return Glossary.Translate(name, detected != "en" ? detected : market);
    }

    static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{2,}").Select(x => x.Value).ToHashSet();
}
