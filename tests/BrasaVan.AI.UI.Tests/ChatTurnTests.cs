/*
 * Drives AIChatViewModel through whole chat turns against the shared test backend. Each test
 * points a streaming client at the backend's BaseUrl, sets InputText and runs SendCommand inside
 * UiThread.Run. It then polls IsStreaming every 20 ms for up to 60 seconds before checking the
 * transcript, mood, suggestions and saved history. The turns cover one that runs a tool, one the
 * proxy refuses, and one sent after a past day was loaded.
 */
using BrasaVan.AI.Commands;
using BrasaVan.AI.Core;
using BrasaVan.AI.Tests;
using BrasaVan.AI.UI.Services;
using BrasaVan.AI.UI.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace BrasaVan.AI.UI.Tests;

[Collection("backend")]
public class ChatTurnTests
{
    private readonly BackendFixture _backend;
    /// <summary>
    /// The fixture is kept for its BaseUrl, which every client in these tests sends to.
    /// </summary>
    public ChatTurnTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public void ChatTurn_StreamsTheReplyRunsTheToolAndSavesTheDay()
    {
        var vm = new AIChatViewModel();
        vm.SetClient(new ClaudeStreamingClient(BackendFixture.ApiKey, ClaudeStreamingClient.ModelSonnet, _backend.BaseUrl));
        vm.SetCommandSystem(new CommandDispatcher(new CommandRegistry()), new());
        vm.InputText = "Please suggest_followups with suggestions: Highlight walls, Show the worst beams";

        UiThread.Run(async () =>
        {
            vm.SendCommand.Execute(null);
            // The wait gives up after 60 seconds, so a stuck stream fails the assertions below
            // instead of hanging the run.
            for (var until = DateTime.Now.AddSeconds(60); vm.IsStreaming && DateTime.Now < until;)
                await Task.Delay(20);
        });

        Assert.False(vm.IsStreaming);
        // A send clears the input box.
        Assert.Equal("", vm.InputText);
        Assert.Equal(new[] { "user", "assistant" }, vm.Messages.Select(m => m.Role));
        // The tool's result summary is written into the assistant bubble, and its two suggestions
        // become the Suggestions list.
        Assert.Contains("suggest_followups returned success true; count 2", vm.Messages[1].Text);
        Assert.Equal(new[] { "Highlight walls", "Show the worst beams" }, vm.Suggestions);
        Assert.Equal(DateTime.Today, Assert.Single(vm.HistoryDays).Day);
    }

    [Fact]
    public void ChatTurn_RefusedByTheProxy_EndsWithTheErrorInTheBubble()
    {
        var vm = new AIChatViewModel();
        // An empty API key makes the backend refuse the request.
        vm.SetClient(new ClaudeStreamingClient("", ClaudeStreamingClient.ModelSonnet, _backend.BaseUrl));
        vm.InputText = "What is the total carbon?";

        UiThread.Run(async () =>
        {
            vm.SendCommand.Execute(null);
            for (var until = DateTime.Now.AddSeconds(60); vm.IsStreaming && DateTime.Now < until;)
                await Task.Delay(20);
        });

        Assert.Equal("**Error:** Invalid API key.", vm.Messages[1].Text);
        Assert.False(vm.Messages[1].IsStreaming);
        Assert.Equal(BrasaVan.AI.UI.Avatar.AvatarMood.Error, vm.Mood);
        // After the error the turn is over, so the user can send again.
        Assert.True(vm.CanSend);
    }

    [Fact]
    public void ChatTurn_AfterViewingAPastDay_KeepsTodaysSavedConversation()
    {
        var vm = new AIChatViewModel();
        vm.SetClient(new ClaudeStreamingClient(BackendFixture.ApiKey, ClaudeStreamingClient.ModelSonnet, _backend.BaseUrl));
        // Yesterday's day file, named with the invariant culture so the name does not depend on
        // the machine's calendar; the test expects Unknown Project as the folder of a view model
        // with no project set.
        var yesterday = Path.Combine(ChatHistoryStore.RootDirectory, "Unknown Project",
            DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".json");
        void Send(string text) => UiThread.Run(async () =>
        {
            vm.InputText = text;
            vm.SendCommand.Execute(null);
            for (var until = DateTime.Now.AddSeconds(60); vm.IsStreaming && DateTime.Now < until;)
                await Task.Delay(20);
        });
        try
        {
            Send("Which walls carry the most carbon today?");
            File.WriteAllText(yesterday, JsonConvert.SerializeObject(new ChatHistoryDay
            {
                Sessions = { new ChatHistorySession { Id = "past", Messages = { new ChatHistoryMessage { Role = "user", Text = "Yesterday's question" } } } },
            }));

            // Loading a past day swaps the displayed transcript, but the next send must still be
            // saved into today's file.
            vm.LoadHistoryDay(DateTime.Today.AddDays(-1));
            Send("And the cost?");

            var today = new ChatHistoryStore().LoadDay("", DateTime.Today);
            // Today's file must still hold the first conversation after the second send.
            Assert.Contains(today, s => s.Messages[0].Text == "Which walls carry the most carbon today?");
        }
        finally
        {
            // The planted file is deleted even when an assertion fails.
            File.Delete(yesterday);
        }
    }
}
