/*
 * Checks the file-backed chat history store and the ZakiMemoryStore by writing with one instance
 * and reading with a fresh one, which shows the state lives on disk rather than in the object.
 * History is kept in a folder per project under ChatHistoryStore.RootDirectory, with one JSON file
 * per day holding that day's sessions.
 */
using BrasaVan.AI.UI.Services;
using Xunit;

namespace BrasaVan.AI.UI.Tests;

public class ChatStoreTests
{
    [Fact]
    public void ChatHistory_SavedSessionsAreListedAndReloadedByDay()
    {
        var store = new ChatHistoryStore();
        // The project name is turned into a folder name; the last assertion expects Tower/A. to
        // become Tower_A.
        store.SetProject("Tower/A.");
        Assert.True(store.SaveSession(new[]
        {
            new ChatHistoryMessage { Role = "user", Text = "What drives the carbon?", Timestamp = DateTime.Now },
            new ChatHistoryMessage { Role = "assistant", Text = "Concrete slabs.", Timestamp = DateTime.Now },
            new ChatHistoryMessage { Role = "assistant", Text = "   " },
        }));
        // Starting a new session makes the next save a second session in the same day file instead
        // of replacing the first.
        store.StartNewSession();
        Assert.True(store.SaveSession(new[] { new ChatHistoryMessage { Role = "user", Text = "Second chat" } }));

        var reader = new ChatHistoryStore();
        Assert.Equal(DateTime.Today, Assert.Single(reader.ListDays("Tower/A.")));
        var sessions = reader.LoadDay("Tower/A.", DateTime.Today);
        Assert.Equal(2, sessions.Count);
        Assert.Equal(new[] { "What drives the carbon?", "Concrete slabs." }, sessions[0].Messages.Select(m => m.Text));
        Assert.Equal("Second chat", Assert.Single(sessions[1].Messages).Text);
        // The day file is named with the yyyy-MM-dd pattern.
        Assert.True(File.Exists(Path.Combine(ChatHistoryStore.RootDirectory, "Tower_A", DateTime.Today.ToString("yyyy-MM-dd") + ".json")));
    }

    [Fact]
    public void ChatHistory_SkipsBlankTranscriptsAndFilesNotNamedByDay()
    {
        var store = new ChatHistoryStore();
        store.SetProject("Blank");
        // A transcript with only blank text saves nothing, and SaveSession returns false.
        Assert.False(store.SaveSession(new[] { new ChatHistoryMessage { Role = "user", Text = " \n " } }));
        Assert.Empty(store.ListDays("Blank"));

        var folder = Path.Combine(ChatHistoryStore.RootDirectory, "Blank");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.json"), "{}");
        // Neither name is a real calendar day, so ListDays skips both files.
        File.WriteAllText(Path.Combine(folder, "2024-02-30.json"), "{}");
        Assert.Empty(store.ListDays("Blank"));
    }

    [Fact]
    public void ChatHistory_SavedDayReloadsUnderANonGregorianCalendar()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH defaults to the Thai Buddhist calendar, whose year numbers differ from the
        // Gregorian ones, so day names written and parsed with the current culture would not
        // round-trip.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            var store = new ChatHistoryStore();
            store.SetProject("Thai Tower");
            Assert.True(store.SaveSession(new[] { new ChatHistoryMessage { Role = "user", Text = "What drives the carbon?" } }));

            var day = Assert.Single(store.ListDays("Thai Tower"));
            Assert.Single(store.LoadDay("Thai Tower", day));
        }
        finally
        {
            // The culture is restored in finally so that later tests on this thread do not run
            // under th-TH.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ZakiMemory_RemembersOnceAndForgetsByText()
    {
        var memory = new ZakiMemoryStore();
        Assert.True(memory.Add("Prefers results in kg CO2e per m2"));
        // This entry differs from the first only in case; the later Load shows it is not stored a
        // second time.
        Assert.True(memory.Add("prefers results in KG CO2E per m2"));
        // The newline is folded to a single space, as the loaded list shows.
        Assert.True(memory.Add("Works in\nmetric units"));
        Assert.Equal(new[] { "Prefers results in kg CO2e per m2", "Works in metric units" }, new ZakiMemoryStore().Load());
        Assert.Contains("- Works in metric units", memory.FormatBlock());

        // Forget matches part of the text without regard to case and returns how many entries it
        // removed.
        Assert.Equal(1, memory.Forget("kg co2e"));
        Assert.Equal(new[] { "Works in metric units" }, new ZakiMemoryStore().Load());
    }
}
