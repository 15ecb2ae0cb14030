// Stand-in for Revit's TaskDialog and external events (Autodesk.Revit.UI, RevitAPIUI.dll). With no screen, a dialog
// is written to the console and answered with its first button; raised external events wait in a queue until the
// host runs them, as Revit does when it next idles.
namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;

        /// <summary>Where dialogs go; the console unless the host points it elsewhere.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public TaskDialogResult Show()
        {
            var text = string.IsNullOrEmpty(MainContent) ? MainInstruction : MainInstruction + Environment.NewLine + MainContent;
            lock (Output) Output.WriteLine($"[TaskDialog] {Title}: {text?.Replace("\n", "\n    ")}");
            foreach (var (flag, result) in new[] { (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                         (TaskDialogCommonButtons.Close, TaskDialogResult.Close), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel) })
                if (CommonButtons.HasFlag(flag)) return result;
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> Raised = new();
        readonly IExternalEventHandler _handler;
        bool _disposed;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public bool IsPending { get { lock (Raised) return Raised.Contains(this); } }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { _disposed = true; lock (Raised) Raised.Remove(this); }

        /// <summary>
        /// Stand-in only (Revit does this when idle): runs every raised event's handler once, in the order raised, including
        /// those raised meanwhile. Returns the names of the handlers run.
        /// </summary>
        public static IReadOnlyList<string> RunRaised(UIApplication app)
        {
            var ran = new List<string>();
            while (true)
            {
                ExternalEvent next;
                lock (Raised)
                {
                    if (Raised.Count == 0) return ran;
                    next = Raised[0];
                    Raised.RemoveAt(0);
                }
                ran.Add(next._handler.GetName());
                next._handler.Execute(app);
            }
        }
    }
}
