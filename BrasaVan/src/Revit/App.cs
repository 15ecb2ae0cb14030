using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using BrasaVan.Revit;
using BrasaVan.Revit.Events;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;
using SoltaTor.Services;
using DalmeZa;

namespace BrasaVan.Revit;

/// <summary>
/// External application entry point for BrasaVan.
/// Manages ribbon panel initialization and command integration.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Assigned only in OnStartup; null until then.
    /// </summary>
    public static LiveSSDHandler? LiveSSDHandler { get; private set; }
    /// <summary>
    /// Set on the first call of RegisterGlobalHandlers, so a second call adds no duplicate
    /// handlers.
    /// </summary>
    internal static bool GlobalHandlersRegistered;

    /// <summary>
    /// Logs the Revit build and the running runtime at start-up, so a log shows which host and runtime the add-in ran under.
    /// </summary>
    private static void LogEnvironment(UIControlledApplication application)
    {
        try
        {
            var cached = application.ControlledApplication;
            var assembly = typeof(App).Assembly;
            // The informational version can carry a suffix beyond the four-part number. The plain
            // assembly version is the fallback.
            var version = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version.ToString();
            // Reads the host's version details before any other use of the add-in's own state, so
            // an odd host is visible in the log.
            DortaRex.Instance.Info(
                $"[Environment] {cached.VersionName} (version {cached.VersionNumber}, build {cached.VersionBuild}, language {cached.Language}); " +
                $"runtime {RuntimeName()}; BrasaVan {version}; add-in folder {System.IO.Path.GetDirectoryName(assembly.Location)}");
        }
        catch (Exception ex)
        {
            // A failure here never stops start-up. It is only logged as a warning.
            DortaRex.Instance?.Warn("[Environment] Could not read the environment: " + ex.Message);
        }
    }

    /// <summary>
    /// Human-readable description of the running .NET runtime.
    /// </summary>
    private static string RuntimeName() => RuntimeInformation.FrameworkDescription;

    /// <summary>
    /// Order matters: crash handlers, then logging, then session hooks and events, then the ribbon,
    /// then background checks. Any exception shows a dialog and reports Failed to Revit.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // Install the crash handlers first: everything from here on runs under their protection.
            RegisterGlobalHandlers();
            // Initialize logging
            InitLog();

            // Route the live API's authenticated calls through the host's shared account session.
            ApiSession.GetAccessToken = () => AccountSessions.Shared.GetAccessTokenAsync();
            // Live structural analyses use the same account session.
            StrAnalysisClient.AccessTokenProvider = () => AccountSessions.Shared.GetAccessTokenAsync();

            // Register event-driven analysis session cache cleanup on DocumentClosing and heatmap cleanup on DocumentOpened
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            // Heatmap overrides are cleared as each document opens.
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;

            // Push the Revit selection into the dashboard's Safety Check rows.
            application.SelectionChanged += OnSelectionChanged;

            // Test-only job runner: a no-op unless BRASAVAN_PARITY_JOB names a job file, so shipped builds never reopen documents on their own.
            ParityJob.Register(application);

            // Subscribe to Revit events for LiveSSD calculations
            LiveSSDHandler = new LiveSSDHandler();
            LiveSSDHandler.Subscribe(application);

            DortaRex.Instance.Info("BrasaVan Sustainability Engine starting…");
            LogEnvironment(application);

            // Create or get BrasaVan tab
            string tabName = "BrasaVan";
            try
            {
                application.CreateRibbonTab(tabName);
            }
            catch
            {
                // Tab already exists — safe to continue
            }

            // Create or get panel within BrasaVan tab
            var panel = application.CreateRibbonPanel(tabName, "Sustainability Engine");

            // Revit loads the command class by its full name from this assembly path, so the
            // string below must match the command's namespace and class.
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var buttonData = new PushButtonData(
                "BrasaVanCalculator",
                "Optimize",
                assemblyLocation,
                "BrasaVan.Revit.Commands.CalculateSSDCommand"
            )
            {
                ToolTip = "Calculate Sustainable Structural Design (SSD) score",
                LongDescription = "BrasaVan SSD Calculator analyzes your building's carbon footprint, material costs, and compliance with sustainability standards using the JRC methodology."
            };

            // Assign a Revit ribbon icon; fail silently if the resource is unavailable
            const string plusIconName = "BrasaVan.Revit.Resources.BrasaVan.png";
            // Null when the resource is missing; the button is then shown without a large image.
            // The name must match the embedded resource's full manifest name.
            buttonData.LargeImage = GetEmbeddedImage(Assembly.GetExecutingAssembly(), plusIconName);

            var calculateButton = panel.AddItem(buttonData) as PushButton;

            // Check for updates and surveys in the background.
            Updates.UpdateChecker.StartBackgroundCheck(
                System.Windows.Threading.Dispatcher.CurrentDispatcher);
            // Both checks get the dispatcher of the thread running OnStartup, so their results can
            // be marshalled back to Revit's UI thread.
            Survey.SurveyChecker.StartBackgroundCheck(
                System.Windows.Threading.Dispatcher.CurrentDispatcher);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("BrasaVan Startup Error", ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Push every element Revit selected into the SSD dashboard so the Safety Check tile
    /// can highlight the matching structural-warning row. Guarded so it never fails Revit
    /// (selection can fire while no document is active, etc.).
    /// </summary>
    private static void OnSelectionChanged(object? sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
    {
        try
        {
            // Element ids as long values; duplicates collapse in the set.
            var selected = new System.Collections.Generic.HashSet<long>(
                System.Linq.Enumerable.Select(e.GetSelectedElements(), ElementIdCompat.IdValue));
            // Does nothing when no dashboard is open.
            BrasaVan.Revit.Commands.CalculateSSDCommand.ActiveViewModel?.SyncSafetyRowToSelection(selected);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn("[App] Safety Check row highlight skipped: " + ex.Message);
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }

    private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        // Clear any heatmap overrides an earlier session left on the document's non-template views.
        try
        {
            var doc = e.Document;
            // Templates and views that cannot use temporary visibility modes are skipped.
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.CanUseTemporaryVisibilityModes())
                .ToList();
            // Returning here avoids starting a transaction with nothing to change.
            if (views.Count == 0) return;

            // SetElementOverrides edits the document, so it needs an open transaction. If Commit
            // is never reached, disposing the transaction rolls it back.
            using var txn = new Transaction(doc, "BrasaVan: Clear Stale Heatmap");
            txn.Start();
            // A default OverrideGraphicSettings removes the override. Only an override in a
            // heatmap's own form (projection lines and a solid surface fill in one colour, as the
            // heatmaps paint them) is removed; any other is the user's own and stays.
            var plain = new OverrideGraphicSettings();
            foreach (var view in views)
            {
                var elems = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType();
                foreach (var el in elems)
                {
                    var ov = view.GetElementOverrides(el.Id);
                    Color line = ov.ProjectionLineColor, fill = ov.SurfaceForegroundPatternColor;
                    if (line.IsValid && fill.IsValid && line.Red == fill.Red && line.Green == fill.Green && line.Blue == fill.Blue
                        && doc.GetElement(ov.SurfaceForegroundPatternId) is FillPatternElement fp && fp.GetFillPattern().IsSolidFill)
                        view.SetElementOverrides(el.Id, plain);
                }
            }
            txn.Commit();
        }
        catch { }
    }

    private static void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        try
        {
            var path = e.Document?.PathName;
            // Unsaved documents have an empty PathName, so they all map to the single key
            // "Unsaved".
            path = string.IsNullOrEmpty(path) ? "Unsaved" : path;
            AnalysisSessionCache.Remove(path);
            DortaRex.Instance.Info("AnalysisSessionCache evicted for closing document: " + path);
        }
        catch { }
    }

    /// <summary>
    /// Installs the plugin's crash handlers once per process: tracing of dependencies the host loaded from elsewhere, resolution of the add-in's own assemblies, logging of every background crash, and routing unhandled WPF UI exceptions into the log so they never bring the host's process down.
    /// </summary>
    internal static void RegisterGlobalHandlers()
    {
        // Once per process, even if start-up runs again.
        if (GlobalHandlersRegistered) return;
        GlobalHandlersRegistered = true;

        // Shared by the load-tracing and resolve handlers below.
        var addinDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // A dependency we ship that was loaded from somewhere other than the add-in folder: log its version and location.
        AppDomain.CurrentDomain.AssemblyLoad += (_, args) =>
        {
            try
            {
                var name = args.LoadedAssembly.GetName().Name;
                // Only assemblies with a same-named DLL in the add-in folder are checked. Dynamic
                // assemblies have no file location.
                if (args.LoadedAssembly.IsDynamic || !System.IO.File.Exists(System.IO.Path.Combine(addinDir!, name + ".dll")))
                    return;
                var location = args.LoadedAssembly.Location;
                // Windows paths compare case-insensitively.
                if (!string.Equals(System.IO.Path.GetDirectoryName(location), addinDir, StringComparison.OrdinalIgnoreCase))
                    DortaRex.Instance?.Warn($"[Dependency] {name} {args.LoadedAssembly.GetName().Version} was loaded from {location} instead of our copy in {addinDir}.");
            }
            catch { }
        };

        // Our own DLLs are loaded from the add-in's folder when the copy there is at least the requested version; otherwise an assembly already loaded under that name is reused, and only then is the older copy loaded.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            try
            {
                // AssemblyResolve fires only after normal probing has failed to find the assembly.
                var requested = new AssemblyName(args.Name);
                var candidate = System.IO.Path.Combine(addinDir!, requested.Name + ".dll");
                // A request without a version counts as 0.0, so any copy on disk matches.
                bool candidateMatches() => System.IO.File.Exists(candidate)
                    && AssemblyName.GetAssemblyName(candidate).Version >= (requested.Version ?? new Version(0, 0));

                if (candidateMatches())
                    return Assembly.LoadFrom(candidate);

                // Matches by simple name only, whatever version is loaded.
                var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, requested.Name, StringComparison.OrdinalIgnoreCase));
                if (alreadyLoaded != null)
                    return alreadyLoaded;

                // Last resort: the copy on disk is older than requested.
                if (System.IO.File.Exists(candidate))
                    return Assembly.LoadFrom(candidate);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Warn($"[AssemblyResolve] Failed to resolve {args?.Name}: {ex.Message}");
            }
            // Null tells the runtime resolution failed, and the caller then gets a load exception.
            return null;
        };

        // This event cannot stop the process from terminating. It only records the crash.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try { DortaRex.Instance?.Error("Unhandled background exception", e.ExceptionObject as Exception); }
            catch { }
        };

        // Inside Revit's process an unhandled WPF exception must never bring Revit down with it: log it and mark it handled so the pump keeps running.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += (_, e) =>
        {
            try
            {
                var ex = e.Exception;
                DortaRex.Instance?.Error($"[Dispatcher] Unhandled exception: {ex?.GetType().Name}: {ex?.Message}\nStack: {ex?.StackTrace}", ex);
            }
            catch { }
            // Set even when logging throws, so the dispatcher keeps running.
            e.Handled = true;
        };
    }

    private static void InitLog()
    {
        var myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var logDir = System.IO.Path.Combine(myDocs, "BrasaVan");
        // Logs go to an BrasaVan folder under Documents at Trace level.
        DortaRex.Instance.Init("BrasaVan", LogLevel.Trace, string.IsNullOrEmpty(logDir) ? null : logDir);
    }

    /// <summary>
    /// Path of the Structural Analysis Engine DLL (BrasaVan.StructuralAnalysis.dll) in the add-in folder, or null when it is not there.
    /// </summary>
    private string? GetStructuralAnalysisAssemblyPath()
    {
        try
        {
            var addinLocation = Assembly.GetExecutingAssembly().Location;
            var dir = System.IO.Path.GetDirectoryName(addinLocation);
            var dll = System.IO.Path.Combine(dir!, "BrasaVan.StructuralAnalysis.dll");
            return System.IO.File.Exists(dll) ? dll : null;
        }
        catch { return null; }
    }

    private System.Windows.Media.Imaging.BitmapImage? GetEmbeddedImage(Assembly assembly, string resourceName)
    {
        try
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            // StreamSource only takes effect when set between BeginInit and EndInit.
            bmp.BeginInit();
            bmp.StreamSource = stream;
            bmp.EndInit();
            return bmp;
        }
        catch
        {
            return null;
        }
    }
}
