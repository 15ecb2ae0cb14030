/*
 * Builds the assistant's command dispatcher together with a map from tool name to two delegates.
 * Trigger raises the tool's Revit external event and returns at once. Done waits until the handler
 * has actually run. Each handler object is both registered for dispatch and wrapped in its own
 * external event, so the registry and Revit work on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using BrasaVan.AI.Commands;
using BrasaVan.Revit.AIHandlers.LogsHandlers;
using BrasaVan.Revit.AIHandlers.Optimization;
using BrasaVan.Revit.AIHandlers.Queries;
using BrasaVan.Revit.AIHandlers.StructuralLayout;
using BrasaVan.Revit.AIHandlers.StructuralSystem;
using BrasaVan.Revit.AIHandlers.ViewActions;

namespace BrasaVan.Revit.AIHandlers
{
    /// <summary>
    /// The assistant's 26 Revit tools: each handler is registered under its tool name and gets its own
    /// external event. Trigger raises the event; Done completes when the handler has run in Revit.
    /// Must be called in a Revit API context (ExternalEvent.Create).
    /// </summary>
    public static class AiCommandRegistration
    {
        /// <summary>
        /// Creates a fresh registry, fresh events and a fresh map on every call; each event is
        /// created from inside Add.
        /// </summary>
        public static (CommandDispatcher Dispatcher, Dictionary<string, (Func<Task> Trigger, Func<CancellationToken, Task> Done)> EventMap) Build()
        {
            var registry = new CommandRegistry();
            var map = new Dictionary<string, (Func<Task> Trigger, Func<CancellationToken, Task> Done)>();

            // The wait delegate lets Add stay generic over handler types while each handler
            // exposes its own WaitAsync. The map is keyed by CommandName, so a second handler with
            // the same name replaces the first one's map entry.
            void Add<T>(T handler, Func<T, CancellationToken, Task> wait) where T : IRevitAICommand, IExternalEventHandler
            {
                registry.Register(handler);
                var evt = ExternalEvent.Create(handler);
                // Trigger completes as soon as the event is raised, before Revit runs the handler;
                // callers must await Done to see the outcome.
                map[handler.CommandName] = (() => { evt.Raise(); return Task.CompletedTask; }, ct => wait(handler, ct));
            }

            // View actions
            Add(new SelectElementsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new IsolateElementsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new ZoomToElementsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new HighlightByMetricHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new FilterByMetricHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new ClearHighlightsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new SelectByLevelHandler(), (h, ct) => h.WaitAsync(ct));
            // Queries
            Add(new GetViewInfoHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new QueryElementsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new InspectElementHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new GetSelectedWithMetricsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new ExplainCapacityCalculationHandler(), (h, ct) => h.WaitAsync(ct));
            // Optimisation
            Add(new GetAvailableMaterialsHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new SuggestOptimizationHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new FlagForReviewHandler(), (h, ct) => h.WaitAsync(ct));
            // Logs
            Add(new ReadLogFileHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new ReadSessionLogHandler(), (h, ct) => h.WaitAsync(ct));
            // Structural system
            Add(new ReadStructuralGeometryHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new RecommendStructuralSystemHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new PreviewStructuralSystemHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new CreateStructuralSystemHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new ClearStructuralPreviewHandler(), (h, ct) => h.WaitAsync(ct));
            // Structural layout
            Add(new InspectStructuralGeometryHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new PreviewStructuralMembersHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new GenerateStructuralLayoutHandler(), (h, ct) => h.WaitAsync(ct));
            Add(new CreateStructuralMembersHandler(), (h, ct) => h.WaitAsync(ct));

            // The dispatcher wraps the registry filled above, so any registration must happen
            // before this line.
            return (new CommandDispatcher(registry), map);
        }
    }
}
