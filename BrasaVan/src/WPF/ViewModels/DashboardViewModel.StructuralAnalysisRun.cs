/*
 * Runs a backend structural capacity analysis and copies its results into a shared session cache,
 * and lets the user pick a rebar price from a regional product feed. RunStructuralAnalysisAsync
 * builds capacity parameters from settings and the reinforcement allowance, then sends either the
 * physical model or the SkyCiv model. Any failure throws before the cache is written, so earlier
 * results stay in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Api;
using BrasaVan.StructuralAnalysis.Commands;
using BrasaVan.StructuralAnalysis.Core.Config;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.Views;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
    private async Task RunStructuralAnalysisAsync(AnalysisSessionCache cache, bool serverTransform, System.Threading.CancellationToken strToken)
    {
        BrasaVan.StructuralAnalysis.Core.Models.AppSettings settings = ConfigLoader.Load();
        var capParams = RunSkyCivAnalysisCommand.BuildCapacityCheckParameters(
            settings, BuildReinforcementAllowance().KgPerM3ByCategory);
        // These fields are set before the request, so they reflect the latest parameters even if
        // the analysis then fails.
        loadBasis = CalcNoteFormat.LoadBasisText(capParams);
        floorLoadsApplied = capParams.ApplyFloorLoads;

        using var strClient = StrAnalysisClient.CreateFromAppSettings();

        StrAnalysisResponse result;

        // The physical model is sent when the server does the transform; otherwise the SkyCiv
        // model already held in the cache is used.
        if (serverTransform)
        {
            var modelDto = cache.PhysicalModel;
            result = await strClient.AnalyzeFromPhysicalAsync(
                modelDto, capParams, strToken);
        }
        else
        {
            result = await strClient.AnalyzeAsync(cache.SkyCivModel, capParams, strToken);
        }

        if (!result.Success)
        {
            // A RefusedStatus of 0 marks an ordinary failure; any other status is a session
            // refusal, and only 401 passes true to the exception.
            if (result.RefusedStatus == 0)
                throw new InvalidOperationException(
                    result.Error ?? "Backend structural analysis failed.");
            throw new SessionRefusedException(result.RefusedStatus == 401);
        }

        cache.CapacityResults = result.MemberResults;
        cache.PlateCapacityResults = result.PlateResults;
        // A missing trace map becomes an empty dictionary, so readers of the cache need no null
        // check.
        cache.CapacityTraces = result.Traces ?? new Dictionary<long, CapacityTrace>();
        cache.Stability = result.Stability;
        cache.NotAssessedElements = result.NotAssessedElements;
        cache.NonStructuralElements = result.NonStructuralElements;
        cache.ArchitecturalModel = result.ArchitecturalModel;
        cache.StairCount = result.StairCount;
        cache.ModelQualityNotes = result.ModelQualityNotes;
    }

    private string loadBasis = "";

    private bool floorLoadsApplied;

    /// <summary>
    /// This is async void, so exceptions are caught below and logged as a warning rather than
    /// surfacing to the caller.
    /// </summary>
    private async void UploadRebarPriceCatalogFromPickerAsync()
    {
        try
        {
            var products = await _sustainabilityEngineClient.GetProductsAsync(ExtractRegionCode(SelectedRegion));
            var dialog = new RebarPricePickerDialog(
                products ?? new List<SustainabilityEngineClient.PriceFeedProduct>(), RebarSteelDensityKgM3);
            var owner = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive);
            if (owner is not null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // The price changes only when the dialog returns true and a value was chosen;
            // cancelling leaves the price as it was.
            if (dialog.ShowDialog() == true && dialog.SelectedEurPerKg.HasValue)
            {
                RebarPriceEurPerKg = dialog.SelectedEurPerKg;
            }
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn($"[Reinforcement] Rebar price picker failed: {ex.Message}");
        }
    }
    }
}
