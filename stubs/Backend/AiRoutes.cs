// Stand-in for the language model behind the maker's AI proxy (POST /api/v2/ai/messages, the
// Anthropic Messages shape, streamed as server-sent events when the request sets "stream") and for
// the ticket API (POST /api/v2/tickets). It understands nothing: every reply is put together from
// the request. A tool_result is answered with text built from that result; a last user message
// that names an offered tool gets a tool_use block for it, its input read from the tool's schema
// and the message; a request for a JSON array that lists items and candidates gets each item
// paired with the candidate sharing most words; anything else is answered with the figures of the
// system prompt's analysis context that the question names. Tickets and their attachments are
// stored under the folder set by --TicketFolder (default: tickets/ beside the stand-in).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend;

/// <summary>
/// Map sets up two POST routes. The messages route checks the key header and the message list, asks
/// Reply for the content blocks, and has Usage count them. It then either returns one JSON message
/// or replays the same blocks through Send as a stream: message_start, then start, delta and stop
/// events for each block, then message_delta and message_stop. CachedPrefixes is shared by every
/// request for the life of the process, so the cache figures of one request depend on the system
/// texts that earlier requests sent. The ticket route numbers a ticket by counting the folders
/// already under the ticket root while it holds TicketLock, then writes the attachments and
/// ticket.json into the new folder.
/// </summary>
public static class AiRoutes
{
    static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    static readonly HashSet<string> CachedPrefixes = new();
    static readonly object TicketLock = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v2/ai/messages", async (HttpContext ctx) =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["X-API-Key"]))
                return Results.Json(Error("authentication_error", "Invalid API key."), statusCode: 401);
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body?["messages"] is not JsonArray messages || messages.Count == 0)
                return Results.Json(Error("invalid_request_error", "messages: at least one message is required"), statusCode: 400);

            var content = Reply(body, messages);
            var stop = content.Any(b => Str(b["type"]) == "tool_use") ? "tool_use" : "end_turn";
            var usage = Usage(body, content);
            // Any model string, even an empty or unknown one, is echoed back unchanged; the
            // Messages API answers an unknown model with an error instead of a reply.
            var model = Str(body["model"]) ?? "";
            var id = "msg_" + Guid.NewGuid().ToString("N")[..20];
            if (body["stream"]?.GetValueKind() != JsonValueKind.True)
                return Results.Json(new JsonObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                    ["content"] = new JsonArray(content.Select(b => b.DeepClone()).ToArray()),
                    ["stop_reason"] = stop, ["usage"] = usage,
                });

            ctx.Response.ContentType = "text/event-stream";
            var output = usage["output_tokens"]!.DeepClone();
            usage["output_tokens"] = 1;
            await Send(ctx, new JsonObject
            {
                ["type"] = "message_start",
                ["message"] = new JsonObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                    ["content"] = new JsonArray(), ["stop_reason"] = null, ["usage"] = usage,
                }
            });
            for (int i = 0; i < content.Count; i++)
            {
                var block = content[i];
                var isTool = Str(block["type"]) == "tool_use";
                var start = (JsonObject)block.DeepClone();
                if (isTool) start["input"] = new JsonObject(); else start["text"] = "";
                await Send(ctx, new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = start });
                // Text goes out word by word; tool input as pieces of its JSON.
                var pieces = isTool
                    ? Regex.Matches(block["input"]!.ToJsonString(), @".{1,16}", RegexOptions.Singleline).Select(m => m.Value)
                    : Regex.Matches(Str(block["text"]) ?? "", @"\s*\S+\s*").Select(m => m.Value);
                foreach (var piece in pieces)
                    await Send(ctx, new JsonObject
                    {
                        ["type"] = "content_block_delta", ["index"] = i,
                        ["delta"] = isTool
                            ? new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece }
                            : new JsonObject { ["type"] = "text_delta", ["text"] = piece }
                    });
                await Send(ctx, new JsonObject { ["type"] = "content_block_stop", ["index"] = i });
            }
            await Send(ctx, new JsonObject
            {
                ["type"] = "message_delta",
                ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
                ["usage"] = new JsonObject { ["output_tokens"] = output },
            });
            await Send(ctx, new JsonObject { ["type"] = "message_stop" });
            return Results.Empty;
        });

        app.MapPost("/api/v2/tickets", async (HttpContext ctx) =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["X-API-Key"]))
                return Results.Json(new { success = false, message = "Invalid API key." }, statusCode: 401);
            JsonObject? t;
            try { t = await JsonNode.ParseAsync(ctx.Request.Body, CaseInsensitive) as JsonObject; }
            catch (JsonException) { t = null; }
            if (t == null || string.IsNullOrWhiteSpace(Str(t["Subject"])) || string.IsNullOrWhiteSpace(Str(t["Description"])))
                return Results.Json(new { success = false, message = "A ticket needs a subject and a description." }, statusCode: 400);

            var root = app.Configuration["TicketFolder"] ?? Path.Combine(AppContext.BaseDirectory, "tickets");
            string number, dir;
            lock (TicketLock)
            {
                Directory.CreateDirectory(root);
                number = "BV-" + (Directory.GetDirectories(root).Length + 1).ToString("D5");
                dir = Directory.CreateDirectory(Path.Combine(root, number)).FullName;
            }
            var stored = new JsonObject { ["TicketNumber"] = number, ["Received"] = DateTime.UtcNow.ToString("o") };
            foreach (var (key, value) in t)
                if (!key.EndsWith("ContentBase64", StringComparison.OrdinalIgnoreCase)) stored[key] = value?.DeepClone();
            foreach (var (nameKey, dataKey) in new[] { ("LogFileName", "LogFileContentBase64"), ("ScreenshotFileName", "ScreenshotContentBase64") })
            {
                var name = Str(t[nameKey]);
                var data = Str(t[dataKey]);
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(data))
                    File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(name)), Convert.FromBase64String(data));
            }
            File.WriteAllText(Path.Combine(dir, "ticket.json"), stored.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return Results.Json(new { success = true, ticketNumber = number, message = "Ticket " + number + " received." });
        });
    }

    static async Task Send(HttpContext ctx, JsonObject evt)
    {
        await ctx.Response.WriteAsync("event: " + Str(evt["type"]) + "\ndata: " + evt.ToJsonString() + "\n\n");
        await ctx.Response.Body.FlushAsync();
    }

    static JsonObject Error(string type, string message) => new()
    {
        ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message }
    };

    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();

    // Tokens counted as four characters each. A system block marked for caching is written to the
    // cache the first time its text is seen and read from it afterwards.
    static JsonObject Usage(JsonObject body, List<JsonObject> content)
    {
        // Every count here is a character length divided by four, so a 2,000-character cached
        // system block counts as 500, whereas the service counts with its own tokenizer. A cached
        // text stays in CachedPrefixes for the life of the process, and a block of any length is
        // cached; the service lets cache entries expire and caches only prompts above a minimum
        // length.
        long read = 0, write = 0;
        foreach (var block in (body["system"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (block["cache_control"] == null) continue;
            var text = Str(block["text"]) ?? "";
            lock (CachedPrefixes)
                if (CachedPrefixes.Add(text)) write += text.Length / 4; else read += text.Length / 4;
        }
        long input = body.ToJsonString().Length / 4 - read - write;
        long output = content.Sum(b => (Str(b["text"]) ?? b["input"]?.ToJsonString() ?? "").Length / 4 + 1);
        return new JsonObject
        {
            ["input_tokens"] = Math.Max(1, input), ["output_tokens"] = output,
            ["cache_read_input_tokens"] = read, ["cache_creation_input_tokens"] = write,
        };
    }

    static IEnumerable<JsonObject> Blocks(JsonNode? message) => message?["content"] switch
    {
        JsonArray a => a.OfType<JsonObject>(),
        JsonValue v when v.TryGetValue<string>(out var s) => new[] { new JsonObject { ["type"] = "text", ["text"] = s } },
        _ => Enumerable.Empty<JsonObject>(),
    };

    static string SystemText(JsonObject body) => body["system"] is JsonArray a
        ? string.Join("\n", a.OfType<JsonObject>().Select(b => Str(b["text"])))
        : Str(body["system"]) ?? "";

    static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    static List<JsonObject> Reply(JsonObject body, JsonArray messages)
    {
        var last = messages.LastOrDefault(m => Str(m?["role"]) == "user");
        var blocks = Blocks(last).ToList();

        var results = blocks.Where(b => Str(b["type"]) == "tool_result").ToList();
        if (results.Count > 0)
            return new List<JsonObject> { Text(string.Join("\n\n", results.Select(r => FromToolResult(r, messages)))) };

        var question = string.Join("\n", blocks.Where(b => Str(b["type"]) == "text").Select(b => Str(b["text"])));
        var toolsOpen = Str(body["tool_choice"]?["type"]) != "none";
        var tool = (body["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(t => toolsOpen && Names(question, Str(t["name"]) ?? ""))
            .OrderByDescending(t => (Str(t["name"]) ?? "").Length).FirstOrDefault();
        if (tool != null)
            return new List<JsonObject>
            {
                Text("Calling " + Str(tool["name"]) + "."),
                new()
                {
                    ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..20],
                    ["name"] = Str(tool["name"]), ["input"] = InputFor(tool, question),
                },
            };

        var system = SystemText(body);
        return new List<JsonObject> { Text(AiTaskReplies.Reply(question) ?? MatchReply(system, question) ?? Answer(question, body)) };
    }

    // The name as written, or with its underscores read as spaces, as a whole word.
    static bool Names(string text, string name) => name.Length > 0 &&
        (Regex.IsMatch(text, @"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase)
         || Regex.IsMatch(text, @"\b" + Regex.Escape(name.Replace('_', ' ')) + @"\b", RegexOptions.IgnoreCase));

    static JsonObject InputFor(JsonObject tool, string text)
    {
        var input = new JsonObject();
        foreach (var (name, p) in tool["input_schema"]?["properties"] as JsonObject ?? new JsonObject())
        {
            var value = ValueFor(name, p as JsonObject, text);
            if (value != null) input[name] = value;
        }
        return input;
    }

    static JsonNode? ValueFor(string name, JsonObject? p, string text)
    {
        var type = Str(p?["type"]);
        var choices = (p?["enum"] ?? p?["items"]?["enum"]) as JsonArray;
        if (choices != null)
        {
            var hits = choices.Select(c => Str(c) ?? "").Where(c => Names(text, c)).ToList();
            if (hits.Count == 0) return null;
            return type == "array" ? new JsonArray(hits.Select(h => (JsonNode)h).ToArray()) : JsonValue.Create(hits[0]);
        }
        var said = Said(name, text);
        switch (type)
        {
            case "number":
            case "integer":
                return double.TryParse(said, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? (type == "integer" ? JsonValue.Create((long)d) : JsonValue.Create(d)) : null;
            case "boolean":
                return said != null ? JsonValue.Create(!Regex.IsMatch(said, @"^(false|no|off|0)$", RegexOptions.IgnoreCase))
                     : Names(text, name) ? JsonValue.Create(true) : null;
            case "array":
                if (said == null) return null;
                var numeric = Str(p?["items"]?["type"]) is "number" or "integer";
                return new JsonArray(said.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => numeric && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)
                        ? (JsonNode)JsonValue.Create(n) : JsonValue.Create(s)).ToArray());
            default:
                return said == null ? null : JsonValue.Create(said);
        }
    }

    // "name: value", "name = value" or "name is value", the value quoted or running to the end of
    // its clause.
    static string? Said(string name, string text)
    {
        foreach (var key in new[] { name, name.Replace('_', ' ') })
        {
            var m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\b\s*(?::|=|\bis\b)\s*(?:""([^""]*)""|'([^']*)'|([^;\n]+?))\s*(?:[;\n]|[.?!]?$)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (m.Success) return new[] { m.Groups[1], m.Groups[2], m.Groups[3] }.First(g => g.Success).Value.Trim();
        }
        return null;
    }

    static string FromToolResult(JsonObject result, JsonArray messages)
    {
        var id = Str(result["tool_use_id"]);
        var tool = messages.Where(m => Str(m?["role"]) == "assistant").SelectMany(Blocks)
            .LastOrDefault(b => Str(b["type"]) == "tool_use" && Str(b["id"]) == id);
        var name = Str(tool?["name"]) ?? "The tool";
        var raw = result["content"] is JsonArray parts
            ? string.Join("\n", parts.OfType<JsonObject>().Select(b => Str(b["text"])))
            : Str(result["content"]) ?? "";
        if (result["is_error"]?.GetValueKind() == JsonValueKind.True) return name + " failed: " + raw;
        JsonNode? json = null;
        try { json = JsonNode.Parse(raw); } catch (JsonException) { }
        var facts = json is JsonObject o ? Facts(o, "").Take(12).Select(f => f.Path + " " + f.Value).ToList() : new List<string>();
        return facts.Count > 0
            ? name + " returned " + string.Join("; ", facts) + "."
            : name + " returned: " + (raw.Length > 300 ? raw[..300] + "…" : raw);
    }

    // The leaves of a JSON object as "path value", lists given by their length.
    static IEnumerable<(string Path, string Value)> Facts(JsonObject o, string prefix)
    {
        foreach (var (key, value) in o)
        {
            var path = (prefix + " " + key.Replace('_', ' ')).Trim();
            switch (value)
            {
                case JsonObject child:
                    foreach (var f in Facts(child, path)) yield return f;
                    break;
                case JsonArray list:
                    yield return (path, list.Count + " item(s)");
                    break;
                case null:
                    break;
                default:
                    yield return (path, Str(value) ?? "");
                    break;
            }
        }
    }

    // Answers from the figures of the analysis context (the system block that is a JSON object, bare
    // or fenced under "## Analysis Context (JSON)" as the chat panel sends it) whose names share a
    // word with the question.
    static string Answer(string question, JsonObject body)
    {
        JsonObject? context = null;
        foreach (var block in body["system"] as JsonArray ?? new JsonArray())
        {
            var text = Str(block?["text"]) ?? "";
            var fenced = Regex.Match(text, @"```json\s*(\{.*\})\s*```", RegexOptions.Singleline);
            try { context = JsonNode.Parse(fenced.Success ? fenced.Groups[1].Value : text) as JsonObject ?? context; }
            catch (JsonException) { }
        }
        var shown = question.Trim().Length > 120 ? question.Trim()[..120] + "…" : question.Trim();
        if (context == null)
            return "No analysis is loaded, so there are no figures to answer \"" + shown + "\" from. Run the analysis and ask again.";
        var words = Regex.Matches(question.ToLowerInvariant(), @"[a-z0-9]{3,}").Select(m => m.Value).ToHashSet();
        var named = Facts(context, "")
            .Select(f => (Fact: f, Shared: f.Path.ToLowerInvariant().Split(' ').Count(s => words.Contains(s) || words.Contains(s + "s"))))
            .Where(x => x.Shared > 0).ToList();
        // The figures whose names share most words with the question.
        var hits = named.Where(x => x.Shared == named.Max(y => y.Shared))
            .Take(8).Select(x => "- " + x.Fact.Path + ": " + x.Fact.Value).ToList();
        var project = Str(context["project"]);
        return hits.Count > 0
            ? "From the analysis" + (project != null ? " of " + project : "") + ":\n" + string.Join("\n", hits)
            : "The analysis holds no figure named in \"" + shown + "\". It covers: " + string.Join(", ", context.Select(kv => kv.Key.Replace('_', ' '))) + ".";
    }

    // A request for a JSON array that lists items, then candidates, then the fields of one answer
    // ("key": hint per line). Each item is paired with the candidate sharing most words; the share
    // of the candidate's words is the confidence, and an item sharing none is left out.
    static string? MatchReply(string system, string user)
    {
        if (!Regex.IsMatch(system + "\n" + user, @"JSON (array|only)", RegexOptions.IgnoreCase)) return null;
        var arrays = new List<(JsonArray Array, int End)>();
        for (int i = user.IndexOf('['); i >= 0 && arrays.Count < 2; i = user.IndexOf('[', i + 1))
        {
            var end = ArrayEnd(user, i);
            if (end < 0) continue;
            try
            {
                if (JsonNode.Parse(user[i..(end + 1)]) is JsonArray a && a.Count > 0 && a.All(x => x is JsonObject))
                { arrays.Add((a, end)); i = end; }
            }
            catch (JsonException) { }
        }
        if (arrays.Count < 2) return null;
        var fields = Regex.Matches(user[arrays[1].End..], @"^\s*""(\w+)""\s*:\s*(.*?),?\s*$", RegexOptions.Multiline)
            .Select(m => (Key: m.Groups[1].Value, Hint: m.Groups[2].Value)).ToList();
        if (fields.Count == 0) return null;

        var answer = new JsonArray();
        foreach (var item in arrays[0].Array.OfType<JsonObject>())
        {
            var itemWords = Words(item);
            var best = arrays[1].Array.OfType<JsonObject>()
                .Select(c => (Candidate: c, Shared: Words(c).Intersect(itemWords).ToList(), Size: Words(c).Count))
                .OrderByDescending(x => x.Shared.Count / (double)Math.Max(1, x.Size)).First();
            if (best.Shared.Count == 0) continue;
            var score = Math.Round(best.Shared.Count / (double)Math.Max(1, best.Size), 2);
            var o = new JsonObject();
            foreach (var (key, hint) in fields)
            {
                if (hint.Contains("omit if none", StringComparison.OrdinalIgnoreCase)) continue;
                if (Regex.IsMatch(hint, @"0(\.0)?\s*(-|\.\.)\s*1")) { o[key] = score; continue; }
                var fromInput = Regex.Match(hint, @"from input\s*(\w+)?", RegexOptions.IgnoreCase);
                if (fromInput.Success)
                    o[key] = Field(item, fromInput.Groups[1].Success ? fromInput.Groups[1].Value : key)?.DeepClone();
                else if (Regex.IsMatch(hint, @"verbatim|from ", RegexOptions.IgnoreCase))
                    o[key] = Field(best.Candidate, key)?.DeepClone();
                else
                    o[key] = "Shares " + string.Join(", ", best.Shared) + " with the input.";
            }
            answer.Add(o);
        }
        return answer.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    static HashSet<string> Words(JsonObject o) => o.Select(kv => kv.Value).OfType<JsonValue>()
        .Where(v => v.GetValueKind() == JsonValueKind.String)
        .SelectMany(v => Regex.Matches(v.GetValue<string>().ToLowerInvariant(), @"[\p{L}\p{N}]{2,}").Select(m => m.Value))
        .ToHashSet();

    // The field named so, or else the one sharing the longest run of letters with the name.
    static JsonNode? Field(JsonObject o, string name)
    {
        var exact = o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
        if (exact.Key != null) return exact.Value;
        var best = o.Select(kv => (kv.Value, Run: LongestRun(kv.Key.ToLowerInvariant(), name.ToLowerInvariant())))
            .OrderByDescending(x => x.Run).FirstOrDefault();
        return best.Run >= 3 ? best.Value : null;
    }

    static int LongestRun(string a, string b)
    {
        int best = 0;
        for (int i = 0; i < a.Length; i++)
            for (int j = 0; j < b.Length; j++)
            {
                int k = 0;
                while (i + k < a.Length && j + k < b.Length && a[i + k] == b[j + k]) k++;
                best = Math.Max(best, k);
            }
        return best;
    }

    // End of the JSON array opening at start, or -1.
    static int ArrayEnd(string text, int start)
    {
        int depth = 0;
        bool inString = false, escaped = false;
        for (int i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '[' || c == '{') depth++;
            else if ((c == ']' || c == '}') && --depth == 0) return c == ']' ? i : -1;
        }
        return -1;
    }
}
