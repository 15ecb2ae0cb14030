/*
 * Sends the cached analytical model to the backend through StrAnalysisClient and stores the
 * member, plate and trace results in the per-document cache for Visualize. Execute checks that a
 * model exists, builds CapacityCheckParameters from the loaded AppSettings on the calling thread,
 * and queues RunAnalysisAsync without awaiting it. The background run captures the model reference
 * first and writes results only if the cache still holds that same model. All cache writes in this
 * class are made under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalmeZa;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Config;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;

namespace BrasaVan.StructuralAnalysis.Commands
{
    /// <summary>
    /// Sends the analytical model to BrasaVan's local backend, which runs the
    /// structural analysis and performs the capacity check in one step. The add-in
    /// reads the results back from cache.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class RunSkyCivAnalysisCommand : IExternalCommand
    {
        /// <summary>
        /// The lock is static, so it serializes the cache writes of every run in this class, across
        /// all documents.
        /// </summary>
        private static readonly object CacheWriteLock = new object();

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                DortaRex.Instance.Info("=== RunSkyCivAnalysisCommand started ===");

                Document doc = commandData.Application.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    message = "No active document.";
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                AnalysisSessionCache cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
                if (cache.SkyCivModel == null || cache.SkyCivModel.Members.Count == 0)
                {
                    message = "No analytical model generated. Run Generate first.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // The settings are read before the task is queued, so a run uses the configuration
                // that was loaded when the command started.
                var parameters = BuildCapacityCheckParameters(ConfigLoader.Load());

                // Fire-and-forget — keeps the UI responsive while the backend runs.
                _ = Task.Run(() => RunAnalysisAsync(cache, parameters));

                DortaRex.Instance.Info("Structural analysis task queued on background thread");
                // Returning Succeeded only means the run was queued; no dialog is shown, and the
                // outcome appears in the log and in cache.LastError.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("RunSkyCivAnalysisCommand failed", ex);
                message = ex.Message;
                TaskDialog.Show("BrasaVan", "Error: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// On success every result field in the cache is replaced. On any failure, member results,
        /// plate results and traces become empty, so Visualize finds nothing rather than old
        /// results. Stability and the other fields keep their previous values. A run whose analytical
        /// model was replaced meanwhile writes nothing.
        /// </summary>
        private async Task RunAnalysisAsync(AnalysisSessionCache cache, CapacityCheckParameters parameters)
        {
            StrAnalysisClient? client = null;
            // This reference is taken before the backend call and is compared after it to detect
            // whether Generate replaced the model during the run.
            var model = cache.SkyCivModel;
            try
            {
                DortaRex.Instance.Info("Calling BrasaVan backend for SkyCiv + capacity analysis");

                client = StrAnalysisClient.CreateFromAppSettings();
                var response = await client.AnalyzeAsync(model, parameters);

                // A failed response is turned into an exception, so it goes through the same catch
                // path as transport errors and clears results the same way.
                if (!response.Success)
                {
                    throw new InvalidOperationException(
                        response.Error ?? "Backend analysis returned failure with no message.");
                }

                lock (CacheWriteLock)
                {
                    // Reference equality is used on purpose: a regenerated model is a new object
                    // even when its content is identical, and results for the old one must not be
                    // stored.
                    if (!ReferenceEquals(model, cache.SkyCivModel))
                    {
                        DortaRex.Instance.Warn("Analysis results discarded: the analytical model changed during the run");
                        return;
                    }

                    cache.CapacityResults      = response.MemberResults;
                    cache.PlateCapacityResults = response.PlateResults;
                    // Missing traces become an empty dictionary, so cache readers see an empty
                    // collection rather than null.
                    cache.CapacityTraces       = response.Traces ?? new Dictionary<long, CapacityTrace>();
                    cache.Stability            = response.Stability;
                    cache.NotAssessedElements  = response.NotAssessedElements;
                    cache.NonStructuralElements = response.NonStructuralElements;
                    cache.ArchitecturalModel   = response.ArchitecturalModel;
                    cache.StairCount           = response.StairCount;
                    cache.ModelQualityNotes    = response.ModelQualityNotes;

                    cache.LastError    = null;
                    cache.LastAnalysis = DateTime.UtcNow;
                }

                // Backend warnings are logged after the lock is released, so logging does not hold
                // up other cache writers.
                foreach (var warning in response.Warnings)
                    DortaRex.Instance.Warn("[Backend] " + warning);

                DortaRex.Instance.Info(
                    $"Analysis complete: {response.MemberResults.Count} members, " +
                    $"{response.PlateResults.Count} plates, status={response.AnalysisStatus}");
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("Analysis task failed", ex);
                lock (CacheWriteLock)
                {
                    // If the model was replaced, even the failure is not recorded, so it does not
                    // overwrite the state of the newer model.
                    if (!ReferenceEquals(model, cache.SkyCivModel)) return;
                    cache.LastError            = ex.Message;
                    cache.CapacityResults      = new Dictionary<int, MemberCapacityResult>();
                    cache.PlateCapacityResults = new Dictionary<int, PlateCapacityResult>();
                    cache.CapacityTraces       = new Dictionary<long, CapacityTrace>();
                }
            }
            finally
            {
                // The client is null when CreateFromAppSettings itself threw, and is disposed on
                // both success and failure.
                client?.Dispose();
            }
        }

        /// <summary>
        /// Build capacity check parameters from AppSettings
        /// </summary>
        public static CapacityCheckParameters BuildCapacityCheckParameters(
            AppSettings settings,
            Dictionary<string, double>? reinforcementKgPerM3 = null)
        {
            // MaterialCoefficients, Checks and SkyCiv are read directly, while ConcreteAssumptions
            // and LoadFactors fall back to defaults when null.
            var coeff = settings.MaterialCoefficients;
            var checks = settings.Checks;
            var concrete = settings.ConcreteAssumptions ?? new ConcreteAssumptions();

            // An empty or null national annex becomes "DEFAULT". Missing load factors fall back to
            // 1.35 for dead load and 1.50 for live load. reinforcementKgPerM3 is passed through
            // unchanged and is null when Execute calls this method.
            return new CapacityCheckParameters
            {
                NationalAnnex = string.IsNullOrEmpty(coeff.NationalAnnex) ? "DEFAULT" : coeff.NationalAnnex,
                FloorRestrainsSteelBeams = coeff.FloorRestrainsSteelBeams,
                CheckPunching = coeff.CheckPunching,
                TimberServiceClass = coeff.TimberServiceClass,
                SteelGammaM0 = coeff.GammaM0,
                ConcreteAlphaCc = coeff.ConcreteAlphaCc,
                ConcreteGammaC = coeff.ConcreteGammaC,
                FallbackSteelYield_MPa = coeff.FallbackSteelYield_MPa,
                FallbackConcreteStrength_MPa = coeff.FallbackConcreteStrength_MPa,

                // Concrete convention
                ConcreteRebarYield_MPa = concrete.ConcreteRebarYield_MPa,
                ConcreteGammaS = concrete.ConcreteGammaS,
                ConcreteRhoMinFrame = concrete.ConcreteRhoMinFrame,
                ConcreteRhoMinPlate = concrete.ConcreteRhoMinPlate,
                SlabBottomLayerShare = concrete.SlabBottomLayerShare,
                WallVerticalShare = concrete.WallVerticalShare,
                ReinforcementKgPerM3 = reinforcementKgPerM3,

                WallSlendernessLimit = checks.WallSlendernessLimit,

                FallbackPlateThickness_m = checks.FallbackPlateThickness_m,
                FallbackConcreteDensity_kgm3 = checks.FallbackConcreteDensity_kgm3,

                LiveLoad_kNm2 = settings.SkyCiv.DefaultLiveLoad_kNm2,
                MaxBaySpan_m = settings.SkyCiv.MaxBaySpan_m,

                UlsDeadLoadFactor = settings.LoadFactors?.DeadLoad ?? 1.35,
                UlsLiveLoadFactor = settings.LoadFactors?.LiveLoad ?? 1.50
            };
        }

        public string GetName() => "BrasaVan Run Structural Analysis";
    }
}
