// Stand-in for Autodesk Revit (the host program the add-in runs in): reads an .addin manifest, loads the
// assemblies it names, starts each application and shows the ribbon it built, opens a model file (the RevitAPI
// stand-in's JSON format) as the active document, runs the named commands in order, runs the external events
// they raised, and prints what changed in the document.
//
//   RevitHost [--addin <file.addin>] [--settle <seconds>] <model.json> [command ...]
//
// A command is named by its manifest text ("Run analysis") or its class name, with or without "Command".
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

var argList = args.ToList();
string Option(string name, string fallback)
{
    int i = argList.IndexOf(name);
    if (i < 0 || i + 1 >= argList.Count) return fallback;
    var v = argList[i + 1];
    argList.RemoveRange(i, 2);
    return v;
}

var manifestPath = Path.GetFullPath(Option("--addin", Path.Combine(AppContext.BaseDirectory, "BrasaVan.addin")));
var settle = TimeSpan.FromSeconds(double.Parse(Option("--settle", "3"), System.Globalization.CultureInfo.InvariantCulture));
if (argList.Count == 0)
{
    Console.Error.WriteLine("usage: RevitHost [--addin <file.addin>] [--settle <seconds>] <model.json> [command ...]");
    return 2;
}
var modelPath = argList[0];
var commandNames = argList.Skip(1).ToList();

var app = new Application();
var controlled = new UIControlledApplication(new ControlledApplication(app));
var uiApp = new UIApplication(app);

// ── The manifest ─────────────────────────────────────────────────────────────
var manifestDir = Path.GetDirectoryName(manifestPath)!;
// Only Type, Name or Text, Assembly and FullClassName are read, and each missing value becomes an
// empty string. This host ignores ClientId and VendorId, whereas Revit refuses a manifest entry
// without a ClientId.
var addIns = XDocument.Load(manifestPath).Root!.Elements("AddIn").Select(a => new AddIn(
    (string)a.Attribute("Type") ?? "",
    (string)a.Element("Name") ?? (string)a.Element("Text") ?? "",
    Path.GetFullPath(Path.Combine(manifestDir, ((string)a.Element("Assembly") ?? "").Replace('\\', Path.DirectorySeparatorChar))),
    (string)a.Element("FullClassName") ?? "")).ToList();
Console.WriteLine($"== Manifest {manifestPath}: {addIns.Count(a => a.Type == "Application")} application(s), {addIns.Count(a => a.Type == "Command")} command(s)");

object Create(AddIn addIn)
{
    var assembly = Assembly.LoadFrom(addIn.AssemblyPath);
    var type = assembly.GetType(addIn.ClassName, throwOnError: true)!;
    return Activator.CreateInstance(type)!;
}

// ── Start-up ─────────────────────────────────────────────────────────────────
var started = new List<IExternalApplication>();
foreach (var a in addIns.Where(a => a.Type == "Application"))
{
    Console.WriteLine($"== Starting application '{a.Name}' ({a.ClassName} from {Path.GetFileName(a.AssemblyPath)})");
    try
    {
        var application = (IExternalApplication)Create(a);
        var result = application.OnStartup(controlled);
        started.Add(application);
        Console.WriteLine($"   OnStartup: {result}");
    }
    catch (Exception ex)
    {
        var e = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
        var file = e is FileNotFoundException f && f.FileName != null ? $" ({f.FileName})" : "";
        Console.WriteLine($"   OnStartup threw {e.GetType().Name}: {e.Message}{file}");
    }
}
Console.WriteLine("== Ribbon");
foreach (var tab in controlled.RibbonTabs)
    foreach (var panel in controlled.GetRibbonPanels(tab))
    {
        Console.WriteLine($"   [{tab}] {panel.Name}");
        foreach (var item in panel.GetItems())
            Console.WriteLine($"      - {item.ItemText}" + (item is PushButton pb ? $" → {pb.ClassName}" : ""));
    }
if (controlled.RibbonTabs.All(t => controlled.GetRibbonPanels(t).Count == 0)) Console.WriteLine("   (empty)");

// ── The document ─────────────────────────────────────────────────────────────
var uiDoc = uiApp.OpenAndActivateDocument(modelPath);
var doc = uiDoc.Document;
Console.WriteLine($"== Opened '{doc.Title}' ({doc.PathName}), active view '{doc.ActiveView?.Name}'");
Console.WriteLine("   " + Describe(new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Category != null)));

