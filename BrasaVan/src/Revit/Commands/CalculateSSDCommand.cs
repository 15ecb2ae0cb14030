/*
 * Opens a Revit dashboard for sustainability assessment behind a sign-in that is kept in static
 * state for the rest of the session. Execute signs the user in if needed and brings an already
 * loaded window forward instead of opening a second one. Otherwise it checks for an active
 * document and view, builds the services and the view model, and gives the view model the window's
 * external events and handlers before showing the window modelessly. The engine address and key
 * come from JSON files beside the add-in assembly, chosen by an environment name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SoltaTor.Models;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.ViewModels;
using BrasaVan.WPF.Views;

using Window = System.Windows.Window;

namespace BrasaVan.Revit.Commands;

/// <summary>
/// External command that opens the BrasaVan Sustainability Assessment Dashboard.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class CalculateSSDCommand : IExternalCommand
{
    // ── Session-level auth + window tracking ──────────────────────────────────
    private static SoltaTor.Models.AuthUser? _authUser;
    /// <summary>
    /// The one open dashboard, kept static so later runs of the command can find and activate it;
    /// the Closed handler sets it back to null.
    /// </summary>
    private static DashboardWindow? _activeWindow;

    /// <summary>
    /// Clearing the cached user makes the next Execute show the activation dialog again; this does
    /// not close a dashboard that is already open.
    /// </summary>
    internal static void ForgetSignIn() => _authUser = null;

    /// <summary>The ViewModel for the currently open dashboard, or null if closed.</summary>
    public static DashboardViewModel? ActiveViewModel { get; private set; }

    public CalculateSSDCommand()
    {
        // Called each time Revit constructs the command object, before Execute runs.
        App.RegisterGlobalHandlers();
    }

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        try
        {
            // Sign-in happens once per session: after a successful dialog the user is cached
            // statically, and later runs go straight to the window check.
            if (_authUser == null)
            {
                var loginWin = new ActivationWindow
                {
                    Owner = GetRevitWindow(commandData),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // If the dialog is closed without confirming, or is confirmed without a user, the
                // command is cancelled and _authUser stays null, so the next run prompts again.
                if (loginWin.ShowDialog() != true || loginWin.AuthenticatedUser == null)
                    return Result.Cancelled;

                _authUser = loginWin.AuthenticatedUser;
            }

            // Running the command while the dashboard is open brings that window forward and
            // returns, rather than building a second window and a second set of services.
            if (_activeWindow != null && _activeWindow.IsLoaded)
            {
                _activeWindow.Activate();
                return Result.Succeeded;
            }

            // ── Revit context ─────────────────────────────────────────────────
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            if (doc == null)
            {
                TaskDialog.Show("BrasaVan", "No active document found.");
                return Result.Failed;
            }

            View activeView = doc.ActiveView;

            if (activeView == null)
            {
                TaskDialog.Show("BrasaVan", "No active view found.");
                return Result.Failed;
            }

            // ── Create services ───────────────────────────────────────────────
            var logger = new CalculationLogger();
            logger.LogStep("BrasaVan SSD Calculator Started");

            var materialDb = new MaterialDatabase();
            var costService = new CostDataService();
            string engineUrl = LoadEngineBaseUrl();
            string apiKey = LoadApiKey();
            var engine = new SustainabilityEngineClient(engineUrl, apiKey);
            var elementScanner = new ElementScanner(doc);
            var mdReporter = new MarkdownReporter();
            var heatmapService = new HeatmapService(doc, activeView);

            // An incompatible view only logs a warning; the dashboard still opens.
            if (!heatmapService.IsViewCompatible())
                logger.LogWarning("View incompatible with heatmap.");

            // ── Create ViewModel ──────────────────────────────────────────────
            var viewModel = new DashboardViewModel(
                engine, elementScanner, mdReporter, logger, uidoc, materialDb, costService);
            viewModel.ProjectName = doc.Title;
            viewModel.UserDisplayName = _authUser?.Name;

            _activeWindow = new DashboardWindow(viewModel)
            {
                Owner = GetRevitWindow(commandData)
            };

            // The window is modeless and Execute returns at once, so model changes the dashboard
            // triggers later go through the external events and handlers paired here, outside this
            // command's read-only context; this wiring must be done before Show.
            viewModel.SetHandlers(
                _activeWindow.writeParametersEvent,
                _activeWindow.writeParametersHandler,
                _activeWindow.heatmapEvent,
                _activeWindow.heatmapHandler);
            viewModel.SetStrHandlers(
                _activeWindow.strExtractEvent,      _activeWindow.strExtractHandler,
                _activeWindow.strVisualizeEvent,    _activeWindow.strVisualizeHandler,
                _activeWindow.strCreateAmEvent,     _activeWindow.strCreateAmHandler);
            viewModel.SetApplyEciHandler(
                _activeWindow.applyEciMappingsEvent,
                _activeWindow.applyEciMappingsHandler);
            viewModel.SetColorByInstanceMaterialHandler(
                _activeWindow.colorByInstanceMaterialEvent,
                _activeWindow.colorByInstanceMaterialHandler);
            viewModel.SetApplyInstanceOverridesHandler(
                _activeWindow.applyInstanceOverridesEvent,
                _activeWindow.applyInstanceOverridesHandler);
            viewModel.SetSelectMappingElementsHandler(
                _activeWindow.selectMappingElementsEvent,
                _activeWindow.selectMappingElementsHandler);
            viewModel.SetWriteCapacityRatiosHandler(
                _activeWindow.writeCapacityRatiosEvent,
                _activeWindow.writeCapacityRatiosHandler);

            // Wire the AI ExternalEvent
            _activeWindow.WireAiCommands(viewModel);

            // Maintain the static reference to the open dashboard's ViewModel
            ActiveViewModel = viewModel;
            // Clearing both statics on close lets the next Execute build a new window, and stops
            // ActiveViewModel from pointing at a closed dashboard.
            _activeWindow.Closed += (sender, args) =>
            {
                _activeWindow = null;
                ActiveViewModel = null;
            };

            logger.LogStep("Dashboard window opened");
            // Show rather than ShowDialog, so Execute reports success while the dashboard stays
            // open alongside Revit.
            _activeWindow.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The short message goes back to Revit, while the dialog shows the full exception text
            // including the stack trace.
            message = ex.Message;
            TaskDialog.Show("BrasaVan Error", ex.ToString());
            return Result.Failed;
        }
    }

    private Window? GetRevitWindow(ExternalCommandData commandData)
    {
        try
        {
            // A WPF Window is returned only when the process main window is hosted by an
            // HwndSource whose root visual is a Window; in any other case, or on an exception, the
            // result is null and the dialog opens without an owner.
            IntPtr revitHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (HwndSource.FromHwnd(revitHwnd) is HwndSource source)
                return source.RootVisual as Window;
        }
        catch { }
        return null;
    }

    private static bool IsInternetConnected()
    {
        try
        {
            using Ping pingSender = new Ping();
            // Success means an echo reply within 3000 ms; any other status, or any exception,
            // yields false.
            PingReply reply = pingSender.Send("8.8.8.8", 3000);
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }

    private static void LoadLibrary(string assembName)
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string requestedAssembly = args.Name;
            AssemblyName assemblyName = new AssemblyName(requestedAssembly);
            string dllName = assemblyName.Name + ".dll";
            string path = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                dllName);
            if (File.Exists(path))
                return Assembly.LoadFrom(path);
            return null;
        };
    }

    // ── Config loaders ────────────────────────────────────────────

    internal static string LoadEngineBaseUrl() => LoadSustainabilityConfig().BaseUrl ?? "http://localhost:52843";
    /// <summary>
    /// Each loader calls LoadSustainabilityConfig separately, so the files are read once per
    /// loader; the URL has a built-in local fallback, while the key may stay null.
    /// </summary>
    internal static string? LoadApiKey() => LoadSustainabilityConfig().ApiKey;

    private static (string? BaseUrl, string? ApiKey) LoadSustainabilityConfig()
    {
        string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

        // Resolve environment:
        // 1. environment.json in DLL dir
        // 2. Fall back to "Production"
        string environment = "Production";
        // A missing or unreadable environment.json, or one without an Environment value, leaves
        // "Production"; {"Environment":"Staging"} makes appsettings.Staging.json the first
        // candidate.
        try
        {
            string envPath = Path.Combine(dllDir, "environment.json");
            if (File.Exists(envPath))
            {
                dynamic? envObj = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(envPath));
                environment = (string?)envObj?.Environment ?? "Production";
            }
        }
        catch (Exception ex)
        {
            DalmeZa.DortaRex.Instance.Warn("[CalculateSSD] Failed to read environment.json: " + ex.Message);
        }

        DalmeZa.DortaRex.Instance.Info($"[CalculateSSD] SustainabilityEngine environment: {environment}");

        // Search for config files: env-specific first, then generic
        string[] candidates =
        [
            Path.Combine(dllDir, $"appsettings.{environment}.json"),
            Path.Combine(dllDir, "appsettings.json"),
        ];

        foreach (string path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;

                dynamic? obj = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(path));
                string? url = obj?.SustainabilityEngine?.BaseUrl;
                string? key = obj?.SustainabilityEngine?.ApiKey;

                // The first file holding either value wins, and both values are returned even if
                // one is null: a Staging file with only ApiKey gives (null, key), so
                // LoadEngineBaseUrl uses its fallback without checking appsettings.json for a
                // BaseUrl.
                if (!string.IsNullOrEmpty(url) || !string.IsNullOrEmpty(key))
                {
                    DalmeZa.DortaRex.Instance.Info($"[CalculateSSD] Config loaded from: {Path.GetFileName(path)}");
                    return (url, key);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure is logged and the loop moves on to the next candidate
                // file.
                DalmeZa.DortaRex.Instance.Warn($"[CalculateSSD] Failed to read {path}: {ex.Message}");
            }
        }

        // Nothing found — return nulls so callers use their own defaults
        return (null, null);
    }
}
