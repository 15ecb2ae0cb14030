using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.AI;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Revit.Events;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.WPF.Services;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Partial of <see cref="DashboardViewModel"/> - Revit ExternalEvent hand-off for the
    /// write-back events (ECI, instance overrides, capacity ratios), the colour-by-material
    /// request, the selection link and the breakdown's 'Show in Model', plus the headless
    /// analysis run, the result DTO builders and the chart colour helpers.
    /// </summary>
    public partial class DashboardViewModel
    {
        /// <summary>
        /// True when the write capacity-ratios event is wired, no write is running and at least
        /// one loaded element carries a capacity ratio.
        /// </summary>
        public bool CanWriteCapacityRatios =>
            !_isWritingCapacityRatios && _writeCapacityRatiosEvent != null && _currentElements != null
            && _currentElements.Any(e => e.CapacityRatio.HasValue);

        /// <summary>
        /// Wires the write capacity-ratios ExternalEvent and handler (called from MainModel after construction).
        /// </summary>
        public void SetWriteCapacityRatiosHandler(ExternalEvent evt, BrasaVan.Revit.Events.WriteCapacityRatiosHandler handler)
        {
            // Both arguments are required; a null one throws before anything is stored.
            _writeCapacityRatiosEvent = evt ?? throw new System.ArgumentNullException(nameof(evt));
            _writeCapacityRatiosHandler = handler ?? throw new System.ArgumentNullException(nameof(handler));
            // Raised so a bound write button re-evaluates once the event is wired.
            OnPropertyChanged(nameof(CanWriteCapacityRatios));
        }

        /// <summary>
        /// Raises the write-ratios ExternalEvent with current element data (must already have CapacityRatio set).
        /// </summary>
        private async Task WriteCapacityRatiosAsync()
        {
            if (_writeCapacityRatiosEvent == null || _writeCapacityRatiosHandler == null) return;
            if (_uidoc == null) return;

            try
            {
                IsWritingCapacityRatios = true;
                WriteCapacityRatiosStatus = "Writing capacity ratios to Revit…";

                // The data must be on the handler before Raise, because the event may run as soon
                // as it is raised.
                _writeCapacityRatiosHandler.SetData(_uidoc.Document, _currentElements);
                _writeCapacityRatiosEvent.Raise();

                // Revit processes ExternalEvents on its own thread; poll for completion with a timeout.
                const int timeoutIterations = 100;
                await Task.Run(() =>
                {
                    var iterations = 0;
                    while (_writeCapacityRatiosEvent.IsPending && iterations < timeoutIterations)
                    {
                        System.Threading.Thread.Sleep(100);
                        iterations++;
                    }
                });

                // A short pause after IsPending clears, before the handler's Error and counts are
                // read.
                await Task.Delay(150);
                var err = _writeCapacityRatiosHandler.Error;
                if (err != null)
                    WriteCapacityRatiosStatus = "Failed: " + err.Message;
                else
                {
                    var written = _writeCapacityRatiosHandler.WrittenCount;
                    var eligible = _writeCapacityRatiosHandler.EligibleCount;
                    // The counts differ when some eligible instances could not take the parameter.
                    // For example, 40 eligible and 32 written reports "Wrote 32 of 40".
                    WriteCapacityRatiosStatus = written == eligible
                        ? $"Wrote BrasaVan_CapacityRatio to {written} instance(s)."
                        : $"Wrote {written} of {eligible} (others lack the bound parameter on their category).";
                }
            }
            catch (System.Exception ex)
            {
                WriteCapacityRatiosStatus = "Failed: " + ex.Message;
            }
            finally
            {
                IsWritingCapacityRatios = false;
            }
        }

        /// <summary>
        /// Wires the STR extract, visualize, and create-analytical-model external events and handlers (called from MainModel after construction).
        /// </summary>
        public void SetStrHandlers(ExternalEvent extractEvent, StrExtractHandler extractHandler,
            ExternalEvent visualizeEvent, StrVisualizeHandler visualizeHandler,
            ExternalEvent createAmEvent, StrCreateAmHandler createAmHandler)
        {
            _strExtractEvent = extractEvent ?? throw new ArgumentNullException(nameof(extractEvent));
            _strExtractHandler = extractHandler ?? throw new ArgumentNullException(nameof(extractHandler));
            // STR extract Category: from the carbon-mapping service - same lookup the Mapping grid uses.
            _strExtractHandler.MappingFor = (family, type) => StructuralMapping(_carbonMappingService?.FindMapping(family, type));
            _strVisualizeEvent = visualizeEvent ?? throw new ArgumentNullException(nameof(visualizeEvent));
            _strVisualizeHandler = visualizeHandler ?? throw new ArgumentNullException(nameof(visualizeHandler));
            _strCreateAmEvent = createAmEvent ?? throw new ArgumentNullException(nameof(createAmEvent));
            _strCreateAmHandler = createAmHandler ?? throw new ArgumentNullException(nameof(createAmHandler));
        }

        /// <summary>
        /// Wires the apply-ECI external event and handler (called from MainModel after construction)
        /// and hooks the mapping panel's apply request.
        /// </summary>
        public void SetApplyEciHandler(ExternalEvent evt, ApplyEciMappingsHandler handler)
        {
            _applyEciEvent = evt ?? throw new ArgumentNullException(nameof(evt));
            _applyEciHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            // WithoutCarbonCount is read from the handler when the write completes, so it reflects
            // the write that just ran.
            handler.Completed = (written, error) =>
            {
                if (error != null)
                    MappingViewModel.StatusText = $"Failed to write to Revit: {error.Message}";
                else if (written == 0)
                    MappingViewModel.StatusText = "No matching types found in Revit - check family names match.";
                else
                    MappingViewModel.StatusText = $"Done - material mapping written to {written} type(s) in Revit." +
                        (handler.WithoutCarbonCount > 0
                            ? $" {handler.WithoutCarbonCount} type(s) were written without a carbon value, because their factor is not per m³ (or has no density to convert it)."
                            : string.Empty);
            };

            MappingViewModel.RequestApplyToModel = () =>
            {
                // The document and all mappings are read at the moment of the request, not when
                // this is wired.
                _applyEciHandler.SetData(_uidoc.Document, _carbonMappingService.GetAllMappings());
                _applyEciEvent.Raise();
            };
        }

        /// <summary>
        /// Wires the colour-by-instance-material view override (called from MainModel after
        /// construction) and hooks the mapping panel's colour request for the active view.
        /// </summary>
        public void SetColorByInstanceMaterialHandler(ExternalEvent evt, ColorByInstanceMaterialHandler handler)
        {
            // The event and handler live only in this closure. The active view is read on each
            // request, so the colouring goes to whatever view is active then.
            MappingViewModel.RequestColorByInstanceMaterial = () =>
            {
                if (_currentElements == null || _currentElements.Count == 0)
                {
                    MappingViewModel.StatusText = "No elements loaded - run Scan or Analysis first.";
                    return;
                }
                handler.SetData(_uidoc.Document, _uidoc.ActiveView, _currentElements);
                evt.Raise();
            };
        }

        /// <summary>
        /// Wires the apply-instance-overrides ExternalEvent and handler (called from MainModel after construction)
        /// and hooks the mapping panel's apply request - writes only the instance-mapped elements.
        /// </summary>
        public void SetApplyInstanceOverridesHandler(ExternalEvent evt, ApplyInstanceOverridesHandler handler)
        {
            _applyInstanceOverridesEvent = evt ?? throw new ArgumentNullException(nameof(evt));
            _applyInstanceOverridesHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            handler.Completed = (written, error) =>
            {
                if (error != null)
                    MappingViewModel.StatusText = $"Failed to write instance overrides to Revit: {error.Message}";
                else if (written == 0)
                    MappingViewModel.StatusText = "No instance overrides with mapped ECI found - map materials in the Instance section first.";
                else
                    MappingViewModel.StatusText = $"Done - instance override written to {written} element(s) in Revit." +
                        (handler.WithoutCarbonCount > 0
                            ? $" {handler.WithoutCarbonCount} element(s) were written without a carbon value, because their factor is not per m³ (or has no density to convert it)."
                            : string.Empty);
            };

            MappingViewModel.RequestApplyInstanceToModel = () =>
            {
                if (_currentElements == null || _currentElements.Count == 0)
                {
                    MappingViewModel.StatusText = "No elements loaded - run Scan or Analysis first.";
                    return;
                }
                // The overrides are saved before the write is queued, and the same service is then
                // handed to the handler.
                _instanceOverrideService?.Save();
                _applyInstanceOverridesHandler.SetData(_uidoc.Document, _currentElements, _instanceOverrideService);
                _applyInstanceOverridesEvent.Raise();
            };
        }

        /// <summary>
        /// Wires the ExternalEvent the Extraction/Mapping grid's "Select in Model" actions raise,
        /// and the handler that turns the grid's current selection (family + type, or family +
        /// type + instance material) into the Revit selection.
        /// </summary>
        public void SetSelectMappingElementsHandler(ExternalEvent evt, SelectMappingElementsHandler handler)
        {
            _selectElementsEvent = evt;
            _selectElementsHandler = handler;

            // Each grid's selection is linked to Revit separately, keyed on its own
            // selected row - never both at once, so picking a row in one grid never
            // snaps the other grid's row back to a different group.
            MappingViewModel.PropertyChanged += (_, e) =>
            {
                if (_currentElements == null || _currentElements.Count == 0) return;

                IEnumerable<long> ids = null;
                if (e.PropertyName == nameof(MappingViewModel.SelectedRow))
                {
                    if (MappingViewModel.SelectedRow is not IMappingRow fgRow) return;
                    // Family and type match case-insensitively. ids is a deferred query, so it is
                    // evaluated only when enumerated.
                    ids = _currentElements
                        .Where(ed => string.Equals(ed.FamilyName, fgRow.FamilyName, System.StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(ed.FamilyTypeName, fgRow.FamilyTypeName, System.StringComparison.OrdinalIgnoreCase))
                        .Select(ed => ed.ElementId);
                }
                else if (e.PropertyName == nameof(MappingViewModel.SelectedInstanceRow))
                {
                    if (MappingViewModel.SelectedInstanceRow is not InstanceMappingRow instRow) return;
                    // An instance row also matches on the instance material, so only elements
                    // carrying that material are selected.
                    ids = _currentElements
                        .Where(ed => string.Equals(ed.FamilyName, instRow.FamilyName, System.StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(ed.FamilyTypeName, instRow.FamilyTypeName, System.StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(ed.InstanceMaterialName, instRow.InstanceMaterialName, System.StringComparison.OrdinalIgnoreCase))
                        .Select(ed => ed.ElementId);
                }
                if (ids == null) return;

                handler.SetData(_uidoc, ids);
                evt.Raise();
            };
        }

        /// <summary>
        /// Selects the given elements in the Revit model.
        /// </summary>
        public void SelectElementsInModel(IEnumerable<long> elementIds)
        {
            if (this._selectElementsHandler == null || this._selectElementsEvent == null || elementIds == null) return;
            this._selectElementsHandler.SetData(this._uidoc, elementIds);
            this._selectElementsEvent.Raise();
        }

        /// <summary>
        /// The row chosen in the breakdown table. Selecting one shows its elements in Revit.
        /// </summary>
        public CategoryTypeRow SelectedBreakdownElement
        {
            get => _selectedBreakdownElement;
            set {
                // Picking the row that is already selected does nothing, so no second show is
                // sent.
                if (_selectedBreakdownElement == value) return;
                _selectedBreakdownElement = value;
                OnPropertyChanged(nameof(SelectedBreakdownElement));
                if (value != null) ShowBreakdownElementsInRevit(value.ElementIds);
            }
        }


        /// <summary>
        /// What the last 'Show in Model' press achieved - set from the Revit side's answer,
        /// shown under the breakdown table; cleared at the start of every press.
        /// </summary>
        public string BreakdownShowStatus
        {
            get => _breakdownShowStatus;
            private set { _breakdownShowStatus = value; OnPropertyChanged(nameof(BreakdownShowStatus)); OnPropertyChanged(nameof(HasBreakdownShowStatus)); }
        }

        /// <summary>
        /// True when a 'Show in Model' notice is pending - binds the notice strip's
        /// Visibility, so it shows (and reserves its space) only while non-empty.
        /// </summary>
        public bool HasBreakdownShowStatus => !string.IsNullOrEmpty(_breakdownShowStatus);

        /// <summary>
        /// 'Show in Model' for a row of the breakdown table's Instances list.
        /// </summary>
        public void ShowBreakdownElementInRevit(CategoryElementRow row)
        {
            if (row == null) return;
            // A single instance goes through the same path as a whole row, including the status
            // and the timeout.
            ShowBreakdownElementsInRevit(new[] { row.ElementId });
        }


        /// <summary>
        /// Shows the given elements in Revit and reports the outcome in
        /// <see cref="BreakdownShowStatus"/>. Null or empty ids do nothing.
        /// </summary>
        public void ShowBreakdownElementsInRevit(IReadOnlyList<long> ids)
        {
            // Null or empty ids return before the status is touched, so an earlier notice stays.
            if (ids == null || ids.Count == 0) return;
            // With no event, handler or document, the user is told why nothing happens instead of
            // the press failing silently.
            if (this._selectElementsHandler == null || this._selectElementsEvent == null || this._uidoc == null)
            {
                BreakdownShowStatus = "Revit is not ready to show elements. Close the dashboard, open it again from the BrasaVan tab and try again.";
                DalmeZa.DortaRex.Instance.Warn($"[Breakdown] Show pressed for {ids.Count} element(s), but the select-elements event is not available.");
                return;
            }

            BreakdownShowStatus = null;
            // Records that the breakdown made a Revit selection, so ClearBreakdownSelectionInRevit
            // knows it has one to undo.
            this._breakdownSelectionInRevit = true;

            // The answer comes later from Revit, not from this press - a sequence number
            // lets a newer click override a stale 3 s timeout.
            var showToken = ++this._breakdownShowToken;
            DalmeZa.DortaRex.Instance.Info($"[Breakdown] Show pressed for {ids.Count} element(s).");

            this._selectElementsHandler.SetShowData(this._uidoc, ids, outcome =>
            {
                // The outcome callback comes from Revit's side, so it is marshalled to the UI
                // dispatcher. The timer Tick also runs there, so the answered number and the
                // status are only touched on the UI thread.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    this._breakdownShowAnswered = showToken;
                    DalmeZa.DortaRex.Instance.Info($"[Breakdown] Show outcome for {ids.Count} element(s): {outcome}.");
                    // Any other outcome leaves the status empty, since it was cleared at the start
                    // of this press.
                    switch (outcome)
                    {
                        case ShowInModelOutcome.SelectedNotVisible:
                            BreakdownShowStatus = "Selected in Revit, but the active view does not show it. Open a view where it is visible, such as a 3D view or the plan of its level.";
                            break;
                        case ShowInModelOutcome.Deleted:
                            BreakdownShowStatus = "This element no longer exists in the Revit model. Run the analysis again to refresh the list.";
                            break;
                        case ShowInModelOutcome.Failed:
                            BreakdownShowStatus = "Revit could not show this element in the active view. Switch to a 3D view or a plan and try again.";
                            break;
                    }
                }));
            });
            this._selectElementsEvent.Raise();
            // Message 0 (WM_NULL) is posted to Revit's main window so its message loop runs and
            // picks up the raised event without waiting for user input.
            WakeRevitMessagePump();

            // No answer after a few seconds: the user is told, not left guessing.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                if (this._breakdownShowAnswered >= showToken) return;
                BreakdownShowStatus = "Revit has not answered yet. Click once in the Revit window and press Show again.";
                DalmeZa.DortaRex.Instance.Warn($"[Breakdown] No answer from Revit 3 s after Show for {ids.Count} element(s).");
            };
            timer.Start();
        }


        /// <summary>
        /// A best-effort nudge: any failure is swallowed, and with no main window nothing is
        /// posted.
        /// </summary>
        private static void WakeRevitMessagePump()
        {
            try
            {
                var hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != System.IntPtr.Zero) PostMessage(hwnd, 0, System.IntPtr.Zero, System.IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// Clears the breakdown's selection and its notice, and the selection it made in Revit.
        /// </summary>
        private void ClearBreakdownSelectionInRevit()
        {
            SelectedBreakdownElement = null;
            BreakdownShowStatus = null;
            // A null row does not trigger a show in the setter, so clearing the breakdown row
            // above raises nothing. Revit is only told to deselect when the breakdown itself made
            // the selection.
            if (!this._breakdownSelectionInRevit || this._selectElementsHandler == null || this._selectElementsEvent == null) return;
            this._breakdownSelectionInRevit = false;
            // An empty id list with no callback, so the clear produces no answer and no timeout
            // notice.
            this._selectElementsHandler.SetShowData(this._uidoc, Array.Empty<long>(), null);
            this._selectElementsEvent.Raise();
        }

        /// <summary>
        /// Builds the structural results DTO from the document's session cache - members and
        /// plates keyed by Revit UniqueId (the element id as text when the element is gone).
        /// Returns null when there are no cached capacity results.
        /// </summary>
        private StructuralResultDto BuildStructuralResultsDtoFromCache(Document doc)
        {
            // The cache key is the document path, or "Unsaved" when PathName is null.
            var cache = doc != null ? AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved") : null;
            // Null only when both result sets are missing. If one exists, the other becomes an
            // empty list.
            if (cache == null || (cache.CapacityResults == null && cache.PlateCapacityResults == null)) return null;

            var members = new List<MemberResultInputDto>();
            if (cache.CapacityResults != null)
            {
                foreach (var mem in cache.CapacityResults.Values)
                {
                    // UniqueId when the element still exists, else the numeric id as text, so a
                    // deleted element keeps a row.
                    var elementId = doc.GetElement(ElementIdCompat.ToElementId(mem.RevitElementId))?.UniqueId
                        ?? mem.RevitElementId.ToString();
                    members.Add(new MemberResultInputDto
                    {
                        ElementId = elementId,
                        CombinedRatio = mem.CombinedRatio,
                        AxialRatio = mem.AxialRatio,
                        BendingYRatio = mem.BendingYRatio,
                        BendingZRatio = mem.BendingZRatio,
                        ShearYRatio = mem.ShearYRatio,
                        ShearZRatio = mem.ShearZRatio,
                        GoverningCheck = mem.GoverningCheck,
                        GoverningLoadCombo = mem.GoverningLoadCombo,
                        Status = mem.Status.ToString(),
                        StatusColor = mem.StatusColor
                    });
                }
            }

            var plates = new List<PlateResultInputDto>();
            if (cache.PlateCapacityResults != null)
            {
                foreach (var pl in cache.PlateCapacityResults.Values)
                {
                    var elementId = doc.GetElement(ElementIdCompat.ToElementId(pl.RevitElementId))?.UniqueId
                        ?? pl.RevitElementId.ToString();
                    plates.Add(new PlateResultInputDto
                    {
                        ElementId = elementId,
                        CombinedRatio = pl.CombinedRatio,
                        VonMisesRatio = pl.VonMisesRatio,
                        Status = pl.Status.ToString(),
                        StatusColor = pl.StatusColor
                    });
                }
            }

            return new StructuralResultDto
            {
                Members = members,
                Plates = plates,
                AnalysisEngine = "Structural Analysis Engine",
                AnalysisDate = cache.LastAnalysis
            };
        }

        /// <summary>
        /// Runs one full analysis headlessly - the settings summary counts as already shown
        /// this session.
        /// </summary>
        internal async Task RunHeadlessAnalysisAsync()
        {
            // The flag stays set after the run, so later runs in this session also count the
            // summary as shown.
            _hasShownSettingsSummaryThisSession = true;
            _headlessRun = true;
            // The headless flag is reset in finally, so a throwing analysis does not leave later
            // runs headless.
            try { await CalculateAsync(); }
            finally { _headlessRun = false; }
        }

        /// <summary>
        /// Automatic AI mapping step of a run - maps the unmapped materials, then applies the
        /// new mappings to the loaded elements (overrides win). Returns null on a headless run
        /// or without a mapping panel. A failed step is logged and returned as a failed review.
        /// </summary>
        private async Task<AutoMappingReview> RunAutoMappingStepAsync()
        {
            // A headless run never auto-maps, so it uses only the mappings already present.
            if (_headlessRun || MappingViewModel == null) return null;
            ProgressMessage = "Matching materials";
            ProgressValue = 8;
            AutoMappingReview review;
            try
            {
                review = await MappingViewModel.AutoMapUnmappedAsync(_autoMapTried,
                    (done, total) => ProgressMessage = $"Matching materials, {done} of {total}");
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn($"Automatic AI mapping step failed: {ex.Message}");
                // A failure becomes a review instead of an exception, so the rest of the run goes
                // on.
                review = AutoMappingReview.Failed(ex.Message);
            }
            // Elements and rows are refreshed only when a match was attempted.
            if (review.Attempted > 0)
            {
                // The order matters: service mappings first, then instance overrides, then layer
                // overrides. Each later step overwrites the earlier ones, so the overrides win
                // over the fresh mappings.
                _carbonMappingService?.ApplyMappingsToElements(_currentElements); // fresh AI mappings apply first...
                _instanceOverrideService?.ApplyOverridesToElements(_currentElements); // ...overrides win, as everywhere else
                _layerOverrideService?.ApplyOverridesToElements(_currentElements);
                MappingViewModel.LoadRows(_currentElements);
            }
            return review;
        }

        /// <summary>
        /// Leaves the results view and opens the mapping tab, so the user can correct a match by hand.
        /// </summary>
        private void OpenMappingForCorrection()
        {
            MaterialsShowResults = false;
            // Tab index 3 is the mapping tab.
            ActiveTabIndex = 3;
        }

        /// <summary>
        /// City part of a climate location ("City, Country"); "Reykjavik" when empty.
        /// </summary>
        private string ExtractCityFromClimate(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "Reykjavik";
            var comma = input.IndexOf(',');
            // Only a comma after the first character splits the text. "Oslo, Norway" gives "Oslo",
            // while ",Norway" is returned whole, trimmed.
            return comma > 0 ? input.Substring(0, comma).Trim() : input.Trim();
        }

        /// <summary>
        /// Builds <see cref="UnifiedAnalysisResponse"/> from the merged emission result plus the session cache.
        /// </summary>
        private UnifiedAnalysisResponse BuildUnifiedResult(SSDResult ssd, CalculationContext context)
        {
            try
            {
                // Phase 1: build per-element idx -> Revit UniqueId lookup from the session cache.
                //   The Results API uses UniqueId (Guid string) as the element key; integers are
                //   session-local and unstable across Revit reloads.
                var doc = _uidoc?.Document;
                var cache = doc != null
                    ? AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved")
                    : null;
                // When an id is in both member and plate results, the first entry is kept. An
                // element that is no longer in the document maps to an empty string.
                var idToUid = new Dictionary<long, string>();
                if (doc != null && cache != null)
                {
                    if (cache.CapacityResults != null)
                    {
                        foreach (var mem in cache.CapacityResults.Values)
                        {
                            if (!idToUid.ContainsKey(mem.RevitElementId))
                                idToUid[mem.RevitElementId] = doc.GetElement(ElementIdCompat.ToElementId(mem.RevitElementId))?.UniqueId ?? string.Empty;
                        }
                    }
                    if (cache.PlateCapacityResults != null)
                    {
                        foreach (var pl in cache.PlateCapacityResults.Values)
                        {
                            if (!idToUid.ContainsKey(pl.RevitElementId))
                                idToUid[pl.RevitElementId] = doc.GetElement(ElementIdCompat.ToElementId(pl.RevitElementId))?.UniqueId ?? string.Empty;
                        }
                    }
                }

                // Phase 2: build the response - elementId is the Revit UniqueId, so the sustainability
                //   results rows match utilization rows exactly by key (no index assumption).
                var result = UnifiedResultBuilder.Build(
                    ssd,
                    _currentElements,
                    cache,
                    revitElementId => idToUid.TryGetValue(revitElementId, out var uid) ? uid : null,
                    context.ProjectName ?? doc?.Title ?? string.Empty,
                    context.Region ?? "DE",
                    context.BuildingLifetimeYears,
                    context.CarbonTaxEurPerTco2,
                    context.ElectricityPriceEurPerKwh,
                    null);
                return result;
            }
            catch (Exception e)
            {
                // Any failure while building is logged and yields null, so a run still completes
                // without the unified response.
                _logger.LogInfo($"Unified DTO build skipped: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sums the cost parts that are switched on into <c>TotalCost</c> and refreshes the charts.
        /// </summary>
        private void RecalculateDisplayedCosts()
        {
            if (_currentResult == null) return;
            // The total is reset and rebuilt from the switched-on parts only, so turning a part
            // off takes it out of the total at once.
            TotalCost = 0d;
            if (IncludeMaterialCost) TotalCost += MaterialCost;
            if (IncludeCarbonCost) TotalCost += CarbonCost;
            if (IncludeOperationalEnergy) TotalCost += OperationalCost;
            if (StructuralEfficiencyEnabled) TotalCost += StructuralEfficiencyPenalty;
            // The charts are refreshed from the same result, so they follow the toggles.
            UpdateChartData(_currentResult);
        }

        /// <summary>
        /// Data-quality tier of an element's data source.
        /// </summary>
        private static string GetDataQualityTier(string dataSource)
        {
            // Checks run top to bottom and the first hit decides. A source naming both "User
            // Mapping" and a database counts as Verified. Contains is case-sensitive. Both
            // spellings of Ökobaudat are accepted.
            if (string.IsNullOrEmpty(dataSource) || dataSource == "Default") return "Unmatched";
            if (dataSource.Contains("User Mapping")) return "Verified";
            if (dataSource.Contains("BM Valla") || dataSource.Contains("EC3")
                || BrasaVan.Sustainability.Integrations.ManufacturerEpdClient.IsManufacturerSource(dataSource))
                return "Product EPD";
            if (dataSource.Contains("CO2data") || dataSource.Contains("Ökobaudat") || dataSource.Contains("Oekobaudat")
                || dataSource.Contains("Boverket"))
                return "Generic Data";
            if (dataSource.Contains("Category Average")) return "Estimated";
            return "Unmatched";
        }

        /// <summary>
        /// Folds material name synonyms ("metal"/"steel", "wood"/"timber") into one name.
        /// </summary>
        private static string NormalizeMaterialName(string rawMaterialName)
        {
            // A null or empty name becomes "Other", which falls to the fallback colour.
            if (string.IsNullOrEmpty(rawMaterialName)) return "Other";
            // Only the synonym check ignores case and surrounding spaces. Any other name is
            // returned unchanged, untrimmed and in its own case. So "concrete" does not match
            // "Concrete" in the colour tables and gets the fallback colour.
            var lower = rawMaterialName.Trim().ToLower();
            if (lower == "metal" || lower == "steel") return "Steel";
            if (lower == "wood" || lower == "timber") return "Wood";
            return rawMaterialName;
        }

        /// <summary>
        /// Chart colour of a material - the orange palette for carbon, the blue one otherwise.
        /// </summary>
        private static string GetMaterialColor(string material, bool isCarbon = false)
        {
            var normalized = NormalizeMaterialName(material);
            if (isCarbon)
            {
                // Both palettes list the materials in the same order. The carbon palette runs from
                // dark to light orange, and the other from dark to light blue.
                return normalized switch
                {
                    "Concrete" => "#C2410C",
                    "Steel" => "#EA580C",
                    "Wood" => "#F97316",
                    "Masonry" => "#FB923C",
                    "Glass" => "#F59E0B",
                    "Aluminum" => "#FBBF24",
                    _ => "#FDBA74"
                };
            }
            return normalized switch
            {
                "Concrete" => "#1E40AF",
                "Steel" => "#2563EB",
                "Wood" => "#3B82F6",
                "Masonry" => "#0284C7",
                "Glass" => "#0EA5E9",
                "Aluminum" => "#38BDF8",
                _ => "#93C5FD"
            };
        }

        /// <summary>
        /// Chart colour of a category - the orange palette for carbon, the blue one otherwise.
        /// </summary>
        private string GetCategoryColor(string category, bool isCarbon = false)
        {
            // A missing category gets the same fallback colour as an unmatched one.
            if (string.IsNullOrEmpty(category)) return isCarbon ? "#FDBA74" : "#93C5FD";
            if (isCarbon)
            {
                // Substring tests in a fixed order, where the first hit wins. "Wall Foundations"
                // takes the Wall colour because Wall is tested before Foundation.
                if (category.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) return "#C2410C";
                if (category.IndexOf("Framing", StringComparison.OrdinalIgnoreCase) >= 0) return "#EA580C";
                if (category.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0) return "#F97316";
                if (category.IndexOf("Foundation", StringComparison.OrdinalIgnoreCase) >= 0) return "#FB923C";
                if (category.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0) return "#F59E0B";
                if (category.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0) return "#FBBF24";
                return "#FDBA74";
            }
            if (category.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) return "#1E40AF";
            if (category.IndexOf("Framing", StringComparison.OrdinalIgnoreCase) >= 0) return "#2563EB";
            if (category.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0) return "#3B82F6";
            if (category.IndexOf("Foundation", StringComparison.OrdinalIgnoreCase) >= 0) return "#0284C7";
            if (category.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0) return "#0EA5E9";
            if (category.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0) return "#38BDF8";
            return "#93C5FD";
        }

        /// <summary>
        /// Material segments of a row, largest first; a single "Other" segment when there is
        /// no breakdown or no total.
        /// </summary>
        private static List<MaterialSegmentItem> BuildMaterialSegments(Dictionary<string, double> breakdown, double rowTotal)
        {
            // The fallback segment carries rowTotal as its value even when it is zero or negative.
            // It uses a fixed amber, not a palette colour.
            if (breakdown == null || breakdown.Count == 0 || rowTotal <= 0d)
            {
                return new List<MaterialSegmentItem>
                {
                    new MaterialSegmentItem { Material = "Other", Value = rowTotal, RowTotalValue = rowTotal, ColorHex = "#F59E0B" }
                };
            }
            // Segment colours always come from the carbon palette.
            return breakdown
                .OrderByDescending(kvp => kvp.Value)
                .Select(kvp => new MaterialSegmentItem
                {
                    Material = kvp.Key,
                    Value = kvp.Value,
                    RowTotalValue = rowTotal,
                    ColorHex = GetMaterialColor(kvp.Key, true)
                })
                .ToList();
        }

        /// <summary>
        /// Horizontal bar brush with one hard-edged band per cost part (material, carbon,
        /// energy, structural penalty), each as wide as its share of the total.
        /// </summary>
        private System.Windows.Media.Brush BuildCostBreakdownBarBrush(double materialCost, double carbonCost, double energyCost, double strPenalty, double total)
        {
            var brush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0d, 0.5),
                EndPoint = new System.Windows.Point(1d, 0.5)
            };
            var offset = 0d;

            // Each band adds two stops of one colour, at its start and end offsets. The next band
            // starts at the same offset, so the edges are hard rather than blended. For example,
            // material 60, carbon 30, energy 10 and total 100 give blue 0–0.6, amber 0.6–0.9 and
            // green 0.9–1.0.
            void AddBand(double value, string colorHex)
            {
                // Zero or negative parts add no band. A zero total adds none at all.
                if (value <= 0d || total <= 0d) return;
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, offset));
                offset += value / total;
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, offset));
            }

            AddBand(materialCost, "#3B82F6");
            AddBand(carbonCost, "#D97706");
            AddBand(energyCost, "#059669");
            AddBand(strPenalty, "#7C3AED");
            // The last stop is pinned to 1. If the parts sum to less than the total, or rounding
            // leaves a gap, the last band stretches to the right end. With no bands, the brush has
            // no stops.
            if (brush.GradientStops.Count > 0) brush.GradientStops[brush.GradientStops.Count - 1].Offset = 1d;
            return brush;
        }

        /// <summary>
        /// Horizontal bar brush with one hard-edged band per material segment; gray when
        /// there are no segments or no total.
        /// </summary>
        private System.Windows.Media.Brush BuildSegmentedBrush(List<MaterialSegmentItem> segments, double totalValue)
        {
            // Gray for no segments or a zero or negative total, which avoids dividing by zero.
            if (segments == null || !segments.Any() || totalValue <= 0d)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);

            var brush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0d, 0d),
                EndPoint = new System.Windows.Point(1d, 0d)
            };
            var offset = 0d;
            // Unlike the cost bar, the last stop is not pinned to 1. If the segments sum to less
            // than the total, the default Pad spread fills the rest with the last segment's
            // colour.
            foreach (var segment in segments)
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(segment.ColorHex);
                var share = segment.Value / totalValue;
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, offset));
                offset += share;
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, offset));
            }
            return brush;
        }
    }
}
