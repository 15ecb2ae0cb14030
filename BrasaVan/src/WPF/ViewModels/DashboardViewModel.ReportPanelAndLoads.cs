/*
 * Backs the dashboard's report-section panel and its Loads & Checks settings. For the report
 * panel, each section id becomes a SectionToggle that is placed into titled groups. Presets, group
 * clicks and select-all then switch those toggles, and each change refreshes the summary and label
 * bindings. The load and material properties store values only when they change by more than a
 * small tolerance, and each stored change sets LoadsModified. LoadLoadsConfig fills the backing
 * fields from the structural-analysis config without setting that flag. SaveLoadsConfig writes the
 * current values back and clears the flag on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BrasaVan.Reporting;
using BrasaVan.Sustainability.Services;
using DalmeZa;
using BrasaVan.AI;
using BrasaVan.WPF.Views;
using BrasaVan.Sustainability;
using Autodesk.Revit.DB;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.Win32;
using PuppeteerSharp;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SystemColors = System.Windows.SystemColors;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using BrasaVan.StructuralAnalysis;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.AI.UI;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Config;

namespace BrasaVan.WPF.ViewModels;

public partial class DashboardViewModel : INotifyPropertyChanged
{
    // ── Report panel bindings (grouped accordion toggles, tri-state group header,
    //    presets, default progress state) ----------------------------------------------
    public string ReportProgressText
    {
        get => _reportProgressText;
        set { _reportProgressText = value; OnPropertyChanged(nameof(ReportProgressText)); }
    }

    /// <summary>
    /// Counts live toggles, e.g. 5 of 17 checked gives "5 of 17 included"; each toggle's Included
    /// change re-raises this through the handler attached in InitReportPanel.
    /// </summary>
    public string ReportSectionsSummary =>
        $"{ReportSections.Count(s => s.Included)} of {ReportSections.Count} included";

    /// <summary>
    /// All() is true on an empty list, so with no sections the label reads "Clear all".
    /// </summary>
    public string ReportSelectAllLabel =>
        ReportSections.All(s => s.Included) ? "Clear all" : "Select all";

    /// <summary>
    /// Builds one toggle per id in ReportPresets.All, each starting included, then files them into
    /// groups before the current preset decides the real checks.
    /// </summary>
    private void InitReportPanel()
    {
        foreach (var id in ReportPresets.All)
        {
            var st = new SectionToggle { Id = id, Display = ReportHumanise(id), Included = true };
            // Only Included changes affect the summary and select-all label, so other property
            // notifications are ignored.
            st.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(SectionToggle.Included)) return;
                OnPropertyChanged(nameof(ReportSectionsSummary));
                OnPropertyChanged(nameof(ReportSelectAllLabel));
            };
            ReportSections.Add(st);
        }
        // Records every id that landed in some titled group, so the leftovers can be collected
        // afterwards.
        var placed = new HashSet<string>();
        foreach (var (title, ids) in _reportSectionGroups)
        {
            // An id listed by more than one group yields the same toggle object in each, so
            // ticking it in one group ticks it in the other.
            var items = ReportSections.Where(s => ids.Contains(s.Id)).ToList();
            foreach (var it in items) placed.Add(it.Id);
            // Groups whose ids match no section are dropped rather than shown empty.
            if (items.Count > 0)
                ReportSectionGroups.Add(new ReportSectionGroup(title, items, ToggleReportGroup));
        }
        // Sections named by no group go into a trailing "Other" group, which is only added when at
        // least one such section exists.
        var others = ReportSections.Where(s => !placed.Contains(s.Id)).ToList();
        if (others.Count > 0)
            ReportSectionGroups.Add(new ReportSectionGroup("Other", others, ToggleReportGroup));
        // Overrides the all-on starting state with the preset picked by _reportPresetIndex; for
        // Custom the toggles stay all on.
        ApplyReportPreset();
        OnPropertyChanged(nameof(ReportSectionsSummary));
        OnPropertyChanged(nameof(ReportSelectAllLabel));
    }

    private void ToggleReportGroup(ReportSectionGroup group)
    {
        // Tri-state click semantics: if any item is off, all on; else all off.
        var setOn = group.Items.Any(s => !s.Included);
        foreach (var it in group.Items) it.Included = setOn;
        // Index 4 maps to Custom in ReportPanelPreset, and ApplyReportPreset leaves checks
        // untouched for Custom, so the hand-made selection is kept.
        if (_reportPresetIndex != 4) ReportPresetIndex = 4; // manual → Custom
    }

    /// <summary>
    /// Index order must match the preset list shown to the user. Any value outside 0–3, including a
    /// negative one, counts as Custom.
    /// </summary>
    private ReportPreset ReportPanelPreset() => _reportPresetIndex switch
    {
        0 => ReportPreset.QuickSummary,
        1 => ReportPreset.Technical,
        2 => ReportPreset.ClientReady,
        3 => ReportPreset.Everything,
        _ => ReportPreset.Custom,
    };

    private void ApplyReportPreset()
    {
        var preset = ReportPanelPreset();
        if (preset == ReportPreset.Custom) return; // user keeps the current checks
        // A HashSet gives a constant-time lookup for each section in the loop below.
        var want = new HashSet<string>(ReportPresets.Map[preset]);
        // Sections missing from the preset's list are switched off, and ids in the list that have
        // no section are ignored.
        foreach (var s in ReportSections) s.Included = want.Contains(s.Id);
    }

    private void ToggleAllReportSections()
    {
        // Same rule as a group click, applied to every section: if anything is off, all go on;
        // otherwise all go off.
        var setOn = ReportSections.Any(s => !s.Included);
        foreach (var s in ReportSections) s.Included = setOn;
        if (_reportPresetIndex != 4) ReportPresetIndex = 4;
    }

    /// <summary>
    /// Maps known section ids to display text; an unknown id is shown as-is.
    /// </summary>
    private static string ReportHumanise(string id) => id switch
    {
        "cover" => "Cover page",
        "toc" => "Table of contents",
        "exec-summary" => "Executive summary",
        "project-info" => "Project information",
        "sustainability-score" => "Sustainability score breakdown",
        "embodied-carbon" => "Embodied carbon",
        "operational-energy" => "Operational energy",
        "material-cost" => "Material & cost",
        "structural-efficiency" => "Structural efficiency",
        "heat-maps" => "Heat-map visualisations",
        "critical-elements" => "Critical & overstressed elements",
        "structural-appendix" => "Structural calculation notes (appendix, detailed)",
        "optimization-journey" => "Optimization journey (alternatives)",
        "recommendations" => "Recommendations",
        "compliance" => "Compliance mapping",
        "methodology" => "Methodology & assumptions",
        "data-sources" => "Data sources & references",
        _ => id,
    };

    public double DeadLoadFactor
    {
        get => _deadLoadFactor;
        // Changes within 0.0001 of the stored value are discarded without notification; for
        // example, 1.35 to 1.35005 does nothing. Any real change marks the loads config as
        // unsaved.
        set { if (Math.Abs(_deadLoadFactor - value) > 0.0001) { _deadLoadFactor = value; OnPropertyChanged(nameof(DeadLoadFactor)); LoadsModified = true; } }
    }

    public double LiveLoadFactor
    {
        get => _liveLoadFactor;
        set { if (Math.Abs(_liveLoadFactor - value) > 0.0001) { _liveLoadFactor = value; OnPropertyChanged(nameof(LiveLoadFactor)); LoadsModified = true; } }
    }

    public double WindLoadFactor
    {
        get => _windLoadFactor;
        set { if (Math.Abs(_windLoadFactor - value) > 0.0001) { _windLoadFactor = value; OnPropertyChanged(nameof(WindLoadFactor)); LoadsModified = true; } }
    }

    public double DefaultLiveLoad
    {
        get => _defaultLiveLoad;
        set { if (Math.Abs(_defaultLiveLoad - value) > 0.0001) { _defaultLiveLoad = value; OnPropertyChanged(nameof(DefaultLiveLoad)); LoadsModified = true; } }
    }

    /// <summary>The named imposed-load presets (EN 1991-1-1). Switching type restores that
    /// class's starting value into <see cref="DefaultLiveLoad"/>, but it stays editable.</summary>
    public static IReadOnlyList<string> BuildingTypes => ImposedLoadPresets.Names;

    public string SelectedBuildingType
    {
        get => _selectedBuildingType;
        set
        {
            // Guards against re-entry and repeat notifications when the binding writes back the
            // same name.
            if (_selectedBuildingType == value) return;
            _selectedBuildingType = value;
            // The editability flag, link note and basis note are computed from the type, so each
            // one is re-raised with it.
            OnPropertyChanged(nameof(SelectedBuildingType));
            OnPropertyChanged(nameof(IsUserDefinedLiveLoad));
            OnPropertyChanged(nameof(BuildingLinkNote));
            OnPropertyChanged(nameof(HasBuildingLinkNote));
            OnPropertyChanged(nameof(LiveLoadBasisNote));
            OnPropertyChanged(nameof(HasLiveLoadBasisNote));
            // Start the live load at this class's value (still adjustable). Only an
            // explicit user flip — never during the startup restore.
            if (!_restoringPrefs && ImposedLoadPresets.StartValue(value) is double start) DefaultLiveLoad = start;
            // Follow the building type: the Operational Energy dropdown takes the usage that
            // type defaults to. The note in BuildingLinkNote still flags when they diverge.
            var linked = BuildingUseSync.EnergyUseForType(value, EnergyUseOptions);
            // A null result leaves the energy dropdown as it was.
            if (linked != null) SelectedEnergyUse = linked;
        }
    }

    /// <summary>Note when the operational-energy tab isn't following the loads tab.</summary>
    public string BuildingLinkNote => BuildingUseSync.IndependenceNote(_selectedBuildingType, _selectedEnergyUse, EnergyUseOptions) ?? "";
    /// <summary>
    /// BuildingLinkNote already maps a null note to "", so this test cannot hit null.
    /// </summary>
    public bool HasBuildingLinkNote => BuildingLinkNote.Length > 0;
    // The imposed area load is editable only for loose user definitions.
    public bool IsUserDefinedLiveLoad => ImposedLoadPresets.IsEditable(_selectedBuildingType);

    // Short citation line for the selected imposed-load class, shown under the field
    // (hidden when the class has nothing to show).
    public string LiveLoadBasisNote => ImposedLoadPresets.Basis(_selectedBuildingType);
    public bool HasLiveLoadBasisNote => LiveLoadBasisNote.Length > 0;

    public double MaxBaySpan
    {
        get => _maxBaySpan;
        set { if (Math.Abs(_maxBaySpan - value) > 0.0001) { _maxBaySpan = value; OnPropertyChanged(nameof(MaxBaySpan)); LoadsModified = true; } }
    }

    public double SteelGammaM0
    {
        get => _steelGammaM0;
        set { if (Math.Abs(_steelGammaM0 - value) > 0.0001) { _steelGammaM0 = value; OnPropertyChanged(nameof(SteelGammaM0)); LoadsModified = true; } }
    }

    public string NationalAnnex
    {
        get => _nationalAnnex;
        set
        {
            // Null or empty selections are ignored, which keeps the previous annex and its
            // coefficients.
            if (string.IsNullOrEmpty(value) || value == _nationalAnnex) return;
            _nationalAnnex = value;
            // Picking a country snaps the design values onto its National Annex;
            // editable afterwards.
            var vals = BrasaVan.StructuralAnalysis.Core.Integrations.NationalAnnex.All(value);
            // These go through the property setters, so each coefficient notifies and marks the
            // config modified only if it actually differs from the current value.
            SteelGammaM0 = vals["SteelGammaM0"].Value;
            ConcreteAlphaCc = vals["ConcreteAlphaCc"].Value;
            ConcreteGammaC = vals["ConcreteGammaC"].Value;
            ConcreteGammaS = vals["ConcreteGammaS"].Value;
            OnPropertyChanged(nameof(NationalAnnex));
            // Marked dirty even when all four coefficients were already equal, because the annex
            // name itself is persisted.
            LoadsModified = true;
        }
    }

    public bool CheckPunching
    {
        get => _checkPunching;
        set { if (_checkPunching != value) { _checkPunching = value; OnPropertyChanged(nameof(CheckPunching)); LoadsModified = true; } }
    }

    // EN 1995 service class — 0 = infer.
    public int TimberServiceClass
    {
        get => _timberServiceClass;
        // 0 is saved as null in SaveLoadsConfig and a null is read back as 0, so "infer" survives
        // a round trip.
        set { if (_timberServiceClass != value) { _timberServiceClass = value; OnPropertyChanged(nameof(TimberServiceClass)); LoadsModified = true; } }
    }

    // Floor framework restrains steel beams (continuous CF board / mesh / shear studs).
    public bool FloorRestrainsSteelBeams
    {
        get => _floorRestrainsSteelBeams;
        set { if (_floorRestrainsSteelBeams != value) { _floorRestrainsSteelBeams = value; OnPropertyChanged(nameof(FloorRestrainsSteelBeams)); LoadsModified = true; } }
    }

    // ── Loads & Checks configuration — all persisted on save.
    public double ConcreteAlphaCc { get => _concreteAlphaCc; set { if (Math.Abs(_concreteAlphaCc - value) > 0.0001) { _concreteAlphaCc = value; OnPropertyChanged(nameof(ConcreteAlphaCc)); LoadsModified = true; } } }

    public double ConcreteGammaC { get => _concreteGammaC; set { if (Math.Abs(_concreteGammaC - value) > 0.0001) { _concreteGammaC = value; OnPropertyChanged(nameof(ConcreteGammaC)); LoadsModified = true; } }
    }
    
    public double FallbackSteelYield { get => _fallbackSteelYield; set { if (Math.Abs(_fallbackSteelYield - value) > 0.001) { _fallbackSteelYield = value; OnPropertyChanged(nameof(FallbackSteelYield)); LoadsModified = true; } }
    }

    public double FallbackConcreteStrength { get => _fallbackConcreteStrength; set { if (Math.Abs(_fallbackConcreteStrength - value) > 0.001) { _fallbackConcreteStrength = value; OnPropertyChanged(nameof(FallbackConcreteStrength)); LoadsModified = true; } }
    }

    public double ConcreteRebarYield { get => _concreteRebarYield; set { if (Math.Abs(_concreteRebarYield - value) > 0.001) { _concreteRebarYield = value; OnPropertyChanged(nameof(ConcreteRebarYield)); LoadsModified = true; } }
    }

    public double ConcreteGammaS { get => _concreteGammaS; set { if (Math.Abs(_concreteGammaS - value) > 0.0001) { _concreteGammaS = value; OnPropertyChanged(nameof(ConcreteGammaS)); LoadsModified = true; } }
    }

    /// <summary>
    /// The reinforcement ratios and layer shares use a 1e-6 tolerance. The MPa strengths and the
    /// slenderness limit use 0.001, and the density in kg/m³ uses 1.0, so each property's threshold
    /// suits the size of its value.
    /// </summary>
    public double ConcreteRhoMinFrame { get => _concreteRhoMinFrame; set { if (Math.Abs(_concreteRhoMinFrame - value) > 0.000001) { _concreteRhoMinFrame = value; OnPropertyChanged(nameof(ConcreteRhoMinFrame)); LoadsModified = true; } }
    }

    public double ConcreteRhoMinPlate { get => _concreteRhoMinPlate; set { if (Math.Abs(_concreteRhoMinPlate - value) > 0.000001) { _concreteRhoMinPlate = value; OnPropertyChanged(nameof(ConcreteRhoMinPlate)); LoadsModified = true; } }
    }

    public double SlabBottomLayerShare { get => _slabBottomLayerShare; set { if (Math.Abs(_slabBottomLayerShare - value) > 0.000001) { _slabBottomLayerShare = value; OnPropertyChanged(nameof(SlabBottomLayerShare)); LoadsModified = true; } }
    }

    public double WallVerticalShare { get => _wallVerticalShare; set { if (Math.Abs(_wallVerticalShare - value) > 0.000001) { _wallVerticalShare = value; OnPropertyChanged(nameof(WallVerticalShare)); LoadsModified = true; } }
    }

    public double WallSlendernessLimit { get => _wallSlendernessLimit; set { if (Math.Abs(_wallSlendernessLimit - value) > 0.001) { _wallSlendernessLimit = value; OnPropertyChanged(nameof(WallSlendernessLimit)); LoadsModified = true; } }
    }

    public double FallbackPlateThickness { get => _fallbackPlateThickness; set { if (Math.Abs(_fallbackPlateThickness - value) > 0.0001) { _fallbackPlateThickness = value; OnPropertyChanged(nameof(FallbackPlateThickness)); LoadsModified = true; } }
    }

    public double FallbackConcreteDensity { get => _fallbackConcreteDensity; set { if (Math.Abs(_fallbackConcreteDensity - value) > 1.0) { _fallbackConcreteDensity = value; OnPropertyChanged(nameof(FallbackConcreteDensity)); LoadsModified = true; } }
    }


    /// <summary>
    /// The setter notifies even when the value is unchanged.
    /// </summary>
    public bool LoadsModified
    {
        get => _loadsModified;
        set { _loadsModified = value; OnPropertyChanged(nameof(LoadsModified)); }
    }

    public string LoadsSaveStatus
    {
        get => _loadsSaveStatus;
        // HasLoadsSaveStatus is derived from this status text, so it is re-raised here.
        set { _loadsSaveStatus = value; OnPropertyChanged(nameof(LoadsSaveStatus)); OnPropertyChanged(nameof(HasLoadsSaveStatus)); }
    }

    public bool HasLoadsSaveStatus => !string.IsNullOrEmpty(_loadsSaveStatus);

    /// <summary>
    /// Writes backing fields directly so that loading neither marks the config modified nor
    /// triggers the building-type and annex side effects. Every affected binding is then notified
    /// by hand.
    /// </summary>
    private void LoadLoadsConfig()
    {
        try
        {
            var cfg = BrasaVan.StructuralAnalysis.Core.Config.ConfigLoader.Load();
            
            // Missing sections fall back to 1.35, 1.5 and 1.5 for the factors, 2.0 kN/m² for the
            // live load and 7.0 m for the bay span.
            _deadLoadFactor = cfg.LoadFactors?.DeadLoad ?? 1.35;
            _liveLoadFactor = cfg.LoadFactors?.LiveLoad ?? 1.5;
            _windLoadFactor = cfg.LoadFactors?.WindLoad ?? 1.5;
            _defaultLiveLoad = cfg.SkyCiv?.DefaultLiveLoad_kNm2 ?? 2.0;
            _maxBaySpan = cfg.SkyCiv?.MaxBaySpan_m ?? 7.0;
            
            // A missing section is replaced by a fresh object using its own defaults. That object
            // is read here but not attached to cfg.
            var mc = cfg.MaterialCoefficients ?? new BrasaVan.StructuralAnalysis.Core.Models.MaterialCoefficients();
            var uc = cfg.Checks ?? new BrasaVan.StructuralAnalysis.Core.Models.CheckSettings();
            var ca = cfg.ConcreteAssumptions ?? new BrasaVan.StructuralAnalysis.Core.Models.ConcreteAssumptions();
            _nationalAnnex = string.IsNullOrEmpty(mc.NationalAnnex) ? "DEFAULT" : mc.NationalAnnex; // old configs lack this field
            _floorRestrainsSteelBeams = mc.FloorRestrainsSteelBeams;
            _checkPunching = mc.CheckPunching;
            _timberServiceClass = mc.TimberServiceClass ?? 0;
            _steelGammaM0 = mc.GammaM0;
            _concreteAlphaCc = mc.ConcreteAlphaCc;
            _concreteGammaC = mc.ConcreteGammaC;
            _fallbackSteelYield = mc.FallbackSteelYield_MPa;
            _fallbackConcreteStrength = mc.FallbackConcreteStrength_MPa;
            _concreteRebarYield = ca.ConcreteRebarYield_MPa;
            _concreteGammaS = ca.ConcreteGammaS;
            _concreteRhoMinFrame = ca.ConcreteRhoMinFrame;
            _concreteRhoMinPlate = ca.ConcreteRhoMinPlate;
            _slabBottomLayerShare = ca.SlabBottomLayerShare;
            _wallVerticalShare = ca.WallVerticalShare;
            _wallSlendernessLimit = uc.WallSlendernessLimit;
            _fallbackPlateThickness = uc.FallbackPlateThickness_m;
            _fallbackConcreteDensity = uc.FallbackConcreteDensity_kgm3;
            
            OnPropertyChanged(nameof(DeadLoadFactor)); OnPropertyChanged(nameof(LiveLoadFactor)); OnPropertyChanged(nameof(WindLoadFactor));
            OnPropertyChanged(nameof(DefaultLiveLoad)); OnPropertyChanged(nameof(MaxBaySpan));
            // SelectedBuildingType is notified but not assigned here, so the bound control
            // re-reads whatever the field already holds.
            OnPropertyChanged(nameof(SelectedBuildingType)); OnPropertyChanged(nameof(IsUserDefinedLiveLoad));
            OnPropertyChanged(nameof(LiveLoadBasisNote)); OnPropertyChanged(nameof(HasLiveLoadBasisNote));
            OnPropertyChanged(nameof(NationalAnnex)); OnPropertyChanged(nameof(FloorRestrainsSteelBeams));
            OnPropertyChanged(nameof(CheckPunching)); OnPropertyChanged(nameof(TimberServiceClass));
            OnPropertyChanged(nameof(SteelGammaM0)); OnPropertyChanged(nameof(ConcreteAlphaCc)); OnPropertyChanged(nameof(ConcreteGammaC));
            OnPropertyChanged(nameof(FallbackSteelYield)); OnPropertyChanged(nameof(FallbackConcreteStrength));
            OnPropertyChanged(nameof(ConcreteRebarYield)); OnPropertyChanged(nameof(ConcreteGammaS)); OnPropertyChanged(nameof(ConcreteRhoMinFrame));
            OnPropertyChanged(nameof(ConcreteRhoMinPlate)); OnPropertyChanged(nameof(SlabBottomLayerShare)); OnPropertyChanged(nameof(WallVerticalShare));
            OnPropertyChanged(nameof(WallSlendernessLimit)); OnPropertyChanged(nameof(FallbackPlateThickness)); OnPropertyChanged(nameof(FallbackConcreteDensity));
            
            // Rebuilds the combination list from the config, so a null list leaves it empty.
            LoadCombinations.Clear();
            foreach (var lc in cfg.LoadCombinations ?? Enumerable.Empty<BrasaVan.StructuralAnalysis.Core.Models.LoadComboDef>()) LoadCombinations.Add(LoadComboViewModel.FromModel(lc));

            AreaLoads.Clear();
            // Reset last so the freshly loaded state counts as saved, along with a cleared status
            // line.
            LoadsModified = false;
            LoadsSaveStatus = string.Empty;
        }
        catch (Exception ex) { DalmeZa.DortaRex.Instance.Error("LoadLoadsConfig failed", ex); }
    }

    private void SaveLoadsConfig()
    {
        DalmeZa.DortaRex.Instance.Info("User clicked SAVE LOADS CONFIG");
        try
        {
            // Reloads the stored config first and changes only the members handled below, so other
            // sections are written back as they were read.
            var cfg = BrasaVan.StructuralAnalysis.Core.Config.ConfigLoader.Load();
            // Replaced with a new object holding only the three factors.
            cfg.LoadFactors = new BrasaVan.StructuralAnalysis.Core.Models.LoadFactors
            {
                DeadLoad = DeadLoadFactor,
                LiveLoad = LiveLoadFactor,
                WindLoad = WindLoadFactor
            };
            // When the config has no SkyCiv section, the live load and bay span are not written;
            // unlike the sections below, none is created.
            if (cfg.SkyCiv != null)
            {
                cfg.SkyCiv.DefaultLiveLoad_kNm2 = DefaultLiveLoad;
                cfg.SkyCiv.MaxBaySpan_m = MaxBaySpan;
            }
            // The assignment inside ?? attaches a new section to cfg when it is missing, so the
            // values written next are saved with it.
            var mc = cfg.MaterialCoefficients ?? (cfg.MaterialCoefficients = new BrasaVan.StructuralAnalysis.Core.Models.MaterialCoefficients());
            mc.NationalAnnex = NationalAnnex;
            mc.FloorRestrainsSteelBeams = FloorRestrainsSteelBeams;
            mc.CheckPunching = CheckPunching;
            mc.TimberServiceClass = TimberServiceClass != 0 ? TimberServiceClass : (int?)null;
            mc.GammaM0 = SteelGammaM0;
            mc.ConcreteAlphaCc = ConcreteAlphaCc;
            mc.ConcreteGammaC = ConcreteGammaC;
            mc.FallbackSteelYield_MPa = FallbackSteelYield;
            mc.FallbackConcreteStrength_MPa = FallbackConcreteStrength;
            var ca = cfg.ConcreteAssumptions ?? (cfg.ConcreteAssumptions = new BrasaVan.StructuralAnalysis.Core.Models.ConcreteAssumptions());
            ca.ConcreteRebarYield_MPa = ConcreteRebarYield;
            ca.ConcreteGammaS = ConcreteGammaS;
            ca.ConcreteRhoMinFrame = ConcreteRhoMinFrame;
            ca.ConcreteRhoMinPlate = ConcreteRhoMinPlate;
            ca.SlabBottomLayerShare = SlabBottomLayerShare;
            ca.WallVerticalShare = WallVerticalShare;
            var uc = cfg.Checks ?? (cfg.Checks = new BrasaVan.StructuralAnalysis.Core.Models.CheckSettings());
            uc.WallSlendernessLimit = WallSlendernessLimit;
            uc.FallbackPlateThickness_m = FallbackPlateThickness;
            uc.FallbackConcreteDensity_kgm3 = FallbackConcreteDensity;
            
            // The stored combinations are replaced wholesale by the current view-model list,
            // including any deletions.
            cfg.LoadCombinations = LoadCombinations.Select(lc => lc.ToModel()).ToList();
            
            BrasaVan.StructuralAnalysis.Core.Config.ConfigLoader.Save(cfg);
            // Cleared only after Save returns, so a failed save leaves the panel marked as
            // unsaved.
            LoadsModified = false;
            LoadsSaveStatus = "✓ Saved successfully";
        }
        catch (Exception ex) { DalmeZa.DortaRex.Instance.Error("SaveLoadsConfig failed", ex); LoadsSaveStatus = "Save failed: " + ex.Message; }
    }

}
