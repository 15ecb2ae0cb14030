#nullable enable
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalmeZa;
using Newtonsoft.Json;
using BrasaVan.Revit.Commands;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.ViewModels;

namespace BrasaVan.Revit;

/// <summary>
/// Test-only job runner: the QA harness starts Revit with BRASAVAN_PARITY_JOB=&lt;job file&gt; to open a model and run the ordinary SSD analysis without anyone clicking a ribbon.
///
/// Inert unless the variable names an existing job file. The run's response is saved by the same dump step every run takes (CarbonRunDump), and the status file the job writes tells the harness whether the run succeeded and which response belongs to it.
/// </summary>
internal static class ParityJob
{
    private const string EnvVar = "BRASAVAN_PARITY_JOB";

    private sealed class Job
    {
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("outDir")] public string OutDir { get; set; }
        /// <summary>
        /// Defaults to 25 minutes when the job file omits it. The watchdog never fires sooner than
        /// 5 minutes.
        /// </summary>
        [JsonProperty("timeoutMinutes")] public int TimeoutMinutes { get; set; } = 25;
    }

    private static Job? _job;
    /// <summary>
    /// Finish sets 99 while it runs, which no case below matches, so the idling handler stops
    /// acting.
    /// </summary>
    private static int _state; // 0 waiting, 1 opening, 2 analyzing, 3 done
    private static Task? _task;
    private static DateTime _startedUtc;
    private static string? _error;
    private static Timer? _watchdog;

    internal static void Register(UIControlledApplication application)
    {
        try
        {
            var path = Environment.GetEnvironmentVariable(EnvVar);
            // No variable or no file: the add-in behaves as usual.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;
            _job = JsonConvert.DeserializeObject<Job>(System.IO.File.ReadAllText(path));
            // A job without a model or output folder is ignored.
            if (_job == null || string.IsNullOrWhiteSpace(_job.Model) || string.IsNullOrWhiteSpace(_job.OutDir)) return;
            System.IO.Directory.CreateDirectory(_job.OutDir);
            // Saved runs older than this moment are not counted as this job's.
            _startedUtc = DateTime.UtcNow;
            DortaRex.Instance.Info("[ParityJob] Job found: " + _job.Model);
            // The job must end the process even when the run never reaches the engine (a dialog over Revit, a stuck lock).
            _watchdog = new Timer(_ => Finish("timeout: the run did not finish in time (a dialog may be blocking Revit)"),
                null, TimeSpan.FromMinutes(Math.Max(5, _job.TimeoutMinutes)), Timeout.InfiniteTimeSpan);
            // Each Idling tick advances the job by at most one state.
            application.Idling += OnIdling;
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn("[ParityJob] Could not start: " + ex.Message);
        }
    }

    private static void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        // Keep Revit's pump ticking so the next step happens immediately instead of waiting for user input.
        e.SetRaiseWithoutDelay();
        var uiApp = sender as UIApplication;
        if (uiApp == null) return;
        try
        {
            switch (_state)
            {
                // Setting the state before opening ensures the model is opened only once.
                case 0:
                    _state = 1;
                    DortaRex.Instance.Info("[ParityJob] Opening the model");
                    uiApp.OpenAndActivateDocument(_job!.Model);
                    break;
                case 1:
                    // Waits across ticks until Revit reports an active document.
                    if (uiApp.ActiveUIDocument == null) break;
                    _state = 2;
                    var uidoc = uiApp.ActiveUIDocument;
                    DortaRex.Instance.Info("[ParityJob] Model open: " + uidoc.Document.Title + "; starting the analysis");
                    // Without the Revit dispatcher as synchronization context the analysis's awaited continuations would run on a thread-pool thread that cannot touch the Revit API.
                    var context = new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
                    SynchronizationContext.SetSynchronizationContext(context);
                    // Not awaited here; the task is polled on later ticks in state 2.
                    _task = RunAsync(uidoc);
                    break;
                case 2:
                    if (_task != null && _task.IsCompleted)
                    {
                        _state = 3;
                        // A fault reports its innermost exception message. Success passes no
                        // error, and the result still needs a saved run.
                        Finish(_task.IsFaulted ? "failed: " + _task.Exception?.GetBaseException().Message : null);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in a step ends the job.
            _state = 3;
            Finish("failed: " + ex.Message);
        }
    }

    private static async Task RunAsync(UIDocument uidoc)
    {
        var logger = new CalculationLogger();
        // Uses the same engine address and key as the ribbon command.
        var client = new SustainabilityEngineClient(
            CalculateSSDCommand.LoadEngineBaseUrl(),
            CalculateSSDCommand.LoadApiKey());
        var viewModel = new DashboardViewModel(
            client,
            new ElementScanner(uidoc.Document, null),
            new MarkdownReporter(),
            logger,
            uidoc,
            new MaterialDatabase(),
            new CostDataService(null))
        {
            ProjectName = uidoc.Document.Title
        };

        await viewModel.RunHeadlessAnalysisAsync();
    }

    private static void Finish(string? error)
    {
        // The watchdog timer thread and the idling handler can both call Finish; only the first
        // caller proceeds.
        if (Interlocked.Exchange(ref _state, 99) == 99) return; // finish once
        try
        {
            // Report on the carbon runs saved since the job started.
            var dir = new DirectoryInfo(CarbonRunDump.Folder);
            var runs = System.IO.Directory.Exists(CarbonRunDump.Folder)
                ? dir.GetFiles("*_revit.response.json").Where(f => f.LastWriteTimeUtc >= _startedUtc).ToList()
                : new System.Collections.Generic.List<FileInfo>();
            // Success needs both no error and at least one response saved since the job started.
            bool ok = error == null && runs.Count > 0;
            var status = new
            {
                ok,
                model = _job!.Model,
                error = ok ? null : (error ?? "no carbon run was saved: the analysis did not reach the engine"),
                runId = runs.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.Name.Replace(".response.json", ""),
                finishedUtc = DateTime.UtcNow
            };
            System.IO.File.WriteAllText(System.IO.Path.Combine(_job.OutDir, "revit-job.status.json"),
                JsonConvert.SerializeObject(status, Formatting.Indented));
            DortaRex.Instance.Info($"[ParityJob] Finished: ok={ok} {error}");
        }
        catch { }
        // Give the status file time to flush, then end the process: Revit keeps a lock on the model it opened.
        Thread.Sleep(1500);
        // Kill ends Revit at once, with no shutdown events and no save prompts.
        Process.GetCurrentProcess().Kill();
    }
}
#nullable disable