var changes = new List<DocumentChangedEventArgs>();
app.DocumentChanged += (_, e) => { lock (changes) changes.Add(e); };

// ── Commands ─────────────────────────────────────────────────────────────────
int failures = 0;
foreach (var name in commandNames)
{
    var key = Normalise(name);
    var command = addIns.FirstOrDefault(a => a.Type == "Command"
        && (Normalise(a.Name) == key || Normalise(a.ClassName.Split('.').Last()) == key || Normalise(a.ClassName.Split('.').Last().Replace("Command", "")) == key));
    if (command == null)
    {
        Console.WriteLine($"== No command '{name}' in the manifest");
        failures++;
        continue;
    }

    Console.WriteLine($"== Command '{command.Name}' ({command.ClassName})");
    try
    {
        var cmd = (IExternalCommand)Create(command);
        string message = "";
        // The element set is always new and empty and is never read afterwards, and the returned
        // message is only printed. Revit instead shows a failing command's message and highlights
        // the elements the command put in this set.
        var result = cmd.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        Console.WriteLine($"   Result: {result}" + (string.IsNullOrEmpty(message) ? "" : $" — {message}"));
        if (result != Result.Succeeded) failures++;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"   Command threw {ex.GetType().Name}: {ex.Message}");
        failures++;
    }

    // Like Revit, the host goes on while the add-in's background work finishes, then runs raised events.
    WaitForQuiet();
    // Raised external events run only here, after each command. The host never calls RaiseIdling
    // or RaiseSelectionChanged, so handlers of those events never run, unlike in Revit.
    foreach (var handler in ExternalEvent.RunRaised(uiApp)) Console.WriteLine($"   Ran external event '{handler}'");
    WaitForQuiet();
    PrintChanges();
}

foreach (var application in started)
{
    try { application.OnShutdown(controlled); } catch (Exception ex) { Console.WriteLine($"   OnShutdown threw {ex.GetType().Name}: {ex.Message}"); }
}
app.CloseDocument(doc);
return failures == 0 ? 0 : 1;

// The add-in's queued work is done when the thread pool has stayed idle for the settle time.
void WaitForQuiet()
{
    var deadline = DateTime.UtcNow.AddMinutes(5);
    long last = -1;
    var quietSince = DateTime.UtcNow;
    while (DateTime.UtcNow < deadline)
    {
        long now = ThreadPool.CompletedWorkItemCount + ThreadPool.PendingWorkItemCount;
        if (now != last) { last = now; quietSince = DateTime.UtcNow; }
        else if (DateTime.UtcNow - quietSince >= settle) return;
        Thread.Sleep(100);
    }
}

void PrintChanges()
{
    List<DocumentChangedEventArgs> batch;
    lock (changes) { batch = changes.ToList(); changes.Clear(); }
    if (batch.Count == 0) { Console.WriteLine("   Document unchanged"); return; }
    foreach (var c in batch)
    {
        Console.WriteLine($"   Transaction '{string.Join(", ", c.GetTransactionNames())}':");
        if (c.GetAddedElementIds().Count > 0) Console.WriteLine("      added    " + Describe(c.GetAddedElementIds().Select(doc.GetElement).Where(e => e != null)));
        if (c.GetModifiedElementIds().Count > 0) Console.WriteLine("      modified " + Describe(c.GetModifiedElementIds().Select(doc.GetElement).Where(e => e != null)));
        if (c.GetDeletedElementIds().Count > 0) Console.WriteLine($"      deleted  {c.GetDeletedElementIds().Count} element(s)");
        foreach (var view in c.GetModifiedElementIds().Select(doc.GetElement).OfType<View>())
        {
            var colours = view.OverriddenElementIds
                .GroupBy(id => view.GetElementOverrides(id).ProjectionLineColor.ToString())
                .Select(g => $"{g.Key} ×{g.Count()}");
            Console.WriteLine($"      view '{view.Name}' ({view.DisplayStyle}): {view.OverriddenElementIds.Count} element(s) overridden — {string.Join(", ", colours)}");
        }
    }
}

static string Describe(IEnumerable<Element> elements)
{
    var groups = elements.GroupBy(e => e.Category?.Name ?? e.GetType().Name).Select(g => $"{g.Count()} {g.Key}").ToList();
    return groups.Count == 0 ? "(nothing)" : string.Join(", ", groups);
}

static string Normalise(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

record AddIn(string Type, string Name, string AssemblyPath, string ClassName);
