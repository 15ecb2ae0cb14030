/*
 * Tests ClaudeStreamingClient against the stub backend started by BackendFixture. The first test
 * sends an analysis context and checks the streamed tokens against the final reply and the usage
 * line in the session log. The second test checks how a rejected key surfaces. The third test runs
 * one tool round: the client hands the model's tool calls to a callback, which runs them through
 * CommandDispatcher, and the client appends the exchange to the caller's message list.
 */
using BrasaVan.AI.Commands;
using BrasaVan.AI.Core;
using BrasaVan.Sustainability.Contracts.Api.V2;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.AI.Tests
{
    [Collection("backend")]
    public class ChatTests
    {
        private readonly BackendFixture _backend;
        public ChatTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Streamed_reply_answers_from_the_analysis_context_token_by_token_and_logs_usage()
        {
            // Uses the key the backend accepts, at the fixture's address.
            using var client = new ClaudeStreamingClient(BackendFixture.ApiKey, baseUrl: _backend.BaseUrl);
            var tokens = new List<string>();
            // As the chat panel sends it: a heading and the JSON in a fenced block.
            var context = "## Analysis Context (JSON)\n```json\n" + AnalysisContextBuilder.Build(Analyses.Small(), "Demo House") + "\n```\n";

            // SyncProgress collects the tokens in order on this thread.
            var reply = await client.StreamAsync("You are Zaki, answering from the analysis.",
                new[] { new ClaudeMessage("user", "What is the total carbon?") },
                new SyncProgress<string>(tokens.Add), analysisContext: context);

            // The reply must quote the total from the context, which shows the context reached the
            // backend.
            Assert.Contains("total carbon kg: 1234", reply);
            Assert.True(tokens.Count > 3);
            // Joining the streamed tokens must give exactly the returned reply, with nothing
            // dropped or added.
            Assert.Equal(reply, string.Concat(tokens));
            // The pattern can match any line of the shared session log. It requires nonzero input
            // and output token counts, cache_read exactly 0, and a cache_write starting with a
            // nonzero digit.
            Assert.Matches(@"\[Claude usage\] model=claude-sonnet-5-5 in=[1-9]\d* out=[1-9]\d* cache_read=0 cache_write=[1-9]",
                BackendFixture.SessionLog());
        }

        [Fact]
        public async Task A_refused_key_surfaces_as_ClaudeApiException_with_the_status()
        {
            // A key the backend refuses.
            using var client = new ClaudeStreamingClient("", baseUrl: _backend.BaseUrl);
            var ex = await Assert.ThrowsAsync<ClaudeApiException>(() =>
                client.StreamAsync("s", new[] { new ClaudeMessage("user", "hi") }, null));
            // The HTTP status and the error message from the response body both come through on
            // the exception.
            Assert.Equal(401, ex.StatusCode);
            Assert.Equal("Invalid API key.", ex.Message);
        }

        [Fact]
        public async Task Tool_round_runs_the_named_command_through_the_dispatcher_and_ends_with_text_from_its_result()
        {
            // The registry holds only this command, and the dispatcher finds commands by name in
            // it.
            var registry = new CommandRegistry();
            var command = new CountElementsCommand();
            registry.Register(command);
            var dispatcher = new CommandDispatcher(registry);
            var analysis = Analyses.Small();
            // This list is passed in and grows. StreamWithToolsAsync appends the tool call, the
            // tool result and the answer to it, which is what the count of 4 checks below.
            var messages = new List<object> { new { role = "user", content = "Please use count_elements with category: Walls" } };
            var tokens = new List<string>();
            using var client = new ClaudeStreamingClient(BackendFixture.ApiKey, baseUrl: _backend.BaseUrl);

            // The callback returns one result per call, in call order. Prepare returning false
            // gives "{}" for that call.
            await client.StreamWithToolsAsync("You are Zaki.", messages, registry.All.Select(c => (object)c.ToolDefinition).ToList(),
                new SyncProgress<string>(tokens.Add),
                (calls, ct) => Task.FromResult<IReadOnlyList<string>>(calls
                    .Select(c => dispatcher.Prepare(c.Name, c.Input, analysis, out var prepared) ? prepared.GetResultJson() : "{}")
                    .ToList()));

            // Shows the dispatcher passed the model's tool input through to Prepare unchanged.
            Assert.Equal("Walls", (string)command.Input["category"]);
            Assert.Equal(4, messages.Count); // question, tool call, tool result, answer
            // FromObject lets the appended message be read generically, whatever type the client
            // stored it as.
            var answer = JObject.FromObject(messages[3]);
            Assert.Equal("assistant", (string)answer["role"]);
            // The final text must quote the category and count from GetResultJson.
            Assert.Contains("count_elements returned category Walls; count 2", (string)answer["content"][0]["text"]);
            Assert.Contains("count 2", string.Concat(tokens));
        }

        /// <summary>A registered tool that counts the analysed elements of one category.</summary>
        private sealed class CountElementsCommand : IRevitAICommand
        {
            /// <summary>
            /// Set by Prepare. GetResultJson reads it and Input, so Prepare has to run first.
            /// </summary>
            private UnifiedAnalysisResponse _analysis;
            public JObject Input { get; private set; }
            public string CommandName => "count_elements";
            public string Description => "Counts the analysed elements of a category.";
            /// <summary>
            /// Builds a new JObject on every access, with name, description and an input_schema
            /// that requires a string category.
            /// </summary>
            public JObject ToolDefinition => new JObject
            {
                ["name"] = CommandName,
                ["description"] = Description,
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject { ["category"] = new JObject { ["type"] = "string" } },
                    ["required"] = new JArray("category")
                }
            };
            public void Prepare(JObject input, UnifiedAnalysisResponse context) { Input = input; _analysis = context; }
            public string GetResultJson()
            {
                var category = (string)Input["category"];
                // Counts elements whose Category equals the input exactly, using ordinal,
                // case-sensitive string equality.
                return new JObject { ["category"] = category, ["count"] = _analysis.Elements.Count(e => e.Category == category) }.ToString();
            }
        }
    }
}
