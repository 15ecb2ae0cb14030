/*
 * Builds the dashboard window around a DashboardView bound to the given view model. In its
 * constructor it creates one Revit external event for each handler that must touch the model. The
 * view model is handed callbacks that first give a handler its input and then raise the matching
 * event. All events are disposed when the window closes. Creating an event needs Revit's API
 * context, which applies to the constructor and to WireAiCommands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using BrasaVan.Revit.AIHandlers;
using BrasaVan.Revit.Events;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.ViewModels;

namespace BrasaVan.WPF.Views
{
    /// <summary>
    /// The dashboard's window: hosts <see cref="DashboardView"/> on the view model and owns the external
    /// events (and their handlers) through which the view model changes the Revit model. Created by
    /// CalculateSSDCommand inside Revit's API context, where ExternalEvent.Create is allowed.
    /// </summary>
    public class DashboardWindow : Window
    {
        /// <summary>
        /// Handler and event fields come in pairs: each event is created from the handler just
        /// above it, and the public pairs are readonly fields that other code can reach.
        /// </summary>
        public readonly WriteParametersHandler writeParametersHandler = new();
        public readonly ExternalEvent writeParametersEvent;
        public readonly HeatmapHandler heatmapHandler = new();
        public readonly ExternalEvent heatmapEvent;
        public readonly StrExtractHandler strExtractHandler = new();
        public readonly ExternalEvent strExtractEvent;
        public readonly StrVisualizeHandler strVisualizeHandler = new();
        public readonly ExternalEvent strVisualizeEvent;
        public readonly StrCreateAmHandler strCreateAmHandler = new();
        public readonly ExternalEvent strCreateAmEvent;
        public readonly ApplyEciMappingsHandler applyEciMappingsHandler = new();
        public readonly ExternalEvent applyEciMappingsEvent;
        public readonly ColorByInstanceMaterialHandler colorByInstanceMaterialHandler = new();
        public readonly ExternalEvent colorByInstanceMaterialEvent;
        public readonly ApplyInstanceOverridesHandler applyInstanceOverridesHandler = new();
        public readonly ExternalEvent applyInstanceOverridesEvent;
        public readonly SelectMappingElementsHandler selectMappingElementsHandler = new();
        public readonly ExternalEvent selectMappingElementsEvent;
        public readonly WriteCapacityRatiosHandler writeCapacityRatiosHandler = new();
        public readonly ExternalEvent writeCapacityRatiosEvent;

        /// <summary>
        /// Private pairs are used only through the callbacks given to the view model.
        /// </summary>
        private readonly CaptureViewHandler _captureViewHandler = new();
        private readonly ExternalEvent _captureViewEvent;
        private readonly SelectByUniqueIdHandler _selectByUniqueIdHandler = new();
        private readonly ExternalEvent _selectByUniqueIdEvent;

        public DashboardWindow(DashboardViewModel viewModel)
        {
            // Every field must be created before the callbacks below are registered, since the
            // callbacks raise these events.
            writeParametersEvent = ExternalEvent.Create(writeParametersHandler);
            heatmapEvent = ExternalEvent.Create(heatmapHandler);
            strExtractEvent = ExternalEvent.Create(strExtractHandler);
            strVisualizeEvent = ExternalEvent.Create(strVisualizeHandler);
            strCreateAmEvent = ExternalEvent.Create(strCreateAmHandler);
            applyEciMappingsEvent = ExternalEvent.Create(applyEciMappingsHandler);
            colorByInstanceMaterialEvent = ExternalEvent.Create(colorByInstanceMaterialHandler);
            applyInstanceOverridesEvent = ExternalEvent.Create(applyInstanceOverridesHandler);
            selectMappingElementsEvent = ExternalEvent.Create(selectMappingElementsHandler);
            writeCapacityRatiosEvent = ExternalEvent.Create(writeCapacityRatiosHandler);
            _captureViewEvent = ExternalEvent.Create(_captureViewHandler);
            _selectByUniqueIdEvent = ExternalEvent.Create(_selectByUniqueIdHandler);

            Title = "BrasaVan Sustainability Engine";
            Width = 1400;
            Height = 900;
            DataContext = viewModel;
            // The view gets the view model explicitly as well as through the window's DataContext.
            Content = new DashboardView { DataContext = viewModel };
            WindowFit.Apply(this);

            // Panel rows → Revit selection.
            viewModel.SetSelectByUniqueIdAction(ids =>
            {
                // Targets are stored before Raise, because the handler runs later inside Revit and
                // reads whatever targets it holds then.
                _selectByUniqueIdHandler.SetTargets(ids);
                _selectByUniqueIdEvent.Raise();
            });
            // Report screenshots: the handler colours and exports the views inside Revit.
            viewModel.SetCaptureViewAction(ct => CaptureViewsAsync(viewModel, ct));

            // All twelve events are disposed when the window closes; events made by WireAiCommands
            // are not in this list.
            Closed += (_, _) =>
            {
                foreach (var e in new[] { writeParametersEvent, heatmapEvent, strExtractEvent, strVisualizeEvent, strCreateAmEvent,
                             applyEciMappingsEvent, colorByInstanceMaterialEvent, applyInstanceOverridesEvent, selectMappingElementsEvent,
                             writeCapacityRatiosEvent, _captureViewEvent, _selectByUniqueIdEvent })
                    e.Dispose();
            };
        }

        private Task<IReadOnlyList<Reporting.ModelViewImage>> CaptureViewsAsync(DashboardViewModel vm, CancellationToken ct)
        {
            // The elements and score switches are copied into the handler before the event is
            // raised, so the capture uses the state at the moment of the request. A null element
            // list becomes empty.
            _captureViewHandler.SetElementsForCapture(vm.CurrentElements?.ToList() ?? new(), vm.IncludeCarbonCost,
                vm.IncludeOperationalEnergy, vm.IncludeStructuralInScore);
            _captureViewEvent.Raise();
            // The returned task completes when the handler, running later inside Revit, has
            // produced the images, or as ct allows.
            return _captureViewHandler.WaitAsync(ct);
        }

        /// <summary>Registers the assistant's Revit tools and hands the dispatcher and event map to the chat.</summary>
        public void WireAiCommands(DashboardViewModel viewModel)
        {
            // Build creates external events, so this method, like the constructor, must run in
            // Revit's API context; each call produces a new dispatcher and new events.
            var (dispatcher, eventMap) = AiCommandRegistration.Build();
            viewModel.SetAiHandlers(dispatcher, eventMap);
        }
    }
}
