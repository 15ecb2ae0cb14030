/*
 * Sends chat requests as JSON POSTs to a fixed messages path and reads each reply as a server-sent
 * event stream, reporting text tokens to a progress callback as they arrive. StreamAsync handles
 * one plain text turn built from ClaudeMessage history. StreamWithToolsAsync runs a loop in which
 * each assistant turn's tool calls go to a caller batch callback, their results are appended as a
 * user turn, and the request is resent until the model stops calling tools or a guardrail closes
 * the tools. Both paths build system blocks with CacheableSystem, tag the last message with
 * TagLastMessageForCache, send through SendRequestAsync, which turns HTTP failures into
 * ClaudeApiException, and log token usage after a stream that ends normally. The tool loop appends
 * every assistant turn and tool-result turn to the caller's list, and on a normal exit answers any
 * tool calls left unrun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// One tool call parsed from the stream; it sits in the assistant content list next to text
    /// blocks and is serialized back when the turn is resent, so its JSON property names must keep
    /// the tool_use block shape.
    /// </summary>
    public class ToolUseRequest
    {
        /// <summary>
        /// Get-only with a fixed value so every serialized call carries the tool_use type;
        /// Newtonsoft still writes get-only properties.
        /// </summary>
        [JsonProperty("type")] public string Type { get; } = "tool_use";
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        /// <summary>
        /// Parsed from the streamed partial JSON when the block ends, and left as an empty object
        /// when that text does not parse.
        /// </summary>
        [JsonProperty("input")] public JObject Input { get; set; } = new JObject();
    }

    /// <summary>
    /// Owns one HttpClient for its lifetime; Dispose releases it.
    /// </summary>
    public class ClaudeStreamingClient : IDisposable
    {
        public const string DefaultProxyBaseUrl = "https://sustainability-api.example";
        private const string ProxyMessagesPath = "/api/v2/ai/messages";
        /// <summary>
        /// Number of dry-run previews allowed in one StreamWithToolsAsync call; a new dry run that
        /// reaches it is answered with a limit notice, the best dry run is redrawn and the tools
        /// close.
        /// </summary>
        public const int MaxPreviewsPerTurn = 4;
        /// <summary>
        /// Default cap on tool rounds per StreamWithToolsAsync call; the round after the cap ends
        /// the loop with a notice instead of running tools.
        /// </summary>
        public const int DefaultMaxToolRounds = 10;
        /// <summary>
        /// Output-token limit for every tool-loop request; reaching it gives a max_tokens stop that
        /// the loop answers with a redraw or a notice.
        /// </summary>
        private const int ToolTurnMaxTokens = 4096;
        public const string ModelSonnet = "claude-sonnet-5-5";
        public const string ModelHaiku = "claude-haiku-5-5";

        private readonly HttpClient _http;
        private readonly string _model;

        /// <summary>
        /// Uses a five-minute timeout so long streams can finish; SendRequestAsync reports that
        /// timeout as its own error. The X-API-Key header is added only for a non-empty key.
        /// </summary>
        public ClaudeStreamingClient(string apiKey, string model = ModelSonnet, string baseUrl = DefaultProxyBaseUrl)
        {
            _model = model;
            _http = new HttpClient(new ApiSessionHandler())
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromMinutes(5)
            };
            if (!string.IsNullOrEmpty(apiKey))
                _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        }

        /// <summary>
        /// Takes any handler, such as a test double, and uses the default base address with no API
        /// key header and HttpClient's default timeout.
        /// </summary>
        public ClaudeStreamingClient(HttpMessageHandler handler, string model = ModelSonnet)
        {
            _model = model;
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(DefaultProxyBaseUrl),
            };
        }

        // The session log path leads the cached system text; analysis context gets its own cache block.
        private static object[] CacheableSystem(string staticText, string analysisContext)
        {
            // Read on every call, so each request carries the path current at send time.
            var logPath = DortaRex.Instance.CurrentSessionLogPath;
            // With no path the prefix is empty and the first block holds the static text alone.
            var pathLine = string.IsNullOrEmpty(logPath) ? "" :
                $"[BrasaVan Session Log: {logPath}: call read_session_log to inspect live UI state.]\n\n";
            var blocks = new List<object>
            {
                new { type = "text", text = pathLine + staticText, cache_control = new { type = "ephemeral" } }
            };
            // Null or whitespace-only context adds no block, so the array has one or two entries,
            // each marked ephemeral.
            if (!string.IsNullOrWhiteSpace(analysisContext))
                blocks.Add(new { type = "text", text = analysisContext, cache_control = new { type = "ephemeral" } });
            return blocks.ToArray();
        }

        /// <summary>
        /// The history becomes role/content objects, the last one is tagged for caching, and the
        /// returned string is all text deltas joined once the stream ends.
        /// </summary>
        public async Task<string> StreamAsync(
            string systemPrompt,
            IReadOnlyList<ClaudeMessage> messages,
            IProgress<string> onToken,
            int maxTokens = 2048,
            CancellationToken cancellationToken = default,
            string analysisContext = null)
        {
            var body = new
            {
                model = _model,
                max_tokens = maxTokens,
                system = CacheableSystem(systemPrompt, analysisContext),
                messages = TagLastMessageForCache(BuildSimpleMessages(messages)),
                stream = true
            };

            return await DoStreamAsync(body, onToken, cancellationToken);
        }

        /// <summary>
        /// onToolUseBatch gets all calls of one round and must return their result strings in the
        /// same order, because results are paired with requests by position. The loop ends when a
        /// reply stops for a reason other than tool_use, when a reply arrives after a guardrail
        /// closed the tools, or when the tool rounds pass maxToolRounds.
        /// </summary>
        public async Task StreamWithToolsAsync(
            string systemPrompt,
            List<object> messages,
            IList<object> tools,
            IProgress<string> onToken,
            Func<IReadOnlyList<ToolUseRequest>, CancellationToken, Task<IReadOnlyList<string>>> onToolUseBatch,
            CancellationToken cancellationToken = default,
            string analysisContext = null,
            int maxToolRounds = DefaultMaxToolRounds)
        {
            int toolRounds = 0;
            // Oldest-first store of result blocks carrying a heavy payload, so a
            // later call of the same tool can fold them into stubs.
            var heavyResults = new List<(string Tool, string Json, JObject Block)>();

            // Loop guardrails. Two circuit breakers: re-running a trial that gave
            // a result already sent, and asking for more dry runs once the
            // preview budget is spent.
            var seenLayouts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts every tool result that yields a layout signature, dry or not; seenLayouts and
            // bestCall store positions on this count.
            int layoutCalls = 0;
            int dryCalls = 0;
            string bestDry = null;      // signature of the best layout tried so far
            int bestErrors = int.MaxValue;
            int bestCall = 0;
            // Once true, every later request sends tool_choice none and the loop ends on the next
            // reply.
            bool toolsClosed = false;

            // The latest dry-run call, whose tool a max_tokens stop reuses to
            // redraw the best layout.
            ToolUseRequest lastDryRun = null;

            // Commits the best dry run so far through the same tool as the drawn preview.
            async Task<string> RedrawBest(ToolUseRequest template, string bestSignature, CancellationToken ct)
            {
                // The redraw asks the tool to commit a dry run, naming the best signature when one
                // exists and otherwise sending the flag alone.
                var input = new JObject { ["commit_dry_run"] = true };
                if (bestSignature != null)
                    input["layout_signature"] = bestSignature;
                // The -draw suffix keeps this id apart from the template call; this call goes only
                // to the callback and is never added to the message list.
                var draw = new ToolUseRequest
                {
                    Id = template.Id + "-draw",
                    Name = template.Name,
                    Input = input
                };
                var drawResults = await onToolUseBatch(new[] { draw }, ct);
                // The tool's first result string, or null when the callback returns none.
                return drawResults.FirstOrDefault();
            }

            while (true)
            {
                // Both shapes resend the whole list with the system blocks and tool definitions;
                // the closed shape adds tool_choice none so the model must answer in text.
                object body = toolsClosed
                    ? (object)new { model = _model, max_tokens = ToolTurnMaxTokens, system = CacheableSystem(systemPrompt, analysisContext), messages = TagLastMessageForCache(messages.ToArray()), tools, tool_choice = new { type = "none" }, stream = true }
                    : new { model = _model, max_tokens = ToolTurnMaxTokens, system = CacheableSystem(systemPrompt, analysisContext), messages = TagLastMessageForCache(messages.ToArray()), tools, stream = true };

                var (stopReason, assistantContent) = await DoStreamWithToolsAsync(body, onToken, cancellationToken);
                // The assistant turn is appended before any tool runs, with text and
                // ToolUseRequest entries in stream order, so the tool_result turn added later
                // answers it.
                messages.Add(new { role = "assistant", content = assistantContent.ToArray() });

                // A reply that made no tool call, or any reply once the tools are closed, ends the
                // loop.
                if (stopReason != "tool_use" || toolsClosed)
                {
                    // Output-token cutoff: a tool call still being written is not
                    // run. Redraw the best layout measured so far so the user has
                    // something on screen to accept.
                    if (stopReason == "max_tokens")
                    {
                        // Short-circuits: the redraw runs only when tools are open and both a best
                        // dry run and a dry-run template exist, and it counts as drawn only when
                        // its result yields a layout signature.
                        bool drawn = !toolsClosed && bestDry != null && lastDryRun != null
                            && ToolResultCompactor.LayoutSignature(
                                await RedrawBest(lastDryRun, bestDry, cancellationToken) ?? "") != null;
                        onToken?.Report(drawn
                            ? $"\n\n_[Output limit reached before this reply finished, so the tool call still being written was not run. The best layout of this turn ({bestErrors} error(s)) has been drawn as the preview.]_\n"
                            : "\n\n_[Output limit reached before this reply finished. A tool call that was still being written was NOT executed, so nothing was drawn. Ask me to continue and I'll send the layout in smaller batches.]_\n");
                    }
                    // Adds an error tool_result for each call in the final reply, and nothing when
                    // there are none.
                    AnswerUnrunTools(messages, assistantContent);
                    break;
                }

                // Example with the default of 10: the eleventh tool_use reply is kept in the list
                // but its calls are answered as not run.
                toolRounds++;
                if (toolRounds > maxToolRounds)
                {
                    onToken?.Report($"\n\n_[Stopped after {maxToolRounds} rounds of tool calls without a final answer. Ask me to continue if you want me to go on.]_\n");
                    AnswerUnrunTools(messages, assistantContent);
                    break;
                }

                // Hand all tool calls of this round to the caller in one batch
                var toolRequests = assistantContent.OfType<ToolUseRequest>().ToList();
                // Every call in the batch runs before any guardrail inspects its result, so a
                // result that closes the tools does not stop the other calls of the batch from
                // having run.
                var results = await onToolUseBatch(toolRequests, cancellationToken);

                var toolResults = new List<JObject>();
                // Zip stops at the shorter sequence and pairs each request with the result at the
                // same index.
                foreach (var (req, json) in toolRequests.Zip(results, (req, json) => (req, json)))
                {
                    // By default the raw result goes back to the model; the guardrails below may
                    // swap in a notice built from it.
                    var content = json;

                    // A repeat of a layout already sent back, or a dry run once the
                    // preview budget is spent, gets its result replaced with one
                    // stating the limit, and the tools close.
                    var signature = ToolResultCompactor.LayoutSignature(json);
                    // A null signature skips every guardrail and leaves the result as is.
                    if (signature != null)
                    {
                        layoutCalls++;
                        // The dry- prefix on the signature is what separates a dry run from a
                        // committed layout here.
                        bool dry = signature.StartsWith("dry-", StringComparison.Ordinal);
                        // Only a dry run can serve as the template for a redraw.
                        lastDryRun = dry ? req : null;
                        if (dry) dryCalls++;
                        // Only dry runs with a readable error count compete, and the <= lets a
                        // later tie win. Example: three dry runs with 5, 3 and 3 errors leave
                        // bestErrors at 3 and bestCall at 3.
                        if (dry && ToolResultCompactor.ErrorCount(json) is int n && n <= bestErrors)
                        {
                            bestErrors = n;
                            bestDry = signature;
                            bestCall = layoutCalls;
                        }

                        // A layout seen before: stop the loop, redraw the best dry
                        // run and close the tools.
                        if (!toolsClosed &&
                            seenLayouts.TryGetValue(signature, out int first))
                        {
                            // A repeated committed layout gets no redraw, only the notice.
                            string drawn = dry ? await RedrawBest(req, bestDry, cancellationToken) : null;
                            // first is the layout call that first gave this signature; the best
                            // call index is passed only when it is an earlier call, not this one.
                            content = ToolResultCompactor.LoopStopped(
                                json, first, drawn, bestDry == null || bestCall == layoutCalls ? (int?)null : bestCall);
                            // Later results in the same batch still get tool_result blocks but
                            // skip the guardrails, since each check requires open tools.
                            toolsClosed = true;
                        }
                        else
                        {
                            // A new signature is stored with its call index; after the tools
                            // close, a repeat also lands here and overwrites the stored index.
                            seenLayouts[signature] = layoutCalls;
                            // Example with the limit of 4: a fourth dry run with a new signature
                            // lands here, while the first three get a note built by
                            // ToolResultCompactor.WithPreviewBudget from the count so far.
                            if (!toolsClosed && dry && dryCalls >= MaxPreviewsPerTurn)
                            {
                                string drawn = await RedrawBest(req, bestDry, cancellationToken);
                                content = ToolResultCompactor.PreviewLimitReached(
                                    json, MaxPreviewsPerTurn, drawn, bestDry == null || bestCall == layoutCalls ? (int?)null : bestCall);
                                toolsClosed = true;
                            }
                            else if (!toolsClosed && dry)
                                content = ToolResultCompactor.WithPreviewBudget(json, dryCalls, MaxPreviewsPerTurn);
                        }
                    }

                    // tool_use_id links this result to its call in the preceding assistant turn.
                    var block = new JObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = req.Id,
                        ["content"] = content
                    };

                    // Only the newest copy of a heavy payload earns its tokens.
                    if (ToolResultCompactor.IsHeavy(req.Name))
                    {
                        // Older blocks of the same tool already sit in earlier user turns;
                        // rewriting their content in place changes what the next request sends for
                        // them.
                        foreach (var older in heavyResults.Where(h => h.Tool == req.Name))
                            older.Block["content"] = ToolResultCompactor.Superseded(older.Tool, older.Json);
                        // Only this newest block stays in the store, so each heavy tool has at
                        // most one entry.
                        heavyResults.RemoveAll(h => h.Tool == req.Name);
                        // The raw json is stored, not the possibly replaced content, so a later
                        // stub is built from the original result.
                        heavyResults.Add((req.Name, json, block));
                    }

                    toolResults.Add(block);
                }

                // All results of the round go back as one user turn, in the order of the calls.
                messages.Add(new { role = "user", content = toolResults.ToArray() });
            }
        }

        // Closes every tool_use block of the last assistant turn with a tool_result, so the
        // caller's list can be continued.
        private static void AnswerUnrunTools(List<object> messages, List<object> assistantContent)
        {
            // Each result is marked is_error with a fixed text. Example: a reply cut off with two
            // tool calls adds one user turn holding two error results.
            var unrun = assistantContent.OfType<ToolUseRequest>().Select(r => new JObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = r.Id,
                ["content"] = "Not run: the turn ended before this tool call was executed.",
                ["is_error"] = true
            }).ToArray();
            // With no tool calls nothing is added, so a plain final answer stays the last message.
            if (unrun.Length > 0)
                messages.Add(new { role = "user", content = unrun });
        }

        /// <summary>
        /// Reads the event stream line by line, parsing only data: lines, and returns all text
        /// deltas joined; each delta is also reported as it arrives.
        /// </summary>
        private async Task<string> DoStreamAsync(
            object body,
            IProgress<string> onToken,
            CancellationToken cancellationToken)
        {
            // The response is disposed when the method ends, including when an error event throws
            // mid-stream.
            using var response = await SendRequestAsync(body, cancellationToken);

            var sb = new StringBuilder();
            var usage = new TokenUsage();
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new System.IO.StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Cancellation is checked between lines; ReadLineAsync itself is not given the
                // token.
                cancellationToken.ThrowIfCancellationRequested();
                if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                // Substring(6) drops the data: prefix.
                var data = line.Substring(6).Trim();
                if (data == "[DONE]") break;

                // Malformed JSON lines are skipped; the ClaudeApiException from an error event is
                // not a JsonException, so it leaves the method.
                try
                {
                    var evt = JObject.Parse(data);
                    var type = evt["type"]?.ToString();
                    if (type == "content_block_delta" && evt["delta"]?["type"]?.ToString() == "text_delta")
                    {
                        var token = evt["delta"]?["text"]?.ToString() ?? "";
                        sb.Append(token);
                        onToken?.Report(token);
                    }
                    else if (type == "message_start")
                        usage.ReadFrom(evt["message"]?["usage"]);
                    else if (type == "message_delta")
                        usage.ReadFrom(evt["usage"]);
                    else if (type == "message_stop")
                        break;
                    else if (type == "error")
                        throw new ClaudeApiException(evt["error"]?["message"]?.ToString() ?? "Streaming error");
                }
                catch (JsonException) { }
            }
            // Reached only when the stream ends normally, so a failed stream logs no usage.
            LogUsage(usage);

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the assistant content from block events: text blocks become anonymous text
        /// objects, tool_use blocks become ToolUseRequest entries with their streamed input parsed,
        /// and the last stop reason from message_delta is returned with them.
        /// </summary>
        private async Task<(string stopReason, List<object> content)> DoStreamWithToolsAsync(
            object body,
            IProgress<string> onToken,
            CancellationToken cancellationToken)
        {
            using var response = await SendRequestAsync(body, cancellationToken);

            var contentBlocks = new List<object>(); // text and ToolUseRequest objects
            // Stays end_turn when no message_delta arrives.
            string stopReason = "end_turn";

            // Current block accumulation
            string currentBlockType = null;
            string currentToolId = null;
            string currentToolName = null;
            // Tool input arrives as partial JSON fragments that parse only once the block is
            // complete.
            var currentToolJson = new StringBuilder();
            var currentText = new StringBuilder();

            var usage = new TokenUsage();
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader2 = new System.IO.StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = await reader2.ReadLineAsync()) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                var data = line.Substring(6).Trim();
                if (data == "[DONE]") break;

                JObject evt;
                // Only the parse is guarded here, so the error case below escapes the loop and the
                // method.
                try { evt = JObject.Parse(data); }
                catch (JsonException) { continue; }

                var type = evt["type"]?.ToString();
                // There is no message_stop case, so reading goes on until [DONE] or the end of the
                // body.
                switch (type)
                {
                    case "content_block_start":
                        var block = evt["content_block"];
                        currentBlockType = block?["type"]?.ToString();
                        // A block of any other type still sets currentBlockType, so its deltas and
                        // its stop are ignored.
                        if (currentBlockType == "tool_use")
                        {
                            currentToolId = block?["id"]?.ToString() ?? "";
                            currentToolName = block?["name"]?.ToString() ?? "";
                            currentToolJson.Clear();
                        }
                        else if (currentBlockType == "text")
                        {
                            currentText.Clear();
                        }
                        break;

                    case "content_block_delta":
                        var deltaType = evt["delta"]?["type"]?.ToString();
                        // A delta is used only when its kind matches the open block type; any
                        // other delta is dropped.
                        if (deltaType == "text_delta" && currentBlockType == "text")
                        {
                            var token = evt["delta"]?["text"]?.ToString() ?? "";
                            currentText.Append(token);
                            onToken?.Report(token);
                        }
                        else if (deltaType == "input_json_delta" && currentBlockType == "tool_use")
                        {
                            currentToolJson.Append(evt["delta"]?["partial_json"]?.ToString() ?? "");
                        }
                        break;

                    case "content_block_stop":
                        // A text block with no text adds nothing.
                        if (currentBlockType == "text" && currentText.Length > 0)
                        {
                            contentBlocks.Add(new { type = "text", text = currentText.ToString() });
                        }
                        else if (currentBlockType == "tool_use")
                        {
                            JObject inputObj;
                            // Input that does not parse, an empty buffer included, becomes an
                            // empty object so the call can still be echoed back and answered.
                            try { inputObj = JObject.Parse(currentToolJson.ToString()); }
                            catch { inputObj = new JObject(); }
                            contentBlocks.Add(new ToolUseRequest
                            {
                                Id = currentToolId ?? "",
                                Name = currentToolName ?? "",
                                Input = inputObj
                            });
                        }
                        // Cleared so deltas between a stop and the next start are ignored.
                        currentBlockType = null;
                        break;

                    case "message_start":
                        usage.ReadFrom(evt["message"]?["usage"]);
                        break;

                    case "message_delta":
                        // Each message_delta overwrites the stop reason, and one without a stop
                        // reason resets it to end_turn.
                        stopReason = evt["delta"]?["stop_reason"]?.ToString() ?? "end_turn";
                        usage.ReadFrom(evt["usage"]);
                        break;

                    case "error":
                        var errMsg = evt["error"]?["message"]?.ToString() ?? "Streaming error";
                        throw new ClaudeApiException(errMsg);
                }
            }
            LogUsage(usage);

            return (stopReason, contentBlocks);
        }

        /// <summary>Token counts and cache statistics reported by the stream.
        /// Logged together with the turn's cache hit rate, which shows whether
        /// the prompt caching above is actually landing.</summary>
        private sealed class TokenUsage
        {
            public long Input, Output, CacheRead, CacheWrite;
            public void ReadFrom(JToken u)
            {
                if (u == null) return;
                // A field missing from this event keeps its previous value, so message_start and
                // message_delta can each fill in part of the counts.
                Input      = (long?)u["input_tokens"] ?? Input;
                Output     = (long?)u["output_tokens"] ?? Output;
                CacheRead  = (long?)u["cache_read_input_tokens"] ?? CacheRead;
                CacheWrite = (long?)u["cache_creation_input_tokens"] ?? CacheWrite;
            }
        }

        private void LogUsage(TokenUsage u)
        {
            // Hit rate is cache reads over all cacheable input. Example: 9000 read and 1000
            // written logs 90%, and with nothing cacheable it logs 0%.
            long cacheable = u.CacheRead + u.CacheWrite;
            double hitRate = cacheable > 0 ? (double)u.CacheRead / cacheable : 0.0;
            DortaRex.Instance.Info($"[Claude usage] model={_model} in={u.Input} out={u.Output} " +
                $"cache_read={u.CacheRead} cache_write={u.CacheWrite} cache_hit_rate={hitRate:P0}");
        }

        /// <summary>
        /// POSTs the serialized body to the messages path relative to the base address and returns
        /// once headers arrive, so the caller can stream the body and must dispose the response.
        /// </summary>
        private async Task<HttpResponseMessage> SendRequestAsync(object body, CancellationToken ct)
        {
            var json = JsonConvert.SerializeObject(body);
            var request = new HttpRequestMessage(HttpMethod.Post, ProxyMessagesPath)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller's own token passes through unchanged.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Any other cancellation is treated as the HttpClient timeout.
                throw new ClaudeApiException("Request timed out. Check your connection.");
            }
            catch (HttpRequestException ex)
            {
                throw new ClaudeApiException("Network error: " + ex.Message);
            }

            // The error body is read whole and turned into a message, and the status code goes
            // into the exception.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                var friendlyMessage = ParseErrorMessage(errorBody, (int)response.StatusCode);
                throw new ClaudeApiException(friendlyMessage, (int)response.StatusCode);
            }

            return response;
        }

        /// <summary>Tags, in place, the final content block of the last message
        /// in <paramref name="messages"/> as an ephemeral cache breakpoint.
        /// Everything up to and including that block is cached, so every
        /// tool-loop round reads the conversation at the cached rate while only
        /// the growing tail is processed fresh - the discount LogUsage measures
        /// in its cache_hit_rate log line. The system prompt carries its own
        /// breakpoint ahead of this one. Messages are round-tripped through
        /// JObject so both JSON shapes the callers build (anonymous objects and
        /// ToolUseRequest) are handled.</summary>
        private static object[] TagLastMessageForCache(object[] messages)
        {
            // An empty array is returned as is.
            if (messages.Length == 0) return messages;
            try
            {
                // A bare string is valid message content but has nowhere to
                // carry cache_control; lift it into the one-block array form.
                for (int mi = 0; mi < messages.Length; mi++)
                {
                    // Every message is checked, not only the last; empty string content is left as
                    // a bare string.
                    var jm = JObject.FromObject(messages[mi]);
                    if (jm["content"] is JValue sv && sv.Type == JTokenType.String &&
                        !string.IsNullOrEmpty((string)sv))
                    {
                        jm["content"] = new JArray(new JObject
                        {
                            ["type"] = "text",
                            ["text"] = (string)sv
                        });
                        // The array is changed in place and returned; StreamWithToolsAsync passes
                        // a ToArray copy, so its list keeps its original entries.
                        messages[mi] = jm;
                    }
                }
                // Nothing is tagged when the last content is not an array, is empty, or ends in
                // something other than an object.
                var last = JObject.FromObject(messages[messages.Length - 1]);
                if (last["content"] is JArray content && content.Count > 0
                    && content[content.Count - 1] is JObject block)
                {
                    block["cache_control"] = new JObject { ["type"] = "ephemeral" };
                    // The tagged copy replaces the last element only when a tag was added.
                    messages[messages.Length - 1] = last;
                }
            }
            catch
            {
                // Caching is a latency/cost optimisation, never a correctness
                // requirement; an unexpected message shape just goes uncached.
            }
            return messages;
        }

        private static object[] BuildSimpleMessages(IReadOnlyList<ClaudeMessage> history)
        {
            // Content stays a plain string here; TagLastMessageForCache lifts non-empty strings
            // into text blocks.
            var result = new object[history.Count];
            for (int i = 0; i < history.Count; i++)
                result[i] = new { role = history[i].Role, content = history[i].Content };
            return result;
        }

        /// <summary>
        /// Picks a message for a failed response: the body's error.message for most statuses,
        /// keyword hints for 400, and fixed texts by status when nothing else applies.
        /// </summary>
        private static string ParseErrorMessage(string body, int statusCode)
        {
            try
            {
                var obj = JObject.Parse(body);
                var msg = obj["error"]?["message"]?.ToString();
                // A 400 message is held back here so the keyword checks below run first.
                if (!string.IsNullOrEmpty(msg) && statusCode != 400) return msg;
            }
            catch { }

            // A 400 from the upstream model is how two very ordinary attachment
            // mistakes surface: a PDF over the page limit, and an image over the
            // token budget. Both are the user's to fix, so say which and how.
            if (statusCode == 400)
            {
                try
                {
                    var body400 = JObject.Parse(body);
                    var m400 = body400["error"]?["message"]?.ToString() ?? "";
                    // Checks run in order, so a 400 message mentioning pages gets the PDF text
                    // even if it also says too large.
                    if (m400.IndexOf("page", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        m400.IndexOf("num_pages", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "This PDF has too many pages for Zaki to read at once. Try attaching a smaller excerpt.";
                    if (m400.IndexOf("too large", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        m400.IndexOf("request_too_large", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "That attachment is too large for Zaki to process in one request. Try a smaller file.";
                    // A 400 with any other message returns it as is; one with no message falls to
                    // the generic text below.
                    if (!string.IsNullOrEmpty(m400)) return m400;
                }
                catch { }
            }

            // Example: a 401 with an unparseable body gives the API key text, and a 500 whose body
            // has no error message gives API error 500.
            return statusCode switch
            {
                401 => "Invalid API key. Check your key in AI Settings.",
                429 => "Rate limit reached. Please wait a moment and try again.",
                529 => "The AI service is overloaded. Try again in a few seconds.",
                _ => $"API error {statusCode}. Check your connection and API key."
            };
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Immutable role and text pair for the plain history that StreamAsync takes.
    /// </summary>
    public class ClaudeMessage
    {
        public string Role { get; }
        public string Content { get; }
        public ClaudeMessage(string role, string content) { Role = role; Content = content; }
    }
}
