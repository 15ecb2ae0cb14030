// Stand-in for Revit's transaction failure handling (Autodesk.Revit.DB: IFailuresPreprocessor, FailuresAccessor,
// FailureMessageAccessor, FailureProcessingResult, FailureHandlingOptions; RevitAPI.dll). The stand-in's transactions raise
// no warnings, so a preprocessor set on one sees an empty list.
namespace Autodesk.Revit.DB
{
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(string description, FailureSeverity severity) { _description = description; _severity = severity; }
        readonly string _description;
        readonly FailureSeverity _severity;
        public string GetDescriptionText() => _description;
        public FailureSeverity GetSeverity() => _severity;
    }

    public class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> _messages = new();
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
        /// <summary>
        /// This only drops the message and applies no resolution, unlike Revit.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);
    }

    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The flag is ignored and nothing is stored, unlike Revit, which records whether failures
        /// are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
    }
}
