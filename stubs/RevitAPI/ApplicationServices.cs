// Stand-in for Revit's Autodesk.Revit.ApplicationServices (RevitAPI.dll): the session (Application) and the view of
// it an add-in gets at start-up (ControlledApplication). Opening a document reads the stand-in's JSON model file.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0 }

    public partial class Application
    {
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025 (stand-in)";
        public string VersionBuild => "25.0.0.0";
        public LanguageType Language => LanguageType.English_USA;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>Opens a model file in the stand-in's JSON format (described in ModelFile.cs).</summary>
        public Document OpenDocumentFile(string modelPathName)
        {
            var doc = ModelFile.Load(this, modelPathName);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        /// <summary>Stand-in only: what Revit does as a document closes.</summary>
        public void CloseDocument(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));

        internal void RaiseDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
    }

    public class ControlledApplication
    {
        readonly Application _app;

        public ControlledApplication(Application application) { _app = application; }

        public string VersionNumber => _app.VersionNumber;
        public string VersionName => _app.VersionName;
        public string VersionBuild => _app.VersionBuild;
        public LanguageType Language => _app.Language;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => _app.DocumentChanged += value; remove => _app.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _app.DocumentOpened += value; remove => _app.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => _app.DocumentClosing += value; remove => _app.DocumentClosing -= value; }
    }
}
