/*
 * Holds the data behind one chat bubble and one History-menu entry. ChatMessage raises change
 * notifications for Text and IsStreaming, so a bubble re-renders while a reply streams.
 * ChatHistoryDayOption turns a saved day into a menu label.
 */
namespace BrasaVan.AI.UI.ViewModels;

/// <summary>Represents a single chat message.</summary>
public class ChatMessage : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isStreaming;

    /// <summary>
    /// Only "user" and "assistant" are tested by IsUser and IsAssistant; any other value is
    /// neither.
    /// </summary>
    public string Role { get; set; } = "user"; // user, assistant
    public string Text
    {
        get => _text;
        // Raised on every assignment; during streaming the panel re-renders the bubble on each
        // change.
        set { _text = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Set when the object is created; restored messages overwrite it with the saved time.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool IsStreaming
    {
        get => _isStreaming;
        set { _isStreaming = value; OnPropertyChanged(); }
    }
    public bool IsUser => Role == "user";
    public bool IsAssistant => Role == "assistant";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    private string _text = "";
}

/// <summary>Date choice for Show history on the AI Chat view.</summary>
public sealed class ChatHistoryDayOption
{
    public ChatHistoryDayOption(DateTime day) => Day = day;

    public DateTime Day { get; }

    public string Label
    {
        // Compares calendar dates only. Today reads "Today", the day before reads "Yesterday", and
        // any other day reads as a short weekday, day, month and year. The label is worked out
        // each time it is read.
        get
        {
            var today = DateTime.Today;
            if (Day.Date == today) return "Today";
            if (Day.Date == today.AddDays(-1)) return "Yesterday";
            return Day.ToString("ddd d MMM yyyy");
        }
    }
}
